using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using System.Linq;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SlenderCompany
{
    public sealed class ProxySession : MonoBehaviour
    {
        /// <summary>
        /// Name of the single named message used for every networked event of this class;
        /// LateUpdate registers its handler and OnDestroy removes it.
        /// </summary>
        private const string Channel = "SlenderCompany.Proxy.22";
        /// <summary>
        /// The live session instance; the static patch methods and Begin reach per-session state
        /// through it, and Begin replaces it when it is missing or disabled.
        /// </summary>
        private static ProxySession self;
        /// <summary>
        /// Player being warned or possessed; set by Warn or Begin and cleared first thing in
        /// Finish.
        /// </summary>
        private static PlayerControllerB owner;
        /// <summary>
        /// End of possession on the realtimeSinceStartup clock; zero means no possession is
        /// running, so Begin and Finish also use it as a flag.
        /// </summary>
        private static float activeUntil;
        /// <summary>
        /// End of the warning on the Time.time clock, a different clock from activeUntil; zero
        /// means no warning is pending.
        /// </summary>
        private static float warningUntil;
        /// <summary>
        /// Skin picked by Warn, from 0 to 2, and passed to Begin when the warning runs out.
        /// </summary>
        private int gazeSkin;
        private WearableMask wornItem;
        private GameObject grading;
        private VolumeProfile profile;
        private float nextHit;
        private float nextPath;
        private float fleeUntil;
        private float nextHeal;
        private float emptyUntil;
        /// <summary>
        /// Health at the start of possession; Finish uses it to decide how far LateUpdate
        /// regenerates after the 50-point cap.
        /// </summary>
        private int healthBefore;
        /// <summary>
        /// Health that LateUpdate regenerates toward, one point every 0.6 s; zero turns
        /// regeneration off.
        /// </summary>
        private int healGoal;
        private Vector3 waypoint;
        private PlayerControllerB target;
        private NavMeshPath route;
        private EntranceTeleport[] exits;
        private bool hitAnyone;
        private Vector3 lightPosition;
        private float stunnedUntil;
        private PlayerControllerB recoveryPlayer;
        private CustomMessagingManager bus;
        private static bool controlsPatched;
        /// <summary>
        /// Open-instance delegate bound once to the player's rotation server RPC, so SyncHeading
        /// can call it on any player, passed as the first argument, without reflection on each
        /// call.
        /// </summary>
        private static readonly System.Action<PlayerControllerB, short, short> SendLook = (System.Action<PlayerControllerB, short, short>)System.Delegate.CreateDelegate(typeof(System.Action<PlayerControllerB, short, short>), AccessTools.Method(typeof(PlayerControllerB), "UpdatePlayerRotationServerRpc"));
        /// <summary>
        /// Yaw offsets in degrees that Flee tries around the direction away from the light:
        /// straight away first, then widening alternately to each side.
        /// </summary>
        private static readonly float[] retreatAngles = { 0, 35, -35, 65, -65, 90, -90 };
        /// <summary>
        /// Mask models currently shown, keyed by the wearer's actualClientId; ShowFace adds or
        /// replaces an entry and RemoveFace takes it out.
        /// </summary>
        private readonly Dictionary<ulong, Face> faces = new Dictionary<ulong, Face>();
        private PlayerControllerB punchTarget;
        private float impactAt;
        private float nextLightCheck;
        private float flinchUntil;
        /// <summary>
        /// Length of a possession in seconds, used for activeUntil and for each Face lifetime.
        /// </summary>
        internal const float PossessionSeconds = 25;
        private ProxyVoice voice;
        private bool flashLatched;
        /// <summary>
        /// True from the start of a warning until Finish clears both deadlines.
        /// </summary>
        internal static bool Transforming => activeUntil > 0 || warningUntil > 0;
        /// <summary>
        /// Only the possessed player, and only before the realtime deadline, is blocked; every
        /// other player, and the owner once the deadline passes, goes through unchanged.
        /// </summary>
        internal static bool Blocks(PlayerControllerB p)
        {
            return owner == p && p != null && Time.realtimeSinceStartup < activeUntil;
        }
        /// <summary>
        /// Harmony prefix on PlayerControllerB.Update: while the player is possessed or in the
        /// post-possession stun it forces disableMoveInput on and zeroes the move vector,
        /// remembering the previous flag in __state so RestoreMovement can put it back.
        /// </summary>
        static void BlockMovement(PlayerControllerB __instance, out MoveScope __state)
        {
            __state = default;
            if (!Blocks(__instance) && !Stunned(__instance)) return;
            __state.applied = true;
            __state.previous = __instance.disableMoveInput;
            __instance.disableMoveInput = true;
            __instance.moveInputVector = Vector2.zero;
        }
        /// <summary>
        /// Harmony finalizer paired with BlockMovement; it runs after Update even if Update throws,
        /// and restores the flag only when the prefix changed it, so an unaffected player's own
        /// disableMoveInput is left alone.
        /// </summary>
        static void RestoreMovement(PlayerControllerB __instance, MoveScope __state)
        {
            if (__state.applied) __instance.disableMoveInput = __state.previous;
        }
        /// <summary>
        /// The stun applies only to the player stored in recoveryPlayer, only while alive, and only
        /// for the 0.7 s Finish sets after a possession that hit nobody.
        /// </summary>
        static bool Stunned(PlayerControllerB p)
        {
            return self != null && self.recoveryPlayer == p && p != null && !p.isPlayerDead && Time.realtimeSinceStartup < self.stunnedUntil;
        }
        /// <summary>
        /// Each instance registers itself and subscribes to the gaze event, but the Harmony patches
        /// are installed at most once per process because of the static flag.
        /// </summary>
        void Awake()
        {
            self = this;
            GazeMonitor.ProxyThresholdReached += Warn;
            if (controlsPatched) return;
            controlsPatched = true;
            var harmony = new Harmony("slendercompany.proxy.controls");
            // Changes to the mute property pass through ProxyVoice.PreserveMute before the setter
            // runs.
            harmony.Patch(AccessTools.PropertySetter(typeof(Dissonance.DissonanceComms), "IsMuted"), prefix: new HarmonyMethod(typeof(ProxyVoice), nameof(ProxyVoice.PreserveMute)));
            // Item-use press and release are handed to WearableMask first.
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "ActivateItem_performed"),
                prefix: new HarmonyMethod(typeof(WearableMask), nameof(WearableMask.CapturePress)));
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "ActivateItem_canceled"),
                prefix: new HarmonyMethod(typeof(WearableMask), nameof(WearableMask.CaptureRelease)));
            // Movement blocking wraps the whole player Update, so the saved flag is restored every
            // frame.
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "Update"), prefix: new HarmonyMethod(typeof(ProxySession), nameof(BlockMovement)), finalizer: new HarmonyMethod(typeof(ProxySession), nameof(RestoreMovement)));
            // Each listed input handler gets AllowInput as a prefix, so look, item, scroll,
            // interact, drop, jump, crouch and emote input is skipped while Blocks holds for that
            // player.
            foreach (var name in new[] { "PlayerLookInput", "ActivateItem_performed", "ScrollMouse_performed", "UseUtilitySlot_performed", "InspectItem_performed", "QEItemInteract_performed", "ItemSecondaryUse_performed", "ItemTertiaryUse_performed", "Interact_performed", "Discard_performed", "Jump_performed", "Crouch_performed", "Emote1_performed", "Emote2_performed" })
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), name), prefix: new HarmonyMethod(typeof(ProxySession), nameof(AllowInput)));
        }
        /// <summary>
        /// A Harmony prefix returning false skips the original method, so input is dropped only for
        /// the blocked player.
        /// </summary>
        static bool AllowInput(PlayerControllerB __instance) => !Blocks(__instance);
        /// <summary>
        /// Starts the 3 s warning for the first player whose gaze threshold fires. It is ignored on
        /// a stale or disabled instance and while an owner is already set, so a second event during
        /// a warning or possession does nothing.
        /// </summary>
        void Warn(PlayerControllerB p)
        {
            if (self != this || !isActiveAndEnabled || owner != null) return;
            owner = p;
            gazeSkin = Random.Range(0, 3);
            warningUntil = Time.time + 3;
        }
        /// <summary>
        /// Starts a possession for p and reports whether it did. A null or dead player, a skin
        /// outside the mask list, or a possession already running makes it return false. With no
        /// enabled session it reuses or adds one on the StartOfRound object, then resets all chase
        /// and crossing state before starting voice, grayscale, mask model and the network
        /// announcement, in that order.
        /// </summary>
        public static bool Begin(PlayerControllerB p, int skin)
        {
            if (p == null || p.isPlayerDead || skin < 0 || skin >= ProxyMasks.Items.Length) return false;
            if (self == null || !self.isActiveAndEnabled)
            {
                var round = StartOfRound.Instance;
                if (round == null) return false;
                if (self != null) self.enabled = false;
                self = round.GetComponent<ProxySession>() ?? round.gameObject.AddComponent<ProxySession>();
                self.enabled = true;
            }
            if (activeUntil > 0) return false;
            warningUntil = 0;
            owner = p;
            // Realtime clock, so the 25 s run does not stretch or shrink with time scale.
            activeUntil = Time.realtimeSinceStartup + PossessionSeconds;
            self.wornItem = p.currentlyHeldObjectServer as WearableMask;
            // A held wearable mask overrides the requested skin, so the shown model matches the
            // item.
            if (self.wornItem != null) skin = self.wornItem.SkinIndex;
            self.healthBefore = p.health;
            self.healGoal = 0;
            p.moveInputVector = Vector2.zero;
            self.nextPath = 0;
            self.nextHit = 0;
            self.fleeUntil = 0;
            self.waypoint = p.transform.position;
            self.target = null;
            self.exits = Object.FindObjectsOfType<EntranceTeleport>();
            self.recoveryGoal = null;
            // Progress tracking and the crossing list start fresh from the player's current feet
            // position.
            self.progressWatch.Reset(Feet(p), Time.time);
            self.DiscoverCrossings();
            self.sampleProgress = Feet(p);
            self.sampleAt = Time.time + 0.65f;
            self.stuckUntil = 0;
            self.punchTarget = null;
            self.nextLightCheck = self.flinchUntil = 0;
            self.flashLatched = false;
            self.fleeUntil = 0;
            self.hitAnyone = false;
            self.recoveryPlayer = null;
            // A new voice component is added to the player for each possession; Finish disables
            // and destroys it.
            self.voice = p.gameObject.AddComponent<ProxyVoice>();
            self.voice.StartSession();
            self.ColorGrade();
            self.ShowFace(p, skin);
            self.Send(p.actualClientId, skin);
            Debug.Log("[SlenderPages] Proxy possession started, skin=" + skin + " duration=25s");
            return true;
        }
        /// <summary>
        /// Creates a global post-processing volume with its own profile whose colour adjustment
        /// sets saturation to -100, turning the view grayscale; Finish destroys the object, the
        /// profile and its components.
        /// </summary>
        void ColorGrade()
        {
            grading = new GameObject("Proxy monochrome");
            grading.AddComponent<ProxyTintDeadline>().Deadline = activeUntil;
            // Copying the layer of an existing enabled global volume puts the new volume on a
            // layer the scene already uses for volumes.
            var sample = Object.FindObjectsOfType<Volume>().FirstOrDefault(v => v.isGlobal && v.enabled);
            if (sample != null) grading.layer = sample.gameObject.layer;
            var volume = grading.AddComponent<Volume>();
            volume.isGlobal = true;
            // Very high priority so this profile's saturation wins over other volumes.
            volume.priority = 10000;
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = profile;
            var c = profile.Add<ColorAdjustments>(false);
            c.saturation.Override(-100);
        }
        /// <summary>
        /// Builds a mask model from the mesh and materials of the skin's item prefab and parents it
        /// to the player's head, or to the gameplay camera when there is no head transform. Any
        /// existing face for the player is removed first, so a second call replaces the model, and
        /// a negative skin only removes. Placement and size follow a reference haunted mask prefab
        /// when one is found, otherwise a fixed offset and ProxyMasks.MaskHeight.
        /// </summary>
        void ShowFace(PlayerControllerB p, int skin)
        {
            RemoveFace(p.actualClientId);
            if (skin < 0) return;
            var renderer = ProxyMasks.Items[skin].spawnPrefab.GetComponent<GrabbableObject>().mainObjectRenderer;
            var face = new Face { skin = skin, model = new GameObject("Worn Proxy mask"), player = p, until = Time.realtimeSinceStartup + PossessionSeconds };
            face.model.AddComponent<MeshFilter>().sharedMesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            var material = face.model.AddComponent<MeshRenderer>();
            material.sharedMaterials = renderer.sharedMaterials;
            var reference = WearableMask.Template;
            // Falls back to any loaded haunted mask asset that has a head prefab.
            if (reference == null) reference = Resources.FindObjectsOfTypeAll<HauntedMaskItem>().FirstOrDefault(n => n.headMaskPrefab != null);
            var referenceGeometry = reference != null && reference.headMaskPrefab != null ? reference.headMaskPrefab.GetComponentInChildren<MeshRenderer>(true) : null;
            var localView = p == GameNetworkManager.Instance.localPlayerController;
            var attach = p.playerGlobalHead != null ? p.playerGlobalHead : p.gameplayCamera.transform;
            face.model.transform.SetParent(attach, false);
            var position = new Vector3(0, 0, 0.18f);
            var height = ProxyMasks.MaskHeight;
            // With a reference, the mesh centre is brought into the prefab's space, scaled and
            // rotated by the reference head offsets, and the target height is the largest
            // world-space dimension of the reference mesh.
            if (referenceGeometry != null)
            {
                var prefabTransform = reference.headMaskPrefab.transform;
                var meshCenter = prefabTransform.InverseTransformPoint(referenceGeometry.transform.TransformPoint(referenceGeometry.localBounds.center));
                position = reference.headPositionOffset + Quaternion.Euler(reference.headRotationOffset) *
                    Vector3.Scale(meshCenter, prefabTransform.localScale);
                var referenceSize = Vector3.Scale(referenceGeometry.localBounds.size, referenceGeometry.transform.lossyScale);
                height = Mathf.Max(Mathf.Abs(referenceSize.x), Mathf.Abs(referenceSize.y), Mathf.Abs(referenceSize.z));
            }
            // Raised a further 0.25 m in every case.
            position += Vector3.up * 0.25f;
            var transform = face.model.transform;
            transform.localPosition = position;
            // Turned 180 degrees about Y so it faces out from the head.
            transform.localRotation = Quaternion.Euler(0, 180, 0);
            var maskHeight = renderer.localBounds.size.y;
            // The scale makes the mask's bounds height match the target height, and dividing by
            // the parent's lossy scale cancels the head's own scaling: a 0.3 m target over 0.15 m
            // bounds gives 2, and a parent scale of 0.5 turns that into a local scale of 4.
            var scale = height / maskHeight;
            var parent = attach.lossyScale;
            transform.localScale = new Vector3(scale / parent.x, scale / parent.y, scale / parent.z);
            // For the local player the model copies the player model's shadow mode, or casts
            // shadows only when there is no model.
            if (localView) material.shadowCastingMode = p.thisPlayerModel != null ? p.thisPlayerModel.shadowCastingMode : ShadowCastingMode.ShadowsOnly;
            // A held wearable mask is hidden while the model is shown; RemoveFace turns its
            // renderer back on.
            var worn = p.currentlyHeldObjectServer as WearableMask;
            if (worn != null)
            {
                face.hidden = worn.mainObjectRenderer;
                face.hidden.forceRenderingOff = true;
            }
            faces[p.actualClientId] = face;
            // Only the local view gets a callback, which turns codes chosen by the reaction into
            // network messages; remote copies only play.
            ProxyReaction.For(p).StartAudio(skin, localView ? new System.Action<int>(code => Send(p.actualClientId, code)) : null);
        }
        /// <summary>
        /// Stops the player's reaction audio and pose, shows the hidden item again, destroys the
        /// model and drops the entry; an unknown id does nothing.
        /// </summary>
        void RemoveFace(ulong id)
        {
            if (!faces.TryGetValue(id, out var face)) return;
            if (face.player != null)
            {
                var reaction = face.player.GetComponent<ProxyReaction>();
                if (reaction != null)
                {
                    reaction.EndAudio();
                    reaction.StopPose();
                }
            }
            if (face.hidden != null) face.hidden.forceRenderingOff = false;
            if (face.model != null) Destroy(face.model);
            faces.Remove(id);
        }
        /// <summary>
        /// Sends a player id and an integer code. The server sends to every connected client except
        /// itself and the player the code is about; a client sends only to the server, which relays
        /// it from Receive. Nothing is sent while no handler is bound or the network is not
        /// listening.
        /// </summary>
        void Send(ulong id, int skin)
        {
            var manager = NetworkManager.Singleton;
            if (bus == null || manager == null || !manager.IsListening) return;
            // 24 bytes leaves room for the 8-byte id and the 4-byte code.
            using var writer = new FastBufferWriter(24, Allocator.Temp);
            writer.WriteValueSafe(in id);
            writer.WriteValueSafe(in skin);
            if (manager.IsServer)
            {
                foreach (var client in manager.ConnectedClientsIds)
                    if (client != manager.LocalClientId && client != id)
                        bus.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableSequenced);
            }
            else bus.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
        /// <summary>
        /// Applies a code sent by Send. Codes 0 to 2 show the mask with that skin, -1 removes it,
        /// -3 removes it with a cough and makes the server drop a mask item, -5 removes it with a
        /// cough, -2 plays a punch, and 10 to 19, 30 to 32 and 40 to 42 play a voice line, blind
        /// reaction or hit reaction whose index is the code minus 10, 30 or 40.
        /// </summary>
        void Receive(ulong from, FastBufferReader data)
        {
            data.ReadValueSafe(out ulong id);
            data.ReadValueSafe(out int skin);
            var manager = NetworkManager.Singleton;
            bool line = skin >= 10 && skin < 20, blind = skin >= 30 && skin < 33;
            bool strike = skin >= 40 && skin < 43;
            // Rejects codes outside the listed ranges, including anything below -3 except -5, and
            // rejects a wrong sender: the server accepts a code only from the client it describes,
            // a client only from the server.
            if (!line && !blind && !strike && skin != -5 && (skin < -3 || skin > 2) || (manager.IsServer ? from != id : from != NetworkManager.ServerClientId)) return;
            var p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == id && x.isPlayerControlled);
            if (p == null) return;
            // Line, blind, strike and punch codes need a face already shown for that player and
            // are otherwise ignored.
            if (line || blind || strike || skin == -2)
            {
                if (!faces.TryGetValue(id, out var face)) return;
                var reaction = ProxyReaction.For(p);
                if (line)
                {
                    reaction.PlayLine(skin - 10);
                }
                else if (blind)
                {
                    reaction.Blind(face.skin, skin - 30);
                }
                else if (strike)
                {
                    reaction.Hit(skin - 40);
                }
                else
                {
                    Punch(p);
                }
            }
            else if (skin < 0)
            {
                // Only the server spawns the dropped mask item.
                if (manager.IsServer && skin == -3) DropGazeMask(p);
                RemoveFace(id);
                if (skin == -3 || skin == -5) ProxyReaction.For(p).Cough();
            }
            else ShowFace(p, skin);
            // After applying a client's code, the server forwards it to every other client.
            if (manager.IsServer) Send(id, skin);
        }
        /// <summary>
        /// Ends a warning or possession. The owner and warning are cleared even when no possession
        /// is running, but the teardown runs only once per possession because activeUntil is zeroed
        /// before it. completed is true only when the timer ran out with the owner alive outside
        /// the ship phase.
        /// </summary>
        void Finish(bool completed)
        {
            var owner = ProxySession.owner;
            ProxySession.owner = null;
            warningUntil = 0;
            if (activeUntil <= 0) return;
            activeUntil = 0;
            StopGuide();
            if (voice != null)
            {
                voice.enabled = false;
                Destroy(voice);
                voice = null;
            }
            if (grading != null)
            {
                grading.SetActive(false);
                Destroy(grading);
                grading = null;
            }
            if (profile != null)
            {
                foreach (var component in profile.components) Destroy(component);
                Destroy(profile);
                profile = null;
            }
            var item = wornItem;
            wornItem = null;
            if (item != null)
            {
                item.CancelWear();
                item.mainObjectRenderer.forceRenderingOff = false;
            }
            if (owner == null) return;
            // removed means the timer completed while the player was not holding the wearable
            // mask; only then does the server drop a mask item for them.
            var removed = completed && item == null;
            if (removed && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) DropGazeMask(owner);
            // Code sent: -3 for completed without a held mask, -5 for completed with one, -1 for
            // an abort.
            Send(owner.actualClientId, removed ? -3 : completed ? -5 : -1);
            RemoveFace(owner.actualClientId);
            if (completed) ProxyReaction.For(owner).Cough();
            owner.activatingItem = false;
            if (owner.playerBodyAnimator != null) owner.playerBodyAnimator.SetBool("HoldMask", false);
            // On completion a mask still in hand is discarded, and its meshes are shown again
            // unless it is pocketed.
            if (completed && item != null && owner.currentlyHeldObjectServer == item)
            {
                owner.DiscardHeldObject();
                if (!item.isPocketed) item.EnableItemMeshes(true);
            }
            // A GazeMonitor on the same object has its exposure reset, so the threshold must build
            // up again.
            var gaze = GetComponent<GazeMonitor>();
            if (gaze != null) gaze.ResetExposure();
            if (completed)
            {
                // A possession that hit nobody ends in a 0.7 s stun, which BlockMovement enforces.
                if (!hitAnyone)
                {
                    recoveryPlayer = owner;
                    stunnedUntil = Time.realtimeSinceStartup + 0.7f;
                }
                // Health above 50 is cut to 50. A player who started at 50 or more then
                // regenerates to the starting health: from 80 that is 30 points at one per 0.6 s,
                // about 18 s. Starting below 50 gives no regeneration. The sprint meter is emptied
                // and LateUpdate holds it at zero for 5 s.
                const int ceiling = 50;
                if (owner.health > ceiling) owner.DamagePlayer(owner.health - ceiling, true, true);
                healGoal = healthBefore >= ceiling ? healthBefore : 0;
                emptyUntil = Time.realtimeSinceStartup + 5;
                nextHeal = Time.time;
                owner.sprintMeter = 0;
            }
        }
        /// <summary>
        /// Ends the possession once the realtime deadline passes; it counts as completed only if
        /// the owner is alive and the round is not in the ship phase.
        /// </summary>
        void Update()
        {
            if (activeUntil > 0 && Time.realtimeSinceStartup >= activeUntil)
            {
                var won = owner != null && !owner.isPlayerDead && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;
                Finish(won);
            }
        }
        /// <summary>
        /// Disabling the active instance aborts a running possession as not completed.
        /// </summary>
        void OnDisable()
        {
            if (self == this) Finish(false);
        }

        /// <summary>
        /// Per-frame driver: keeps the message handler bound, cleans up outside a round, expires
        /// faces, starts a possession when the warning ends, runs steering for the local owner and
        /// applies the post-possession sprint drain and regeneration.
        /// </summary>
        void LateUpdate()
        {
            var manager = NetworkManager.Singleton;
            var transport = manager != null && manager.IsListening ? manager.CustomMessagingManager : null;
            // The handler is moved whenever the messaging manager changes, including to none when
            // networking stops listening.
            if (bus != transport)
            {
                if (bus != null) bus.UnregisterNamedMessageHandler(Channel);
                bus = transport;
                if (bus != null) bus.RegisterNamedMessageHandler(Channel, Receive);
            }
            var gameManager = GameNetworkManager.Instance;
            var local = gameManager != null ? gameManager.localPlayerController : null;
            // With no local player, no round or the ship phase, any possession is aborted,
            // regeneration and sprint drain are cancelled and every face is removed.
            if (local == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                Finish(false);
                healGoal = 0;
                emptyUntil = 0;
                foreach (var id in faces.Keys.ToArray()) RemoveFace(id);
                return;
            }
            // Faces are dropped when their player is gone, dead or no longer controlled, or 5 s
            // after the face's lifetime; the keys are copied first because RemoveFace edits the
            // dictionary.
            foreach (var id in faces.Keys.ToArray())
            {
                var face = faces[id];
                if (face.player == null || face.player.isPlayerDead || !face.player.isPlayerControlled || Time.realtimeSinceStartup >= face.until + 5) RemoveFace(id);
            }
            // A dead local player aborts the possession and cancels regeneration and sprint drain,
            // but faces of other players stay.
            if (local.isPlayerDead)
            {
                Finish(false);
                healGoal = 0;
                emptyUntil = 0;
                return;
            }
            // Once the warning deadline passes, Begin is called for the local player with the skin
            // Warn picked; a successful Begin clears the warning.
            if (warningUntil > 0 && Time.time >= warningUntil) Begin(local, gazeSkin);
            // Only the client whose local player is the owner runs steering, heading sync and
            // punch resolution.
            if (activeUntil > 0 && owner == local)
            {
                Hunt(local);
                SyncHeading(local);
                ResolvePunch(local);
            }
            if (Time.realtimeSinceStartup < emptyUntil) local.sprintMeter = 0;
            // Regeneration never overshoots healGoal, and healGoal is cleared as soon as health
            // reaches it.
            if (healGoal > local.health && Time.time >= nextHeal)
            {
                local.health = Mathf.Min(healGoal, local.health + 1);
                if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(local.health, false);
                nextHeal = Time.time + 0.6f;
            }
            if (local.health >= healGoal) healGoal = 0;
        }
        /// <summary>
        /// Spawns a mask item of the face's skin 0.4 m in front of and 0.25 m above the player,
        /// only when a face is shown and it is not hiding a held mask.
        /// </summary>
        void DropGazeMask(PlayerControllerB p)
        {
            if (!faces.TryGetValue(p.actualClientId, out var face) || face.hidden != null || RoundManager.Instance == null) return;
            ProxyMasks.Spawn(face.skin, p.transform.position + p.transform.forward * 0.4f + Vector3.up * 0.25f,
                RoundManager.Instance, p.isInsideFactory);
        }
        /// <summary>
        /// Plays the punch through a ProxyPunch component, added to the player on first use.
        /// </summary>
        internal static void Punch(PlayerControllerB p)
        {
            (p.GetComponent<ProxyPunch>() ?? p.gameObject.AddComponent<ProxyPunch>()).Play(p);
        }
        /// <summary>
        /// True when the face is within 12 m (144 is 12 squared) but not at the light itself, lies
        /// within 18 degrees of the beam axis, and faces back toward the light to within 75
        /// degrees.
        /// </summary>
        internal static bool FaceInBeam(Vector3 beam, Vector3 faceForward, Vector3 toFace)
        {
            return toFace.sqrMagnitude <= 144 && toFace.sqrMagnitude > 0.001f &&
                Vector3.Angle(beam, toFace) <= 18 && Vector3.Angle(faceForward, -toFace) <= 75;
        }
        /// <summary>
        /// Looks for another living, controlled player on the same side of the factory door whose
        /// held or pocketed flashlight is on and whose beam reaches p's face unblocked. The first
        /// such light starts a flinch unless the latch is already set or a flee is still running;
        /// flashLatched stays true while any light hits, so a steady beam triggers only once.
        /// </summary>
        void CheckFlashlights(PlayerControllerB p)
        {
            foreach (var light in StartOfRound.Instance.allPlayerScripts)
            {
                if (light == null || light == p || !light.isPlayerControlled || light.isPlayerDead || light.isInsideFactory != p.isInsideFactory || light.gameplayCamera == null) continue;
                var held = light.currentlyHeldObjectServer as FlashlightItem;
                var pocketed = light.pocketedFlashlight as FlashlightItem;
                // A light is skipped only when neither the held nor the pocketed flashlight is in
                // use.
                if (held == null || !held.isBeingUsed)
                    if (pocketed == null || !pocketed.isBeingUsed) continue;
                var eye = light.gameplayCamera.transform;
                var face = p.gameplayCamera.transform;
                var toFace = face.position - eye.position;
                if (!FaceInBeam(eye.forward, p.transform.forward, toFace) || WatcherBody.Blocked(eye.position, face.position)) continue;
                if (!flashLatched && Time.time >= fleeUntil)
                {
                    // The flinch lasts 1.6 s and the flee 3 s beyond it, putting fleeUntil 4.6 s
                    // ahead; the chase target, pending punch and agent are dropped and replanning
                    // is forced.
                    flinchUntil = Time.time + 1.6f;
                    fleeUntil = flinchUntil + 3;
                    if (faces.TryGetValue(p.actualClientId, out var shown))
                    {
                        var reaction = ProxyReaction.For(p);
                        var line = reaction.BlindChoice(shown.skin);
                        reaction.Blind(shown.skin, line);
                        Send(p.actualClientId, 30 + line);
                    }
                    lightPosition = eye.position;
                    target = null;
                    punchTarget = null;
                    nextPath = 0;
                    StopGuide();
                }
                flashLatched = true;
                return;
            }
            // Reached only when no light hit the face in this check, which releases the latch.
            flashLatched = false;
        }
        /// <summary>
        /// NavMeshAgent on a separate object, used only to compute steering; it never moves the
        /// player itself.
        /// </summary>
        NavMeshAgent guide;
        Vector3 lastDestination;
        bool destinationSet;
        /// <summary>
        /// Destroys the agent object and forgets the destination, so Travel builds a new agent next
        /// time.
        /// </summary>
        void StopGuide()
        {
            if (guide != null)
            {
                guide.gameObject.SetActive(false);
                Destroy(guide.gameObject);
                guide = null;
            }
            destinationSet = false;
        }
        /// <summary>
        /// Returns a horizontal velocity toward waypoint from an agent pinned to the player's feet.
        /// Both ends must sample onto the NavMesh within 1.8 m using travelFilter, the filter of
        /// the last successful Path call, or the result is zero. Reaching an off-mesh link hands
        /// the frame over to the crossing traversal and also returns zero.
        /// </summary>
        Vector3 Travel(PlayerControllerB p)
        {
            var feet = Feet(p);
            if (!NavMesh.SamplePosition(feet, out var source, 1.8f, travelFilter) ||
                !NavMesh.SamplePosition(waypoint, out var goal, 1.8f, travelFilter))
                return Vector3.zero;
            // An agent built for another agent type is replaced by one for the current filter.
            if (guide != null && guide.agentTypeID != travelFilter.agentTypeID) StopGuide();
            if (guide == null)
            {
                // The object starts inactive so the agent's settings are in place before it is
                // placed on the NavMesh.
                var child = new GameObject("Proxy navigation");
                child.SetActive(false);
                child.transform.position = source.position;
                guide = child.AddComponent<NavMeshAgent>();
                guide.agentTypeID = travelFilter.agentTypeID;
                guide.updatePosition = false;
                guide.updateRotation = false;
                guide.autoTraverseOffMeshLink = false;
                guide.radius = p.thisController.radius;
                guide.height = p.thisController.height;
                guide.acceleration = 32;
                guide.stoppingDistance = 0.05f;
                guide.autoBraking = false;
                child.SetActive(true);
            }
            // The agent is warped back when off the NavMesh or more than 2 m (4 squared) from the
            // player, which also forces a new destination.
            if (!guide.isOnNavMesh || (guide.nextPosition - source.position).sqrMagnitude > 4)
            {
                if (!guide.Warp(source.position)) return Vector3.zero;
                destinationSet = false;
            }
            // At an off-mesh link the agent is destroyed and the link is crossed like a hop from
            // the feet to its end point.
            if (guide.isOnOffMeshLink)
            {
                var link = guide.currentOffMeshLinkData;
                var nav = new Crossing(feet, link.endPos, false);
                selected = nav;
                depart = feet;
                started = lastMotionAt = Time.time;
                traversing = true;
                hasCrossing = false;
                crossingPhase = 0;
                lastMotion = feet;
                dismount = link.endPos;
                StopGuide();
                return Vector3.zero;
            }
            // The agent's simulated position follows the player on every call.
            guide.nextPosition = source.position;
            // 1.8 times the player's movement speed.
            guide.speed = p.movementSpeed * 2.25f * 0.8f;
            // A destination is set again only when none is set or the goal moved more than 0.2 m
            // (0.04 squared).
            if (!destinationSet || (goal.position - lastDestination).sqrMagnitude > 0.04f)
            {
                destinationSet = guide.SetDestination(goal.position);
                lastDestination = goal.position;
            }
            return Vector3.ProjectOnPlane(guide.desiredVelocity, Vector3.up);
        }
        float nextRotation;
        /// <summary>
        /// Sends camera pitch and body yaw to the server at most every 0.1 s of unscaled time;
        /// DeltaAngle turns a pitch such as 350 degrees into -10 so it fits the short.
        /// </summary>
        void SyncHeading(PlayerControllerB p)
        {
            if (Time.unscaledTime < nextRotation) return;
            nextRotation = Time.unscaledTime + 0.1f;
            SendLook(p, (short)Mathf.DeltaAngle(0, p.gameplayCamera.transform.localEulerAngles.x), (short)p.thisPlayerBody.localEulerAngles.y);
        }

        /// <summary>
        /// One frame of steering. A flashlight check runs every 0.075 s; during a flinch the player
        /// stands still and the progress watch is reset so standing is not read as stuck. Then
        /// stuck recovery, an ongoing crossing and a replan every 0.22 s may each take the frame;
        /// otherwise the body walks along Travel's velocity and may start a punch.
        /// </summary>
        void Hunt(PlayerControllerB p)
        {
            if (Time.time >= nextLightCheck)
            {
                nextLightCheck = Time.time + 0.075f;
                CheckFlashlights(p);
            }
            if (Time.time < flinchUntil)
            {
                progressWatch.Reset(Feet(p), Time.time);
                if (p.playerBodyAnimator != null)
                {
                    p.playerBodyAnimator.SetBool("Walking", false);
                    p.playerBodyAnimator.SetBool("Sprinting", false);
                }
                return;
            }
            if (RecoverIfStuck(p)) return;
            if (AdvanceCrossing(p)) return;
            if (Time.time >= nextPath)
            {
                nextPath = Time.time + 0.22f;
                Plan(p);
                if (AdvanceCrossing(p)) return;
            }
            var move = Travel(p);
            // Tiny velocities are ignored so the body does not turn on noise; turning is limited
            // to 440 degrees per second.
            if (move.sqrMagnitude > 0.015f && p.thisController != null && p.thisController.enabled)
            {
                p.transform.rotation = Quaternion.RotateTowards(p.transform.rotation,
                    Quaternion.LookRotation(move), Time.deltaTime * 440f);
                p.thisController.Move(move * Time.deltaTime);
            }
            if (p.playerBodyAnimator != null)
            {
                // Walking and sprinting animations are always set together.
                bool running = move.sqrMagnitude > 0.05f;
                p.playerBodyAnimator.SetBool("Walking", running);
                p.playerBodyAnimator.SetBool("Sprinting", running);
            }
            // A punch starts when the target is within 1.8 m in clear sight, outside a flee and no
            // sooner than 3 s after the last; damage follows 0.64 s later in ResolvePunch.
            if (target != null && fleeUntil <= Time.time && Time.time >= nextHit && !target.isPlayerDead && Vector3.Distance(p.transform.position, target.transform.position) < 1.8f && ClearSight(p, target))
            {
                nextHit = Time.time + 3;
                punchTarget = target;
                impactAt = Time.time + 0.64f;
                var toward = Vector3.ProjectOnPlane(target.transform.position - p.transform.position, Vector3.up);
                if (toward.sqrMagnitude > 0.001f) p.transform.rotation = Quaternion.LookRotation(toward);
                Punch(p);
                Send(p.actualClientId, -2);
            }
        }

        /// <summary>
        /// Applies a pending punch once its impact time arrives. The victim is checked again:
        /// controlled, alive, not sheltered, same side of the factory door, within 1.9 m, in clear
        /// sight, and no flee started since. A target that stepped away takes nothing; a hit deals
        /// 20 damage and plays a random hit line here and on other clients.
        /// </summary>
        void ResolvePunch(PlayerControllerB p)
        {
            if (punchTarget == null || Time.time < impactAt) return;
            var victim = punchTarget;
            punchTarget = null;
            if (!victim.isPlayerControlled || victim.isPlayerDead || StalkingDirector.Sheltered(victim) || victim.isInsideFactory != p.isInsideFactory ||
                Vector3.Distance(p.transform.position, victim.transform.position) > 1.9f || !ClearSight(p, victim) ||
                Time.time < fleeUntil)
                return;
            victim.DamagePlayerFromOtherClientServerRpc(20, p.transform.forward, (int)p.playerClientId);
            var line = Random.Range(0, 3);
            ProxyReaction.For(p).Hit(line);
            Send(p.actualClientId, 40 + line);
            hitAnyone = true;
        }

        /// <summary>
        /// Line of sight between the two players' cameras against the round's collision mask,
        /// ignoring triggers.
        /// </summary>
        static bool ClearSight(PlayerControllerB a, PlayerControllerB b)
        {
            return !Physics.Linecast(a.gameplayCamera.transform.position,
                b.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Chooses what to steer toward, in this order: a flee while fleeUntil is ahead; the prey
        /// with the shortest NavMesh path on the same side of the factory door; prey reachable
        /// through a crossing; the straight-line nearest prey; the ship door when outside with no
        /// prey inside; otherwise the cheapest entrance. Each call first clears the target, the
        /// recovery goal and the waypoint.
        /// </summary>
        void Plan(PlayerControllerB p)
        {
            recoveryGoal = null;
            target = null;
            waypoint = p.transform.position;
            var best = float.PositiveInfinity;
            if (fleeUntil > Time.time)
            {
                Flee(p);
                return;
            }
            foreach (var prey in StartOfRound.Instance.allPlayerScripts)
            {
                if (prey == null || prey == p || !prey.isPlayerControlled || prey.isPlayerDead || p.isInsideFactory != prey.isInsideFactory || StalkingDirector.Sheltered(prey)) continue;
                // Unreachable prey get an infinite distance and are skipped, since infinity is not
                // less than the starting best.
                var distance = Path(p.transform.position, prey.transform.position, 1.8f, out var node);
                if (distance >= best) continue;
                best = distance;
                target = prey;
                waypoint = prey.transform.position;
            }
            if (target != null)
            {
                Navigate(p, target.transform.position);
                return;
            }
            // With no prey reachable by path, the first one reachable through a crossing becomes
            // the target and the recovery goal.
            var survivors = StartOfRound.Instance.allPlayerScripts;
            foreach (var prey in survivors)
            {
                if (!Prey(p, prey) || p.isInsideFactory != prey.isInsideFactory || !FindCrossing(p, prey.transform.position)) continue;
                target = prey;
                recoveryGoal = prey.transform.position;
                return;
            }
            // Still nothing: the straight-line nearest prey on the same side becomes the target,
            // reachable or not.
            foreach (var prey in survivors)
            {
                if (!Prey(p, prey) || p.isInsideFactory != prey.isInsideFactory) continue;
                var distance = Vector3.Distance(p.transform.position, prey.transform.position);
                if (distance >= best) continue;
                best = distance;
                target = prey;
            }
            if (target != null)
            {
                Navigate(p, target.transform.position);
                return;
            }
            // First living prey on the other side of the factory door, if any.
            PlayerControllerB targetInside = null;
            foreach (var prey in survivors)
                if (Prey(p, prey) && prey.isInsideFactory != p.isInsideFactory) { targetInside = prey; break; }
            if (!p.isInsideFactory && targetInside == null)
            {
                // Avoid entrance-driven loops once every pursued survivor is already outside the factory.
                var door = StartOfRound.Instance.shipDoorNode;
                if (door != null) Navigate(p, door.position);
                return;
            }
            // Each entrance on p's side is scored by the walk to it plus the distance from its
            // paired entrance (same entranceId, opposite direction) to the nearest prey across the
            // door, or to the ship door when no prey is across. An unreachable entrance costs 50
            // plus its straight-line distance, so reachable ones are normally preferred.
            EntranceTeleport gateway = null;
            var gatewayCost = float.PositiveInfinity;
            foreach (var exit in exits)
            {
                if (exit == null || !exit.isActiveAndEnabled || exit.entrancePoint == null || exit.isEntranceToBuilding == p.isInsideFactory) continue;
                var sameGateway = System.Array.Find(exits, g => g != null && g.isActiveAndEnabled && g.entrancePoint != null && g.entranceId == exit.entranceId && g.isEntranceToBuilding != exit.isEntranceToBuilding);
                if (sameGateway == null) continue;
                var considered = StartOfRound.Instance.shipDoorNode;
                var remainingHome = considered != null ? Vector3.Distance(sameGateway.entrancePoint.position, considered.position) : 0;
                if (targetInside != null)
                {
                    remainingHome = float.PositiveInfinity;
                    foreach (var prey in survivors)
                        if (Prey(p, prey) && prey.isInsideFactory != p.isInsideFactory)
                            remainingHome = Mathf.Min(remainingHome, Vector3.Distance(sameGateway.entrancePoint.position, prey.transform.position));
                }
                var switching = Path(p.transform.position, exit.entrancePoint.position, 2, out var node);
                if (float.IsInfinity(switching)) switching = 50 + Vector3.Distance(p.transform.position, exit.entrancePoint.position);
                var cost = switching + remainingHome;
                if (cost >= gatewayCost) continue;
                gateway = exit;
                gatewayCost = cost;
            }
            if (gateway == null) return;
            var to = gateway.entrancePoint.position;
            // Within 1.9 m the entrance teleports the player, and the next frame replans from the
            // new side.
            if (Vector3.Distance(p.transform.position, to) < 1.9f)
            {
                gateway.TeleportPlayer();
                waypoint = p.transform.position;
                nextPath = 0;
            }
            else Navigate(p, to);
        }
        /// <summary>
        /// Living, controlled, not sheltered, and not p itself.
        /// </summary>
        static bool Prey(PlayerControllerB p, PlayerControllerB q)
        {
            return q != null && q != p && q.isPlayerControlled && !q.isPlayerDead && !StalkingDirector.Sheltered(q);
        }

        /// <summary>
        /// Ground-level reference point for navigation queries; without a controller it is just the
        /// transform position.
        /// </summary>
        static Vector3 Feet(PlayerControllerB p)
        {
            var result = p.transform.position;
            // Use the bottom of the controller's bounds.
            if (p.thisController != null) result.y = p.thisController.bounds.min.y;
            return result;
        }

        /// <summary>
        /// Goal the stuck recovery measures progress toward; set by Navigate and by Plan's crossing
        /// choice, cleared on each replan.
        /// </summary>
        Vector3? recoveryGoal;
        /// <summary>
        /// Stuck sampling: every 0.65 s the feet are compared with sampleProgress, and less than
        /// 0.22 m of movement sets stuckUntil 1.8 s ahead.
        /// </summary>
        Vector3 sampleProgress;
        float sampleAt;
        float stuckUntil;
        /// <summary>
        /// Sets the waypoint toward goal. Within 0.65 m it stops and drops any crossing. A recent
        /// stall or an already selected crossing makes a crossing preferred, an unreachable goal
        /// tries only a crossing, and a walkable path also tries one when it is longer than 1.6
        /// times the straight distance plus 4 m: more than 20 m for a goal 10 m away.
        /// </summary>
        void Navigate(PlayerControllerB p, Vector3 goal)
        {
            recoveryGoal = goal;
            var feet = Feet(p);
            if ((feet - goal).sqrMagnitude < 0.65f * 0.65f)
            {
                waypoint = p.transform.position;
                hasCrossing = false;
                return;
            }
            if (Time.time >= sampleAt)
            {
                if ((feet - sampleProgress).sqrMagnitude < 0.22f * 0.22f) stuckUntil = Time.time + 1.8f;
                sampleProgress = feet;
                sampleAt = Time.time + 0.65f;
            }
            if ((hasCrossing || Time.time < stuckUntil) && FindCrossing(p, goal)) return;
            var route = Path(p.transform.position, goal, 1.6f, out var node);
            if (float.IsInfinity(route))
            {
                FindCrossing(p, goal);
                return;
            }
            // Take a crossing only when it materially improves a long walked route.
            if (route > Vector3.Distance(feet, goal) * 1.6f + 4 && FindCrossing(p, goal)) return;
            waypoint = goal;
        }

        void BridgeIfNeeded(PlayerControllerB p, Vector3 goal)
        {
            if (!NavMesh.SamplePosition(p.transform.position, out var source, 1.5f, travelFilter) ||
                !NavMesh.Raycast(source.position, waypoint, out _, travelFilter)) return;
            FindCrossing(p, goal);
        }

        /// <summary>
        /// Ladders and NavMesh links found by DiscoverCrossings, one entry per direction.
        /// </summary>
        readonly List<Crossing> fixedCrossings = new List<Crossing>();
        /// <summary>
        /// Crossing picked by the last search; hasCrossing marks it valid, and traversing means
        /// AdvanceCrossing is moving the player along it.
        /// </summary>
        Crossing selected;
        bool hasCrossing;
        bool traversing;
        float started;
        float nextSearch;
        /// <summary>
        /// avoidUntil and avoidEntry keep the entry of a just-finished crossing out of searches for
        /// a short while.
        /// </summary>
        float avoidUntil;
        Vector3 depart;
        Vector3 lastGoal;
        Vector3 avoidEntry;
        /// <summary>
        /// Ladder climb step, from 0 to 3.
        /// </summary>
        int crossingPhase;
        /// <summary>
        /// Where the traversal ends: the landing of a hop, or a dismount point found beside a
        /// ladder top.
        /// </summary>
        Vector3 dismount;
        /// <summary>
        /// Last feet position that moved more than 0.1 m, and when; used to detect a blocked
        /// traversal.
        /// </summary>
        Vector3 lastMotion;
        float lastMotionAt;
        /// <summary>
        /// Rebuilds the crossing list at the start of each possession from ladders, active
        /// OffMeshLinks and NavMeshLink components, and clears all crossing state.
        /// </summary>
        void DiscoverCrossings()
        {
            fixedCrossings.Clear();
            hasCrossing = traversing = false;
            nextSearch = avoidUntil = 0;
            foreach (var trigger in Object.FindObjectsOfType<InteractTrigger>())
            {
                if (!trigger.isLadder) continue;
                Transform top = null, bottom = null;
                // A ladder's ends are found among its Transform fields by name: a field whose name
                // contains ladder and bottom, or ladder and top.
                foreach (var field in typeof(InteractTrigger).GetFields(System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (field.FieldType != typeof(Transform)) continue;
                    var name = field.Name.ToLowerInvariant();
                    if (!name.Contains("ladder")) continue;
                    if (name.Contains("bottom")) bottom = field.GetValue(trigger) as Transform;
                    if (name.Contains("top")) top = field.GetValue(trigger) as Transform;
                }
                if (top == null || bottom == null) continue;
                // Ladders are added in both directions, with the trigger's horizontal position as
                // the rail.
                fixedCrossings.Add(new Crossing(bottom.position, top.position, true) { rail = trigger.ladderHorizontalPosition });
                fixedCrossings.Add(new Crossing(top.position, bottom.position, true) { rail = trigger.ladderHorizontalPosition });
            }
            foreach (var link in Object.FindObjectsOfType<OffMeshLink>())
            {
                if (!link.activated || link.startTransform == null || link.endTransform == null) continue;
                var a = link.startTransform.position;
                var b = link.endTransform.position;
                fixedCrossings.Add(new Crossing(a, b, false));
                if (link.biDirectional) fixedCrossings.Add(new Crossing(b, a, false));
            }

            // NavMeshLink is read by reflection so its package never becomes a dependency.
            foreach (var name in new[] { "Unity.AI.Navigation.NavMeshLink", "UnityEngine.AI.NavMeshLink" })
            {
                var type = AccessTools.TypeByName(name);
                // Types that are missing, are not behaviours or lack Vector3 start and end
                // properties are skipped.
                if (type == null || !typeof(Behaviour).IsAssignableFrom(type)) continue;
                var start = type.GetProperty("startPoint");
                var end = type.GetProperty("endPoint");
                var bidirectional = type.GetProperty("bidirectional");
                if (start == null || end == null || start.PropertyType != typeof(Vector3) ||
                    end.PropertyType != typeof(Vector3)) continue;
                foreach (var component in Object.FindObjectsOfType(type))
                {
                    var behaviour = (Behaviour)component;
                    if (!behaviour.isActiveAndEnabled) continue;
                    var localA = (Vector3)start.GetValue(behaviour, null);
                    var localB = (Vector3)end.GetValue(behaviour, null);
                    // Link points are local to the component's transform.
                    var a = behaviour.transform.TransformPoint(localA);
                    var b = behaviour.transform.TransformPoint(localB);
                    fixedCrossings.Add(new Crossing(a, b, false));
                    if (bidirectional != null && object.Equals(bidirectional.GetValue(behaviour, null), true))
                        fixedCrossings.Add(new Crossing(b, a, false));
                }
            }
        }

        /// <summary>
        /// Returns whether a crossing toward goal is selected, and starts the traversal once the
        /// player is close to its entry. The search scores the known crossings and probed hops and
        /// keeps the cheapest; a selected crossing whose entry can no longer be reached on foot is
        /// dropped.
        /// </summary>
        bool FindCrossing(PlayerControllerB p, Vector3 goal)
        {
            var from = Feet(p);
            // Run the expensive probes only on a goal change or bounded interval.
            if (!hasCrossing && Time.time >= nextSearch || (goal - lastGoal).sqrMagnitude > 4)
            {
                // Between searches the current choice is kept and only checked again.
                nextSearch = Time.time + 0.75f;
                lastGoal = goal;
                hasCrossing = false;
                var best = float.PositiveInfinity;
                foreach (var crossing in fixedCrossings) ScoreCrossing(from, goal, crossing, ref best);
                // Probes fan out around the horizontal bearing to the goal, or the player's facing
                // when the goal is straight above or below.
                var toward = Vector3.ProjectOnPlane(goal - from, Vector3.up);
                var bearing = toward.normalized;
                if (bearing.sqrMagnitude < 0.01f) bearing = p.transform.forward;

                // Probe past nearby NavMesh edges for walkable floor that a short hop can reach.
                for (int area = 0; area < NavMesh.GetSettingsCount(); area++)
                {
                    var filter = new NavMeshQueryFilter
                    {
                        areaMask = NavMesh.AllAreas,
                        agentTypeID = NavMesh.GetSettingsByIndex(area).agentTypeID
                    };
                    if (!NavMesh.SamplePosition(from, out var source, 1.6f, filter)) continue;
                    // Sixteen directions 22.5 degrees apart; a NavMesh raycast of up to 14 m finds
                    // where the walkable area ends in each.
                    for (int slice = 0; slice < 16; slice++)
                    {
                        var direction = Quaternion.AngleAxis(slice * 22.5f, Vector3.up) * bearing;
                        if (!NavMesh.Raycast(source.position, source.position + direction * 14, out var edge, filter)) continue;
                        // The entry sits 0.3 m back from the edge, on the walkable side.
                        var wall = edge.position - direction * 0.3f;
                        // Ground is sought 0.9, 1.55, 2.2 and 2.85 m past the edge by casting down
                        // from 1.45 m up; hits with a normal y under 0.6 or more than 0.55 m from
                        // the NavMesh are rejected, and the first height that becomes the new best
                        // ends that direction.
                        for (float height = 0.9f; height <= 3f; height += 0.65f)
                        {
                            if (!Physics.Raycast(edge.position + direction * height + Vector3.up * 1.45f,
                                Vector3.down, out var surface, 10, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                                QueryTriggerInteraction.Ignore) || surface.normal.y < 0.6f) continue;
                            if (!NavMesh.SamplePosition(surface.point, out var landing, 0.55f, filter)) continue;
                            var candidate = new Crossing(wall, landing.position, false);
                            if (ScoreCrossing(from, goal, candidate, ref best)) break;
                        }
                    }
                }
            }
            if (!hasCrossing) return false;
            // The entry must still be reachable on foot, otherwise the choice is dropped.
            if (float.IsInfinity(Path(from, selected.entry, 1.65f, out _)))
            {
                hasCrossing = false;
                return false;
            }
            waypoint = selected.entry;
            var localFeet = Feet(p);
            var distance = Vector3.ProjectOnPlane(localFeet - selected.entry, Vector3.up).magnitude;
            // Traversal starts within 1.75 m horizontally of the entry, or for a ladder within 2.6
            // m when also within about 0.77 m in 3D (0.6 squared), and always within 1.55 m
            // vertically.
            if ((distance < 1.75f || selected.climb && distance < 2.6f && (localFeet - waypoint).sqrMagnitude < 0.6f) &&
                Mathf.Abs(localFeet.y - selected.entry.y) < 1.55f)
            {
                StopGuide();
                depart = localFeet;
                started = Time.time;
                traversing = true;
                hasCrossing = false;
                crossingPhase = 0;
                lastMotion = depart;
                lastMotionAt = Time.time;
                dismount = FindDismount(p, selected, goal);
                Debug.Log("[SlenderPages] Proxy " + (selected.climb ? "ladder" : "crossing") + " from " + depart + " to " + dismount);
            }
            return true;
        }

        /// <summary>
        /// Scores c as approach path plus crossing length plus onward cost and selects it only when
        /// cheaper than best, returning true then. Ladders skip the size limits and the arc check
        /// that hops must pass.
        /// </summary>
        bool ScoreCrossing(Vector3 from, Vector3 goal, Crossing c, ref float best)
        {
            // Avoid replaying the entrance that just proved unsafe.
            if (Time.time < avoidUntil && Vector3.Distance(c.entry, avoidEntry) < 1) return false;
            // A non-ladder crossing with under 0.28 m of height change and under 1.5 m of length
            // is not worth a hop.
            if (!c.climb && Mathf.Abs(c.landing.y - c.entry.y) < 0.28f && Vector3.Distance(c.entry, c.landing) < 1.5f) return false;
            var delta = c.landing - c.entry;
            // Only short hops and drops; ladders are not limited.
            if (!c.climb && (delta.y > 1.35f || delta.y < -8 || Vector3.ProjectOnPlane(delta, Vector3.up).magnitude > 3.6f)) return false;
            var approach = Path(from, c.entry, c.climb ? 2.5f : 1.65f, out _);
            if (float.IsInfinity(approach)) return false;
            // When the landing has no path to the goal, an onward route is sought through a second
            // known crossing.
            var exit = Path(c.landing, goal, 1.6f, out _);
            if (float.IsInfinity(exit))
            {
                // Try chaining the landing with another known crossing that reaches the goal.
                foreach (var candidate in fixedCrossings)
                {
                    // The second crossing must start within 65 m of the landing and must not lead
                    // back to within about 1.4 m (2 squared) of this crossing's entry.
                    if ((candidate.entry - c.landing).sqrMagnitude > 65 * 65 ||
                        (candidate.landing - c.entry).sqrMagnitude < 2) continue;
                    var beyond = Path(candidate.landing, goal, 1.5f, out _);
                    // A second ladder that tops out within 1.25 m of the goal's height, within 6 m
                    // of it and with a clear line counts its straight distance to the goal as
                    // onward cost.
                    if (float.IsInfinity(beyond) && candidate.climb && Mathf.Abs(candidate.landing.y - goal.y) < 1.25f &&
                        Vector3.Distance(candidate.landing, goal) < 6 &&
                        !Physics.Linecast(candidate.landing + Vector3.up * 0.8f, goal + Vector3.up * 0.8f,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                        beyond = Vector3.Distance(candidate.landing, goal);
                    if (float.IsInfinity(beyond)) continue;
                    var through = Path(c.landing, candidate.entry, 1.6f, out _);
                    exit = Mathf.Min(exit, through + Vector3.Distance(candidate.entry, candidate.landing) + beyond);
                }
            }
            if (float.IsInfinity(exit))
            {
                // A ladder may end near the goal off the NavMesh; any other crossing must bring the goal closer.
                var descent = Vector3.Distance(c.landing, goal);
                // The same near-goal allowance applies when this crossing is itself a ladder.
                if (c.climb && Mathf.Abs(c.landing.y - goal.y) < 1.25f && descent < 6 &&
                    !Physics.Linecast(c.landing + Vector3.up * 0.8f, goal + Vector3.up * 0.8f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) exit = descent;
                else if (Vector3.Distance(c.landing, goal) + 0.45f >= Vector3.Distance(c.entry, goal)) return false;
                // A crossing that only brings the goal closer is kept at a penalty of 60 plus the
                // remaining distance, so any crossing with a real onward path normally wins.
                if (float.IsInfinity(exit)) exit = 60 + Vector3.Distance(c.landing, goal);
            }
            var total = approach + delta.magnitude + exit;
            // Hops must also pass ClearArc.
            if (total >= best || (!c.climb && !ClearArc(c))) return false;
            selected = c;
            best = total;
            hasCrossing = true;
            return true;
        }

        /// <summary>
        /// Position at fraction t along a move from a to b. A drop, with b more than 0.6 m below a,
        /// finishes its horizontal move by t = 0.52 and starts falling only at t = 0.36, easing in
        /// quadratically with a 0.24 m sine lift: at t = 0.5 it is about 96% across, 5% of the way
        /// down and 0.24 m up. Other hops follow a straight line plus a parabola peaking 1.05 m up
        /// at t = 0.5.
        /// </summary>
        static Vector3 CrossPoint(Vector3 a, Vector3 b, float t, bool climb)
        {
            if (!climb && b.y < a.y - 0.6f)
            {
                // For a drop, cross the edge first, then curve down over it.
                var wall = Vector3.Lerp(a, b, Mathf.Clamp01(t / 0.52f));
                var drop = Mathf.Clamp01((t - 0.36f) / 0.64f);
                wall.y = Mathf.Lerp(a.y, b.y, drop * drop) + 0.24f * Mathf.Sin(t * Mathf.PI);
                return wall;
            }
            var p = Vector3.Lerp(a, b, t);
            // A hop follows a parabolic arc.
            if (!climb) p.y += 4 * t * (1 - t) * (b.y < a.y - 0.6f ? 0.42f : 1.05f);
            return p;
        }

        /// <summary>
        /// Sweeps a capsule of radius 0.23 m, from 0.36 to 1.42 m above the path, along six
        /// segments of the hop and fails on any hit.
        /// </summary>
        static bool ClearArc(Crossing c)
        {
            var previous = c.entry;
            for (int i = 1; i <= 6; i++)
            {
                var step = CrossPoint(c.entry, c.landing, i / 6f, false);
                var delta = step - previous;
                if (delta.sqrMagnitude > 0.0001f && Physics.CapsuleCast(
                    previous + Vector3.up * 0.36f, previous + Vector3.up * 1.42f, 0.23f,
                    delta.normalized, delta.magnitude, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore)) return false;
                previous = step;
            }
            return true;
        }

        /// <summary>
        /// For a ladder, looks for standing room 0.8 m from the top in nine directions: straight
        /// outward first, then 45, 90, 135 and 180 degrees to alternating sides. Outward points
        /// away from the rail, else toward the goal, else along the player's facing. Each probe
        /// needs ground within 1.65 m below a point 0.85 m up, a normal y of at least 0.65 and a
        /// clear capsule; hops and failed searches return the landing itself.
        /// </summary>
        static Vector3 FindDismount(PlayerControllerB p, Crossing c, Vector3 goal)
        {
            if (!c.climb) return c.landing;
            var outward = c.rail != null ? Vector3.ProjectOnPlane(c.landing - c.rail.position, Vector3.up) : Vector3.zero;
            if (outward.sqrMagnitude < 0.04f) outward = Vector3.ProjectOnPlane(goal - c.landing, Vector3.up);
            if (outward.sqrMagnitude < 0.01f) outward = p.transform.forward;
            var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            for (int shell = 0; shell < 9; shell++)
            {
                // Fan out around the landing, alternating sides.
                var angle = ((shell + 1) / 2) * (shell % 2 == 0 ? -45 : 45);
                var candidate = c.landing + (Quaternion.AngleAxis(angle, Vector3.up) * outward.normalized) * 0.8f + Vector3.up * 0.85f;
                if (!Physics.Raycast(candidate, Vector3.down, out var ground, 1.65f, mask,
                    QueryTriggerInteraction.Ignore) || ground.normal.y < 0.65f) continue;
                if (Physics.CheckCapsule(ground.point + Vector3.up * 0.34f, ground.point + Vector3.up * 1.5f,
                    0.26f, mask, QueryTriggerInteraction.Ignore)) continue;
                return ground.point;
            }
            return c.landing;
        }

        /// <summary>
        /// Moves the player one frame along the selected crossing and returns true while a
        /// traversal owns the frame; a missing or disabled controller cancels it.
        /// </summary>
        bool AdvanceCrossing(PlayerControllerB p)
        {
            if (!traversing) return false;
            var controller = p.thisController;
            if (controller == null || !controller.enabled)
            {
                traversing = false;
                return false;
            }
            // Climbing is slower than crossing.
            var travel = Mathf.Max(0.38f, Vector3.Distance(depart, selected.landing) / (selected.climb ? 2.7f : 5.5f));
            // Duration is the distance over 2.7 m/s for ladders or 5.5 m/s for hops, at least 0.38
            // s: a 3 m hop takes about 0.55 s, a 6 m ladder about 2.2 s.
            var t = (Time.time - started) / travel;
            var actual = Feet(p);
            Vector3 intended;
            // Ladder phases: 0 stands at the rail at mounting height, 1 climbs to the top (or,
            // going down, to just above the landing), 2 moves over to the dismount at that height,
            // 3 steps onto the dismount. A phase advances when the feet come within 0.19 m of its
            // target.
            if (selected.climb)
            {
                // Mount at the rail, climb past the top, then move over to the dismount.
                var rail = selected.rail != null ? selected.rail.position : selected.entry;
                // under is true when the ladder is climbed upward.
                var under = selected.landing.y > selected.entry.y;
                var top = Mathf.Max(selected.landing.y, dismount.y) + 0.18f;
                // Going down, the mount height is the higher of the feet and the ladder entry,
                // plus 0.12 m.
                var mountY = under ? depart.y : Mathf.Max(depart.y, selected.entry.y) + 0.12f;
                intended = crossingPhase == 0 ? new Vector3(rail.x, mountY, rail.z) :
                    crossingPhase == 1 ? new Vector3(rail.x, under ? top : selected.landing.y + 0.12f, rail.z) :
                    crossingPhase == 2 ? new Vector3(dismount.x, under ? top : dismount.y + 0.12f, dismount.z) : dismount;
                if ((intended - actual).sqrMagnitude < 0.19f * 0.19f && crossingPhase < 3) crossingPhase++;
            }
            else intended = CrossPoint(depart, selected.landing, Mathf.Clamp01(t), false);
            // Fall tracking is cleared on every frame of the scripted motion.
            p.fallValue = 0;
            p.fallValueUncapped = 0;
            var rising = intended - actual;
            // Movement per frame is capped at 3.8 m/s on ladders and 12 m/s on hops.
            var step = Vector3.ClampMagnitude(rising, Time.deltaTime * (selected.climb ? 3.8f : 12));
            // On a ladder the controller is disabled while the transform moves so collisions do
            // not stop the climb, and the finally block turns it back on even if the move throws.
            if (selected.climb)
            {
                controller.enabled = false;
                try { p.transform.position += step; }
                finally { controller.enabled = true; }
            }
            else controller.Move(step);
            // Faces along the ladder rail, or along the hop direction.
            var heading = Vector3.ProjectOnPlane(selected.climb && selected.rail != null ? selected.rail.forward : selected.landing - depart, Vector3.up);
            if (heading.sqrMagnitude > 0.01f)
                p.transform.rotation = Quaternion.RotateTowards(p.transform.rotation, Quaternion.LookRotation(heading), Time.deltaTime * 440f);
            actual = Feet(p);
            if ((actual - lastMotion).sqrMagnitude > 0.01f) { lastMotion = actual; lastMotionAt = Time.time; }
            // A ladder is done after phase 3 within 0.45 m of the dismount; a hop after 90% of its
            // time within 0.65 m of the landing.
            var done = selected.climb ? crossingPhase >= 3 && Vector3.Distance(actual, dismount) < 0.45f : t >= 0.9f && Vector3.Distance(actual, selected.landing) < 0.65f;
            // A traversal with no movement for 2 s, or 3 s past its duration, first tries a
            // teleport onto the platform, unless a flee is running.
            if (!done && (Time.time - lastMotionAt >= 2f || Time.time - started > travel + 3f) &&
                Time.time >= fleeUntil && TryPlatformRecovery(p)) return true;
            // Otherwise, from 2.1 s without movement, it gives up. Finished or blocked, the entry
            // is avoided for 0.8 s or 2.5 s and the next plan and search run at once.
            if (done || Time.time - lastMotionAt > 2.1f || Time.time - started > travel + 3)
            {
                Debug.Log("[SlenderPages] Proxy " + (done ? "landed" : "blocked") + " at " + actual + " phase " + crossingPhase + " toward " + dismount);
                avoidEntry = selected.entry;
                avoidUntil = Time.time + (done ? 0.8f : 2.5f);
                traversing = false;
                nextSearch = nextPath = 0;
                waypoint = p.transform.position;
            }
            return true;
        }

        /// <summary>
        /// Tracks two kinds of stall for RecoverIfStuck: a short lack of movement and a failure to
        /// leave an area.
        /// </summary>
        internal sealed class ProgressWatch
        {
            Vector3 last, origin;
            float movedAt, leftAreaAt;
            internal void Reset(Vector3 feet, float now) { last = origin = feet; movedAt = leftAreaAt = now; }
            // 2 = stayed within its area for ten seconds; 1 = moved less than 0.18 m for 2 s.
            internal int Check(Vector3 feet, float now)
            {
                if ((feet - last).sqrMagnitude > 0.18f * 0.18f) { last = feet; movedAt = now; }
                // Leaving an 11.25 m radius around the origin re-centres it and restarts the area
                // timer.
                if ((feet - origin).sqrMagnitude > 11.25f * 11.25f) { origin = feet; leftAreaAt = now; }
                if (now - leftAreaAt >= 10) return 2;
                return now - movedAt >= 2 ? 1 : 0;
            }
            /// <summary>
            /// Restarts only the short stall timer, so the area timer keeps counting across small
            /// recoveries.
            /// </summary>
            internal void AfterShort(Vector3 feet, float now) { last = feet; movedAt = now; }
        }

        float nextRecovery;
        NavMeshPath recoveryPath;
        readonly ProgressWatch progressWatch = new ProgressWatch();
        /// <summary>
        /// Teleports the player to nearby floor when progress toward recoveryGoal stalls, returning
        /// true when it did. The watch is reset instead when there is no goal, during a flee, near
        /// the goal outside a traversal, or when the target is already in punching range and sight.
        /// Attempts run at most every 0.65 s, trying a platform recovery before the ring search.
        /// </summary>
        bool RecoverIfStuck(PlayerControllerB p)
        {
            var feet = Feet(p);
            if (recoveryGoal == null || Time.time < fleeUntil || p.thisController == null ||
                (!traversing && (feet - recoveryGoal.Value).sqrMagnitude < 1.5f * 1.5f) ||
                (target != null && (p.transform.position - target.transform.position).sqrMagnitude < 1.8f * 1.8f && ClearSight(p, target)))
            {
                progressWatch.Reset(feet, Time.time);
                return false;
            }
            var level = progressWatch.Check(feet, Time.time);
            if (level == 0 || Time.time < nextRecovery) return false;
            nextRecovery = Time.time + 0.65f;
            if (TryPlatformRecovery(p)) return true;
            if (recoveryPath == null) recoveryPath = new NavMeshPath();
            var goal = recoveryGoal.Value;
            var remaining = Vector3.Distance(feet, goal);
            var outward = Vector3.ProjectOnPlane(goal - feet, Vector3.up).normalized;
            if (outward.sqrMagnitude < 0.1f) outward = p.transform.forward;
            // A short stall searches close by; staying in one area searches much farther out.
            var minimum = level == 2 ? Mathf.Min(11.5f, remaining * 0.6f) : 1.3f;
            var landing = feet;
            var bestScore = float.PositiveInfinity;
            // Rings grow from the minimum radius by 2 m, or 4 m after an area stall, up to the
            // remaining distance plus 8 m, capped at 48 m but never below minimum plus 1; the
            // first ring with any acceptable floor ends the search. With 30 m to go an area stall
            // searches 11.5, 15.5 and so on up to 38 m.
            for (float radius = minimum; radius <= Mathf.Max(minimum + 1, Mathf.Min(48, remaining + 8));)
            {
                for (int slice = 0; slice < 12; slice++)
                {
                    // Twelve spokes 30 degrees apart, starting toward the goal.
                    var spoke = feet + Quaternion.AngleAxis(slice * 30, Vector3.up) * outward * radius;
                    for (int y = 0; y < 2; y++)
                    {
                        // Each spoke is tried at feet height and at a height moved toward the
                        // goal's by how far out the ring is.
                        spoke.y = y == 0 ? feet.y : Mathf.Lerp(feet.y, goal.y, Mathf.Clamp01(radius / Mathf.Max(remaining, 0.1f)));
                        for (int area = 0; area < NavMesh.GetSettingsCount(); area++)
                        {
                            var filter = new NavMeshQueryFilter
                            {
                                agentTypeID = NavMesh.GetSettingsByIndex(area).agentTypeID,
                                areaMask = NavMesh.AllAreas
                            };
                            // Floor must lie at least 85% of the minimum radius away; after an
                            // area stall it must also be at least 0.25 m closer to the goal than
                            // the player.
                            if (!NavMesh.SamplePosition(spoke, out var floor, 2, filter) || Vector3.Distance(floor.position, feet) < minimum * 0.85f) continue;
                            if (level == 2 && Vector3.Distance(floor.position, goal) >= remaining - 0.25f) continue;
                            // Require room for the player before accepting the floor.
                            if (!RoomForPlayer(p, floor.position)) continue;
                            // Floor counts as reaching the goal with a complete path to a NavMesh
                            // point sampled within 2 m of the goal and within 1.2 m of its height;
                            // the fallback path must lead to the entry of a crossing whose landing
                            // is at least 0.5 m nearer the goal than the floor.
                            var reach = NavMesh.SamplePosition(goal, out var endpoint, 2, filter) &&
                                Mathf.Abs(endpoint.position.y - goal.y) <= 1.2f &&
                                NavMesh.CalculatePath(floor.position, endpoint.position, filter, recoveryPath) &&
                                recoveryPath.status == NavMeshPathStatus.PathComplete;
                            // Otherwise accept floor that reaches a known crossing landing closer to the goal.
                            if (!reach)
                            {
                                bool hopReach = false;
                                foreach (var repair in fixedCrossings)
                                {
                                    if (Vector3.Distance(repair.landing, goal) >= Vector3.Distance(floor.position, goal) - 0.5f ||
                                        !NavMesh.SamplePosition(repair.entry, out endpoint, 2, filter) ||
                                        Mathf.Abs(endpoint.position.y - repair.entry.y) > 1.2f) continue;
                                    if (NavMesh.CalculatePath(floor.position, endpoint.position, filter, recoveryPath) &&
                                        recoveryPath.status == NavMeshPathStatus.PathComplete) { hopReach = true; break; }
                                }
                                if (!hopReach) continue;
                            }
                            // Nearness to the player dominates: floor 2 m away and 20 m from the
                            // goal scores 5.
                            var score = Vector3.Distance(floor.position, feet) + 0.15f * Vector3.Distance(floor.position, goal);
                            if (score >= bestScore) continue;
                            landing = floor.position;
                            bestScore = score;
                        }
                    }
                }
                if (!float.IsInfinity(bestScore)) break;
                radius += level == 2 ? 4 : 2;
            }
            if (float.IsInfinity(bestScore)) return false;
            // Only an area-stall recovery resets the whole watch.
            RecoverTo(p, landing, level == 2);
            return true;
        }
        /// <summary>
        /// Requires ground with a normal y of at least 0.6 within 0.3 m above or below the point,
        /// and a clear capsule of the controller's radius, slightly reduced, up to its height.
        /// </summary>
        bool RoomForPlayer(PlayerControllerB p, Vector3 at)
        {
            var controller = p.thisController;
            // Never thinner than 0.12 m.
            var radius = Mathf.Max(0.12f, controller.bounds.extents.x - 0.025f);
            var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // Require walkable ground and a clear capsule above it.
            if (!Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out var ground, 0.6f,
                mask, QueryTriggerInteraction.Ignore) || ground.normal.y < 0.6f) return false;
            return !Physics.CheckCapsule(at + Vector3.up * (radius + 0.1f),
                at + Vector3.up * Mathf.Max(radius + 0.1f, controller.bounds.size.y - radius),
                radius, mask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Teleports straight to the far end of a climbing crossing: a ladder or a hop rising more
        /// than 0.25 m. A crossing only selected, not yet traversed, needs its entry within 3 m;
        /// the target is the traversal's dismount, or one found now toward the recovery goal, and
        /// must have room for the player.
        /// </summary>
        bool TryPlatformRecovery(PlayerControllerB p)
        {
            if (!traversing && !hasCrossing || selected.landing.y <= selected.entry.y + 0.25f && !selected.climb) return false;
            if (!traversing && Vector3.Distance(Feet(p), selected.entry) > 3) return false;
            var landing = traversing ? dismount : FindDismount(p, selected, recoveryGoal ?? selected.landing);
            if (!RoomForPlayer(p, landing)) return false;
            RecoverTo(p, landing);
            return true;
        }
        /// <summary>
        /// Teleports so the feet land 5 cm above the point, keeping the offset between transform
        /// and feet, then clears the agent, crossing, fall and stuck state so the next frame plans
        /// from scratch.
        /// </summary>
        void RecoverTo(PlayerControllerB p, Vector3 landing, bool resetArea = true)
        {
            var groundOffset = p.transform.position - Feet(p);
            StopGuide();
            hasCrossing = traversing = false;
            p.TeleportPlayer(landing + groundOffset + Vector3.up * 0.05f);
            p.fallValue = p.fallValueUncapped = 0;
            waypoint = sampleProgress = Feet(p);
            nextSearch = nextPath = stuckUntil = 0;
            sampleAt = Time.time + 0.65f;
            if (resetArea) progressWatch.Reset(Feet(p), Time.time);
            else progressWatch.AfterShort(Feet(p), Time.time);
        }

        /// <summary>
        /// Picks a waypoint away from lightPosition. For each retreat angle it takes the first of
        /// 8, 5 and 2 m that is reachable and at least 0.4 m farther from the light than now; the
        /// score is the distance to the nearest of the light and other players on the same side,
        /// plus half that gain, minus a fifth of the path cost. With no candidate the waypoint
        /// stays where Plan left it.
        /// </summary>
        void Flee(PlayerControllerB p)
        {
            var feet = Feet(p);
            var outward = Vector3.ProjectOnPlane(feet - lightPosition, Vector3.up).normalized;
            if (outward.sqrMagnitude < 0.001f) outward = -p.transform.forward;
            var best = float.NegativeInfinity;
            var landing = feet;
            foreach (var turn in retreatAngles)
            {
                var direction = Quaternion.AngleAxis(turn, Vector3.up) * outward;
                for (float distance = 8; distance >= 2; distance -= 3)
                {
                    var candidate = feet + direction * distance;
                    var cost = Path(feet, candidate, 1.5f, out _);
                    if (float.IsInfinity(cost) || !NavMesh.SamplePosition(candidate, out var firstLeg, 1.5f, travelFilter)) continue;
                    var confinement = Vector3.Distance(firstLeg.position, lightPosition) - Vector3.Distance(feet, lightPosition);
                    if (confinement < 0.4f) continue;
                    var exposure = Vector3.Distance(firstLeg.position, lightPosition);
                    foreach (var player in StartOfRound.Instance.allPlayerScripts)
                    {
                        if (player != null && player != p && player.isPlayerControlled && !player.isPlayerDead && p.isInsideFactory == player.isInsideFactory)
                            exposure = Mathf.Min(exposure, Vector3.Distance(firstLeg.position, player.transform.position));
                    }
                    var score = exposure + confinement * 0.5f - cost * 0.2f;
                    if (score <= best) break;
                    best = score;
                    landing = firstLeg.position;
                    break;
                }
            }
            if (float.IsNegativeInfinity(best)) return;
            if (!float.IsInfinity(Path(feet, landing, 1.5f, out var node))) waypoint = landing;
        }

        /// <summary>
        /// Walking distance on the first agent type whose NavMesh gives a complete path, or
        /// infinity when none does. from must sample within 1.8 m, goal within radius, and the
        /// sampled goal must lie within 1.15 m of the goal's height; the gaps from each point to
        /// the NavMesh are added. The filter that worked becomes travelFilter for Travel and Flee.
        /// </summary>
        float Path(Vector3 from, Vector3 goal, float radius, out Vector3 corner)
        {
            corner = from;
            if (route == null) route = new NavMeshPath();
            for (int area = 0; area < NavMesh.GetSettingsCount(); area++)
            {
                var filter = new NavMeshQueryFilter
                {
                    agentTypeID = NavMesh.GetSettingsByIndex(area).agentTypeID,
                    areaMask = NavMesh.AllAreas
                };
                if (!NavMesh.SamplePosition(from, out var source, 1.8f, filter) ||
                    !NavMesh.SamplePosition(goal, out var destination, radius, filter) ||
                    !NavMesh.CalculatePath(source.position, destination.position, filter, route) ||
                    route.status != NavMeshPathStatus.PathComplete ||
                    Mathf.Abs(destination.position.y - goal.y) > 1.15f) continue;
                var result = route.corners;
                corner = destination.position;
                var total = Vector3.Distance(from, source.position) + Vector3.Distance(destination.position, goal);
                // Walking back from the end, each corner more than about 0.16 m from the start
                // overwrites corner, so the one nearest the start wins; with none, corner stays
                // the sampled goal.
                for (int i = result.Length - 1; i > 0; i--)
                {
                    total += Vector3.Distance(result[i - 1], result[i]);
                    if (Vector3.ProjectOnPlane(result[i] - from, Vector3.up).sqrMagnitude > 0.025f) corner = result[i];
                }
                travelFilter = filter;
                return total;
            }
            return float.PositiveInfinity;
        }
        NavMeshQueryFilter travelFilter;
        /// <summary>
        /// Destroying the active instance aborts possession and clears the static reference; every
        /// instance unsubscribes and releases its message handler.
        /// </summary>
        void OnDestroy()
        {
            if (self == this) { Finish(false); self = null; }
            GazeMonitor.ProxyThresholdReached -= Warn;
            if (bus != null) bus.UnregisterNamedMessageHandler(Channel);
        }

        /// <summary>
        /// Per-call state carried from BlockMovement to RestoreMovement.
        /// </summary>
        internal struct MoveScope { internal bool applied, previous; }

        /// <summary>
        /// A one-way move from entry to landing; climb marks a ladder, whose rail transform gives
        /// the climbing position and facing.
        /// </summary>
        struct Crossing
        {
            internal Vector3 entry, landing;
            internal bool climb;
            internal Transform rail;
            internal Crossing(Vector3 a, Vector3 b, bool ladder) { entry = a; landing = b; climb = ladder; rail = null; }
        }
        /// <summary>
        /// One shown mask model with its wearer, skin, the item renderer it hides, and a realtime
        /// expiry; LateUpdate removes it 5 s after that.
        /// </summary>
        private sealed class Face
        {
            public GameObject model;
            public float until;
            public PlayerControllerB player;
            public Renderer hidden;
            public int skin;
        }
    }
}
