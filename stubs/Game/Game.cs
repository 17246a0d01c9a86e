// Stand-in for the game's own types (Assembly-CSharp): the round, the players, the HUD, items and
// the scene markers the mod reads. Each holds only the members the mod uses, with plain bodies
// that do the state changes the mod relies on. Methods the mod patches with Harmony are kept out
// of inlining so the patches fire.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public enum CauseOfDeath { Unknown }
public enum DayMode { Dawn, Noon, Sundown, Midnight }

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }
public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName = "";
    public bool requiresBattery, isScrap, itemSpawnsOnGround, canBeInspected, canBeGrabbedBeforeGameStart, holdButtonUse, syncUseFunction, twoHandedAnimation, disableHandsOnWall;
    public float weight = 1, verticalOffset, floorYOffset;
    public int minValue, maxValue;
    public GameObject spawnPrefab;
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public string grabAnim = "";
    public string[] toolTips = new string[0];
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public Sprite itemIcon;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "", subText = "";
    public int nodeType, minRange, maxRange, scrapValue;
}

public class RandomScrapSpawn : MonoBehaviour { }
public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }
public class EnemyAI : NetworkBehaviour { public bool isEnemyDead, isOutside; }
public class InteractTrigger : MonoBehaviour
{
    public bool isLadder;
    public Transform ladderHorizontalPosition, bottomOfLadderPosition, topOfLadderPosition;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public DayMode dayMode;
    void Awake() => Instance = this;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    /// Moves the local player to the paired entrance's point, the one with the same id on the other side.
    public void TeleportPlayer()
    {
        var other = FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (other == null || player == null || other.entrancePoint == null) return;
        player.TeleportPlayer(other.entrancePoint.position);
        player.isInsideFactory = isEntranceToBuilding;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isInFactory, isHeld, isPocketed, isBeingUsed;
    public Rigidbody propBody;
    public MeshRenderer mainObjectRenderer;
    public int scrapValue;
    public string customGrabTooltip;
    public PlayerControllerB playerHeldBy;

    public virtual void Start() { }
    public virtual void LateUpdate() { }
    public virtual void EquipItem() { EnableItemMeshes(true); isPocketed = false; }
    public virtual void PocketItem() { EnableItemMeshes(false); isPocketed = true; }
    public virtual void DiscardItem() { isHeld = false; isPocketed = false; playerHeldBy = null; }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { isBeingUsed = used; }
    // Toggles the holder's inspection of this item, as the inspect key does.
    public void InspectItem() { if (playerHeldBy != null) playerHeldBy.IsInspectingItem = !playerHeldBy.IsInspectingItem; }
    public void EnableItemMeshes(bool enable) { foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = enable; }
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node == null) return;
        node.scrapValue = setValueTo;
        node.subText = "Value: $" + setValueTo;
    }
}

