/*
 * A mask item that starts a ProxySession possession with its SkinIndex once the local holder keeps
 * the use input held for 3 seconds. Input callbacks raise or lower it, and LateUpdate checks the
 * input each frame and advances the clock. Fit copies hold settings from a comedy HauntedMaskItem
 * found among loaded resources and works out a grip transform from its visual. LateUpdate applies
 * that grip while the mask is held, shrinking it and moving it toward the hand when it is not
 * raised.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SlenderCompany;

/// <summary>
/// Adds time while held and drops to 0 on release; Step keeps returning true from 3 s on until
/// Reset.
/// </summary>
public struct MaskWearClock {
    float elapsed;
    public bool Step(bool held, float dt) { elapsed = held ? elapsed + dt : 0; return elapsed >= 3; }
    public void Reset() => elapsed = 0;
}

public sealed class WearableMask : PhysicsProp {
    internal static HauntedMaskItem Template;
    [SerializeField] internal int SkinIndex = -1;
    /// <summary>
    /// The action that raised the mask; LateUpdate polls it to detect release.
    /// </summary>
    internal InputAction useAction;
    Vector3 homeScale;
    Vector3 gripPosition;
    Vector3 gripScale;
    Quaternion gripRotation;
    bool heldDown, fitted;
    Transform handGrip;
    PlayerControllerB gripOwner;
    MaskWearClock wearing;

    internal bool Wearing => heldDown;
    internal void CancelWear() => Lower();
    /// <summary>
    /// Acts only when the held item is this type, the press was performed and BlocksUse allows it.
    /// </summary>
    internal static void CapturePress(PlayerControllerB __instance, InputAction.CallbackContext __0) {
        var mask = __instance.currentlyHeldObjectServer as WearableMask;
        if (mask == null || !__0.performed || BlocksUse(__instance)) return;
        mask.useAction = __0.action;
        mask.SetWear(true);
    }
    static bool BlocksUse(PlayerControllerB p) =>
        ProxySession.Transforming || !p.isPlayerControlled || p.isPlayerDead || p.isTypingChat ||
        p.inTerminalMenu || p.inSpecialMenu || p.inSpecialInteractAnimation || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen) ||
        p != GameNetworkManager.Instance.localPlayerController;
    internal static void CaptureRelease(PlayerControllerB __instance, InputAction.CallbackContext __0) {
        var mask = __instance.currentlyHeldObjectServer as WearableMask;
        if (mask != null && __0.canceled) mask.CancelWear();
    }

    /// <summary>
    /// For remote holders this only shifts the model 0.085 sideways. The local holder's hand bone
    /// is found once per holder; a first index segment ends the search and wins over the hand. The
    /// model then moves sideways so its right edge lines up on screen with that bone, limited to
    /// -0.045..0.09.
    /// </summary>
    void AlignIdleGrip(Transform model, bool local) {
        if (!local) { model.position += playerHeldBy.transform.right * .085f; return; }
        var camera = playerHeldBy.gameplayCamera;
        if (gripOwner != playerHeldBy) {
            gripOwner = playerHeldBy; handGrip = null;
            var arms = playerHeldBy.thisPlayerModelArms;
            if (arms != null) foreach (var bone in arms.bones) {
                if (bone == null) continue;
                string name = bone.name.ToLowerInvariant().Replace('_', '.');
                if (name == "hand.r" || name == "righthand") handGrip = bone;
                if (name.Contains("index") && name.Contains(".r")) {
                    if (name.Contains(".01") || name.Contains(".1.")) { handGrip = bone; break; }
                }
            }
        }
        model.position += camera.transform.right * .085f;
        if (handGrip == null) return;
        var bounds = mainObjectRenderer.localBounds;
        var rightEdge = model.TransformPoint(bounds.center + Vector3.right * (Vector3.Dot(model.right, camera.transform.right) >= 0 ? 1 : -1) * bounds.extents.x * .88f);
        var edge = camera.WorldToViewportPoint(rightEdge);
        var grip = camera.WorldToViewportPoint(handGrip.position);
        // Skips the move when either point is behind the camera.
        if (edge.z <= 0 || grip.z <= 0) return;
        var wanted = camera.ViewportToWorldPoint(new Vector3(grip.x, edge.y, edge.z));
        model.position += camera.transform.right * Mathf.Clamp(Vector3.Dot(wanted - camera.ViewportToWorldPoint(edge), camera.transform.right), -.045f, .09f);
    }

    static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
    /// <summary>
    /// homeScale must be recorded before Fit because gripScale is derived from it.
    /// </summary>
    public override void Start() { base.Start(); homeScale = mainObjectRenderer.transform.localScale; Fit(); }
    /// <summary>
    /// The template is searched once and shared. The bounds axes are ranked by world length, so the
    /// thinnest faces front and the longest is vertical; size (0.2, 0.3, 0.05) gives z front and y
    /// up. The eye offset chooses their signs. If no template or visual is found, fitted stays
    /// false and LateUpdate retries while held.
    /// </summary>
    void Fit() {
        if (Template == null) {
            Template = Resources.FindObjectsOfTypeAll<HauntedMaskItem>()
                .FirstOrDefault(x => x.itemProperties != null && x.itemProperties.itemName.IndexOf("comedy", StringComparison.OrdinalIgnoreCase) >= 0);
            if (Template == null) return;
        }
        var item = Template.itemProperties;
        itemProperties.rotationOffset = item.rotationOffset;
        itemProperties.positionOffset = item.positionOffset;
        itemProperties.grabAnim = item.grabAnim;
        itemProperties.twoHandedAnimation = item.twoHandedAnimation;
        itemProperties.disableHandsOnWall = item.disableHandsOnWall;
        var visual = Template.mainObjectRenderer;
        if (visual == null) visual = Template.GetComponentsInChildren<MeshRenderer>(true)
            .Where(x => x != Template.maskEyesFilled).OrderByDescending(x => x.bounds.size.sqrMagnitude).FirstOrDefault();
        if (visual == null) return;
        var source = visual.transform; var model = Template.transform;
        var local = visual.localBounds;
        var size = local.size;
        var ranked = new[] { 0, 1, 2 }.OrderBy(i => size[i] * source.TransformVector(Axis(i)).magnitude).ToArray();
        var eyes = Template.maskEyesFilled != null
            ? source.InverseTransformPoint(Template.maskEyesFilled.transform.TransformPoint(Template.maskEyesFilled.localBounds.center)) - local.center
            : Vector3.up;
        var vertical = source.TransformDirection(Axis(ranked[2]) * (eyes[ranked[2]] < 0 ? -1 : 1));
        var front = source.TransformDirection(Axis(ranked[0]) * (eyes[ranked[0]] < 0 ? -1 : 1));
        gripRotation = Quaternion.Inverse(model.rotation) * Quaternion.LookRotation(-front, vertical);
        gripPosition = model.InverseTransformPoint(source.TransformPoint(local.center));
        float measured = model.InverseTransformVector(source.TransformVector(Axis(ranked[2]) * size[ranked[2]])).magnitude;
        // A visual measuring twice ProxyMasks.MaskHeight doubles homeScale.
        gripScale = homeScale * (measured / ProxyMasks.MaskHeight);
        fitted = true;
    }
    /// <summary>
    /// A zero homeScale means Start has not run yet, so Fit waits.
    /// </summary>
    public override void EquipItem() { Lower(); useAction = null; if (mainObjectRenderer != null) mainObjectRenderer.forceRenderingOff = false; if (!fitted && homeScale.sqrMagnitude > 0) Fit(); base.EquipItem(); }
    public override void ItemActivate(bool used, bool down = true) {
        base.ItemActivate(used, down);
        if (playerHeldBy == null) return;
        // Only non-owner instances take the wear state from here; the owner's comes from the input
        // callbacks.
        if (!IsOwner) SetWear(down);
    }
    /// <summary>
    /// Does nothing if the state is unchanged; otherwise it resets the clock and sets the HoldMask
    /// animator flag.
    /// </summary>
    void SetWear(bool down) { if (heldDown == down) return; heldDown = down; wearing.Reset(); if (playerHeldBy != null && playerHeldBy.playerBodyAnimator != null) playerHeldBy.playerBodyAnimator.SetBool("HoldMask", down); }
    void Lower() { SetWear(false); wearing.Reset(); isBeingUsed = false; }
    public override void DiscardItem() { Lower(); base.DiscardItem(); if (mainObjectRenderer != null) { mainObjectRenderer.forceRenderingOff = false; EnableItemMeshes(true); } }
    public override void PocketItem() { Lower(); base.PocketItem(); }
    public override void LateUpdate() {
        base.LateUpdate();
        var model = mainObjectRenderer.transform;
        bool held = isHeld && !isPocketed && playerHeldBy != null;
        if (held && !fitted) Fit();
        // When the mask is not held or not fitted, it goes back to zero offset, identity rotation
        // and homeScale.
        model.localPosition = held && fitted ? gripPosition : Vector3.zero;
        model.localRotation = held && fitted ? gripRotation : Quaternion.identity;
        model.localScale = held && fitted ? gripScale : homeScale;
        bool local = held && IsOwner && playerHeldBy == GameNetworkManager.Instance.localPlayerController;
        // Lowers the local owner's mask when the action is gone or released, the window loses
        // focus, or a special menu opens.
        if (local && heldDown && (useAction == null || !useAction.IsPressed() || !Application.isFocused || playerHeldBy.inSpecialMenu)) Lower();
        if (held && !heldDown) {
            float carried = model.TransformVector(Vector3.up * mainObjectRenderer.localBounds.size.y).magnitude;
            // Scales the carried mask to at most 0.75 and to MaskHeight over its height; at twice
            // MaskHeight the factor is 0.5, and position scales with it.
            float fit = Mathf.Min(.75f, ProxyMasks.MaskHeight / Mathf.Max(.001f, carried));
            model.localScale *= fit; model.localPosition *= fit;
            AlignIdleGrip(model, local);
        }
        // The clock runs only for the living local wearer outside the ship phase.
        if (!local || !heldDown || playerHeldBy.isPlayerDead || StartOfRound.Instance.inShipPhase) { wearing.Reset(); return; }
        AdvanceWear(Time.deltaTime);
    }
    internal void AdvanceWear(float dt) {
        if (heldDown && wearing.Step(true, dt)) {
            // The mask lowers whether or not Begin succeeds; a failure is also logged and shown as
            // a tip.
            if (ProxySession.Begin(playerHeldBy, SkinIndex)) { Lower(); return; }
            Lower();
            UnityEngine.Debug.LogWarning($"[SlenderPages] Could not begin possession: skin={SkinIndex}, wearer={playerHeldBy != null}, active={ProxySession.Transforming}");
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Proxy mask", "Possession could not start. See the SlenderPages log.", false, false, "LC_Tip1");
        }
    }
}
