// Stand-in for Lethal Company's own types (the game's Assembly-CSharp): the round, the level and its spawn
// table, hazard spawners, time of day, the HUD, interact triggers, player settings, the local player and the
// landmine. Not the game: only the members Turn Off Landmines and its example reach, and each singleton's
// Instance is set in its Awake. The landmine's explosion and the HUD print what a player would see.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public sealed class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public bool shipHasLanded;
    public bool inShipPhase = true;

    private void Awake() => Instance = this;
}

public sealed class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;

    private void Awake() => Instance = this;

    // Places each hazard whose curve is positive now on the spawners that list it, in turn.
    public void SpawnMapObjects()
    {
        if (currentLevel == null) return;
        RandomMapObject[] spawners = FindObjectsOfType<RandomMapObject>();
        foreach (SpawnableMapObject spawnable in currentLevel.spawnableMapObjects)
        {
            int count = (int)spawnable.numberToSpawn.Evaluate(TimeOfDay.Instance.normalizedTimeOfDay);
            List<RandomMapObject> places = spawners.Where(s => s.spawnablePrefabs.Contains(spawnable.prefabToSpawn)).ToList();
            for (int i = 0; i < count && places.Count > 0; i++)
            {
                GameObject spawned = Instantiate(spawnable.prefabToSpawn);
                spawned.transform.position = places[i % places.Count].transform.position;
                spawned.GetComponent<NetworkObject>()?.Spawn(true);
                Console.WriteLine($"[Game] RoundManager spawned {spawnable.prefabToSpawn.name} at {spawned.transform.position} on '{places[i % places.Count].gameObject.name}'");
            }
        }
    }
}

public sealed class SelectableLevel : ScriptableObject
{
    public SpawnableMapObject[] spawnableMapObjects;
}

[Serializable]
public sealed class SpawnableMapObject
{
    public GameObject prefabToSpawn;
    public AnimationCurve numberToSpawn;
}

public sealed class RandomMapObject : MonoBehaviour
{
    public List<GameObject> spawnablePrefabs = new List<GameObject>();
}

public sealed class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay;

    private void Awake() => Instance = this;
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public sealed class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    private void Awake() => Instance = this;

    /// <summary>
    /// In this stub the tip is only printed to the console, unlike the game, which shows it on the
    /// HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"[HUD] {(isWarning ? "warning tip" : "tip")}: {headerText} {bodyText}".TrimEnd());
}

public sealed class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    private void Awake() => Instance = this;
}

[Serializable]
public sealed class InteractEvent : UnityEvent<PlayerControllerB> { }

[Serializable]
public sealed class InteractEventFloat : UnityEvent<float> { }

public sealed class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
    public string holdTip;
    public string disabledHoverTip;
    public Sprite hoverIcon;
    public bool interactable = true;
    public bool oneHandedItemAllowed;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown;
    public float cooldownTime;
    public bool triggerOnce;
    public string animationString;
    public string stopAnimationString;
    public float animationWaitTime;
    public bool lockPlayerPosition;
    public bool disableTriggerMesh;
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();

    // The player has held Interact on this trigger for timeToHold.
    public void Interact(Transform playerTransform)
    {
        if (interactable) onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

public sealed class Landmine : MonoBehaviour
{
    public Animator mineAnimator;
    public bool mineActivated = true;
    public bool hasExploded;
    public bool sendingExplosionRPC;

    private void Awake() => mineAnimator = GetComponent<Animator>();

    public void ToggleMine(bool enabled)
    {
        mineActivated = enabled;
        Console.WriteLine($"[Game] Landmine at {transform.position} turned {(enabled ? "on" : "off")}");
    }

    public void SetOffMineAnimation() => hasExploded = true;

    /// <summary>
    /// In this stub this is a plain method that marks the mine exploded and prints at once. Unlike
    /// a Netcode server RPC, a call from a client is not sent to the server to run there.
    /// </summary>
    public void ExplodeMineServerRpc()
    {
        hasExploded = true;
        Console.WriteLine($"[Game] Landmine at {transform.position} EXPLODES");
    }
}

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isTypingChat;
        public bool inTerminalMenu;
    }
}
