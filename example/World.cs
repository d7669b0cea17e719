// The host's part, on the stand-ins under stubs/: BepInEx loading the plug-in, the game's round, its players
// and landmines, and the network peers. The example's commands and the tests both drive the plug-in through it.
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace TurnOffLandmines.Example
{
    public sealed class World
    {
        // How far the player reaches to look at a trigger, in metres.
        public const float Reach = 3f;

        private readonly InputAction _interact;
        private readonly GameObject _landminePrefab;
        private readonly GameObject _turretPrefab;

        public World()
        {
            SceneManager.LoadScene("SampleSceneRelay");

            // BepInEx's part.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game's part: the ship in orbit, and a live local player at the origin.
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            new GameObject("RoundManager").AddComponent<RoundManager>();
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            LocalPlayer = NewPlayer("Player", 0f, 0f);
            // The local player is made first so GameNetworkManager can point at it.
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = LocalPlayer;
            // No session yet: a NetworkObject made before Host or Client keeps NetworkObjectId 0
            // until a session starts and spawns it.
            new GameObject("NetworkManager").AddComponent<NetworkManager>();

            var actions = new InputActionAsset();
            _interact = actions.AddActionMap("Movement").AddAction("Interact");
            // Keyboard is listed before gamepad; Bind remaps the first binding whose path begins
            // with the device.
            _interact.AddBinding("<Keyboard>/e");
            _interact.AddBinding("<Gamepad>/buttonWest");
            var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
            settings.playerInput.actions = actions;

            var door = new GameObject("Door").AddComponent<InteractTrigger>();
            door.hoverTip = "Open door : [E]";
            door.hoverIcon = new Sprite { name = "HandIcon" };
            door.transform.position = new Vector3(0f, 1f, 20f);

            // The templates stay inactive; AddMine and the level's spawn table copy them.
            _landminePrefab = Prefab("Landmine");
            _landminePrefab.AddComponent<NetworkObject>();
            _landminePrefab.AddComponent<Animator>();
            _landminePrefab.AddComponent<Landmine>();
            _turretPrefab = Prefab("TurretContainer");
        }

        public Plugin Plugin { get; }
        public PlayerControllerB LocalPlayer { get; }
        public CustomMessagingManager Messaging => NetworkManager.Singleton?.CustomMessagingManager;

        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }

        private static PlayerControllerB NewPlayer(string name, float x, float z)
        {
            var player = new GameObject(name).AddComponent<PlayerControllerB>();
            player.isPlayerControlled = true;
            player.gameObject.AddComponent<NetworkObject>();
            player.transform.position = new Vector3(x, 0f, z);
            return player;
        }

        // The ship lands on a level whose spawn table lists that many landmines and no turrets.
        public void Land(string level, int landmines)
        {
            // Both keyframes hold the same value, so the curve gives that count anywhere from 0 to
            // 1; the turret row always gives 0.
            RoundManager.Instance.currentLevel = new SelectableLevel
            {
                name = level,
                spawnableMapObjects = new[]
                {
                    new SpawnableMapObject { prefabToSpawn = _landminePrefab, numberToSpawn = new AnimationCurve(new Keyframe(0f, landmines), new Keyframe(1f, landmines)) },
                    new SpawnableMapObject { prefabToSpawn = _turretPrefab, numberToSpawn = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f)) },
                },
            };
            StartOfRound.Instance.inShipPhase = false;
            StartOfRound.Instance.shipHasLanded = true;
        }

        public void Leave()
        {
            StartOfRound.Instance.shipHasLanded = false;
            StartOfRound.Instance.inShipPhase = true;
        }

        public Landmine AddMine(float x, float z)
        {
            GameObject mine = Object.Instantiate(_landminePrefab);
            mine.transform.position = new Vector3(x, 0f, z);
            // Only a running session gives the mine a NetworkObjectId; before Host or Client it
            // stays 0.
            mine.GetComponent<NetworkObject>().Spawn(true);
            return mine.GetComponent<Landmine>();
        }

        public void MovePlayer(float x, float z) => LocalPlayer.transform.position = new Vector3(x, 0f, z);

        public void Wait(float seconds) => Time.Advance(seconds);

        // The interactable trigger nearest the local player within reach, or null.
        public InteractTrigger Look() => Object.FindObjectsOfType<InteractTrigger>()
            .Where(t => t.interactable && Distance(t) <= Reach)
            .OrderBy(Distance)
            .FirstOrDefault();

        /// <summary>
        /// Full 3D distance: the door at (0, 1, 20) is about 20.02 m from the origin, well past
        /// Reach.
        /// </summary>
        private float Distance(Component other) => (other.transform.position - LocalPlayer.transform.position).magnitude;

        // Holds Interact on the trigger looked at for its timeToHold; null when there is none.
        public InteractTrigger Interact()
        {
            InteractTrigger trigger = Look();
            if (trigger == null) return null;
            Wait(trigger.timeToHold);
            // The trigger may be destroyed during the hold, e.g. when the ship leaves, and a
            // destroyed object compares equal to null.
            if (trigger != null) trigger.Interact(LocalPlayer.transform);
            return trigger;
        }

        // Remaps Interact's binding of the device that the path names, e.g. "<Keyboard>/f".
        public void Bind(string path)
        {
            // The prefix up to and including the slash: "<Keyboard>/f" gives "<Keyboard>/".
            string device = path.Substring(0, path.IndexOf('/') + 1);
            int index = _interact.bindings.ToList().FindIndex(b => b.path.StartsWith(device));
            _interact.ApplyBindingOverride(index, path);
        }

        public void Host()
        {
            NetworkManager.Singleton.StartHost();
            // After StartHost, because a spawn needs a listening session; the local player becomes
            // client 0's player object.
            LocalPlayer.GetComponent<NetworkObject>().SpawnAsPlayerObject(NetworkManager.ServerClientId);
        }

        public void Client(ulong clientId) => NetworkManager.Singleton.StartClient(clientId);

        public void Disconnect() => NetworkManager.Singleton.Shutdown();

        // As host: a remote player connects, standing at (x, 0, z).
        public PlayerControllerB Join(ulong clientId, float x, float z)
        {
            PlayerControllerB player = NewPlayer("Player" + clientId, x, z);
            player.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
            return player;
        }

        // A named message arrives from a peer, with a NetworkObjectId and a flag when given. False when no handler takes it.
        public bool Receive(string message, ulong from, ulong? networkObjectId = null, bool? flag = null)
        {
            if (Messaging == null) return false;
            // Sized for the largest payload: an 8-byte id and a 1-byte flag. The flag follows the
            // id, so a flag without an id is sent alone.
            using (var writer = new FastBufferWriter(sizeof(ulong) + 1, Unity.Collections.Allocator.Temp))
            {
                if (networkObjectId.HasValue) writer.WriteValueSafe(networkObjectId.Value);
                if (flag.HasValue) writer.WriteValueSafe(flag.Value);
                // Read out before the using block disposes the writer.
                return Messaging.ReceiveNamedMessage(message, from, writer.ToArray());
            }
        }

        public GameObject Marker(string name, float x, float z)
        {
            var marker = new GameObject(name);
            marker.transform.position = new Vector3(x, 0f, z);
            return marker;
        }

        public void Spawn() => RoundManager.Instance.SpawnMapObjects();

        public Landmine[] Mines() => Object.FindObjectsOfType<Landmine>();

        /// <summary>
        /// The plug-in unloads when its GameObject is destroyed.
        /// </summary>
        public void Quit() => Object.Destroy(Plugin.gameObject);
    }
}
