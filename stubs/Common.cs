// Stand-in for the game's modding API, common part: a plain replacement for the host that the
// mod runs in, holding only the members that the mod calls. Each side (client, server) has its
// own Network; a client's is joined to the server's, and packets cross as protobuf-net bytes.
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api)
        {
        }

        public virtual void StartClientSide(ICoreClientAPI api)
        {
        }

        public virtual void StartServerSide(ICoreServerAPI api)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public interface ICoreAPI
    {
        Network Network { get; }
    }

    public interface IPlayer
    {
        Entity Entity { get; }
    }

    public class Player : IPlayer
    {
        public Entity Entity { get; } = new Entity();
    }

    public class Logger(string side)
    {
        public void Notification(string message) => Write("Notification", message);
        public void Warning(string message) => Write("Warning", message);
        public void Error(string message) => Write("Error", message);
        private void Write(string level, string message) => Console.WriteLine($"[{side} {level}] {message}");
    }

    public class AnimationMetaData
    {
        public string Code = string.Empty;
        public float AnimationSpeed = 1f;

        public AnimationMetaData Clone() => (AnimationMetaData)MemberwiseClone();
    }

    public class Network
    {
        private readonly Dictionary<string, NetworkChannel> channels = new();
        // Set when a client's network is joined to the server's
        internal Network? server;
        internal IPlayer? playerOnServer;

        public NetworkChannel RegisterChannel(string name) => channels[name] = new NetworkChannel(this, name);
        public NetworkChannel GetChannel(string name) => channels[name];
    }

    public class NetworkChannel(Network network, string name) : IClientNetworkChannel, IServerNetworkChannel
    {
        // A message travels as its type's index in the order registered, which both sides share.
        private readonly List<Type> types = new();
        private readonly Dictionary<Type, Delegate> handlers = new();

        public NetworkChannel RegisterMessageType(Type type)
        {
            types.Add(type);
            return this;
        }

        public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler)
        {
            handlers[typeof(T)] = handler;
            return this;
        }

        public IServerNetworkChannel SetMessageHandler<T>(Action<IPlayer, T> handler)
        {
            handlers[typeof(T)] = handler;
            return this;
        }

        public void SendPacket<T>(T message)
        {
            int id = types.IndexOf(typeof(T));
            if (id < 0) throw new InvalidOperationException($"{typeof(T).Name} is not registered on channel {name}");
            var server = network.server ?? throw new InvalidOperationException("The client is not joined to a server");
            var bytes = new MemoryStream();
            Serializer.Serialize(bytes, message);
            server.GetChannel(name).Receive(network.playerOnServer!, id, bytes.ToArray());
        }

        private void Receive(IPlayer fromPlayer, int id, byte[] bytes)
        {
            var type = types[id];
            var message = Serializer.NonGeneric.Deserialize(type, new MemoryStream(bytes));
            if (handlers.TryGetValue(type, out var handler)) handler.DynamicInvoke(fromPlayer, message);
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public EntityPos Pos { get; } = new EntityPos();
        public EntityControls Controls { get; } = new EntityControls();
        public AnimationManager AnimManager { get; } = new AnimationManager();
        public EntityProperties Properties { get; } = new EntityProperties();
    }

    public class EntityPos
    {
        public Vec3d Motion { get; } = new Vec3d();
    }

    public class Vec3d
    {
        public double Y;
    }

    public class EntityControls
    {
        public bool Sneak;
    }

    public class EntityProperties
    {
        public EntityClientProperties Client { get; } = new EntityClientProperties();
    }

    public class EntityClientProperties
    {
        public Dictionary<string, AnimationMetaData> AnimationsByMetaCode { get; } = new();
    }

    public class AnimationManager
    {
        // The running animations by code
        public Dictionary<string, AnimationMetaData> Running { get; } = new();

        public void StartAnimation(AnimationMetaData meta) => Running[meta.Code] = meta;
        public void StartAnimation(string code) => StartAnimation(new AnimationMetaData { Code = code });
        public bool IsAnimationActive(string code) => Running.ContainsKey(code);
        public void StopAnimation(string code) => Running.Remove(code);
    }
}
