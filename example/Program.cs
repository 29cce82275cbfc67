// The game's part and no more: loads the mod on a server and a client stand-in, joins the client
// to the server, and turns typed commands into key presses and game ticks.
using ChargedJumpMod;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

// Each side gets its own ChargedJump instance. Start runs before the side-specific start on both,
// and the client joins only after both mods are started. The client keeps its data under the first
// argument, or under "data" when none is given.
var server = new ServerApi();
var client = new ClientApi(args.Length > 0 ? args[0] : "data");
var serverMod = new ChargedJump();
var clientMod = new ChargedJump();
serverMod.Start(server);
serverMod.StartServerSide(server);
clientMod.Start(client);
clientMod.StartClientSide(client);
// Join points the client's network at the server's. Until it has run, any SendPacket on a client
// channel throws InvalidOperationException.
var serverPlayer = server.Join(client);
// This is the client-side entity, while serverPlayer.Entity is a separate one on the server, so
// each status line shows the animation state of both sides.
var player = client.World.Player.Entity;

string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    int ticks = 1;
    switch (words.FirstOrDefault())
    {
        case "sneak": player.Controls.Sneak = true; break;
        case "stand": player.Controls.Sneak = false; break;
        case "down": client.Event.PressKey(GlKeys.Space); break;
        case "up": client.Event.ReleaseKey(GlKeys.Space); break;
        // "tick" alone runs one 20 ms tick and "tick 5" runs five. A word that is not a number
        // fails the guard and falls to default as an unknown command.
        case "tick" when words.Length == 1 || int.TryParse(words[1], out ticks):
            for (int i = 0; i < ticks; i++) client.Event.Tick();
            break;
        // Nothing else here resets vertical motion, so "land" stands for touching the ground
        // again.
        case "land": player.Pos.Motion.Y = 0; break;
        default:
            Console.WriteLine($"unknown command: {line}");
            // continue skips the status line, so an unknown command prints only the error.
            continue;
    }
    var motionY = player.Pos.Motion.Y.ToString("0.00", CultureInfo.InvariantCulture);
    Console.WriteLine($"motion.Y={motionY} client={Animation(player)} server={Animation(serverPlayer.Entity)}");
}
serverMod.Dispose();
clientMod.Dispose();

static string Animation(Entity entity) => entity.AnimManager.IsAnimationActive("chargingjump") ? "chargingjump" : "none";
