// Stand-in for the game's server and its modding API: a plain replacement for the host, holding
// only the members that the mod calls, and Join, which connects one client stand-in to it.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        Logger Logger { get; }
    }

    public interface IServerNetworkChannel
    {
    }

    public class ServerApi : ICoreServerAPI
    {
        public Network Network { get; } = new Network();
        public Logger Logger { get; } = new Logger("server");

        // The client gets a player here with its own entity, and its packets reach this side's channels.
        public IPlayer Join(ClientApi client)
        {
            var player = new Player();
            client.Network.server = Network;
            client.Network.playerOnServer = player;
            return player;
        }
    }
}
