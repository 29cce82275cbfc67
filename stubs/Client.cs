// Stand-in for the game's client and its modding API: a plain replacement for the host, holding
// only the members that the mod calls. The caller plays the game's part: it presses and releases
// keys and runs game ticks through ClientEvents.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        ClientInput Input { get; }
        ClientEvents Event { get; }
        ClientWorld World { get; }
        string GetOrCreateDataPath(string folder);
    }

    public interface IClientNetworkChannel
    {
        void SendPacket<T>(T message);
    }

    public enum GlKeys
    {
        Space,
        J
    }

    public enum HotkeyType
    {
        MovementControls
    }

    public class KeyEvent
    {
        public int KeyCode;
    }

    public class ClientInput
    {
        // The key of each hotkey by its code
        public Dictionary<string, GlKeys> HotKeys { get; } = new();

        public void RegisterHotKey(string code, string name, GlKeys key, HotkeyType type) => HotKeys[code] = key;
    }

    public class ClientEvents
    {
        private long lastListenerId;

        public event Action<KeyEvent>? KeyDown;
        public event Action<KeyEvent>? KeyUp;
        public Dictionary<long, Action<float>> TickListeners { get; } = new();

        public long RegisterGameTickListener(Action<float> onTick, int milliseconds)
        {
            TickListeners[++lastListenerId] = onTick;
            return lastListenerId;
        }

        public void UnregisterGameTickListener(long listenerId) => TickListeners.Remove(listenerId);

        public void PressKey(GlKeys key) => KeyDown?.Invoke(new KeyEvent { KeyCode = (int)key });
        public void ReleaseKey(GlKeys key) => KeyUp?.Invoke(new KeyEvent { KeyCode = (int)key });

        // One game tick of 20 ms
        public void Tick()
        {
            foreach (var listener in TickListeners.Values.ToList()) listener(0.02f);
        }
    }

    public class ClientWorld
    {
        public IPlayer Player { get; } = new Player();
        public Logger Logger { get; } = new Logger("client");
    }

    public class ClientApi(string dataPath) : ICoreClientAPI
    {
        public Network Network { get; } = new Network();
        public ClientInput Input { get; } = new ClientInput();
        public ClientEvents Event { get; } = new ClientEvents();
        public ClientWorld World { get; } = new ClientWorld();

        public string GetOrCreateDataPath(string folder) => Directory.CreateDirectory(Path.Combine(dataPath, folder)).FullName;
    }
}
