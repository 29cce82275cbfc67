using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Xunit;

namespace ChargedJumpMod.Tests
{
    // Each test joins a server and a client stand-in, one ChargedJump a side, as example/ does.
    public class ChargedJumpTests : IDisposable
    {
        private readonly string dataPath = Directory.CreateTempSubdirectory("chargedjump").FullName;
        private readonly ServerApi server = new ServerApi();
        private readonly ClientApi client;
        private readonly ChargedJump serverMod = new ChargedJump();
        private readonly ChargedJump clientMod = new ChargedJump();
        private IPlayer serverPlayer = null!;

        public ChargedJumpTests()
        {
            client = new ClientApi(dataPath);
        }

        private string ConfigPath => Path.Combine(dataPath, "ModConfig", "ChargedJumpConfig.json");
        private Entity Player => client.World.Player.Entity;

        private void Start(string? configJson = null)
        {
            if (configJson != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, configJson);
            }
            serverMod.Start(server);
            serverMod.StartServerSide(server);
            clientMod.Start(client);
            clientMod.StartClientSide(client);
            serverPlayer = server.Join(client);
        }

        public void Dispose()
        {
            serverMod.Dispose();
            clientMod.Dispose();
            Directory.Delete(dataPath, true);
        }

        [Fact]
        public void LoadingRegistersTheHotkeyAndTickListenerAndWritesTheDefaultConfig()
        {
            Start();

            Assert.Equal(GlKeys.Space, client.Input.HotKeys["sneakjump"]);
            Assert.Single(client.Event.TickListeners);
            var config = JsonSerializer.Deserialize<ChargedJumpConfig>(File.ReadAllText(ConfigPath))!;
            Assert.Equal(0.15f, config.maxCharge);
            Assert.Equal(0.003f, config.chargeRate);
        }
    }
}
