using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TurnOffLandmines.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The stand-ins' world is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TurnOffLandmines.Tests
{
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// These are the four named messages whose handlers the tests reach through world.Receive.
        /// The requests go from a client to the host, and the broadcast and result go from the host
        /// to clients.
        /// </summary>
        private const string WarningRequest = "TurnOffLandmines.FailureWarningRequest.v1";
        private const string WarningBroadcast = "TurnOffLandmines.FailureWarningBroadcast.v1";
        private const string DisarmRequest = "TurnOffLandmines.SuccessfulDisarmRequest.v1";
        private const string DisarmResult = "TurnOffLandmines.SuccessfulDisarmResult.v1";
        /// <summary>
        /// This is the printed start of the warning sound. Each assertion appends the expected
        /// position, the mine's position raised by 0.35 on y: a mine at (0.80, 0.00, 0.00) beeps at
        /// (0.80, 0.35, 0.00).
        /// </summary>
        private const string Beep = "[Sound] TurnOffLandmines_FailureWarningBeep (0.70 s) plays at ";
        /// <summary>
        /// A chance of 100 or 0 makes a disarm's outcome certain, so tests need no randomness.
        /// </summary>
        private const string AlwaysFails = "[Failure]\nChancePercent = 100\n";
        private const string NeverFails = "[Failure]\nChancePercent = 0\n";

        /// <summary>
        /// The file is deleted in the constructor so each test starts from the plugin's defaults
        /// unless Load writes a config.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "com.turnofflandmines.plugin.cfg");
        /// <summary>
        /// The real writer is kept so Dispose, called by xUnit after each test, can give the
        /// console back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        public PluginTests()
        {
            Console.SetOut(_output);
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        }

        public void Dispose() => Console.SetOut(_console);

        private string Output => _output.ToString();

        /// <summary>
        /// The file must exist before the World is built, because loading reads the config then.
        /// With null, no file is written and the plugin writes its defaults.
        /// </summary>
        private static World Load(string config = null)
        {
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            return new World();
        }

        // A world landed on a moon with one landmine, its prompt given time to appear.
        private static (World, Landmine) Landed(string config = null, bool host = false, float x = 0.8f, float z = 0f)
        {
            // The player is not moved, so the default mine at x 0.8 lies 0.8 m away, inside the
            // default radius of 1. Hosting comes before landing so the later steps run in a
            // session.
            World world = Load(config);
            if (host) world.Host();
            world.Land("Experimentation", 0);
            Landmine mine = world.AddMine(x, z);
            world.Wait(1.5f);
            return (world, mine);
        }

        private static ulong Id(Component component) => component.GetComponent<NetworkObject>().NetworkObjectId;

        /// <summary>
        /// This builds the expected payload as a hex string: the eight bytes of the id in
        /// BitConverter's order, then the tail bytes. For example, Bytes(3, 1) gives
        /// "03-00-00-00-00-00-00-00-01", where the trailing 1 or 0 is the one-byte bool.
        /// </summary>
        private static string Bytes(ulong id, params byte[] tail) => BitConverter.ToString(BitConverter.GetBytes(id).Concat(tail).ToArray());

        /// <summary>
        /// Payloads are turned into the same hex form as Bytes so expected and sent messages
        /// compare as strings.
        /// </summary>
        private static (string, ulong, string)[] Sent(World world) =>
            world.Messaging.SentMessages.Select(m => (m.Name, m.ClientId, BitConverter.ToString(m.Payload))).ToArray();

        // --- One test a job ---------------------------------------------------

        [Fact]
        public void LoadWritesTheConfigAndClampsAnOutOfRangeRadius()
        {
            Load();
            string written = File.ReadAllText(ConfigPath);
            // The regex keeps only "key = value" lines, skipping comments and section headers. In
            // file order these show the defaults: chance 15 %, 10 % more per success, radius 1.
            Assert.Equal(
                new[] { "Enabled = true", "Enabled = true", "ChancePercent = 15", "Enabled = true", "IncreasePercentPerSuccess = 10", "Radius = 1", "RepairExplicitHazardMarkers = true" },
                written.Split('\n').Select(line => line.TrimEnd()).Where(line => Regex.IsMatch(line, @"^\w+ = ")));
            Assert.Contains("## Maximum horizontal distance from a landmine", written);

            // An out-of-range Radius of 3 comes back as 1.5 and is written back as such. The
            // untouched ChancePercent of 40 survives that rewrite.
            World world = Load("[Failure]\nChancePercent = 40\n\n[Interaction]\nRadius = 3\n");
            // Binding an existing key returns the stored, clamped value, not the default given
            // here.
            Assert.Equal(1.5f, world.Plugin.Config.Bind("Interaction", "Radius", 1f).Value);
            written = File.ReadAllText(ConfigPath);
            Assert.Contains("Radius = 1.5", written);
            Assert.Contains("ChancePercent = 40", written);
        }

        [Fact]
        public void PromptShowsTheInteractKeyInRangeOnly()
        {
            var (world, _) = Landed();
            InteractTrigger prompt = world.Look();
            // The null-conditional makes a missing prompt fail as a null mismatch instead of a
            // NullReferenceException.
            Assert.Equal("Turn off : [E]", prompt?.hoverTip);
            Assert.Equal("HandIcon", prompt.hoverIcon.name);

            world.Bind("<Keyboard>/f");
            // The wait gives the prompt time to pick up the rebound key.
            world.Wait(0.3f);
            Assert.Equal("Turn off : [F]", world.Look()?.hoverTip);

            // At x 2 the player is 1.2 m from the mine at x 0.8, beyond the radius of 1, so the
            // prompt goes.
            world.MovePlayer(2f, 0f);
            world.Wait(0.3f);
            Assert.Null(world.Look());
        }

        [Fact]
        public void DisarmOfflineDeactivatesTheMine()
        {
            // With failure disabled, the disarm succeeds even at a 100 % chance.
            var (world, mine) = Landed("[Failure]\nEnabled = false\nChancePercent = 100\n");
            Assert.NotNull(world.Interact());
            Assert.False(mine.mineActivated);
            // A disarmed mine is flagged as exploded with its animator off. The following wait
            // checks that it never explodes later.
            Assert.True(mine.hasExploded);
            Assert.False(mine.mineAnimator.enabled);
            Assert.Contains("[Game] Landmine at (0.80, 0.00, 0.00) turned off", Output);
            world.Wait(1f);
            Assert.DoesNotContain("EXPLODES", Output);
            Assert.Null(world.Look());
        }

        [Fact]
        public void FailedDisarmWarnsBeepsAndExplodesAfterTheDelay()
        {
            var (world, mine) = Landed(AlwaysFails);
            InteractTrigger trigger = world.Interact();
            Assert.Equal("FAILURE, RUN.", trigger.hoverTip);
            Assert.Contains("[HUD] warning tip: FAILURE, RUN.", Output);
            Assert.Contains(Beep + "(0.80, 0.35, 0.00)", Output);
            Assert.True(mine.GetComponentInChildren<AudioSource>(true).isPlaying);

            // The explosion must come after 0.6 s but by 0.8 s, and the two waits bracket it.
            world.Wait(0.6f);
            Assert.DoesNotContain("EXPLODES", Output);
            world.Wait(0.2f);
            Assert.Contains("[Game] Landmine at (0.80, 0.00, 0.00) EXPLODES", Output);
        }

        [Fact]
        public void HostAcceptsAClientsDisarmInRangeAndTellsEveryClient()
        {
            // The mine is at (1, 1). Client 1 at (0.5, 0.5) is about 0.71 m away, and client 2 at
            // (9, 9) is far off, yet both get the result with a trailing 1 for accepted. The host,
            // client 0, sends none to itself.
            var (world, mine) = Landed(host: true, x: 1f, z: 1f);
            world.Join(1, 0.5f, 0.5f);
            world.Join(2, 9f, 9f);
            Assert.True(world.Receive(DisarmRequest, 1, Id(mine)));
            Assert.False(mine.mineActivated);
            Assert.Equal(new[] { (DisarmResult, 1UL, Bytes(Id(mine), 1)), (DisarmResult, 2UL, Bytes(Id(mine), 1)) }, Sent(world));
        }

        [Fact]
        public void FailureWarningIsRelayedToTheOtherClients()
        {
            var (world, mine) = Landed(AlwaysFails, host: true, x: 1f, z: 1f);
            world.Join(1, 0.5f, 0.5f);
            world.Join(2, 9f, 9f);
            // The host plays the beep itself and relays the warning only to client 2, not back to
            // the requester.
            world.Receive(WarningRequest, 1, Id(mine));
            Assert.Contains(Beep + "(1.00, 0.35, 1.00)", Output);
            Assert.Equal(new[] { (WarningBroadcast, 2UL, Bytes(Id(mine))) }, Sent(world));

            // The host's own failure goes straight to every client.
            world.Messaging.SentMessages.Clear();
            // The host at (1, 0.2) is 0.8 m from the mine at (1, 1), so it is back in range for
            // its own failed disarm.
            world.MovePlayer(1f, 0.2f);
            world.Wait(0.3f);
            world.Interact();
            Assert.Equal(new[] { (WarningBroadcast, 1UL, Bytes(Id(mine))), (WarningBroadcast, 2UL, Bytes(Id(mine))) }, Sent(world));
        }

        [Fact]
        public void SpawnRepairGivesAnExplicitMarkerALandmineSpawner()
        {
            World world = Load();
            // The second argument is the level's landmine count, so this level has one landmine to
            // place.
            world.Land("Vow", 1);
            GameObject marker = world.Marker("MapHazardSpawnType1", 4f, 4f);
            world.Spawn();
            Assert.Equal(new[] { "Landmine" }, marker.GetComponent<RandomMapObject>().spawnablePrefabs.Select(p => p.name));
            // Spawn places the single mine on the repaired marker at (4, 0, 4).
            Assert.Equal("(4.00, 0.00, 4.00)", Assert.Single(world.Mines()).transform.position.ToString());
        }

        [Fact]
        public void UnloadUnregistersTheHandlersAndRemovesTheZones()
        {
            var (world, mine) = Landed(host: true);
            InteractTrigger zone = world.Look();
            Assert.NotNull(zone);

            world.Quit();
            // Unity's overloaded equality makes a destroyed object equal null while the reference
            // remains. The false results from Receive show that every handler is gone.
            Assert.True(zone == null);
            foreach (string message in new[] { WarningRequest, WarningBroadcast, DisarmRequest, DisarmResult })
                Assert.False(world.Receive(message, 0, Id(mine), true));
        }

        // --- The rules the jobs rest on ----------------------------------------

        [Fact]
        public void FailureChanceGrowsWithEachSuccessAndResetsWhenTheShipLeaves()
        {
            // The first disarm succeeds at 0 %. Adding 100 % makes the second fail with certainty.
            // Each later mine sits 0.8 m from the moved player, as the first did.
            var (world, first) = Landed("[Failure]\nChancePercent = 0\n[Failure Scaling]\nIncreasePercentPerSuccess = 100\n");
            world.Interact();
            Assert.False(first.mineActivated);

            world.MovePlayer(10f, 0f);
            Landmine second = world.AddMine(10.8f, 0f);
            world.Wait(1.5f);
            InteractTrigger zone = world.Interact();
            Assert.Contains("FAILURE, RUN.", Output);
            Assert.True(second.mineActivated);

            // After leaving, the zone is destroyed, and the next disarm succeeding shows the
            // chance is back to 0.
            world.Leave();
            world.Wait(1f);
            Assert.True(zone == null);
            world.Land("Experimentation", 0);
            world.MovePlayer(-10f, 0f);
            Landmine third = world.AddMine(-10.8f, 0f);
            world.Wait(1.5f);
            world.Interact();
            Assert.False(third.mineActivated);
        }

        [Fact]
        public void NoPromptInShipPhaseOrWhenDisabled()
        {
            World world = Load();
            world.AddMine(0.8f, 0f);
            world.Wait(1.5f);
            // Before any landing, the round is in the ship phase, so there is no prompt.
            Assert.Null(world.Look());

            world.Land("Experimentation", 0);
            world.Wait(1f);
            Assert.NotNull(world.Look());

            // Disabling the plugin at runtime removes the prompt within a second, with no reload.
            world.Plugin.Config.Bind("General", "Enabled", true).Value = false;
            world.Wait(1f);
            Assert.Null(world.Look());
        }

        [Fact]
        public void HostRejectsInvalidDisarmsToTheRequesterOnly()
        {
            // The mine is at (0, 5), and acceptance needs Radius plus 0.15, that is 1.15 m. Client
            // 1 at 1.1 m is inside, client 2 at 1.2 m is outside, and client 3 at 0.5 m is dead.
            var (world, mine) = Landed(host: true, x: 0f, z: 5f);
            ulong id = Id(mine);
            world.Join(1, 1.1f, 5f);
            world.Join(2, 1.2f, 5f);
            world.Join(3, 0.5f, 5f).isPlayerDead = true;

            foreach (ulong requester in new ulong[] { 2, 3 })
            {
                world.Messaging.SentMessages.Clear();
                world.Receive(DisarmRequest, requester, id);
                // Each rejection goes back only to its requester, with a trailing 0.
                Assert.Equal(new[] { (DisarmResult, requester, Bytes(id, 0)) }, Sent(world));
            }

            world.Messaging.SentMessages.Clear();
            // Client 9 is not connected, so it gets no reply at all, only a log line.
            world.Receive(DisarmRequest, 9, id);
            Assert.Contains("Rejected successful-disarm request from unconnected client 9", Output);
            Assert.Empty(Sent(world));
            Assert.True(mine.mineActivated);

            // Within Radius + 0.15 m: accepted; then the mine is spent.
            world.Receive(DisarmRequest, 1, id);
            Assert.False(mine.mineActivated);
            world.Messaging.SentMessages.Clear();
            // Once the mine is off, a repeat request from the same in-range client is rejected.
            world.Receive(DisarmRequest, 1, id);
            Assert.Equal(new[] { (DisarmResult, 1UL, Bytes(id, 0)) }, Sent(world));
        }

        [Fact]
        public void MalformedRequestIsIgnored()
        {
            var (world, mine) = Landed(host: true);
            world.Join(1, 0.5f, 0f);
            // With no id the payload is empty. The handler still takes the message, so Receive is
            // true, but it logs and sends nothing.
            Assert.True(world.Receive(DisarmRequest, 1));
            Assert.Contains("Ignored malformed successful-disarm request from client 1", Output);
            Assert.Empty(Sent(world));
            Assert.True(mine.mineActivated);
        }

        [Fact]
        public void ClientWaitsForTheHostsResult()
        {
            World world = Load(NeverFails);
            // A player who hosted before joins as a client: the same NetworkManager, a new session.
            world.Host();
            world.Wait(1f);
            // The client session gets a new messaging manager, so the plugin must register its
            // handlers again for Receive to reach them.
            world.Disconnect();
            world.Client(3);
            world.Land("Experimentation", 0);
            Landmine mine = world.AddMine(0.8f, 0f);
            world.Wait(1.5f);
            ulong id = Id(mine);

            world.Interact();
            // As a client, a success is only requested from the server, client 0, and the mine
            // stays on until the result arrives.
            Assert.Equal(new[] { (DisarmRequest, 0UL, Bytes(id)) }, Sent(world));
            Assert.True(mine.mineActivated);

            // A false result brings the prompt back.
            world.Receive(DisarmResult, 0, id, false);
            world.Wait(0.3f);
            Assert.Equal("Turn off : [E]", world.Look()?.hoverTip);

            // A result without its bool is ignored, and only a true one turns the mine off.
            world.Receive(DisarmResult, 0, id);
            Assert.True(mine.mineActivated);
            world.Receive(DisarmResult, 0, id, true);
            Assert.False(mine.mineActivated);

            // A relayed warning is played when the server sends it, and only then.
            world.Receive(WarningBroadcast, 4, id);
            Assert.DoesNotContain(Beep, Output);
            world.Receive(WarningBroadcast, 0, id);
            Assert.Contains(Beep, Output);
        }

        [Fact]
        public void SpawnRepairLeavesMarkersAloneWhenItDoesNotApply()
        {
            World world = Load();
            // With no landmines on the level, a numbered marker is not repaired.
            world.Land("Vow", 0);
            GameObject numbered = world.Marker("MapHazardSpawnType1", 4f, 4f);
            world.Spawn();
            Assert.Null(numbered.GetComponent<RandomMapObject>());
            UnityEngine.Object.Destroy(numbered);

            world.Land("Vow", 1);
            // Only numbered markers are repaired, so a lettered one keeps no spawner.
            GameObject lettered = world.Marker("MapHazardSpawnTypeA", 5f, 5f);
            world.Spawn();
            Assert.Null(lettered.GetComponent<RandomMapObject>());

            // When a spawner already lists the landmine, numbered markers are left alone, and the
            // one mine lands on that spawner at (6, 0, 6).
            GameObject vanilla = world.Marker("VanillaSpawner", 6f, 6f);
            vanilla.AddComponent<RandomMapObject>().spawnablePrefabs.Add(RoundManager.Instance.currentLevel.spawnableMapObjects[0].prefabToSpawn);
            GameObject numberedAgain = world.Marker("MapHazardSpawnType2", 7f, 7f);
            world.Spawn();
            Assert.Null(numberedAgain.GetComponent<RandomMapObject>());
            Assert.Equal("(6.00, 0.00, 6.00)", Assert.Single(world.Mines()).transform.position.ToString());
        }
    }
}
