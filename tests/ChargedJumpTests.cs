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
        /// <summary>
        /// A unique folder per instance keeps one test's config file from reaching another.
        /// </summary>
        private readonly string dataPath = Directory.CreateTempSubdirectory("chargedjump").FullName;
        private readonly ServerApi server = new ServerApi();
        private readonly ClientApi client;
        private readonly ChargedJump serverMod = new ChargedJump();
        private readonly ChargedJump clientMod = new ChargedJump();
        private IPlayer serverPlayer = null!;

        public ChargedJumpTests()
        {
            // This is set in the constructor because a field initializer cannot read dataPath.
            client = new ClientApi(dataPath);
        }

        private string ConfigPath => Path.Combine(dataPath, "ModConfig", "ChargedJumpConfig.json");
        private Entity Player => client.World.Player.Entity;

        private void Start(string? configJson = null)
        {
            // With null no file exists beforehand, and the loading test expects Start to write the
            // defaults to ConfigPath.
            if (configJson != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, configJson);
            }
            serverMod.Start(server);
            serverMod.StartServerSide(server);
            clientMod.Start(client);
            clientMod.StartClientSide(client);
            // Join comes last, after both mods are started, as in example/.
            serverPlayer = server.Join(client);
        }

        // Holds the key (Space by default) for the given ticks and releases it, returning the vertical
        // motion after.
        private double Jump(int ticks, bool sneak = true, GlKeys key = GlKeys.Space)
        {
            Player.Controls.Sneak = sneak;
            client.Event.PressKey(key);
            for (int i = 0; i < ticks; i++) client.Event.Tick();
            client.Event.ReleaseKey(key);
            return Player.Pos.Motion.Y;
        }

        private static bool Charging(Entity entity) => entity.AnimManager.IsAnimationActive("chargingjump");

        public void Dispose()
        {
            serverMod.Dispose();
            clientMod.Dispose();
            // The recursive delete also removes the config file written by the test or by the mod.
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

        [Fact]
        public void ConfigFileIsRead()
        {
            Start("{\"maxCharge\": 0.05, \"chargeRate\": 0.01}");

            // The expected values fit motion = 0.08 + min(ticks × chargeRate, maxCharge). After
            // 100 ticks the charge is capped at 0.05, giving 0.13. After 2 ticks it is 2 × 0.01 =
            // 0.02, giving 0.10.
            Assert.Equal(0.13, Jump(100), 4);
            // Vertical motion is zeroed between jumps, since another test shows that a player with
            // nonzero vertical motion gets no launch.
            Player.Pos.Motion.Y = 0;
            Assert.Equal(0.10, Jump(2), 4);
        }

        [Fact]
        public void UnreadableConfigFileKeepsTheDefaultsAndLogsAWarning()
        {
            var log = new StringWriter();
            // Logger writes through Console, so redirecting it captures the warning.
            Console.SetOut(log);

            Start("{oops");

            // The defaults are kept, so 100 ticks reach the 0.15 cap and give 0.08 + 0.15 = 0.23.
            Assert.Equal(0.23, Jump(100), 4);
            Assert.Contains("[client Warning] Could not load config file", log.ToString());
        }

        [Fact]
        public void ChargedJumpGrowsTickByTickUpToTheCap()
        {
            Start();

            // Ten ticks at the default rate give 10 × 0.003 = 0.03, so 0.08 + 0.03 = 0.11.
            Assert.Equal(0.11, Jump(10), 4);
            Player.Pos.Motion.Y = 0;
            Assert.Equal(0.23, Jump(100), 4);
        }

        [Fact]
        public void ChargedJumpFollowsTheReboundHotkey()
        {
            Start();
            // The binding changes after Start, so the mod must read the key from HotKeys when it
            // is pressed.
            client.Input.HotKeys["sneakjump"] = GlKeys.J;

            Assert.Equal(0, Jump(10));
            Assert.Equal(0.11, Jump(10, key: GlKeys.J), 4);
        }

        [Fact]
        public void SpaceLaunchesNothingWithoutSneakWhileMovingOrWithNoCharge()
        {
            Start();

            Assert.Equal(0, Jump(10, sneak: false));
            Assert.False(Charging(Player));
            // A nonzero vertical motion stands for a player already moving, and the jump leaves it
            // untouched.
            Player.Pos.Motion.Y = -0.05;
            Assert.Equal(-0.05, Jump(10));
            // A release with no press before it must not launch either.
            client.Event.ReleaseKey(GlKeys.Space);
            Assert.Equal(-0.05, Player.Pos.Motion.Y);
        }

        [Fact]
        public void ChargeAnimationRunsOnClientAndServerWhileCharging()
        {
            Start();
            Player.Controls.Sneak = true;

            client.Event.PressKey(GlKeys.Space);
            Assert.True(Charging(Player));
            Assert.True(Charging(serverPlayer.Entity));
            client.Event.ReleaseKey(GlKeys.Space);
            Assert.False(Charging(Player));
            Assert.False(Charging(serverPlayer.Entity));
        }

        [Theory]
        [InlineData("0.003", 0.5f)]
        [InlineData("1", 3f)]
        public void ClientRunsACopyOfTheEntityMetaAtTheSpeedFromChargeRate(string chargeRate, float speed)
        {
            Start("{\"chargeRate\": " + chargeRate + "}");
            var meta = new AnimationMetaData { Code = "chargingjump" };
            Player.Properties.Client.AnimationsByMetaCode["chargingjump"] = meta;
            Player.Controls.Sneak = true;

            client.Event.PressKey(GlKeys.Space);

            // The case "0.003" gives speed 0.5 and the case "1" gives speed 3.
            Assert.Equal(speed, Player.AnimManager.Running["chargingjump"].AnimationSpeed, 4);
            // The entity's shared meta keeps speed 1, so the running meta must be a copy.
            Assert.Equal(1f, meta.AnimationSpeed);
        }

        [Fact]
        public void ServerRunsTheEntityMetaAtTheSpeedThePacketCarried()
        {
            Start("{\"chargeRate\": 0.012}");
            // The server entity gets its own meta, separate from the client entity's.
            serverPlayer.Entity.Properties.Client.AnimationsByMetaCode["chargingjump"] = new AnimationMetaData { Code = "chargingjump" };
            Player.Controls.Sneak = true;

            client.Event.PressKey(GlKeys.Space);

            Assert.Equal(2f, serverPlayer.Entity.AnimManager.Running["chargingjump"].AnimationSpeed, 4);
        }

        [Fact]
        public void AfterDisposeSpaceNeitherChargesNorAnimates()
        {
            Start();
            // Disposing before any key press checks that both the key handlers and the tick
            // listener are gone.
            serverMod.Dispose();
            clientMod.Dispose();
            Player.Controls.Sneak = true;

            client.Event.PressKey(GlKeys.Space);
            Assert.False(Charging(Player));
            client.Event.Tick();
            client.Event.ReleaseKey(GlKeys.Space);
            Assert.Equal(0, Player.Pos.Motion.Y);
            Assert.Empty(client.Event.TickListeners);
        }
    }
}
