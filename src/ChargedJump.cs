using ProtoBuf;
using System;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace ChargedJumpMod
{
    // Packet used to notify server that client started/stopped charging
    [ProtoContract]
    public class ChargeAnimPacket
    {
        /// <summary>
        /// These protobuf field numbers form the wire format shared by client and server, so both
        /// sides must keep them the same.
        /// </summary>
        [ProtoMember(1)]
        public bool start;
        [ProtoMember(2)]
        public float animSpeed;
    }

    public class ChargedJumpConfig
    {
        /// <summary>
        /// This string is serialized into the JSON file so that text appears inside the config for
        /// users. It is never read back for any logic.
        /// </summary>
        public string Comment { get; set; } = "maxCharge controls the maximum charge for the jump. Careful, higher values may launch you into the stratospheere. chargeRate controls the rate of charging the jump to max.";
        public float maxCharge { get; set; } = 0.15f; // Maximum charge value
        public float chargeRate { get; set; } = 0.003f; // Rate of charge increase per tick
    }

    public class ChargedJump : ModSystem
    {
        private ICoreClientAPI clientApi = null;
        private bool isChargingJump = false;
        private float charge = 0.0f; // Current charge value
    private ChargedJumpConfig config = new ChargedJumpConfig();
    private string ConfigFilePath = string.Empty;
        private const string ChannelName = "salty_chargedjump";
        private IClientNetworkChannel? clientChannel;
        private IServerNetworkChannel? serverChannel;
        private ICoreServerAPI? serverApi;
        private const string ChargeAnimCode = "chargingjump"; // animation code to play while charging
        private const string HotKeyCode = "sneakjump";
        // store the game-tick listener id so we can unregister it on dispose
        private int tickListenerId = -1;

        /// <summary>
        /// The channel and message type are registered on both sides before StartClientSide and
        /// StartServerSide look the channel up by name.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            // register network channel on common side so messages can be exchanged
            var channel = api.Network.RegisterChannel(ChannelName);
            channel.RegisterMessageType(typeof(ChargeAnimPacket));
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            clientApi = api;
            // Register config file path
            ConfigFilePath = Path.Combine(clientApi.GetOrCreateDataPath("ModConfig"), "ChargedJumpConfig.json");
            LoadConfig();
            // Client channel to send start/stop notifications for animations
            clientChannel = api.Network.GetChannel(ChannelName)
                .SetMessageHandler<ChargeAnimPacket>(OnServerMessage);
            clientApi.Input.RegisterHotKey(HotKeyCode, "Charge Jump", GlKeys.Space, HotkeyType.MovementControls);
            // Listen for input events
            clientApi.Event.KeyDown += OnKeyDown;
            clientApi.Event.KeyUp += OnKeyUp;
            // The listener id is kept so that Dispose can unregister the listener, and -1 marks it
            // as not registered.
            tickListenerId = (int)clientApi.Event.RegisterGameTickListener(OnTick, 20);
            clientApi.World.Logger.Notification("ChargedJump mod loaded successfully.");
        }

        private void OnServerMessage(ChargeAnimPacket msg)
        {
        }
        public override void StartServerSide(ICoreServerAPI api)
        {
            serverApi = api;
            serverChannel = api.Network.GetChannel(ChannelName)
                .SetMessageHandler<ChargeAnimPacket>(OnClientChargePacket);
        }

        /// <summary>
        /// This mirrors StartChargeAnimation and StopChargeAnimation on the server, so other
        /// players see the charge pose. Any exception is logged so that a bad packet cannot break
        /// the handler.
        /// </summary>
        private void OnClientChargePacket(IPlayer fromPlayer, ChargeAnimPacket packet)
        {
            // Packets come from clients, so a missing player, entity or animation manager is
            // dropped instead of throwing.
            if (fromPlayer == null) return;
            var entity = fromPlayer.Entity;
            if (entity?.AnimManager == null) return;

            try
            {
                if (packet.start)
                {
                    // Locate an animation with the meta code and clone it
                    AnimationMetaData? meta = null;
                    if (entity.Properties?.Client?.AnimationsByMetaCode != null)
                    {
                        entity.Properties.Client.AnimationsByMetaCode.TryGetValue(ChargeAnimCode, out meta);
                    }

                    // A meta-code entry is cloned so the packet's speed can be set without
                    // changing the shared entity metadata. Only the fallback path below checks
                    // whether the animation is already active.
                    if (meta != null)
                    {
                        var clone = meta.Clone();
                        clone.AnimationSpeed = packet.animSpeed;
                        entity.AnimManager.StartAnimation(clone);
                    }
                    else
                    {
                        // Without metadata the animation is started by code at its default speed,
                        // and the requested speed is ignored.
                        if (!entity.AnimManager.IsAnimationActive(ChargeAnimCode))
                        {
                            entity.AnimManager.StartAnimation(ChargeAnimCode);
                        }
                    }
                }
                else
                {
                    if (entity.AnimManager.IsAnimationActive(ChargeAnimCode))
                    {
                        entity.AnimManager.StopAnimation(ChargeAnimCode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Log to server
                serverApi?.Logger?.Error("ChargedJump server animation packet handler failed: " + ex.Message);
            }
        }
        private void LoadConfig()
        {
            if (!string.IsNullOrEmpty(ConfigFilePath) && File.Exists(ConfigFilePath))
            {
                try
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    // A JSON literal null deserializes to null and is replaced with defaults. On a
                    // parse error, the defaults set at field initialization stay in place.
                    config = JsonSerializer.Deserialize<ChargedJumpConfig>(json) ?? new ChargedJumpConfig();
                }
                catch (Exception ex)
                {
                    clientApi?.World?.Logger?.Warning("Could not load config file, using default values. Error: " + ex.Message);
                }
            }
            else
            {
                // If no file exists, one is written with the defaults, so a user has something to
                // edit.
                SaveConfig();
            }
        }
        private void SaveConfig()
        {
            if (string.IsNullOrEmpty(ConfigFilePath)) return;
            try
            {
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                var dir = Path.GetDirectoryName(ConfigFilePath);
                // GetDirectoryName returns null for a root path, and that null is swapped for an
                // empty string before the directory is created.
                if (dir == null)
                {
                    dir = string.Empty;
                }
                Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception ex)
            {
                clientApi?.World?.Logger?.Error("Could not save config file: " + ex.Message);
            }
        }

        private void OnKeyDown(KeyEvent e)
        {
            // The sneak check only runs on key-down, so releasing sneak mid-charge does not cancel
            // the jump; only releasing the hotkey ends it.
            if (e.KeyCode == (int)clientApi.Input.HotKeys[HotKeyCode] && clientApi.World.Player.Entity.Controls.Sneak)
            {
                var player = clientApi.World.Player.Entity;
                // Charging can only start when vertical motion is exactly zero, which stands in
                // for being on the ground. A player at the top of an arc can also read zero and
                // start a charge.
                if (player != null && player.Pos.Motion.Y == 0)
                {
                    // Key-repeat sends more key-down events while the hotkey is held, and this guard
                    // keeps them from restarting the animation or sending duplicate start packets.
                    if (!isChargingJump)
                    {
                        isChargingJump = true;
                        // compute a reasonable animation speed from charge rate
                        float animSpeed = ComputeAnimSpeedFromChargeRate(config.chargeRate);
                        // Start animation locally for immediate feedback
                        StartChargeAnimation(player, animSpeed);
                        // Notify server so it plays the animation on the player entity
                        try
                        {
                            clientChannel?.SendPacket(new ChargeAnimPacket { start = true, animSpeed = animSpeed });
                        }
                        catch (Exception ex)
                        {
                            clientApi.World.Logger.Warning("Failed to send charge-start packet: " + ex.Message);
                        }
                    }
                }
            }
        }

        private void OnKeyUp(KeyEvent e)
        {
            if (e.KeyCode == (int)clientApi.Input.HotKeys[HotKeyCode])
            {
                if (isChargingJump)
                {
                    // The jump is applied before charge is cleared below, since PerformChargedJump
                    // reads the current charge.
                    PerformChargedJump();
                    // Stop animation locally
                    StopChargeAnimation(clientApi.World.Player.Entity);
                    try
                    {
                        clientChannel?.SendPacket(new ChargeAnimPacket { start = false, animSpeed = 0f });
                    }
                    catch (Exception ex)
                    {
                        clientApi.World.Logger.Warning("Failed to send charge-stop packet: " + ex.Message);
                    }
                }
                // The flag and charge are reset on every hotkey release, even when no charge was in
                // progress, so a stray release always leaves the state idle.
                isChargingJump = false;
                charge = 0.0f;
            }
        }

        private void OnTick(float dt)
        {
            if (isChargingJump)
            {
                // The charge grows by a fixed step per tick, not scaled by dt. With the defaults,
                // 0.003 per tick over a 20 ms listener reaches the 0.15 cap after 50 ticks, about
                // one second, if ticks keep pace.
                charge += config.chargeRate; // Increase charge over time
                // The cap is applied after the increase, so charge never ends a tick above
                // maxCharge. A negative chargeRate drives charge below zero with no floor.
                if (charge > config.maxCharge)
                {
                    charge = config.maxCharge; // Cap the charge at maxCharge
                }
            }
        }

        private void PerformChargedJump()
        {
            var player = clientApi.World.Player.Entity;
            if (player != null)
            {
                // Vertical velocity becomes 0.08 plus the accumulated charge, so with the defaults
                // a full charge gives 0.08 + 0.15 = 0.23. The value is assigned rather than added,
                // so any upward motion already present is replaced.
                player.Pos.Motion.Y = 0.08f + charge; // Apply additional jump force based on charge
            }
            charge = 0.0f; // Reset charge after jump
        }

        private void StartChargeAnimation(Entity entity, float animationSpeed)
        {
            if (entity?.AnimManager == null) return;
            try
            {
                // Find animation by meta code
                AnimationMetaData? meta = null;
                if (entity.Properties?.Client?.AnimationsByMetaCode != null)
                {
                    entity.Properties.Client.AnimationsByMetaCode.TryGetValue(ChargeAnimCode, out meta);
                }

                if (meta != null)
                {
                    var clone = meta.Clone();
                    clone.AnimationSpeed = animationSpeed;
                    entity.AnimManager.StartAnimation(clone);
                }
                else
                {
                    if (!entity.AnimManager.IsAnimationActive(ChargeAnimCode))
                    {
                        entity.AnimManager.StartAnimation(ChargeAnimCode);
                    }
                }
            }
            catch (Exception ex)
            {
                clientApi.World.Logger.Error("Failed to start charge animation locally: " + ex.Message);
            }
        }

        private void StopChargeAnimation(Entity entity)
        {
            if (entity?.AnimManager == null) return;
            try
            {
                if (entity.AnimManager.IsAnimationActive(ChargeAnimCode))
                {
                    entity.AnimManager.StopAnimation(ChargeAnimCode);
                }
            }
            catch (Exception ex)
            {
                clientApi.World.Logger.Error("Failed to stop charge animation locally: " + ex.Message);
            }
        }

        /// <summary>
        /// Animation speed scales linearly with the charge rate. For example, 0.003 gives 0.5,
        /// 0.006 gives 1.0, and 0.0006 gives 0.1. The result is clamped to the range 0.1 to 3.0,
        /// and a rate of zero or less falls back to 0.5.
        /// </summary>
        private float ComputeAnimSpeedFromChargeRate(float rate)
        {
            // Map chargeRate to a reasonable animation speed: higher rate -> faster animation.
            if (rate <= 0) return 0.5f;
            // baseline chargeRate 0.003 -> animSpeed 0.5
            float speed = (rate / 0.003f) * 0.5f;
            // This lower clamp keeps a very small positive rate from giving an animation that
            // barely moves.
            if (speed < 0.1f) speed = 0.1f;
            if (speed > 3.0f) speed = 3.0f;
            return speed;
        }

        public override void Dispose()
        {
            // Unsubscribe and unregister game tick listener if registered
            if (clientApi != null)
            {
                clientApi.Event.KeyDown -= OnKeyDown;
                clientApi.Event.KeyUp -= OnKeyUp;
                // Setting the id back to -1 keeps a repeated Dispose from unregistering the
                // listener twice.
                if (tickListenerId != -1)
                {
                    clientApi.Event.UnregisterGameTickListener(tickListenerId);
                    tickListenerId = -1;
                }
                // Stop any local animation just in case
                try { StopChargeAnimation(clientApi.World?.Player?.Entity); } catch { }
            }
            clientChannel = null;
            serverChannel = null;
            serverApi = null;
        }
    }
}
