/*
 * Adds a hold-to-turn-off interaction beside each active Landmine while a round is landed, rolls a
 * configurable failure chance, and either disarms the mine or sets it off after a short warning
 * beep. A single coroutine started in Awake drives the work: it keeps four named Netcode message
 * handlers registered, resets per-round counters when gameplay readiness changes, and rebuilds
 * per-mine interaction zones keyed by instance ID at each scan. A successful roll goes to the
 * host, which checks the requesting player's distance, disarms the mine and replicates the result
 * to clients. A failed roll beeps locally, asks the host to relay the beep, and invokes the mine's
 * explosion methods by reflection. A separate Harmony prefix on RoundManager.SpawnMapObjects adds
 * spawner components to numbered hazard placeholders that lack one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace TurnOffLandmines
{
    /// <summary>
    /// BepInEx reads the GUID, name and version from this attribute to load the plugin; ModName and
    /// ModVersion also appear in the startup log written by Awake.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.turnofflandmines.plugin";
        public const string ModName = "Turn Off Landmines";
        public const string ModVersion = "1.0.0";

        // --- Networking ------------------------------------------------------
        // A failed disarm is relayed as a warning to every client. A successful
        // disarm is requested by the interacting client, validated and applied by
        // the host, and the result is reported back to the clients.
        private const string FailureWarningRequestMessage = "TurnOffLandmines.FailureWarningRequest.v1";
        /// <summary>
        /// Named messages are matched by exact string, so a peer using a different string for any
        /// of these four names cannot exchange that message with the others.
        /// </summary>
        private const string FailureWarningBroadcastMessage = "TurnOffLandmines.FailureWarningBroadcast.v1";
        private const string SuccessfulDisarmRequestMessage = "TurnOffLandmines.SuccessfulDisarmRequest.v1";
        private const string SuccessfulDisarmResultMessage = "TurnOffLandmines.SuccessfulDisarmResult.v1";
        /// <summary>
        /// Static so the static Harmony prefix can reach the config entry and logger; Awake assigns
        /// it before binding the repair option and installing the patch, and the prefix returns
        /// early while it is still null.
        /// </summary>
        private static Plugin _instance;
        private Harmony _spawnCompatibilityHarmony;
        /// <summary>
        /// Read on every SpawnMapObjects call through the prefix, so toggling it in the config
        /// takes effect on the next spawn without reinstalling the patch.
        /// </summary>
        private ConfigEntry<bool> _repairExplicitHazardMarkers;

        private ConfigEntry<bool> _modEnabled;
        private ConfigEntry<bool> _failureEnabled;
        private ConfigEntry<float> _failureChance;
        private ConfigEntry<bool> _failureScalingEnabled;
        private ConfigEntry<float> _failureIncreasePerSuccess;
        private ConfigEntry<float> _radius;
        /// <summary>
        /// Successful disarms applied on this peer since the round became active. It feeds failure
        /// scaling in TryTurnOff and the logged next chance, and it is reset to 0 both when
        /// gameplay becomes ready and when it stops being ready.
        /// </summary>
        private int _successfulDisarmsThisRound;
        /// <summary>
        /// Created on the first beep and kept for the plugin's lifetime, then destroyed in
        /// OnDestroy.
        /// </summary>
        private AudioClip _failureWarningBeepClip;
        /// <summary>
        /// The manager and messaging manager the handlers were attached to; comparing them with the
        /// current singleton detects a restarted Netcode session that needs fresh registration.
        /// </summary>
        private NetworkManager _registeredNetworkManager;
        private CustomMessagingManager _registeredMessagingManager;
        private bool _networkMessageHandlersRegistered;

        private const string FailureWarningText = "FAILURE, RUN.";
        /// <summary>
        /// Seconds the interact key must be held before onInteract runs TryTurnOff.
        /// </summary>
        private const float HoldDuration = 0.45f;
        private const float ScanInterval = 0.20f;
        /// <summary>
        /// FindObjectsOfType results are reused for this long, so a mine spawned mid-round can take
        /// up to 1.25 s to get a zone.
        /// </summary>
        private const float DiscoveryInterval = 1.25f;
        private const float IdleMaintenanceInterval = 0.75f;
        /// <summary>
        /// Matches the 0.7 s length of the generated beep, so the explosion follows the end of the
        /// warning.
        /// </summary>
        private const float ExplosionDelay = 0.7f;
        /// <summary>
        /// Radius of the trigger sphere, separate from the configured horizontal reach that decides
        /// whether the zone is enabled.
        /// </summary>
        private const float InteractionZoneRadius = 0.72f;
        private const float InteractionZoneHeight = 0.45f;
        private const float MinInteractionRadius = 0.5f;
        private const float DefaultInteractionRadius = 1f;
        private const float MaxInteractionRadius = 1.5f;
        /// <summary>
        /// Slack added by the host to its own radius when judging a client: with a 1.0 m radius, a
        /// requester up to 1.15 m away horizontally is accepted.
        /// </summary>
        private const float ServerDistanceTolerance = 0.15f;

        private float _nextMineDiscoveryTime;
        /// <summary>
        /// Null forces rediscovery on the next refresh; the loop sets it to null whenever the round
        /// starts or gameplay is not ready.
        /// </summary>
        private Landmine[] _cachedMines;
        private Coroutine _maintenanceCoroutine;

        /// <summary>
        /// Keyed by the Landmine component's instance ID. Each entry owns its Zone GameObject,
        /// which is destroyed when the entry goes stale or the table is cleared.
        /// </summary>
        private readonly Dictionary<int, MineInteraction> _interactions = new Dictionary<int, MineInteraction>();
        /// <summary>
        /// Network object IDs whose successful disarm was already counted this round, so a repeated
        /// apply for the same mine disables its prompt without raising the counter again.
        /// </summary>
        private readonly HashSet<ulong> _successfulDisarmedNetworkIds = new HashSet<ulong>();
        /// <summary>
        /// Both collections are cleared and reused every scan instead of allocating new ones.
        /// </summary>
        private readonly HashSet<int> _seenMineIds = new HashSet<int>();
        private readonly List<int> _staleMineIds = new List<int>();
        private Sprite _vanillaInteractionIcon;
        /// <summary>
        /// -1 means no vanilla trigger has been found yet; EnsureNativeInteractionObject only falls
        /// back to it when neither named layer exists.
        /// </summary>
        private int _vanillaInteractionLayer = -1;
        private float _nextIconScanTime;
        /// <summary>
        /// Previous readiness state, so per-round resets run once on each transition rather than on
        /// every tick.
        /// </summary>
        private bool _roundWasActive;
        private string _lastLoggedSceneName = string.Empty;
        private string _lastDiscoverySceneName = string.Empty;
        private int _lastLoggedMineCount = -1;
        /// <summary>
        /// Holds the scene, level and prefab of the last "no placeholder" warning so the same
        /// combination is not logged again on every spawn call.
        /// </summary>
        private string _lastTargetedSpawnRepairKey = string.Empty;

        private void Awake()
        {
            // Checked at every scan and on every interaction, so disabling it mid-round removes
            // all zones on the next loop tick.
            _modEnabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Enable or disable the Turn Off Landmines interaction entirely.");

            _failureEnabled = Config.Bind(
                "Failure",
                "Enabled",
                true,
                "Enable chance-based disarm failure. Set ChancePercent to 0 to make disarming safe.");

            // Stored unclamped; every reader clamps it to 0–100, so a value such as 150 behaves as
            // 100.
            _failureChance = Config.Bind(
                "Failure",
                "ChancePercent",
                15f,
                "Base failure chance (0-100%) before success-based scaling; the active chance is capped at 100%.");

            _failureScalingEnabled = Config.Bind(
                "Failure Scaling",
                "Enabled",
                true,
                "If enabled, each successful modded disarm this moon adds a configured number of percentage points to later failure rolls.");

            // Negative values are treated as 0 through Mathf.Max wherever this is read.
            _failureIncreasePerSuccess = Config.Bind(
                "Failure Scaling",
                "IncreasePercentPerSuccess",
                10f,
                "Percentage points added to the failure chance after each successful modded disarm in the current moon. Ignored when scaling is disabled.");

            // Also the host's authority for client requests: ProcessSuccessfulDisarmRequest
            // measures against this host-side value, not the client's.
            _radius = Config.Bind(
                "Interaction",
                "Radius",
                DefaultInteractionRadius,
                new ConfigDescription(
                    "Maximum horizontal distance from a landmine where its disarm interaction is available (metres). Default is 1.0m; set 1.5 for the longer reach. Values are limited to 0.5–1.5m.",
                    new AcceptableValueRange<float>(MinInteractionRadius, MaxInteractionRadius)));

            // BepInEx's typed config cannot always apply the AcceptableValueRange to
            // an existing value. Normalize the option shown in the file/menu and logs.
            float normalizedRadius = Mathf.Clamp(_radius.Value, MinInteractionRadius, MaxInteractionRadius);
            // The 0.001 tolerance avoids rewriting the file over float noise; a stored 2.0 becomes
            // 1.5 and is saved, while 1.0 is left alone.
            if (Mathf.Abs(_radius.Value - normalizedRadius) > 0.001f)
            {
                _radius.Value = normalizedRadius;
                Config.Save();
            }

            // Do not create an AudioClip here; it is created on first use after a
            // failed disarm.
            Logger.LogInfo("Failure warning beep creation deferred until a failed disarm; no custom AudioClip is created during startup.");
            // Must precede InstallSpawnCompatibilityPatch, because the prefix reads both this
            // field and the config entry bound just below.
            _instance = this;

            _repairExplicitHazardMarkers = Config.Bind(
                "Spawn Compatibility",
                "RepairExplicitHazardMarkers",
                true,
                "Only add a missing RandomMapObject component on exact MapHazardSpawnType<number> placeholders when at least one matching active-level spawn-table entry has a positive curve at the current time. Checks all duplicate matching entries. Existing marker components/lists and vanilla spawn counts are preserved.");
            // Installed once from Awake; the config value is not consulted here but at each
            // patched call.
            InstallSpawnCompatibilityPatch();

            Logger.LogInfo($"{ModName} v{ModVersion} loaded. Enabled={_modEnabled.Value}, failure enabled={_failureEnabled.Value}, base failure chance={Mathf.Clamp(_failureChance.Value, 0f, 100f)}%, scaling={_failureScalingEnabled.Value}, increase per successful disarm={Mathf.Max(0f, _failureIncreasePerSuccess.Value)} percentage points, interaction radius={Mathf.Clamp(_radius.Value, MinInteractionRadius, MaxInteractionRadius).ToString("0.##")}m (allowed {MinInteractionRadius.ToString("0.##")}–{MaxInteractionRadius.ToString("0.##")}m).");
            Logger.LogInfo($"Multiplayer: successful disarms are requested by the interacting client, validated and applied by the host, then replicated to all clients. Host-configured radius is authoritative; default {DefaultInteractionRadius.ToString("0.0")}m, configurable up to {MaxInteractionRadius.ToString("0.0")}m.");
            Logger.LogInfo($"Performance: interaction refresh runs every {ScanInterval.ToString("0.##")}s, landmine discovery is cached for {DiscoveryInterval.ToString("0.##")}s, and idle/game-readiness checks run every {IdleMaintenanceInterval.ToString("0.##")}s (no plugin Update polling).");

            // Interaction scans are time-gated by a coroutine rather than polled
            // from Update.
            _maintenanceCoroutine = StartCoroutine(MaintenanceLoop());
        }
        /// <summary>
        /// Looks up the target and the prefix by name, so a missing method is logged and the plugin
        /// keeps running instead of throwing from Awake.
        /// </summary>
        private void InstallSpawnCompatibilityPatch()
        {
            try
            {
                MethodInfo original = AccessTools.Method(typeof(RoundManager), "SpawnMapObjects");
                // The prefix is private static, so both NonPublic and Static flags are needed;
                // renaming the method makes this return null and the patch is skipped with an
                // error.
                MethodInfo prefix = typeof(Plugin).GetMethod("RepairExplicitHazardMarkersPrefix", BindingFlags.NonPublic | BindingFlags.Static);
                if (original == null || prefix == null)
                {
                    Logger.LogError("Targeted spawn compatibility patch not installed: RoundManager.SpawnMapObjects or its prefix was not found.");
                    return;
                }
                // A dedicated Harmony ID keeps this patch separate from any other patches the
                // plugin or other mods register.
                _spawnCompatibilityHarmony = new Harmony("com.turnofflandmines.plugin.TargetedSpawnCompatibility");
                var harmonyPrefix = new HarmonyMethod(prefix);
                // Harmony runs higher-priority prefixes first, so Priority.Last places this repair
                // after other prefixes on SpawnMapObjects have run.
                harmonyPrefix.priority = Priority.Last;
                _spawnCompatibilityHarmony.Patch(original, prefix: harmonyPrefix);
                Logger.LogInfo("Targeted spawn compatibility installed. It repairs only exact MapHazardSpawnType<number> placeholders missing RandomMapObject, and only if at least one matching active-level spawn-table entry has a positive curve at the current time. It checks every duplicate matching entry; existing marker lists and vanilla counts are preserved.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not install targeted hazard-spawner compatibility: " + ex);
            }
        }
        /// <summary>
        /// Harmony fills __instance by parameter name with the RoundManager being patched. The
        /// prefix returns void, so the original SpawnMapObjects runs afterwards whatever happens
        /// here, and exceptions are caught so a failed repair only logs an error.
        /// </summary>
        private static void RepairExplicitHazardMarkersPrefix(RoundManager __instance)
        {
            Plugin instance = _instance;
            if (instance == null || instance._repairExplicitHazardMarkers == null || !instance._repairExplicitHazardMarkers.Value) return;
            try
            {
                instance.RepairExplicitHazardMarkers(__instance, "Landmine");
            }
            catch (Exception ex)
            {
                instance.Logger.LogError("Targeted spawn-marker repair failed for Landmine: " + ex);
            }
        }
        /// <summary>
        /// Adds RandomMapObject components to numbered hazard placeholders, only when the current
        /// level's spawn table lists the target with a positive count now and no existing spawner
        /// already lists it. Every matching table entry is evaluated and logged, but the first
        /// positive one is enough to proceed.
        /// </summary>
        private void RepairExplicitHazardMarkers(RoundManager roundManager, string targetPrefabName)
        {
            if (roundManager == null || roundManager.currentLevel == null || roundManager.currentLevel.spawnableMapObjects == null || TimeOfDay.Instance == null) return;

            GameObject targetedHazardPrefab = null;
            int targetedEntryCount = 0;
            var evaluatedValues = new List<string>();
            float normalizedTimeOfDay = TimeOfDay.Instance.normalizedTimeOfDay;
            // Example: two Landmine entries evaluating to 0 and 2.5 at the current time give
            // targetedEntryCount 2, values "0, 2.5", and a non-null prefab from the second entry.
            foreach (SpawnableMapObject candidate in roundManager.currentLevel.spawnableMapObjects)
            {
                if (candidate == null || candidate.prefabToSpawn == null || !NamesMatch(candidate.prefabToSpawn.name, targetPrefabName)) continue;
                targetedEntryCount++;
                // An entry without a curve is counted and logged as unavailable but can never make
                // the repair proceed.
                if (candidate.numberToSpawn == null) { evaluatedValues.Add("unavailable"); continue; }
                float spawnCount = candidate.numberToSpawn.Evaluate(normalizedTimeOfDay);
                evaluatedValues.Add(spawnCount.ToString("0.###"));
                if (spawnCount > 0f && targetedHazardPrefab == null) targetedHazardPrefab = candidate.prefabToSpawn;
            }

            // With no positive entry nothing is changed; the log level tells apart "listed but
            // zero now" (info) from "not listed" (debug).
            if (targetedHazardPrefab == null)
            {
                if (targetedEntryCount > 0) Logger.LogInfo($"Targeted spawn repair skipped for {targetPrefabName}: all {targetedEntryCount.ToString()} matching active-level spawn-table entry/entries had no positive curve at normalized time {normalizedTimeOfDay.ToString("0.###")} (evaluated values: {string.Join(", ", evaluatedValues.ToArray())}). No spawn markers or spawn rates were changed.");
                else Logger.LogDebug($"Targeted spawn repair skipped for {targetPrefabName}: the active level does not list it in spawnableMapObjects.");
                return;
            }
            if (targetedEntryCount > 1) Logger.LogDebug($"Targeted spawn repair found {targetedEntryCount.ToString()} matching {targetPrefabName} spawn-table entries at normalized time {normalizedTimeOfDay.ToString("0.###")} (evaluated values: {string.Join(", ", evaluatedValues.ToArray())}); at least one is positive, so normal targeted-marker checks may continue.");

            // If any active RandomMapObject already names the target, the normal
            // spawner handles it. Do not rewrite other instances, layers, or levels.
            RandomMapObject[] existingSpawners = UnityEngine.Object.FindObjectsOfType<RandomMapObject>();
            // A single spawner anywhere that already lists the target ends the whole repair, even
            // if other placeholders still lack components.
            for (int i = 0; i < existingSpawners.Length; i++)
            {
                RandomMapObject spawner = existingSpawners[i];
                if (spawner == null || spawner.spawnablePrefabs == null) continue;
                for (int j = 0; j < spawner.spawnablePrefabs.Count; j++)
                {
                    GameObject candidate = spawner.spawnablePrefabs[j];
                    if (candidate != null && NamesMatch(candidate.name, targetPrefabName)) return;
                }
            }

            // Built once and copied into each new component with new List, so the added spawners
            // do not share one list instance.
            List<GameObject> eligibleVanillaHazardPrefabs = GetEligibleVanillaHazardPrefabs(roundManager.currentLevel);

            // FindObjectsOfType returns only active objects, so inactive placeholders are neither
            // counted nor given a component.
            GameObject[] objects = UnityEngine.Object.FindObjectsOfType<GameObject>();
            int explicitCount = 0;
            int addedCount = 0;
            for (int i = 0; i < objects.Length; i++)
            {
                GameObject candidate = objects[i];
                if (candidate == null || !IsExplicitHazardSpawnMarker(candidate.name)) continue;
                explicitCount++;
                // Placeholders that already carry a RandomMapObject are counted but their lists
                // are left exactly as they are.
                if (candidate.GetComponent<RandomMapObject>() != null) continue;

                var spawner = candidate.AddComponent<RandomMapObject>();
                spawner.spawnablePrefabs = new List<GameObject> (eligibleVanillaHazardPrefabs);
                addedCount++;
            }

            string sceneName = SceneManager.GetActiveScene().name;
            string levelName = roundManager.currentLevel.name;
            // Three outcomes are logged: no numbered placeholder at all, placeholders that all
            // already had components, or components added.
            if (explicitCount == 0)
            {
                string warningKey = sceneName + "|" + levelName + "|" + targetPrefabName;
                if (_lastTargetedSpawnRepairKey != warningKey)
                {
                    _lastTargetedSpawnRepairKey = warningKey;
                    Logger.LogWarning($"Targeted spawn repair found no exact MapHazardSpawnType<number> placeholder for {targetPrefabName} in scene '{sceneName}' / level '{levelName}'. No other objects or spawn lists were changed.");
                }
            }
            else if (addedCount == 0)
            {
                Logger.LogWarning($"Targeted spawn repair found {explicitCount.ToString()} explicit placeholder(s), but each already had a RandomMapObject component and no compatible spawner exists for {targetPrefabName}. Existing marker lists were intentionally left unchanged to preserve interior/event restrictions.");
            }
            else
            {
                Logger.LogInfo($"Targeted spawn repair on level '{levelName}': added RandomMapObject to {addedCount.ToString()} missing component(s) on explicitly named MapHazardSpawnType<number> placeholders. Added prefab links only for hazards already in the active level's spawn table with positive vanilla spawn curves; table entries/curves/counts were not changed.");
            }
        }

        /// <summary>
        /// Returns the Landmine and TurretContainer prefabs whose curve is positive at the current
        /// normalized time, one per name. Example: entries Landmine(2), Landmine(0.5),
        /// TurretContainer(0) yield just the first Landmine prefab.
        /// </summary>
        private List<GameObject> GetEligibleVanillaHazardPrefabs(SelectableLevel level)
        {
            var result = new List<GameObject>();
            if (level == null || level.spawnableMapObjects == null || TimeOfDay.Instance == null) return result;
            foreach (SpawnableMapObject candidate in level.spawnableMapObjects)
            {
                if (candidate == null || candidate.prefabToSpawn == null || candidate.numberToSpawn == null) continue;
                string prefabName = candidate.prefabToSpawn.name;
                if (!NamesMatch(prefabName, "Landmine") && !NamesMatch(prefabName, "TurretContainer")) continue;
                if (candidate.numberToSpawn.Evaluate(TimeOfDay.Instance.normalizedTimeOfDay) <= 0f) continue;
                bool duplicate = false;
                for (int i = 0; i < result.Count; i++) if (result[i] != null && NamesMatch(result[i].name, prefabName)) { duplicate = true; break; }
                if (!duplicate) result.Add(candidate.prefabToSpawn);
            }
            return result;
        }

        /// <summary>
        /// Accepts names that, after removing "(Clone)" and trimming, start with the prefix (any
        /// case) and continue with one or more ASCII digits. "MapHazardSpawnType3(Clone)" passes;
        /// "MapHazardSpawnType" and "MapHazardSpawnType 2" fail because the suffix is empty or
        /// contains a space.
        /// </summary>
        private static bool IsExplicitHazardSpawnMarker(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return false;
            string normalized = objectName.Replace("(Clone)", string.Empty).Trim();
            const string prefix = "MapHazardSpawnType";
            if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string suffix = normalized.Substring(prefix.Length);
            if (suffix.Length == 0) return false;
            for (int i = 0; i < suffix.Length; i++) if (suffix[i] < '0' || suffix[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Only the actual name is normalized; the expected name must be given plain.
        /// "landmine(Clone)" matches "Landmine", and an empty value on either side never matches.
        /// </summary>
        private static bool NamesMatch(string actual, string expected)
        {
            return !string.IsNullOrEmpty(actual) && !string.IsNullOrEmpty(expected) && string.Equals(actual.Replace("(Clone)", string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Time-gated driver for all per-round work, using realtime waits: 0.2 s while a round is
        /// active and enabled, 0.75 s while idle or disabled.
        /// </summary>
        private IEnumerator MaintenanceLoop()
        {
            var activeWait = new WaitForSecondsRealtime(ScanInterval);
            var idleWait = new WaitForSecondsRealtime(IdleMaintenanceInterval);

            while (true)
            {
                // Checked on every tick so a host or client session started after Awake, or a
                // restarted session, gets its handlers on the next iteration.
                EnsureNetworkMessageHandlersRegistered();

                if (!IsGameplayReady())
                {
                    // The teardown runs on the transition out of a round, or if zones are still
                    // left over; the discovery cache below is reset on every idle tick.
                    if (_roundWasActive || _interactions.Count > 0)
                    {
                        if (_roundWasActive && _successfulDisarmsThisRound > 0)
                            Logger.LogInfo($"Moon ended; resetting landmine failure-scaling progress after {_successfulDisarmsThisRound.ToString()} successful modded disarm(s).");
                        _successfulDisarmsThisRound = 0;
                        _successfulDisarmedNetworkIds.Clear();
                        ClearInteractions();
                    }
                    _roundWasActive = false;
                    _cachedMines = null;
                    _lastDiscoverySceneName = string.Empty;
                    _nextMineDiscoveryTime = 0f;
                    yield return idleWait;
                    continue;
                }

                // Entering a round clears the counter, the counted IDs and the log/discovery
                // caches, so the first active scan rediscovers mines and logs them.
                if (!_roundWasActive)
                {
                    _roundWasActive = true;
                    _successfulDisarmsThisRound = 0;
                    _successfulDisarmedNetworkIds.Clear();
                    _lastLoggedSceneName = string.Empty;
                    _lastLoggedMineCount = -1;
                    _cachedMines = null;
                    _lastDiscoverySceneName = string.Empty;
                    _nextMineDiscoveryTime = 0f;
                }

                if (!_modEnabled.Value)
                {
                    if (_interactions.Count > 0) ClearInteractions();
                    yield return idleWait;
                    continue;
                }

                // An exception escaping the iterator would end the coroutine for good, so scan
                // failures are logged and the loop continues.
                try
                {
                    RefreshInteractions();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Landmine interaction scan failed: " + ex);
                }

                yield return activeWait;
            }
        }

        // --- Networking helpers ---------------------------------------------

        private void EnsureNetworkMessageHandlersRegistered()
        {
            // Registration needs a listening manager with a messaging manager; before a session
            // exists this returns and the loop tries again next tick.
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null) return;

            // Already registered on this exact manager and messaging manager, so nothing is
            // repeated.
            if (_networkMessageHandlersRegistered && _registeredNetworkManager == manager && _registeredMessagingManager == manager.CustomMessagingManager) return;

            // A handler already registered on an old manager is stale. Replace it rather
            // than leaving a host or client with handlers referencing a torn-down object.
            UnregisterNetworkMessageHandlers();

            // The flags record how far registration got, so the rollback below unregisters only
            // the handlers that were actually added, in reverse order.
            bool warningRequestRegistered = false;
            bool warningBroadcastRegistered = false;
            bool successfulDisarmRequestRegistered = false;
            bool successfulDisarmResultRegistered = false;
            try
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(FailureWarningRequestMessage, HandleFailureWarningRequest);
                warningRequestRegistered = true;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(FailureWarningBroadcastMessage, HandleFailureWarningBroadcast);
                warningBroadcastRegistered = true;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(SuccessfulDisarmRequestMessage, HandleSuccessfulDisarmRequest);
                successfulDisarmRequestRegistered = true;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(SuccessfulDisarmResultMessage, HandleSuccessfulDisarmResult);
                successfulDisarmResultRegistered = true;

                _registeredNetworkManager = manager;
                _registeredMessagingManager = manager.CustomMessagingManager;
                _networkMessageHandlersRegistered = true;
                Logger.LogInfo("Networked landmine warning and successful-disarm messaging registered.");
            }
            catch (Exception ex)
            {
                try
                {
                    if (successfulDisarmResultRegistered) manager.CustomMessagingManager.UnregisterNamedMessageHandler(SuccessfulDisarmResultMessage);
                    if (successfulDisarmRequestRegistered) manager.CustomMessagingManager.UnregisterNamedMessageHandler(SuccessfulDisarmRequestMessage);
                    if (warningBroadcastRegistered) manager.CustomMessagingManager.UnregisterNamedMessageHandler(FailureWarningBroadcastMessage);
                    if (warningRequestRegistered) manager.CustomMessagingManager.UnregisterNamedMessageHandler(FailureWarningRequestMessage);
                }
                catch (Exception cleanupException)
                {
                    Logger.LogDebug("Could not clean up partial landmine network handler registration: " + cleanupException.Message);
                }

                Logger.LogError("Could not register landmine network messaging; partial handlers were rolled back: " + ex);
                // Leaving the flag false makes the next loop tick attempt the whole registration
                // again.
                _registeredNetworkManager = null;
                _networkMessageHandlersRegistered = false;
            }
        }

        /// <summary>
        /// Unregisters from the stored messaging manager rather than the current singleton, so
        /// handlers are removed from the object they were added to. The tracking fields are cleared
        /// in every path, even when unregistering throws.
        /// </summary>
        private void UnregisterNetworkMessageHandlers()
        {
            if (!_networkMessageHandlersRegistered || _registeredNetworkManager == null)
            {
                _registeredNetworkManager = null;
                _networkMessageHandlersRegistered = false;
                return;
            }

            try
            {
                CustomMessagingManager messaging = _registeredMessagingManager;
                if (messaging != null)
                {
                    messaging.UnregisterNamedMessageHandler(FailureWarningRequestMessage);
                    messaging.UnregisterNamedMessageHandler(FailureWarningBroadcastMessage);
                    messaging.UnregisterNamedMessageHandler(SuccessfulDisarmRequestMessage);
                    messaging.UnregisterNamedMessageHandler(SuccessfulDisarmResultMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not unregister landmine network messages during teardown: " + ex.Message);
            }

            _registeredNetworkManager = null;
            _networkMessageHandlersRegistered = false;
        }

        /// <summary>
        /// Sends the failed mine's network object ID as an 8-byte payload. The NetworkObject is
        /// searched on the mine, then its parents, then its children including inactive ones; a
        /// mine without a spawned one only gets the local beep.
        /// </summary>
        private void SendFailureWarningRequest(Landmine mine)
        {
            EnsureNetworkMessageHandlersRegistered();

            NetworkManager manager = NetworkManager.Singleton;
            NetworkObject mineNetworkObject = mine != null ? mine.GetComponent<NetworkObject>() : null;
            if (mineNetworkObject == null && mine != null) mineNetworkObject = mine.GetComponentInParent<NetworkObject>();
            // Some Landmine prefabs keep their NetworkObject on a child/core object.
            if (mineNetworkObject == null && mine != null) mineNetworkObject = mine.GetComponentInChildren<NetworkObject>(true);

            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null || mineNetworkObject == null || !mineNetworkObject.IsSpawned)
            {
                Logger.LogWarning("Could not network the landmine failure beep because the mine's spawned NetworkObject was unavailable. The local warning beep still played.");
                return;
            }

            ulong networkObjectId = mineNetworkObject.NetworkObjectId;
            try
            {
                // On the host the relay goes straight to the clients; the broadcaster already
                // skips the host's own client ID, so no exclusion is passed.
                if (manager.IsServer)
                {
                    // A host's own failed disarm needs no request round-trip.
                    // It still uses the existing host/client broadcast route.
                    SendFailureWarningBroadcastToClients(manager, networkObjectId, null);
                }
                else
                {
                    // Clients only request the warning. The host validates the
                    // NetworkObject and then relays the same ID to every other
                    // client; the requesting client has already played it locally.
                    if (!_networkMessageHandlersRegistered || _registeredNetworkManager != manager)
                    {
                        Logger.LogWarning("Network warning handlers are not ready; this failed disarm's beep will be local only.");
                        return;
                    }

                    // The buffer is sized for exactly one ulong; the using block disposes the Temp
                    // allocation after the send.
                    using (var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp))
                    {
                        writer.WriteValueSafe(networkObjectId);
                        manager.CustomMessagingManager.SendNamedMessage(FailureWarningRequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not send the networked landmine failure warning; the local beep still played: " + ex.Message);
            }
        }

        /// <summary>
        /// Host side of a client's failure beep: reads the ID, rejects unconnected senders and IDs
        /// that do not resolve to a spawned Landmine, plays the beep for the host player, then
        /// relays it to the other clients.
        /// </summary>
        private void HandleFailureWarningRequest(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;

            ulong networkObjectId;
            try { reader.ReadValueSafe(out networkObjectId); }
            catch (Exception ex) { Logger.LogWarning($"Ignored malformed landmine warning request from client {senderClientId.ToString()}: " + ex.Message); return; }

            if (manager.ConnectedClients == null || !manager.ConnectedClients.ContainsKey(senderClientId))
            {
                Logger.LogWarning($"Ignored landmine warning request from unconnected client {senderClientId.ToString()}.");
                return;
            }

            Landmine mine;
            if (!TryGetSpawnedMine(manager, networkObjectId, out mine))
            {
                Logger.LogWarning($"Ignored landmine warning request because NetworkObject {networkObjectId.ToString()} did not resolve to a spawned Landmine.");
                return;
            }

            PlayFailureWarningForMine(mine);
            // Relay to every client except the requester, which already played
            // the warning locally.
            SendFailureWarningBroadcastToClients(manager, networkObjectId, senderClientId);
            Logger.LogDebug($"Relayed landmine failure beep for NetworkObject {networkObjectId.ToString()} from client {senderClientId.ToString()}.");
        }

        /// <summary>
        /// Client side of the relay: accepted only on a non-server peer and only from the server's
        /// client ID, so a message from any other sender is dropped silently.
        /// </summary>
        private void HandleFailureWarningBroadcast(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.IsServer || senderClientId != NetworkManager.ServerClientId) return;

            ulong networkObjectId;
            try { reader.ReadValueSafe(out networkObjectId); }
            catch (Exception ex) { Logger.LogWarning("Ignored malformed relayed landmine warning: " + ex.Message); return; }

            Landmine mine;
            if (TryGetSpawnedMine(manager, networkObjectId, out mine))
            {
                PlayFailureWarningForMine(mine);
                Logger.LogDebug($"Played relayed landmine failure beep for NetworkObject {networkObjectId.ToString()}.");
            }
            else Logger.LogWarning($"Could not play relayed landmine warning because NetworkObject {networkObjectId.ToString()} was not found on this client.");
        }

        /// <summary>
        /// Sends the beep to every connected client except the host's own and the optional excluded
        /// one. Example: clients 0 (host), 1, 2 and 3 with 2 excluded receive on 1 and 3 only.
        /// </summary>
        private void SendFailureWarningBroadcastToClients(NetworkManager manager, ulong networkObjectId, ulong? excludedClientId)
        {
            if (manager == null || !manager.IsServer || manager.CustomMessagingManager == null) return;

            // Snapshot the client list before sending so the sends cannot disturb
            // the enumeration of ConnectedClientsIds.
            var recipients = new List<ulong>();
            // The recipient list is copied first so the sends below cannot disturb enumeration of
            // ConnectedClientsIds.
            try
            {
                foreach (ulong clientId in manager.ConnectedClientsIds)
                    if (clientId != manager.LocalClientId && (!excludedClientId.HasValue || clientId != excludedClientId.Value)) recipients.Add(clientId);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not snapshot clients for landmine warning relay: " + ex.Message);
                return;
            }

            for (int i = 0; i < recipients.Count; i++)
            {
                ulong clientId = recipients[i];

                // Each send has its own try, so a failure for one client is logged and the rest
                // still receive the message.
                try
                {
                    using (var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp))
                    {
                        writer.WriteValueSafe(networkObjectId);
                        manager.CustomMessagingManager.SendNamedMessage(FailureWarningBroadcastMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
                    }
                }
                catch (Exception sendException)
                {
                    Logger.LogWarning($"Could not relay landmine warning for NetworkObject {networkObjectId.ToString()} to client {clientId.ToString()}: " + sendException.Message);
                }
            }
        }

        /// <summary>
        /// Resolves a network object ID to a spawned Landmine on the object or any child, including
        /// inactive ones, returning false for unknown, despawned or non-mine IDs.
        /// </summary>
        private static bool TryGetSpawnedMine(NetworkManager manager, ulong networkObjectId, out Landmine mine)
        {
            mine = null;
            if (manager == null || manager.SpawnManager == null || manager.SpawnManager.SpawnedObjects == null) return false;

            NetworkObject networkObject;
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out networkObject) || networkObject == null || !networkObject.IsSpawned)
                return false;

            mine = networkObject.GetComponent<Landmine>();
            if (mine == null) mine = networkObject.GetComponentInChildren<Landmine>(true);
            return mine != null;
        }

        /// <summary>
        /// Plays the beep at a mine for a relayed or host-received warning. If a tracked entry for
        /// the mine already has a beep playing, nothing is restarted, so the requester's own beep
        /// is not doubled.
        /// </summary>
        private void PlayFailureWarningForMine(Landmine mine)
        {
            if (mine == null) return;

            foreach (MineInteraction existing in _interactions.Values)
            {
                if (existing == null || existing.Mine != mine) continue;
                if (existing.WarningAudioSource != null && existing.WarningAudioSource.isPlaying) return;
                StartFailureWarningBeep(existing);
                return;
            }

            // If no interaction state exists for this mine yet, still play the warning.
            var oneFrameState = new MineInteraction { Mine = mine };
            StartFailureWarningBeep(oneFrameState);
        }

        /// <summary>
        /// Routes a successful roll three ways: with no listening session it is applied locally; on
        /// the host it goes straight to validation; on a client it is sent to the server and
        /// Processing stays set until HandleSuccessfulDisarmResult applies or releases it.
        /// </summary>
        private void RequestSuccessfulDisarm(MineInteraction state)
        {
            Landmine mine = state != null ? state.Mine : null;
            if (mine == null)
            {
                ResetDisarmProcessing(mine);
                return;
            }

            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
            {
                ApplySuccessfulDisarmLocally(mine);
                Logger.LogWarning("No active Netcode session was available; applied the successful disarm locally.");
                return;
            }

            NetworkObject mineNetworkObject = GetMineNetworkObject(mine);
            // Without a spawned NetworkObject the disarm is cancelled rather than applied only on
            // this peer.
            if (mineNetworkObject == null || !mineNetworkObject.IsSpawned)
            {
                Logger.LogWarning("Could not synchronize a successful disarm because the landmine's spawned NetworkObject was unavailable; the interaction was cancelled instead of changing only this client.");
                ResetDisarmProcessing(mine);
                return;
            }

            EnsureNetworkMessageHandlersRegistered();
            ulong networkObjectId = mineNetworkObject.NetworkObjectId;

            // The host validates its own request with its own client ID, so the same distance and
            // liveness rules apply to it.
            if (manager.IsServer)
            {
                // Host players validate locally with the same rules used for clients.
                ProcessSuccessfulDisarmRequest(manager.LocalClientId, networkObjectId);
                return;
            }

            if (!_networkMessageHandlersRegistered || _registeredNetworkManager != manager)
            {
                Logger.LogWarning("Successful disarm cancelled because the network message handlers were not ready; retry the interaction.");
                ResetDisarmProcessing(mine);
                return;
            }

            try
            {
                using (var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp))
                {
                    writer.WriteValueSafe(networkObjectId);
                    manager.CustomMessagingManager.SendNamedMessage(SuccessfulDisarmRequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }

                Logger.LogDebug($"Requested host-authoritative successful disarm for Landmine NetworkObject {networkObjectId.ToString()}.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not send the successful-disarm request; interaction cancelled: " + ex.Message);
                ResetDisarmProcessing(mine);
            }
        }

        /// <summary>
        /// Server entry point for client requests; after decoding, the checks are shared with the
        /// host's own path in ProcessSuccessfulDisarmRequest.
        /// </summary>
        private void HandleSuccessfulDisarmRequest(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;

            ulong networkObjectId;
            try { reader.ReadValueSafe(out networkObjectId); }
            catch (Exception ex) { Logger.LogWarning($"Ignored malformed successful-disarm request from client {senderClientId.ToString()}: " + ex.Message); return; }

            ProcessSuccessfulDisarmRequest(senderClientId, networkObjectId);
        }

        /// <summary>
        /// Checks, in order: sender connected (the host's own ID is exempt), round active, mine
        /// spawned, active and not spent, requester alive and controlled, and requester within
        /// range. Each rejection sends a false result so the requester releases its prompt.
        /// </summary>
        private void ProcessSuccessfulDisarmRequest(ulong senderClientId, ulong networkObjectId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || manager.CustomMessagingManager == null) return;

            if (senderClientId != manager.LocalClientId && (manager.ConnectedClients == null || !manager.ConnectedClients.ContainsKey(senderClientId)))
            {
                Logger.LogWarning($"Rejected successful-disarm request from unconnected client {senderClientId.ToString()}.");
                return;
            }

            Landmine mine;
            // IsMineSpent reads hasExploded, which DisarmMine also sets, so a mine already
            // disarmed or exploded is rejected here.
            if (!IsGameplayReady() || !TryGetSpawnedMine(manager, networkObjectId, out mine) || mine == null || !mine.isActiveAndEnabled || IsMineSpent(mine))
            {
                Logger.LogWarning($"Rejected successful-disarm request for invalid, inactive, or already-spent Landmine NetworkObject {networkObjectId.ToString()}.");
                SendSuccessfulDisarmResult(manager, senderClientId, networkObjectId, false);
                return;
            }

            // Authority: the player object alive on the requesting client must be
            // close to this exact mine. Do not trust a device-supplied distance.
            PlayerControllerB requester = FindPlayerForClientId(manager, senderClientId);
            if (requester == null || requester.isPlayerDead || !requester.isPlayerControlled)
            {
                Logger.LogWarning($"Rejected successful-disarm request for NetworkObject {networkObjectId.ToString()} because the requesting player was not alive/controlled.");
                SendSuccessfulDisarmResult(manager, senderClientId, networkObjectId, false);
                return;
            }

            // Vertical offset is dropped, so only horizontal distance counts. Example: host radius
            // 1.0 m and a player 1.1 m away horizontally but 3 m higher gives 1.1 ≤ 1.15 and is
            // accepted; 1.2 m would be rejected.
            Vector3 offset = requester.transform.position - mine.transform.position;
            offset.y = 0f;
            float distance = offset.magnitude;
            // The host's configured radius, clamped to 0.5–1.5 m, applies to every request; the
            // client's own setting plays no part.
            float maxAllowedDistance = Mathf.Clamp(_radius.Value, MinInteractionRadius, MaxInteractionRadius);
            if (distance > maxAllowedDistance + ServerDistanceTolerance)
            {
                Logger.LogWarning($"Rejected successful-disarm request for NetworkObject {networkObjectId.ToString()}: player was {distance.ToString("0.00")}m away, beyond the host's configured {maxAllowedDistance.ToString("0.00")}m radius (plus {ServerDistanceTolerance.ToString("0.00")}m network tolerance).");
                SendSuccessfulDisarmResult(manager, senderClientId, networkObjectId, false);
                return;
            }

            // Reached only with a non-null mine, so the false branch is taken only if the apply
            // itself reports failure.
            if (!ApplySuccessfulDisarmLocally(mine))
            {
                SendSuccessfulDisarmResult(manager, senderClientId, networkObjectId, false);
                return;
            }

            // An accepted result goes to every non-host client, not just the requester, so every
            // peer disarms the same mine.
            SendSuccessfulDisarmResult(manager, senderClientId, networkObjectId, true);
            Logger.LogInfo($"Host accepted and replicated successful landmine disarm for NetworkObject {networkObjectId.ToString()} from client {senderClientId.ToString()}. Distance={distance.ToString("0.00")}m; host radius={maxAllowedDistance.ToString("0.00")}m.");
        }

        /// <summary>
        /// Client side of a result: only from the server, reading the ulong and the bool in the
        /// order SendSuccessfulDisarmResult wrote them. An accepted result disarms the mine on this
        /// client as well, raising this client's own counter.
        /// </summary>
        private void HandleSuccessfulDisarmResult(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.IsServer || senderClientId != NetworkManager.ServerClientId) return;

            ulong networkObjectId;
            bool accepted;
            try
            {
                reader.ReadValueSafe(out networkObjectId);
                reader.ReadValueSafe(out accepted);
            }
            catch (Exception ex) { Logger.LogWarning("Ignored malformed successful-disarm result: " + ex.Message); return; }

            Landmine mine;
            if (!TryGetSpawnedMine(manager, networkObjectId, out mine))
            {
                Logger.LogWarning($"Could not apply successful-disarm result because Landmine NetworkObject {networkObjectId.ToString()} was not found on this client.");
                return;
            }

            if (accepted)
            {
                ApplySuccessfulDisarmLocally(mine);
                Logger.LogDebug($"Applied host-replicated successful disarm for Landmine NetworkObject {networkObjectId.ToString()}.");
            }
            else
            {
                // A rejection only releases the Processing flag; the next scan decides again
                // whether the prompt is shown.
                ResetDisarmProcessing(mine);
                Logger.LogDebug($"Host rejected successful disarm for Landmine NetworkObject {networkObjectId.ToString()}; the interaction has been released.");
            }
        }

        /// <summary>
        /// An accepted result goes to all connected clients except the host; a rejection goes only
        /// to the requester, and only if it is a connected remote client.
        /// </summary>
        private void SendSuccessfulDisarmResult(NetworkManager manager, ulong requestingClientId, ulong networkObjectId, bool accepted)
        {
            if (manager == null || !manager.IsServer || manager.CustomMessagingManager == null) return;

            var recipients = new List<ulong>();
            try
            {
                if (accepted)
                {
                    foreach (ulong clientId in manager.ConnectedClientsIds)
                        if (clientId != manager.LocalClientId) recipients.Add(clientId);
                }
                else if (requestingClientId != manager.LocalClientId && manager.ConnectedClients != null && manager.ConnectedClients.ContainsKey(requestingClientId))
                {
                    recipients.Add(requestingClientId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not build recipient list for landmine disarm result: " + ex.Message);
                return;
            }

            // The host does not message itself, so its own rejected request is released directly
            // here.
            if (!accepted && requestingClientId == manager.LocalClientId)
            {
                // A rejected local host request must not leave its prompt locked.
                Landmine mine;
                if (TryGetSpawnedMine(manager, networkObjectId, out mine)) ResetDisarmProcessing(mine);
                return;
            }

            for (int i = 0; i < recipients.Count; i++)
            {
                ulong clientId = recipients[i];
                try
                {
                    // Sized for the ulong plus one byte for the bool.
                    using (var writer = new FastBufferWriter(sizeof(ulong) + 1, Allocator.Temp))
                    {
                        writer.WriteValueSafe(networkObjectId);
                        writer.WriteValueSafe(accepted);
                        manager.CustomMessagingManager.SendNamedMessage(SuccessfulDisarmResultMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Could not send landmine disarm result for NetworkObject {networkObjectId.ToString()} to client {clientId.ToString()}: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Applies a success once per network object ID per round: the first call disarms, disables
        /// the prompt and raises the counter; later calls only disable the prompt. An ID of 0 (no
        /// spawned NetworkObject) bypasses the set, so each such call counts.
        /// </summary>
        private bool ApplySuccessfulDisarmLocally(Landmine mine)
        {
            if (mine == null) return false;

            ulong mineNetworkObjectId = GetMineNetworkObjectId(mine);
            // The short-circuit means Add is not called for ID 0, leaving the set holding only
            // real IDs.
            bool firstApplication = mineNetworkObjectId == 0 || _successfulDisarmedNetworkIds.Add(mineNetworkObjectId);
            if (!firstApplication)
            {
                DisableInteractionForMine(mine);
                return true;
            }

            if (!IsMineSpent(mine)) DisarmMine(mine);
            DisableInteractionForMine(mine);
            _successfulDisarmsThisRound++;

            // Example: base 15% and 10 points per success after 2 successes gives 35%; after 9 it
            // would be 105%, clamped to 100%. With scaling off the base is reported unchanged.
            float effectiveChance = Mathf.Clamp(
                Mathf.Clamp(_failureChance.Value, 0f, 100f) +
                (_failureScalingEnabled.Value ? Mathf.Max(0f, _failureIncreasePerSuccess.Value) * _successfulDisarmsThisRound : 0f),
                0f,
                100f);
            Logger.LogInfo($"Landmine disarmed successfully on this peer. Successful modded disarms this moon={_successfulDisarmsThisRound.ToString()}; next failure chance={effectiveChance.ToString("0.##")}%. NetworkObject={mineNetworkObjectId.ToString()}.");
            return true;
        }

        /// <summary>
        /// Clears Processing and hides every tracked zone for this mine; afterwards
        /// RefreshInteractions treats the mine as spent and keeps the zone hidden.
        /// </summary>
        private void DisableInteractionForMine(Landmine mine)
        {
            foreach (MineInteraction tracked in _interactions.Values)
            {
                if (tracked == null || tracked.Mine != mine) continue;
                tracked.Processing = false;
                if (tracked.Trigger != null) tracked.Trigger.interactable = false;
                if (tracked.Zone != null) tracked.Zone.SetActive(false);
            }
        }

        /// <summary>
        /// Clears Processing and makes the trigger non-interactable without hiding the zone; the
        /// next scan recomputes interactable from range, so the prompt returns then if the player
        /// is still close.
        /// </summary>
        private void ResetDisarmProcessing(Landmine mine)
        {
            if (mine == null) return;
            foreach (MineInteraction tracked in _interactions.Values)
            {
                if (tracked == null || tracked.Mine != mine) continue;
                tracked.Processing = false;
                if (tracked.Trigger != null) tracked.Trigger.interactable = false;
            }
        }

        /// <summary>
        /// 0 stands for "no spawned NetworkObject" for callers such as
        /// ApplySuccessfulDisarmLocally.
        /// </summary>
        private static ulong GetMineNetworkObjectId(Landmine mine)
        {
            NetworkObject networkObject = GetMineNetworkObject(mine);
            return networkObject != null && networkObject.IsSpawned ? networkObject.NetworkObjectId : 0UL;
        }

        /// <summary>
        /// Search order: the mine's own object, then its parents, then its children including
        /// inactive ones.
        /// </summary>
        private static NetworkObject GetMineNetworkObject(Landmine mine)
        {
            if (mine == null) return null;
            NetworkObject networkObject = mine.GetComponent<NetworkObject>();
            if (networkObject == null) networkObject = mine.GetComponentInParent<NetworkObject>();
            if (networkObject == null) networkObject = mine.GetComponentInChildren<NetworkObject>(true);
            return networkObject;
        }

        /// <summary>
        /// Finds the requesting player first through the client's PlayerObject, then by scanning
        /// StartOfRound.allPlayerScripts for a matching playerClientId stored as ulong or int. Any
        /// exception yields null, which the caller treats as a rejection.
        /// </summary>
        private static PlayerControllerB FindPlayerForClientId(NetworkManager manager, ulong clientId)
        {
            try
            {
                NetworkClient networkClient;
                if (manager != null && manager.ConnectedClients != null && manager.ConnectedClients.TryGetValue(clientId, out networkClient) && networkClient != null && networkClient.PlayerObject != null)
                {
                    PlayerControllerB player = networkClient.PlayerObject.GetComponent<PlayerControllerB>();
                    if (player == null) player = networkClient.PlayerObject.GetComponentInChildren<PlayerControllerB>(true);
                    if (player != null) return player;
                }

                Type startOfRoundType = Type.GetType("StartOfRound, Assembly-CSharp");
                object startOfRound = startOfRoundType != null ? GetStaticMember(startOfRoundType, "Instance") : null;
                IEnumerable allPlayers = GetMember(startOfRound, "allPlayerScripts") as IEnumerable;
                if (allPlayers != null)
                {
                    foreach (object candidate in allPlayers)
                    {
                        PlayerControllerB player = candidate as PlayerControllerB;
                        if (player == null) continue;
                        object candidateClientId = GetMember(player, "playerClientId");
                        if (candidateClientId is ulong && (ulong)candidateClientId == clientId) return player;
                        if (candidateClientId is int && (int)candidateClientId == (long)clientId) return player;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True only when StartOfRound exists, shipHasLanded is true, inShipPhase is not true and
        /// RoundManager has a current level. A missing shipHasLanded member counts as not ready,
        /// while a missing inShipPhase is ignored; any exception also means not ready.
        /// </summary>
        private static bool IsGameplayReady()
        {
            try
            {
                Type startOfRoundType = Type.GetType("StartOfRound, Assembly-CSharp");
                object startOfRound = startOfRoundType != null ? GetStaticMember(startOfRoundType, "Instance") : null;
                if (startOfRound == null) return false;

                object shipHasLanded = GetMember(startOfRound, "shipHasLanded");
                if (!(shipHasLanded is bool) || !(bool)shipHasLanded) return false;

                object inShipPhase = GetMember(startOfRound, "inShipPhase");
                if (inShipPhase is bool && (bool)inShipPhase) return false;

                Type roundManagerType = Type.GetType("RoundManager, Assembly-CSharp");
                object roundManager = roundManagerType != null ? GetStaticMember(roundManagerType, "Instance") : null;
                return roundManager != null && GetMember(roundManager, "currentLevel") != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One scan: refresh the icon, rediscover mines when due, create zones for new mines,
        /// update each zone's position, prompt text and availability for the local player, then
        /// destroy entries for mines no longer seen.
        /// </summary>
        private void RefreshInteractions()
        {
            RefreshVanillaInteractionIconIfNeeded();

            // Computed once per scan so a remapped interact key reaches every zone's hover text
            // within one scan interval.
            string turnOffPrompt = GetTurnOffPrompt();
            if (!_modEnabled.Value)
            {
                ClearInteractions();
                return;
            }

            string currentSceneName = SceneManager.GetActiveScene().name;
            // Rediscovery happens on the first scan, on a scene change, or when the 1.25 s cache
            // expires.
            if (_cachedMines == null || currentSceneName != _lastDiscoverySceneName || Time.unscaledTime >= _nextMineDiscoveryTime)
            {
                _cachedMines = UnityEngine.Object.FindObjectsOfType<Landmine>();
                _lastDiscoverySceneName = currentSceneName;
                _nextMineDiscoveryTime = Time.unscaledTime + DiscoveryInterval;
            }

            Landmine[] mines = _cachedMines ?? Array.Empty<Landmine>();

            // Logging happens only when the scene or mine count changes, not on every scan.
            if (currentSceneName != _lastLoggedSceneName || mines.Length != _lastLoggedMineCount)
            {
                _lastLoggedSceneName = currentSceneName;
                _lastLoggedMineCount = mines.Length;
                RoundManager rm = RoundManager.Instance;
                string levelName = rm != null && rm.currentLevel != null ? rm.currentLevel.name : "<unknown>";
                Logger.LogInfo($"Spawn-safe scan in scene '{currentSceneName}' on level '{levelName}': found {mines.Length} active Landmine component(s). This mod does not register or spawn landmine prefabs.");

                foreach (Landmine mine in mines)
                    if (mine != null) Logger.LogInfo($"Detected active Landmine instance {mine.GetInstanceID().ToString()} at world position {mine.transform.position}.");
            }

            _seenMineIds.Clear();
            PlayerControllerB localPlayer = GetLocalPlayer();

            foreach (Landmine mine in mines)
            {
                // Inactive mines are not added to the seen set, so their entries are removed at
                // the end of this scan.
                if (mine == null || !mine.isActiveAndEnabled) continue;
                int id = mine.GetInstanceID();
                _seenMineIds.Add(id);

                // Spent mines stay in the seen set, so their entry is kept with its zone hidden
                // instead of being recreated.
                if (IsMineSpent(mine))
                {
                    MineInteraction spentState;
                    if (_interactions.TryGetValue(id, out spentState) && spentState != null && spentState.Zone != null)
                    {
                        if (spentState.Trigger != null) spentState.Trigger.interactable = false;
                        spentState.Zone.SetActive(false);
                    }
                    continue;
                }

                MineInteraction state;
                // An entry whose mine was destroyed is replaced by a fresh one for this ID.
                if (!_interactions.TryGetValue(id, out state) || state.Mine == null)
                {
                    state = CreateInteraction(mine);
                    _interactions[id] = state;
                }

                if (state == null || state.Zone == null || state.Trigger == null) continue;

                // With no usable local player the offset is large, so no zone is in range.
                Vector3 offset = localPlayer != null ? localPlayer.transform.position - mine.transform.position : Vector3.one * 999f;
                offset.y = 0f;
                float interactionRadius = Mathf.Clamp(_radius.Value, MinInteractionRadius, MaxInteractionRadius);
                // Availability needs a usable local player within the clamped radius, no roll in
                // progress and an unspent mine. Example: radius 1.0 m and the player 0.8 m away
                // horizontally enables the zone.
                bool inRange = localPlayer != null && offset.magnitude <= interactionRadius && !state.Processing && !IsMineSpent(mine);

                state.Trigger.interactable = inRange;
                // The zone is moved to 0.45 m above the mine on every scan, so it follows a mine
                // that moves.
                state.Zone.transform.position = mine.transform.position + Vector3.up * InteractionZoneHeight;

                if (state.Trigger.hoverIcon == null && _vanillaInteractionIcon != null)
                    state.Trigger.hoverIcon = _vanillaInteractionIcon;
                if (state.Zone.activeSelf != inRange) state.Zone.SetActive(inRange);
                // While a roll is in progress both texts show the failure warning instead of the
                // normal prompt.
                string desiredHoverTip = state.Processing ? FailureWarningText : turnOffPrompt;
                if (state.Trigger.hoverTip != desiredHoverTip)
                    state.Trigger.hoverTip = desiredHoverTip;
                string desiredHoldTip = state.Processing ? FailureWarningText : "Turning off...";
                if (state.Trigger.holdTip != desiredHoldTip)
                    state.Trigger.holdTip = desiredHoldTip;
            }

            // Stale IDs are collected first and removed afterwards, since the dictionary cannot be
            // modified while it is being enumerated.
            _staleMineIds.Clear();
            foreach (KeyValuePair<int, MineInteraction> pair in _interactions)
            {
                if (!_seenMineIds.Contains(pair.Key) || pair.Value == null || pair.Value.Mine == null)
                    _staleMineIds.Add(pair.Key);
            }
            foreach (int staleId in _staleMineIds)
            {
                StopFailureWarningBeep(_interactions[staleId]);
                if (_interactions[staleId] != null && _interactions[staleId].Zone != null)
                    UnityEngine.Object.Destroy(_interactions[staleId].Zone);
                _interactions.Remove(staleId);
            }
        }

        /// <summary>
        /// Builds one interaction zone: an inactive GameObject with a trigger sphere and a
        /// hold-type InteractTrigger whose onInteract calls TryTurnOff. The zone stays inactive
        /// until a scan finds the local player in range.
        /// </summary>
        private MineInteraction CreateInteraction(Landmine mine)
        {
            var obj = new GameObject("TurnOffLandmines_Interaction");
            EnsureNativeInteractionObject(obj);
            // Starting inactive keeps the trigger unusable until RefreshInteractions decides the
            // player is in range.
            obj.SetActive(false);

            var collider = obj.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = InteractionZoneRadius;

            // The collider/layer must exist before the InteractTrigger is added.
            // Mirror both the native InteractTrigger tag and the native
            // InteractableObject layer.
            EnsureNativeInteractionObject(obj);
            var trigger = obj.AddComponent<InteractTrigger>();
            trigger.hoverTip = GetTurnOffPrompt();
            trigger.holdTip = "Turning off...";
            // The landmine mod applies its own timing only through this
            // disposable interaction zone.
            trigger.disabledHoverTip = string.Empty;
            trigger.animationString = string.Empty;
            trigger.interactable = false;
            trigger.hoverIcon = _vanillaInteractionIcon;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = true;
            trigger.timeToHold = HoldDuration;
            trigger.timeToHoldSpeedMultiplier = 1f;
            trigger.interactCooldown = true;
            trigger.cooldownTime = 0.5f;
            trigger.triggerOnce = false;
            trigger.stopAnimationString = "SA_stopAnimation";
            trigger.animationWaitTime = 2f;
            trigger.lockPlayerPosition = false;
            trigger.disableTriggerMesh = true;
            // Each event gets a fresh instance, so the AddListener call below has an object to
            // attach to.
            trigger.holdingInteractEvent = new InteractEventFloat();
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            var state = new MineInteraction { Mine = mine, Zone = obj, Collider = collider, Trigger = trigger };
            // The lambda captures this state object, so TryTurnOff receives the entry directly;
            // whether the player argument is the local player is checked there.
            trigger.onInteract.AddListener(player => TryTurnOff(state, player));
            return state;
        }

        /// <summary>
        /// Generates the failure beep: a 1550 Hz sine pulsed ten times a second, each pulse on for
        /// 55 ms of its 100 ms period, mono at 44100 Hz for 0.7 s, roughly 30870 samples.
        /// </summary>
        private AudioClip CreateFailureWarningBeepClip()
        {
            const int sampleRate = 44100;
            const float warningToneFrequency = 1550f;
            const float warningPulseRate = 10f;
            const float warningDuration = 0.7f;
            const float warningPeakAmplitude = 0.32f;
            const float warningPeriod = 1f / warningPulseRate;
            const float warningOnDuration = 0.055f;
            const float warningEdgeDuration = 0.003f;
            int warningSampleCount = Mathf.CeilToInt(sampleRate * warningDuration);
            float[] warningSamples = new float[warningSampleCount];
            for (int i = 0; i < warningSampleCount; i++)
            {
                float time = i / (float)sampleRate;
                float phase = time % warningPeriod;
                // Samples outside the 55 ms on-window stay 0, which produces the gap between
                // pulses.
                if (phase >= warningOnDuration) continue;

                // Slight short attack/release avoids a harsh click at each rapid pulse.
                float gate = Mathf.Clamp01(Mathf.Min(phase / warningEdgeDuration, (warningOnDuration - phase) / warningEdgeDuration));
                warningSamples[i] = Mathf.Sin(2f * Mathf.PI * warningToneFrequency * time) * warningPeakAmplitude * gate;
            }

            // One channel, not streamed; the whole sample array is written in one SetData call
            // starting at offset 0.
            AudioClip clip = AudioClip.Create("TurnOffLandmines_FailureWarningBeep", warningSampleCount, 1, sampleRate, false);
            if (clip == null) return null;
            clip.SetData(warningSamples, 0);
            return clip;
        }

        /// <summary>
        /// Creates the shared clip on first use, then stops any beep already on this state and
        /// plays a new 3D one at the mine. If the clip cannot be created, only the beep is skipped;
        /// the caller's text warning and explosion continue.
        /// </summary>
        private void StartFailureWarningBeep(MineInteraction state)
        {
            if (state == null || state.Mine == null) return;

            if (_failureWarningBeepClip == null)
            {
                try
                {
                    _failureWarningBeepClip = CreateFailureWarningBeepClip();
                    if (_failureWarningBeepClip == null)
                    {
                        Logger.LogWarning("Could not create the landmine failure warning beep; text warning and explosion path will still run.");
                        return;
                    }
                    Logger.LogDebug("Created the landmine failure warning beep lazily after a failed disarm.");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Could not create the landmine failure warning beep; text warning and explosion path will still run: " + ex.Message);
                    return;
                }
            }

            try
            {
                StopFailureWarningBeep(state);

                var audioObject = new GameObject("TurnOffLandmines_FailureWarningAudio");
                // Parented to the mine 0.35 m above it, so the sound follows the mine and goes
                // away with it.
                audioObject.transform.SetParent(state.Mine.transform, false);
                audioObject.transform.localPosition = Vector3.up * 0.35f;

                var source = audioObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.clip = _failureWarningBeepClip;
                source.volume = 0.85f;
                source.pitch = 1f;
                source.spatialBlend = 1f; // Fully 3D at the mine.
                source.dopplerLevel = 0f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 1f;
                source.maxDistance = 20f;

                state.WarningAudioObject = audioObject;
                state.WarningAudioSource = source;
                source.Play();
                // The timer removes the audio object 0.1 s after the clip ends, even if
                // StopFailureWarningBeep is never called.
                UnityEngine.Object.Destroy(audioObject, _failureWarningBeepClip.length + 0.1f);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not start the landmine failure warning beep: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops and destroys the state's current beep and clears both references so later checks
        /// do not reuse destroyed objects.
        /// </summary>
        private void StopFailureWarningBeep(MineInteraction state)
        {
            if (state == null) return;
            if (state.WarningAudioSource != null) state.WarningAudioSource.Stop();
            if (state.WarningAudioObject != null) UnityEngine.Object.Destroy(state.WarningAudioObject);
            state.WarningAudioSource = null;
            state.WarningAudioObject = null;
        }

        /// <summary>
        /// Runs when the hold completes. It ignores calls while disabled, while already processing,
        /// for a spent mine, or from anyone but the local player, then rolls once.
        /// </summary>
        private void TryTurnOff(MineInteraction state, PlayerControllerB player)
        {
            if (!_modEnabled.Value || state == null || state.Mine == null || state.Processing || player == null || player != GetLocalPlayer() || IsMineSpent(state.Mine)) return;

            // Processing is set before the roll, so repeated interactions cannot start a second
            // roll on this mine.
            state.Processing = true;
            state.Trigger.interactable = false;

            float configuredChance = Mathf.Clamp(_failureChance.Value, 0f, 100f);
            float activeFailureChance = configuredChance;
            if (_failureScalingEnabled.Value)
            {
                float increasePerSuccess = Mathf.Max(0f, _failureIncreasePerSuccess.Value);
                // Example: base 15, 10 per success and 3 successes this round give 45% for this
                // roll.
                activeFailureChance = Mathf.Clamp(configuredChance + increasePerSuccess * _successfulDisarmsThisRound, 0f, 100f);
            }

            Logger.LogDebug($"Landmine disarm roll: active failure chance={activeFailureChance.ToString("0.##")}%, base={configuredChance.ToString("0.##")}%, successful modded disarms this moon={_successfulDisarmsThisRound.ToString()}, scaling={_failureScalingEnabled.Value}.");
            // Random.Range(0, 100) below the chance fails the disarm: at 45%, a roll of 44.9 fails
            // and 45.0 succeeds. A 0% chance or disabled failure always goes to the success path.
            if (_failureEnabled.Value && activeFailureChance > 0f && UnityEngine.Random.Range(0f, 100f) < activeFailureChance)
            {
                state.Trigger.hoverTip = FailureWarningText;
                state.Trigger.holdTip = FailureWarningText;
                HUDManager.Instance?.DisplayTip(FailureWarningText, string.Empty, true, false, "LC_Tip1");
                StartFailureWarningBeep(state);
                // The beep plays locally first; the network request only spreads it to other
                // peers.
                SendFailureWarningRequest(state.Mine);

                Logger.LogWarning($"Landmine turn-off attempt failed; local warning started, network relay requested, and explosion scheduled in {ExplosionDelay.ToString("0.0")} seconds.");
                StartCoroutine(ExplodeAfterDelay(state, ExplosionDelay));
                return;
            }

            RequestSuccessfulDisarm(state);
        }

        /// <summary>
        /// Waits the same 0.7 s as the beep in real time, then tries the mine's explosion methods
        /// in order, each tried only if the previous one was not called successfully. The finally
        /// block stops the beep and hides the zone whichever path runs.
        /// </summary>
        private IEnumerator ExplodeAfterDelay(MineInteraction state, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            // The mine was destroyed during the wait, so only the beep is cleaned up.
            if (state == null || state.Mine == null)
            {
                StopFailureWarningBeep(state);
                yield break;
            }

            try
            {
                var mine = state.Mine;
                bool exploded = false;

                // Some game versions merely play the mine animation for non-server
                // callers. Always request the server implementation first; only fall
                // back to local calls if it is absent.
                bool hasServerExplosion = HasZeroArgumentMethod(mine, "ExplodeMineServerRpc");
                if (hasServerExplosion) InvokeMineMethod(mine, "SetOffMineAnimation");
                if (hasServerExplosion)
                {
                    // SetMember does nothing if sendingExplosionRPC is missing or is not a bool,
                    // so the RPC is still called in that case.
                    SetMember(mine, "sendingExplosionRPC", true);
                    exploded = InvokeMineMethod(mine, "ExplodeMineServerRpc");
                }

                // InvokeMineMethod returns false when a method is missing or throws, which is what
                // lets these fallbacks run.
                if (!exploded) exploded = InvokeMineMethod(mine, "ExplodeMine");
                if (!exploded) exploded = InvokeMineMethod(mine, "TriggerMineOnLocalClientByExiting");

                if (exploded) Logger.LogInfo($"Invoked the landmine failure explosion path after {delay.ToString("0.0")} seconds. Instance={mine.GetInstanceID().ToString()}.");
                if (!exploded)
                {
                    // Reaching here means no explosion method ran; calling the animation alone is
                    // logged as an error because the explosion is not confirmed.
                    bool animationInvoked = InvokeMineMethod(mine, "SetOffMineAnimation");
                    Logger.LogError(animationInvoked
                        ? "Only the mine animation method was available; a server explosion method could not be called. The explosion could not be confirmed."
                        : "Could not find a supported mine explosion method. The failure warning was shown, but the explosion could not be triggered.");
                }

                if (state.Zone != null) state.Zone.SetActive(false);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to trigger landmine explosion after disarm failure: " + ex);
            }
            finally
            {
                StopFailureWarningBeep(state);
                if (state != null && state.Zone != null) state.Zone.SetActive(false);
            }
        }

        /// <summary>
        /// Disarms this peer's copy of the mine: stops its animator, marks it as exploded so
        /// IsMineSpent and the host check treat it as finished, calls ToggleMine(false) and clears
        /// mineActivated.
        /// </summary>
        private void DisarmMine(Landmine mine)
        {
            if (mine == null) return;
            Animator animator = GetMember(mine, "mineAnimator") as Animator;
            if (animator != null) animator.enabled = false;
            // Prevent the rigged-mine/local-exit route from treating it as active.
            SetMember(mine, "hasExploded", true);
            bool toggled = InvokeMineMethod(mine, "ToggleMine", false);
            SetMember(mine, "mineActivated", false);

            // ToggleMine is the game's own deactivation path. If it is missing,
            // the fallback below still makes this copy of the mine safe.
            if (!toggled)
            {
                // The fallback disables every collider on the mine and its children, including
                // inactive ones, so nothing on it can be stepped on.
                foreach (Collider collider in mine.GetComponentsInChildren<Collider>(true))
                    if (collider != null) collider.enabled = false;
                Logger.LogWarning("ToggleMine(false) was unavailable; used the local safety fallback for this landmine.");
            }
        }

        /// <summary>
        /// Matches only a parameterless instance method, public or not; an overload with parameters
        /// does not count.
        /// </summary>
        private static bool HasZeroArgumentMethod(Landmine mine, string name)
        {
            if (mine == null) return false;
            return mine.GetType().GetMethod(
                name,
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null) != null;
        }

        /// <summary>
        /// True means a parameterless method was found and returned without throwing; exceptions
        /// from the call are swallowed and reported as false.
        /// </summary>
        private static bool InvokeMineMethod(Landmine mine, string name)
        {
            if (mine == null) return false;
            MethodInfo method = mine.GetType().GetMethod(
                name,
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null);
            if (method == null) return false;

            try
            {
                method.Invoke(mine, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same lookup as the parameterless version but for an exact single bool parameter.
        /// </summary>
        private static bool InvokeMineMethod(Landmine mine, string name, bool argument)
        {
            if (mine == null) return false;
            MethodInfo method = mine.GetType().GetMethod(
                name,
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(bool) },
                null);
            if (method == null) return false;

            try
            {
                method.Invoke(mine, new object[] { argument });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A null mine counts as spent; a missing or non-bool hasExploded counts as not spent.
        /// </summary>
        private static bool IsMineSpent(Landmine mine)
        {
            if (mine == null) return true;
            object hasExploded = GetMember(mine, "hasExploded");
            return hasExploded is bool && (bool)hasExploded;
        }

        /// <summary>
        /// Returns null while the local player is dead, not controlled, typing in chat or using the
        /// terminal, which both hides every zone and makes TryTurnOff ignore the call.
        /// </summary>
        private static PlayerControllerB GetLocalPlayer()
        {
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            PlayerControllerB player = networkManager != null ? networkManager.localPlayerController : null;
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu)
                return null;
            return player;
        }

        /// <summary>
        /// Fields are tried before properties. A missing member and a member holding null both
        /// return null, and callers cannot tell them apart.
        /// </summary>
        private static object GetMember(object instance, string name)
        {
            if (instance == null) return null;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo field = instance.GetType().GetField(name, flags);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = instance.GetType().GetProperty(name, flags);
            return property != null ? property.GetValue(instance, null) : null;
        }

        /// <summary>
        /// Writes only when the value fits the member's type, so a boxed bool is accepted for a
        /// bool field; a missing member, read-only property or failing set is ignored silently.
        /// </summary>
        private static void SetMember(object instance, string name, object value)
        {
            if (instance == null) return;

            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo field = instance.GetType().GetField(name, flags);
            if (field != null && (value == null || field.FieldType.IsInstanceOfType(value)))
            {
                try { field.SetValue(instance, value); }
                catch { }
                return;
            }

            PropertyInfo property = instance.GetType().GetProperty(name, flags);
            if (property != null && property.CanWrite && (value == null || property.PropertyType.IsInstanceOfType(value)))
            {
                try { property.SetValue(instance, value, null); }
                catch { }
            }
        }

        /// <summary>
        /// Builds the hover text from the current interact binding; it is called on each scan and
        /// when a zone is created, so remapping updates the prompt without recreating zones.
        /// </summary>
        private string GetTurnOffPrompt()
        {
            // Ask Unity's Input System for the player's remappable "Interact"
            // action. Render it with the game's own square-bracket style:
            // [E] or [MB 1].
            string bindingName = GetInteractBindingDisplayName();
            if (string.IsNullOrWhiteSpace(bindingName))
                bindingName = "E"; // Startup fallback before the settings object exists.

            // Normalize so the final text always has exactly one open and one
            // close bracket.
            bindingName = bindingName.Trim().Trim('[', ']');
            // Example: a display string of "[E]" is trimmed to "E" and rendered as "Turn off :
            // [E]".
            return $"Turn off : [{bindingName}]";
        }

        /// <summary>
        /// Walks IngamePlayerSettings to the input actions by reflection; any missing step, empty
        /// result or exception yields "E".
        /// </summary>
        private string GetInteractBindingDisplayName()
        {
            try
            {
                Type settingsType = Type.GetType("IngamePlayerSettings, Assembly-CSharp");
                if (settingsType == null) return "E";

                object settings = GetStaticMember(settingsType, "Instance");
                if (settings == null) return "E";

                // IngamePlayerSettings.playerInput -> PlayerInput.actions asset.
                object playerInput = GetMember(settings, "playerInput");
                InputActionAsset actions = GetMember(playerInput, "actions") as InputActionAsset;
                if (actions == null) return "E";

                // The unqualified name is tried before the map-qualified one.
                InputAction interact = actions.FindAction("Interact", false)
                    ?? actions.FindAction("Movement/Interact", false);
                if (interact == null) return "E";

                // Prefer the binding that most recently caused this action.
                int bindingIndex = -1;
                // The binding of the control that last drove the action is preferred when one is
                // known.
                if (interact.activeControl != null)
                    bindingIndex = interact.GetBindingIndexForControl(interact.activeControl);

                if (bindingIndex < 0)
                {
                    // Gamepad is preferred when one exists and either there is no keyboard or the
                    // gamepad updated more recently.
                    bool preferGamepad = Gamepad.current != null
                        && (Keyboard.current == null
                            || Gamepad.current.lastUpdateTime > Keyboard.current.lastUpdateTime);

                    for (int i = 0; i < interact.bindings.Count; i++)
                    {
                        // effectivePath includes any user override, and the raw path is used only
                        // when it is null. The first binding whose path names the preferred device
                        // wins.
                        string path = interact.bindings[i].effectivePath ?? interact.bindings[i].path ?? string.Empty;
                        if (preferGamepad && path.IndexOf("<Gamepad>/", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            bindingIndex = i;
                            break;
                        }
                        if (!preferGamepad && path.IndexOf("<Keyboard>/", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            bindingIndex = i;
                            break;
                        }
                    }
                }

                // With no matching binding, the display string of the whole action is used.
                string name = bindingIndex >= 0
                    ? interact.GetBindingDisplayString(bindingIndex)
                    : interact.GetBindingDisplayString();

                return string.IsNullOrWhiteSpace(name) ? "E" : name;
            }
            catch
            {
                return "E";
            }
        }

        /// <summary>
        /// Resolves static singletons such as Instance by name, fields before properties; callers
        /// pass a non-null type.
        /// </summary>
        private static object GetStaticMember(Type type, string name)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo field = type.GetField(name, flags);
            if (field != null) return field.GetValue(null);
            PropertyInfo property = type.GetProperty(name, flags);
            return property != null ? property.GetValue(null, null) : null;
        }

        /// <summary>
        /// Stops once an icon is found; otherwise rescans all triggers at most once per second. A
        /// trigger whose tip mentions "open" or "door" is preferred, then any trigger with an icon,
        /// skipping this plugin's own zones.
        /// </summary>
        private void RefreshVanillaInteractionIconIfNeeded()
        {
            if (_vanillaInteractionIcon != null || Time.unscaledTime < _nextIconScanTime) return;
            _nextIconScanTime = Time.unscaledTime + 1f;

            InteractTrigger[] triggers = FindObjectsOfType<InteractTrigger>();
            for (int i = 0; i < triggers.Length; i++)
            {
                InteractTrigger t = triggers[i];
                if (t == null || t.hoverIcon == null || t.gameObject.name == "TurnOffLandmines_Interaction") continue;
                string tip = t.hoverTip ?? string.Empty;
                if (tip.IndexOf("open", StringComparison.OrdinalIgnoreCase) >= 0
                    || tip.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ApplyVanillaInteractionStyle(t);
                    break;
                }
            }

            if (_vanillaInteractionIcon == null)
            {
                for (int i = 0; i < triggers.Length; i++)
                {
                    InteractTrigger t = triggers[i];
                    if (t != null && t.hoverIcon != null && t.gameObject.name != "TurnOffLandmines_Interaction")
                    {
                        ApplyVanillaInteractionStyle(t);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the source trigger's icon and layer and applies the icon and tag/layer setup to
        /// every existing zone, so zones made before the icon was found get it too.
        /// </summary>
        private void ApplyVanillaInteractionStyle(InteractTrigger source)
        {
            if (source == null || source.hoverIcon == null) return;
            _vanillaInteractionIcon = source.hoverIcon;
            _vanillaInteractionLayer = source.gameObject.layer;

            foreach (MineInteraction state in _interactions.Values)
            {
                if (state == null || state.Zone == null || state.Trigger == null) continue;
                EnsureNativeInteractionObject(state.Zone);
                state.Trigger.hoverIcon = _vanillaInteractionIcon;
            }
        }

        /// <summary>
        /// Gives a zone the tag, layer and trigger collider that interaction objects use. Assigning
        /// an undefined tag throws in Unity, so that is logged instead. The layer comes from
        /// "InteractableObject", then "Interactable", then the stored vanilla layer; otherwise it
        /// is left unchanged.
        /// </summary>
        private void EnsureNativeInteractionObject(GameObject obj)
        {
            if (obj == null) return;
            try
            {
                if (!string.Equals(obj.tag, "InteractTrigger", StringComparison.Ordinal))
                    obj.tag = "InteractTrigger";
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not assign the InteractTrigger tag to interaction zone: " + ex.Message);
            }

            int interactableLayer = LayerMask.NameToLayer("InteractableObject");
            if (interactableLayer < 0) interactableLayer = LayerMask.NameToLayer("Interactable");
            if (interactableLayer >= 0) obj.layer = interactableLayer;
            else if (_vanillaInteractionLayer >= 0) obj.layer = _vanillaInteractionLayer;

            // On the first call during zone creation there is no collider yet; the second call
            // marks the added sphere as a trigger.
            Collider collider = obj.GetComponent<Collider>();
            if (collider != null) collider.isTrigger = true;
        }

        /// <summary>
        /// Stops every beep and destroys every zone before emptying the table, so no zone outlives
        /// its entry.
        /// </summary>
        private void ClearInteractions()
        {
            foreach (MineInteraction state in _interactions.Values)
            {
                StopFailureWarningBeep(state);
                if (state != null && state.Zone != null) UnityEngine.Object.Destroy(state.Zone);
            }
            _interactions.Clear();
        }

        /// <summary>
        /// Stops the loop first so no scan recreates zones during teardown, then removes the
        /// network handlers, destroys the zones and finally the shared beep clip.
        /// </summary>
        private void OnDestroy()
        {
            if (_maintenanceCoroutine != null)
            {
                StopCoroutine(_maintenanceCoroutine);
                _maintenanceCoroutine = null;
            }

            _cachedMines = null;
            UnregisterNetworkMessageHandlers();
            ClearInteractions();
            if (_failureWarningBeepClip != null) UnityEngine.Object.Destroy(_failureWarningBeepClip);
            _failureWarningBeepClip = null;
        }

        /// <summary>
        /// Per-mine interaction state owned by the _interactions table. The warning audio fields
        /// point at the current beep, which its destroy timer may already have removed.
        /// </summary>
        private sealed class MineInteraction
        {
            public Landmine Mine;
            public GameObject Zone;
            public SphereCollider Collider;
            public InteractTrigger Trigger;
            /// <summary>
            /// True from the start of a roll until a result, rejection or local apply releases it;
            /// while set, the zone is not interactable and shows the failure text.
            /// </summary>
            public bool Processing;
            public GameObject WarningAudioObject;
            public AudioSource WarningAudioSource;
        }
    }
}
