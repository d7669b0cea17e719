// The start: reads one command a line from standard input and plays the host's part through World.
using System;
using System.Globalization;
using System.Linq;
using TurnOffLandmines.Example;
using UnityEngine;

// Each word in angle brackets is an argument and each part in square brackets is optional. The
// list is printed at start and again after every line that cannot be understood.
const string Commands = "land <level> <landmines>, leave, mine <x> <z>, player <x> <z>, wait <seconds>, look, interact, bind <path>, " +
    "host, client <id>, disconnect, join <id> <x> <z>, receive <message> <from> [<networkObjectId> [true|false]], marker <name> <x> <z>, spawn, mines, quit";

var world = new World();
Console.WriteLine("Commands: " + Commands);
string line;
// The loop runs until input ends, when ReadLine gives null, or until Run returns false on quit.
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries keeps repeated spaces from producing empty words, so a blank or all-space
    // line gives zero words and is skipped.
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    // With input from a file or pipe, the console does not show the typed line, so it is echoed to
    // keep the output readable as a transcript.
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    try
    {
        if (!Run(w)) return;
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException)
    {
        // Only parse failures land here, such as a word that is not a number, "yes" for a bool, or
        // a null level name. An out-of-range number throws OverflowException, which is neither of
        // these exceptions, so it leaves the loop and ends the program.
        NotUnderstood(line);
    }
}

bool Run(string[] w)
{
    // The match is on both the command word and the word count, so a known command with the wrong
    // number of arguments falls to default. For example, "land Vow" has two words, not three.
    switch (w[0], w.Length)
    {
        case ("land", 3): world.Land(w[1], int.Parse(w[2], CultureInfo.InvariantCulture)); Console.WriteLine($"The ship has landed on {w[1]}."); break;
        case ("leave", 1): world.Leave(); Console.WriteLine("The ship has taken off."); break;
        case ("mine", 3):
            var mine = world.AddMine(F(w[1]), F(w[2]));
            Console.WriteLine($"Landmine at {mine.transform.position}, NetworkObjectId {mine.GetComponent<Unity.Netcode.NetworkObject>().NetworkObjectId}.");
            break;
        case ("player", 3): world.MovePlayer(F(w[1]), F(w[2])); Console.WriteLine($"Player at {world.LocalPlayer.transform.position}."); break;
        case ("wait", 2): world.Wait(F(w[1])); break;
        case ("look", 1):
            var seen = world.Look();
            Console.WriteLine(seen == null ? "Nothing to interact with." : $"Hover tip: {seen.hoverTip} (icon: {(seen.hoverIcon == null ? "none" : seen.hoverIcon.name)})");
            break;
        case ("interact", 1):
            // The trigger is read before Interact so its text is printed as it was before the
            // hold, because interacting can change it (a failure turns the hover tip into
            // "FAILURE, RUN.").
            var target = world.Look();
            if (target == null) Console.WriteLine("Nothing to interact with.");
            else Console.WriteLine($"Holding Interact on '{target.hoverTip}' for {target.timeToHold} s: {target.holdTip}");
            world.Interact();
            break;
        case ("bind", 2): world.Bind(w[1]); Console.WriteLine($"Interact rebound to {w[1]}."); break;
        case ("host", 1): world.Host(); Console.WriteLine("Hosting as client 0."); break;
        case ("client", 2): world.Client(ulong.Parse(w[1], CultureInfo.InvariantCulture)); Console.WriteLine($"Connected as client {w[1]}."); break;
        case ("disconnect", 1): world.Disconnect(); Console.WriteLine("Left the session."); break;
        case ("join", 4):
            var player = world.Join(ulong.Parse(w[1], CultureInfo.InvariantCulture), F(w[2]), F(w[3]));
            Console.WriteLine($"Client {w[1]} joined at {player.transform.position}, NetworkObjectId {player.GetComponent<Unity.Netcode.NetworkObject>().NetworkObjectId}.");
            break;
        // From three to five words are accepted: a missing networkObjectId or flag is passed as
        // null. For example, "receive X 1 7" passes 7 and null.
        case ("receive", >= 3 and <= 5):
            bool handled = world.Receive(w[1], ulong.Parse(w[2], CultureInfo.InvariantCulture),
                w.Length > 3 ? ulong.Parse(w[3], CultureInfo.InvariantCulture) : null, w.Length > 4 ? bool.Parse(w[4]) : null);
            if (!handled) Console.WriteLine($"No handler took {w[1]}.");
            break;
        case ("marker", 4): var marker = world.Marker(w[1], F(w[2]), F(w[3])); Console.WriteLine($"{marker.name} at {marker.transform.position}."); break;
        case ("spawn", 1): world.Spawn(); break;
        case ("mines", 1):
            foreach (Landmine m in world.Mines())
                Console.WriteLine($"Landmine at {m.transform.position}, NetworkObjectId {m.GetComponent<Unity.Netcode.NetworkObject>().NetworkObjectId}, mineActivated={m.mineActivated}, hasExploded={m.hasExploded}");
            break;
        // Returning false makes the read loop return, which ends the program.
        case ("quit", 1): world.Quit(); return false;
        default: NotUnderstood(string.Join(" ", w)); break;
    }
    return true;
}

// The invariant culture makes "0.8" parse the same on every locale. "0,8" throws FormatException
// and is reported as not understood.
static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static void NotUnderstood(string line) => Console.WriteLine($"Not understood: '{line}'. Commands: {Commands}");
