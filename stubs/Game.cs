// Stand-in for the game itself (its classes in the global namespace and GameNetcodeStuff): the
// fields the plugin reads and writes, Instance set when an object wakes, and the little the game
// does that the plugin relies on: the lever's landing and leaving, the day's clock, the HUD, the
// doors, spawning, damage and death. No network, no physics, no AI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity }

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

[Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

// Copied whole with the level; nothing reads inside them.
[Serializable]
public class SpawnableMapObject { }

[Serializable]
public class SpawnableOutsideObjectWithRarity { }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public string riskLevel;
    public string LevelDescription;
    public GameObject planetPrefab;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool spawnEnemiesAndScrap;
    public bool planetHasTime;
    public float DaySpeedMultiplier = 1f;
    public List<SpawnableEnemyWithRarity> Enemies;
    public List<SpawnableEnemyWithRarity> OutsideEnemies;
    public List<SpawnableEnemyWithRarity> DaytimeEnemies;
    public AnimationCurve enemySpawnChanceThroughoutDay;
    public AnimationCurve outsideEnemySpawnChanceThroughDay;
    public AnimationCurve daytimeEnemySpawnChanceThroughDay;
    public List<SpawnableItemWithRarity> spawnableScrap;
    public int minScrap;
    public int maxScrap;
    public SpawnableMapObject[] spawnableMapObjects;
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects;
    public int maxEnemyPowerCount;
    public int maxOutsideEnemyPowerCount;
    public int maxDaytimeEnemyPowerCount;
}

public class StartOfRound : NetworkBehaviour
{
    const float Descent = 5f;
    const float Ascent = 5f;

    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool allowLocalPlayerDeath = true;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Collider shipInnerRoomBounds;
    public Collider shipBounds;
    public Transform elevatorTransform;
    public Transform shipDoorNode;
    public Transform middleOfShipNode;
    public Transform outsideShipSpawnPosition;
    public Transform groundOutsideShipSpawnPosition;
    public TextMeshProUGUI screenLevelDescription;

    void Awake() => Instance = this;

    // The lobby's own set-up is the host's here; kept out of line so a patch always reaches it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    // The game's weather roll is not stood in for: each level keeps the weather it has.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather(int connectedPlayersOnServer = 0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapScreenInfoToCurrentLevel() =>
        screenLevelDescription.text = $"Orbiting: {currentLevel.PlanetName}\nWeather: {currentLevel.currentWeather}\n{currentLevel.LevelDescription}";

    /// <summary>
    /// First throws if no level has the id; newGroupCreditsAmount is ignored here, while in the
    /// game this call also sets the terminal's group credits to it.
    /// </summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount) =>
        currentLevel = levels.First(l => l.levelID == levelID);

    // The level's scene loads; after the descent the ship is down and the day's clock runs.
    internal IEnumerator Land()
    {
        SceneManager.LoadScene(currentLevel.sceneName);
        yield return new WaitForSeconds(Descent);
        shipHasLanded = true;
        inShipPhase = false;
        TimeOfDay.Instance.currentDayTime = 0f;
        TimeOfDay.Instance.currentDayTimeStarted = true;
    }