public class PhysicsProp : GrabbableObject { }
public class FlashlightItem : GrabbableObject { }
public class HauntedMaskItem : GrabbableObject
{
    public MeshRenderer maskEyesFilled;
    public GameObject headMaskPrefab;
    public Vector3 headPositionOffset, headRotationOffset;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public GameObject HUDContainer;
    public TextMeshProUGUI weightCounter;
    void Awake() => Instance = this;
    /// <summary>
    /// Only writes the tip to the log in this stub, where the game shows it on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => Debug.Log("Tip: " + headerText + " - " + bodyText);
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList;
    public int randomMapSeed, collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, allPlayersDead;
    public Collider shipBounds, shipInnerRoomBounds;
    public Transform shipDoorNode;
    public Dissonance.DissonanceComms voiceChatModule;
    /// <summary>
    /// When no list is assigned this stub makes an empty one, while the game's StartOfRound already
    /// holds a list filled with its items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { Instance = this; if (allItemsList == null) allItemsList = ScriptableObject.CreateInstance<AllItemsList>(); }
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public Transform spawnedScrapContainer;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed)
    {
        // Only the seed and round flags are set here; the game's LoadNewLevel also generates the
        // level from the seed.
        StartOfRound.Instance.randomMapSeed = randomSeed;
        StartOfRound.Instance.inShipPhase = false;
        StartOfRound.Instance.allPlayersDead = false;
    }
    // The game's own scrap is not part of the stand-in; the mod adds its pages after this.
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnScrapInLevel() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        // Nothing is despawned in this stub, which only returns to the ship phase, unlike the
        // game's method.
        StartOfRound.Instance.inShipPhase = true;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public GrabbableObject currentlyHeldObjectServer, pocketedFlashlight;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory, isInHangarShipRoom, disableMoveInput, disableLookInput, activatingItem;
        public bool isTypingChat, inTerminalMenu, inSpecialMenu, inSpecialInteractAnimation, IsInspectingItem;
        public ulong actualClientId, playerClientId;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public CharacterController thisController;
        public Transform thisPlayerBody, playerGlobalHead, upperSpine, rightArmProceduralTarget;
        public Vector2 moveInputVector;
        public int health = 100;
        public float sprintMeter = 1, movementSpeed = 4.6f, fallValue, fallValueUncapped;
        public Animator playerBodyAnimator;
        public QuickMenuManager quickMenuManager;
        public int looks;

        /// The server confirmed this player's grab: the item goes to the first free slot and is held.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject network)) return;
            var item = network.GetComponent<GrabbableObject>();
            if (item == null) return;
            int slot = Array.FindIndex(ItemSlots, s => s == null || s == item);
            if (slot < 0) return;
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != item) currentlyHeldObjectServer.PocketItem();
            ItemSlots[slot] = item;
            currentlyHeldObjectServer = item;
            item.playerHeldBy = this; item.isHeld = true;
            item.EquipItem();
        }

        // The frame's movement: walks by moveInputVector unless movement is disabled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (isPlayerDead || disableMoveInput || moveInputVector.x == 0 && moveInputVector.y == 0) return;
            transform.position += (transform.right * moveInputVector.x + transform.forward * moveInputVector.y) * movementSpeed * Time.deltaTime;
        }
        /// <summary>
        /// Only counts calls in looks here, whereas the game turns the player's view from look
        /// input.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void PlayerLookInput() { looks++; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (currentlyHeldObjectServer == null || isPlayerDead) return;
            activatingItem = true;
            currentlyHeldObjectServer.ItemActivate(true, true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_canceled(InputAction.CallbackContext context)
        {
            activatingItem = false;
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.ItemActivate(false, false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void InspectItem_performed(InputAction.CallbackContext context) { if (currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties.canBeInspected) currentlyHeldObjectServer.InspectItem(); }
        /// <summary>
        /// Handlers with empty bodies, here and below, do nothing in this stub; in the game each
        /// one acts on its input.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void ScrollMouse_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UseUtilitySlot_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void QEItemInteract_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ItemSecondaryUse_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ItemTertiaryUse_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Interact_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Discard_performed(InputAction.CallbackContext context) { DiscardHeldObject(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Jump_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Crouch_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Emote1_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Emote2_performed(InputAction.CallbackContext context) { }

        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            ItemSlots[Array.IndexOf(ItemSlots, item)] = null;
            currentlyHeldObjectServer = null;
            item.DiscardItem();
        }
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItem = false)
        {
            if (isPlayerDead) return;
            // Only the death flags change here; the game's KillPlayer also drops held items and
            // acts on spawnBody and its other arguments.
            isPlayerDead = true; isPlayerControlled = false; health = 0;
            var round = StartOfRound.Instance;
            if (round != null && round.allPlayerScripts.All(p => p == null || p.isPlayerDead)) round.allPlayersDead = true;
        }
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true)
        {
            if (isPlayerDead) return;
            // The sound and RPC flags are ignored in this stub, which only lowers health locally.
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) KillPlayer(Vector3.zero);
        }
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit) => DamagePlayer(damageAmount);
        public void TeleportPlayer(Vector3 pos) { transform.position = pos; }
        public void UpdatePlayerRotationServerRpc(short newRot, short newYRot) { }
    }
}