    internal IEnumerator Leave()
    {
        shipIsLeaving = true;
        TimeOfDay.Instance.currentDayTimeStarted = false;
        yield return new WaitForSeconds(Ascent);
        SceneManager.UnloadScene(currentLevel.sceneName);
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public bool leverHasBeenPulled;

    public void LeverAnimation() => leverHasBeenPulled = !leverHasBeenPulled;

    // In orbit the ship lands on the current level; landed, it leaves.
    public void PullLever()
    {
        StartOfRound start = StartOfRound.Instance;
        if (start.inShipPhase)
            start.StartCoroutine(start.Land());
        else if (start.shipHasLanded && !start.shipIsLeaving)
            start.StartCoroutine(start.Leave());
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public float currentDayTime;
    public bool currentDayTimeStarted;
    public float totalTime = 1080f;
    public int numberOfHours = 18;
    public float globalTimeSpeedMultiplier = 1f;
    public float normalizedTimeOfDay;
    public Animator sunAnimator;

    void Awake() => Instance = this;

    /// <summary>
    /// Only currentDayTime moves, capped at totalTime (1080 by default); normalizedTimeOfDay is
    /// never set here, whereas the game's clock also sets it to currentDayTime / totalTime each
    /// frame.
    /// </summary>
    void Update()
    {
        if (currentDayTimeStarted)
            currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI clockNumber;
    public bool clockVisible = true;
    public string tipHeader;
    public string tipBody;
    public bool tipIsWarning;

    void Awake() => Instance = this;

    /// <summary>
    /// useSave and prefsKey are ignored, so every call shows the tip; in the game useSave shows a
    /// tip only once, remembered under prefsKey.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tipHeader = headerText;
        tipBody = bodyText;
        tipIsWarning = isWarning;
    }

    public void SetClockVisible(bool visible) => clockVisible = visible;

    // The day starts at six in the morning and runs numberOfHours.
    public string SetClock(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        int minutes = 360 + (int)(timeNormalized * 60f * numberOfHours);
        int hour = minutes / 60 % 24;
        clockNumber.text = $"{(hour % 12 == 0 ? 12 : hour % 12)}:{minutes % 60:00}{(createNewLine ? "\n" : " ")}{(hour < 12 ? "AM" : "PM")}";
        return clockNumber.text;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public RuntimeDungeon dungeonGenerator;
    public bool dungeonCompletedGenerating;
    public List<EnemyAI> SpawnedEnemies = new();

    void Awake() => Instance = this;

    // Places the type's enemy, of its prefab's kind, and counts it spawned.
    public void SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // enemyNumber is ignored and a null enemyType throws on its first read; the game instead
        // uses enemyNumber as the index into the current level's Enemies when no type is given. A
        // fresh object gets only the prefab's EnemyAI type, nothing else of the prefab.
        EnemyAI kind = enemyType.enemyPrefab == null ? null : enemyType.enemyPrefab.GetComponent<EnemyAI>();
        var enemy = (EnemyAI)new GameObject(enemyType.enemyName).AddComponent(kind == null ? typeof(EnemyAI) : kind.GetType());
        enemy.transform.SetPositionAndRotation(spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        enemy.enemyType = enemyType;
        enemy.isOutside = enemyType.isOutsideEnemy;
        SpawnedEnemies.Add(enemy);
    }

    // The nest goes on an outside AI node drawn from the given seed.
    public void SpawnNestObjectForOutsideEnemy(EnemyType enemyType, System.Random randomSeed)
    {
        GameObject[] nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (nodes.Length == 0 || enemyType.nestSpawnPrefab == null)
            return;
        var nest = new GameObject(enemyType.nestSpawnPrefab.name);
        nest.transform.position = nodes[randomSeed.Next(nodes.Length)].transform.position;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public int saveFileNum;

    void Awake() => Instance = this;
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits;

    // The terminal's last pass over a page's text; kept out of line so a patch always reaches it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText) => modifiedDisplayText;
}

public class PreInitSceneScript : MonoBehaviour
{
    public bool? chosenOnline;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    public void ChooseLaunchOption(bool online) => chosenOnline = online;
}

public class MenuManager : MonoBehaviour
{
    public GameObject HostSettingsScreen;
    public bool lobbyPublic = true;
    public bool hostConfirmed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    public void ClickHostButton() => HostSettingsScreen.SetActive(true);
    public void LAN_HostSetLocal() => lobbyPublic = false;
    public void ConfirmHostButton() => hostConfirmed = true;
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip;
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool interactable;
    public bool oneHandedItemAllowed;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold;
    public float timeToHoldSpeedMultiplier;
    public bool interactCooldown;
    public float cooldownTime;
    public InteractEvent onInteract;
    public InteractEvent onInteractEarly;
    public InteractEvent onInteractEarlyOtherClients;
    public InteractEvent onStopInteract;
    public InteractEvent onCancelAnimation;
    public InteractEventFloat holdingInteractEvent;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public AudioSource entrancePointAudio;
    public int audioReverbPreset;

    // The local player comes out at the door with the same id on the other side.
    public void TeleportPlayer()
    {
        EntranceTeleport other = FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        if (other == null || other.entrancePoint == null || player == null)
            return;
        player.TeleportPlayer(other.entrancePoint.position);
        player.isInsideFactory = isEntranceToBuilding;
    }
}

// The game's release of a wading player; no physics here, so nothing to release.
public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
    public bool isInsideWater;
    public float movementHinderance;
    public float sinkingSpeedMultiplier;
    public int audioClipIndex;

    void OnTriggerExit(Collider other) => OnExit(other);

    public void OnExit(Collider other) { }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int maxRange;
    public int minRange;
    public bool requiresLineOfSight;
    public int creatureScanID;
    public int nodeType;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
    public bool requireNestObjectsToSpawn;
    public GameObject nestSpawnPrefab;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isOutside;
}

public class RadMechAI : EnemyAI { }

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
}

public class ItemGroup : ScriptableObject { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isInFactory;
    public bool isHeld;
}

public class KeyItem : GrabbableObject { }

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
}

public class EnemyVent : NetworkBehaviour
{
    public Transform floorNode;
}

public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public ItemGroup spawnableItems;
    public float itemSpawnRange;
}

[Serializable]
public class switchToAudio { }

public class AudioReverbTrigger : NetworkBehaviour
{
    public switchToAudio[] audioChanges;
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public CharacterController thisController;
        public Transform thisPlayerBody;
        public Camera gameplayCamera;
        public PlayerControllerB spectatedPlayerScript;
        public int health = 100;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isUnderwater;
        public Collider underwaterCollider;
        public int isMovementHindered;
        public float hinderedMultiplier = 1f;
        public Vector3 externalForces;

        /// <summary>
        /// Only the position is set; withRotation and rot are ignored, while the game also turns
        /// the player to rot when withRotation is set.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) =>
            transform.position = pos;

        // No falling here, so there is no fall to reset.
        public void ResetFallGravity() { }

        // Health runs down to zero, and zero kills where death is allowed.
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead)
                return;
            health = Math.Max(0, health - damageNumber);
            if (health == 0)
                KillPlayer(force, true, causeOfDeath);
        }

        /// <summary>
        /// bodyVelocity, spawnBody and causeOfDeath are ignored here, so no body is left; the game
        /// spawns the dead body when spawnBody is set.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead || !StartOfRound.Instance.allowLocalPlayerDeath)
                return;
            isPlayerDead = true;
            health = 0;
        }
    }
}
