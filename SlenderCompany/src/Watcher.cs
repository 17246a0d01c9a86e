/*
 * Runs a server-side stalker that spawns a networked figure on the navmesh near one chosen player
 * outside the ship, and adds a procedural right-arm punch pose. StalkingDirector polls every 0.3
 * seconds once Land has been called and the ship has landed. It picks a target with Choose, scores
 * candidate spots in FindPosition, spawns the passive or hostile prefab in Appear, and despawns
 * the figure after it has been seen and then unseen for a while. WatcherBody turns the model
 * toward the local camera and reports how directly a camera sees it. Register must run before any
 * Appear, and the director's state is static and shared across all of these calls.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SlenderCompany
{
    /// <summary>
    /// Poses the right arm after animation has run. Play finds the bones, LateUpdate adds the punch
    /// on top of the animated pose, and Update or OnDisable put back the local rotations saved
    /// before that offset, so one frame's offset does not carry into the next.
    /// </summary>
    [DefaultExecutionOrder(400)]
    public sealed class ProxyPunch : MonoBehaviour
    {
        /// <summary>
        /// Seconds into the punch at which the forward pull peaks and starts to ease back.
        /// </summary>
        internal const float Impact = 0.64f;
        internal const float Duration = 1.08f;
        Transform upper;
        Transform fore;
        Transform hand;
        Quaternion savedUpper;
        Quaternion savedFore;
        float end;
        bool applied;

        internal void Cancel()
        {
            Restore();
            end = 0f;
        }

        /// <summary>
        /// Finds the right hand by matching normalized bone names, then takes its parent as forearm
        /// and grandparent as upper arm. The local player uses the arms-only mesh and other players
        /// use the full body. If no hand matches, the timer still starts but LateUpdate does
        /// nothing.
        /// </summary>
        public void Play(PlayerControllerB p)
        {
            var body = p == GameNetworkManager.Instance.localPlayerController ? p.thisPlayerModelArms : p.thisPlayerModel;
            if (body == null) return;
            hand = null;
            fore = null;
            upper = null;
            foreach (var bone in body.bones)
            {
                if (bone == null) continue;
                // Normalizes names so that, for example, "Hand_R" becomes "hand.r" and "Right
                // Hand" becomes "righthand".
                var name = bone.name.ToLowerInvariant().Replace(" ", "").Replace("_", ".");
                if (name == "hand.r" || name == "hand.r1" || name == "righthand" || name.EndsWith(":righthand"))
                {
                    hand = bone;
                    break;
                }
            }
            if (hand != null)
            {
                fore = hand.parent;
                upper = fore != null ? fore.parent : null;
            }
            end = Time.time + Duration;
        }

        void Update() { Restore(); }
        void OnDisable() { Restore(); }

        void Restore()
        {
            if (applied && upper != null && fore != null)
            {
                upper.localRotation = savedUpper;
                fore.localRotation = savedFore;
            }
            applied = false;
        }

        void LateUpdate()
        {
            // Skips when the punch has ended or any bone is missing. Saved rotations are not taken
            // then, so Restore leaves the pose alone.
            if (end <= Time.time || upper == null || fore == null || hand == null) return;
            var time = Duration - (end - Time.time);
            // SmoothStep clamps its input. Wind-up rises from 0 to 1 over the first 0.4 s and
            // falls back to 0 by 0.64 s. Pull stays 0 until 0.4 s, reaches 1 at Impact (0.64 s)
            // and returns to 0 at 1.08 s, which is exactly Duration.
            float wind = time < 0.4f ? Mathf.SmoothStep(0f, 1f, time / 0.4f) : 1f - Mathf.SmoothStep(0f, 1f, (time - 0.4f) / 0.24f);
            float pull = time < Impact ? Mathf.SmoothStep(0f, 1f, (time - 0.4f) / 0.24f) : 1f - Mathf.SmoothStep(0f, 1f, (time - Impact) / 0.44f);
            // Saved before any change so Restore can undo exactly this frame's offset.
            savedUpper = upper.localRotation;
            savedFore = fore.localRotation;
            applied = true;
            // Wind-up swings the upper arm sideways and up about the figure's own axes and bends
            // the forearm back, each scaled by wind.
            upper.rotation = Quaternion.AngleAxis(-32f * wind, transform.up) * Quaternion.AngleAxis(38f * wind, transform.right) * upper.rotation;
            fore.rotation = Quaternion.AngleAxis(-48f * wind, transform.right) * fore.rotation;
            var forward = (transform.forward + Vector3.up * 0.12f - transform.right * 0.15f).normalized;
            // Aims each segment along a point slightly up and to the left of forward, blended in
            // by pull, so at pull 1 the arm is straight toward the target.
            upper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(fore.position - upper.position, forward), pull) * upper.rotation;
            fore.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(hand.position - fore.position, forward), pull) * fore.rotation;
        }
    }

    /// <summary>
    /// Marker component on the hostile prefab; WatcherBody.Hostile only checks for its presence.
    /// </summary>
    public sealed class HostileWatcher : MonoBehaviour { }

    /// <summary>
    /// Sits on the spawned figure. It publishes the spawned instance through Current, rotates the
    /// visual to face the local camera, and measures visibility for the director.
    /// </summary>
    public sealed class WatcherBody : MonoBehaviour
    {
        internal const float Height = 3.685f;
        internal const float Radius = 0.33f;
        internal static WatcherBody Current;
        Transform visual;
        Unity.Netcode.NetworkObject network;
        internal bool Hostile => GetComponent<HostileWatcher>() != null;

        /// <summary>
        /// Yaw-only billboard. The vertical part of the camera offset is removed so the model turns
        /// to face the viewer but never tilts.
        /// </summary>
        void LateUpdate()
        {
            var gameManager = GameNetworkManager.Instance;
            var local = gameManager != null ? gameManager.localPlayerController : null;
            if (network == null || !network.IsSpawned || local == null || local.gameplayCamera == null) return;
            // The model child may keep its prefab name or carry the clone suffix, so both names
            // are tried.
            if (visual == null) visual = transform.Find("Watcher") ?? transform.Find("Watcher(Clone)");
            if (visual == null) return;
            var toCamera = Vector3.ProjectOnPlane(transform.position - local.gameplayCamera.transform.position, Vector3.up);
            if (toCamera.sqrMagnitude > 0.0001f) visual.rotation = Quaternion.LookRotation(toCamera);
        }
        void Start() { network = GetComponent<Unity.Netcode.NetworkObject>(); }
        void Update()
        {
            if (network != null && network.IsSpawned) Current = this;
        }
        void OnDisable() { if (Current == this) Current = null; }

        /// <summary>
        /// True when any solid collider on the listed layers lies between eye and point; trigger
        /// colliders are ignored.
        /// </summary>
        internal static bool Blocked(Vector3 eye, Vector3 point)
        {
            var layers = StartOfRound.Instance.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Room", "Default", "Colliders", "Terrain", "InteractableObject", "Railing", "Vehicle");
            return Physics.Linecast(eye, point, layers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Tests three points: the chest centre at 1.33 m and two points 1.437 m up, offset
        /// sideways by Height × 0.14 ≈ 0.52 m. It returns the smallest angle from the camera's
        /// forward to any point that is inside the viewport and not occluded. The result is 180
        /// when no point qualifies, and the director reads that as "not seen".
        /// </summary>
        internal float VisibleAngle(Camera camera)
        {
            var eye = camera.transform.position;
            _ = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            float best = 180f;
            for (int i = 0; i < 3; i++)
            {
                var right = visual != null ? visual.right : transform.right;
                var point = i == 0 ? transform.position + Vector3.up * 1.33f
                    : transform.position + Vector3.up * 1.4371499f + right * ((i == 1 ? -1f : 1f) * Height * 0.14f);
                var view = camera.WorldToViewportPoint(point);
                // Points behind the near plane, beyond the far plane or outside the 0..1 viewport
                // are skipped before the costlier linecast.
                if (view.z < camera.nearClipPlane || view.z > camera.farClipPlane || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f) continue;
                var toBody = point - eye;
                float angle = Vector3.Angle(camera.transform.forward, toBody);
                if (angle < best && !Blocked(eye, point)) best = angle;
            }
            return best;
        }
    }

    /// <summary>
    /// Decides when, where and for whom the figure appears. It acts only on the server, and all of
    /// its timing lives in static fields.
    /// </summary>
    public sealed class StalkingDirector : MonoBehaviour
    {
        static GameObject passivePrefab;
        static GameObject hunterPrefab;
        static Unity.Netcode.NetworkObject active;
        static bool landed;
        static bool waitingForLanding;
        static float next;
        static float arrived;
        static float poll;
        static float unseenSince;
        static bool observed;
        static bool forcedAfterBanish;
        static int lastTarget = -1;
        static readonly HashSet<ulong> visited = new HashSet<ulong>();
        static UnityEngine.AI.NavMeshPath route;
        static System.Random rng;
        static int previousStage;
        static Vector3[] previousPositions, travel;
        static bool[] tracking;

        /// <summary>
        /// Records each eligible player's horizontal heading between polls (0.3 s apart). The
        /// arrays are rebuilt whenever the crew array changes length.
        /// </summary>
        static void TrackMovement(PlayerControllerB[] crew)
        {
            if (tracking == null || tracking.Length != crew.Length)
            {
                previousPositions = new Vector3[crew.Length];
                travel = new Vector3[crew.Length];
                tracking = new bool[crew.Length];
            }
            for (int i = 0; i < crew.Length; i++)
            {
                if (!Eligible(crew[i]))
                {
                    tracking[i] = false;
                    travel[i] = Vector3.zero;
                    continue;
                }
                var position = crew[i].transform.position;
                if (tracking[i])
                {
                    var delta = Vector3.ProjectOnPlane(position - previousPositions[i], Vector3.up);
                    // Only steps between about 0.12 m and 4 m count as movement, giving a unit
                    // direction. Standing still or a jump larger than 4 m, such as a teleport,
                    // yields zero.
                    travel[i] = delta.sqrMagnitude > 0.015f && delta.sqrMagnitude < 16f ? delta.normalized : Vector3.zero;
                }
                previousPositions[i] = position;
                tracking[i] = true;
            }
        }

        /// <summary>
        /// The hunter prefab receives a copy of the same model instance plus the HostileWatcher
        /// marker, so both prefabs look alike and differ only in that component.
        /// </summary>
        internal static void Register()
        {
            passivePrefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("SlenderCompany_Observer");
            var model = ProxyMasks.Model(passivePrefab, "Watcher", null);
            passivePrefab.AddComponent<WatcherBody>();
            hunterPrefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("SlenderCompany_Hunter");
            Instantiate(model.gameObject, hunterPrefab.transform, false);
            hunterPrefab.AddComponent<HostileWatcher>();
            hunterPrefab.AddComponent<WatcherBody>();
        }
        /// <summary>
        /// Only the server despawns. Clearing landed stops Update entirely until Land is called
        /// again.
        /// </summary>
        internal static void Banish()
        {
            if (active != null && active.IsSpawned && Unity.Netcode.NetworkManager.Singleton != null && Unity.Netcode.NetworkManager.Singleton.IsServer)
                active.Despawn();
            active = null;
            landed = false;
        }
        internal static void ResetRound()
        {
            Banish();
            lastTarget = -1;
            tracking = null;
            visited.Clear();
        }
        /// <summary>
        /// Starts a round only when Configuration.Settings.BeginLanding allows it. The random
        /// generator is seeded from the map seed XOR a constant, so the same map seed gives the
        /// same sequence of random choices on the server.
        /// </summary>
        internal static void Land()
        {
            if (!Configuration.Settings.BeginLanding()) return;
            route = route ?? new UnityEngine.AI.NavMeshPath();
            landed = true;
            // The first timer is restarted once the ship has actually landed, because the delay
            // set here would otherwise run during descent.
            waitingForLanding = true;
            previousStage = 0;
            rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x5A17);
            next = Time.time + Configuration.Settings.Delay();
            poll = Time.time;
        }

        /// <summary>
        /// Treats a position as part of the ship when it is within hullMargin of the ship bounds,
        /// within doorRadius of the door, or inside the inner room. Missing ship data counts as
        /// inside, which blocks spawning.
        /// </summary>
        static bool ShipZone(Vector3 position, float hullMargin, float doorRadius)
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.shipBounds == null || startOfRound.shipDoorNode == null) return true;
            if (startOfRound.shipBounds.bounds.SqrDistance(position) <= hullMargin * hullMargin) return true;
            if ((startOfRound.shipDoorNode.position - position).sqrMagnitude <= doorRadius * doorRadius) return true;
            return startOfRound.shipInnerRoomBounds != null && startOfRound.shipInnerRoomBounds.bounds.Contains(position);
        }

        internal static bool Sheltered(PlayerControllerB p) { return p.isInHangarShipRoom || ShipZone(p.transform.position, 0.15f, 2.5f); }
        static bool Eligible(PlayerControllerB p)
        {
            return p != null && p.isPlayerControlled && !p.isPlayerDead && !Sheltered(p);
        }
        /// <summary>
        /// Reservoir sampling: the k-th eligible unvisited player replaces the pick with
        /// probability 1/k, so each is equally likely. Once every eligible player has been visited,
        /// the visited set is cleared first.
        /// </summary>
        static PlayerControllerB Choose(PlayerControllerB[] crew)
        {
            if (!System.Array.Exists(crew, p => Eligible(p) && !visited.Contains(p.actualClientId))) visited.Clear();
            int chosen = -1, count = 0;
            for (int i = 0; i < crew.Length; i++)
                if (Eligible(crew[i]) && !visited.Contains(crew[i].actualClientId) && rng.Next(++count) == 0) chosen = i;
            if (chosen < 0 && lastTarget >= 0 && lastTarget < crew.Length && Eligible(crew[lastTarget])) chosen = lastTarget;
            // The index is kept so FindPosition can read this player's heading from travel.
            lastTarget = chosen;
            return chosen >= 0 ? crew[chosen] : null;
        }
        /// <summary>
        /// Samples spots around the target along a direction derived from the camera and keeps the
        /// best-scoring one that passes every filter, for each navmesh agent type. It returns false
        /// when nothing passed.
        /// </summary>
        static bool FindPosition(PlayerControllerB target, int stage, bool forced, out Vector3 position, out int agentType)
        {
            position = Vector3.zero;
            agentType = -1;
            var playerPosition = target.transform.position;
            var targetCamera = target.gameplayCamera.transform;
            var cameraAway = Vector3.ProjectOnPlane(targetCamera.forward, Vector3.up).normalized;
            // From the front stage on, a moving target's travel heading replaces the camera
            // direction, so the figure lands ahead of where they walk.
            if (!forced && stage >= Configuration.Settings.FrontStage() && lastTarget >= 0 && travel != null && travel[lastTarget].sqrMagnitude > 0.5f)
                cameraAway = travel[lastTarget];
            // Falls back to the body's facing when the camera points nearly straight up or down
            // and the flattened vector is too short.
            if (cameraAway.sqrMagnitude < 0.1f) cameraAway = target.transform.forward;
            float best = float.NegativeInfinity;
            int layers = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            float preferred = Configuration.Settings.Distance(stage);
            for (int a = 0; a < UnityEngine.AI.NavMesh.GetSettingsCount(); a++)
            {
                var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = UnityEngine.AI.NavMesh.GetSettingsByIndex(a).agentTypeID, areaMask = -1 };
                if (!UnityEngine.AI.NavMesh.SamplePosition(playerPosition, out var around, 1.8f, filter)) continue;
                for (int i = 0; i < (forced ? 15 : 28); i++)
                {
                    // The forced branch uses a fixed grid: side angles of −16, −8, 0, 8 and 16
                    // degrees at distances 2.8, 3.55 and 4.3 m. Otherwise the angles are random
                    // over 360 degrees, narrowed to ±55 degrees for the first 16 tries at the
                    // front stage.
                    float side = forced ? (i % 5 - 2) * 8f : (float)(rng.NextDouble() - 0.5) * (stage >= Configuration.Settings.FrontStage() && i < 16 ? 110f : 360f);
                    float candidateDistance = forced ? 2.8f + i / 5 * 0.75f : PageLedger.SearchDistance(preferred, target, i) * (0.8f + 0.55f * (float)rng.NextDouble());
                    if (!UnityEngine.AI.NavMesh.SamplePosition(around.position + Quaternion.Euler(0f, side, 0f) * cameraAway * candidateDistance, out var spot, forced ? 1f : 3f, filter)) continue;
                    if (ShipZone(spot.position, 0.9f, 7f)) continue;
                    var toTarget = spot.position - around.position;
                    // Before the front stage, spots within 45 degrees of the look direction are
                    // rejected, which keeps the figure out of the player's line of sight.
                    if (!forced && stage < Configuration.Settings.FrontStage() && Vector3.Angle(cameraAway, Vector3.ProjectOnPlane(toTarget, Vector3.up)) < 45f) continue;
                    if (!forced && stage == 0 && System.Array.Exists(StartOfRound.Instance.allPlayerScripts,
                        member => Eligible(member) && member.isInsideFactory == target.isInsideFactory && Vector3.Distance(member.transform.position, spot.position) < Configuration.Settings.PassiveClearance()))
                        continue;
                    if (toTarget.magnitude < (forced ? 2f : PageLedger.SearchDistance(preferred, target, i) * 0.62f)) continue;
                    // The capsule spans the figure's full height and radius, so the figure never
                    // spawns inside geometry.
                    if (Physics.CheckCapsule(spot.position + Vector3.up * (WatcherBody.Radius + 0.04f), spot.position + Vector3.up * (WatcherBody.Height - WatcherBody.Radius), WatcherBody.Radius, layers, QueryTriggerInteraction.Ignore)) continue;
                    bool lateral = false;
                    foreach (var member in StartOfRound.Instance.allPlayerScripts)
                        if (member != target && member != null && member.isPlayerControlled && !member.isPlayerDead && (member.transform.position - spot.position).sqrMagnitude < 2.5f * 2.5f) lateral = true;
                    // Rejects spots within 2.5 m of another living player, and spots the target
                    // cannot reach by a complete navmesh path.
                    if (lateral || !UnityEngine.AI.NavMesh.CalculatePath(around.position, spot.position, filter, route) || route.status != UnityEngine.AI.NavMeshPathStatus.PathComplete) continue;
                    var corners = route.corners;
                    float routeDistance = 0f;
                    for (int c = 1; c < corners.Length; c++) routeDistance += Vector3.Distance(corners[c - 1], corners[c]);
                    if (routeDistance > (forced ? 7f : PageLedger.SearchDistance(preferred, target, i) * 2.3f)) continue;
                    var eye = spot.position + Vector3.up * (WatcherBody.Height * 0.68f);
                    bool blocked = Physics.Linecast(targetCamera.position, eye, layers, QueryTriggerInteraction.Ignore);
                    float angle = Vector3.Angle(targetCamera.forward, eye - targetCamera.position);
                    if (forced && (blocked || angle > 28f)) continue;
                    // The score rewards the following: for forced spots, being near the view
                    // centre with a route near 2.8 m; at the front stage, alignment with the
                    // heading, from −3 to 3; otherwise a random value from 0 to 1. Each metre the
                    // route differs from preferred costs 0.12, so a 14 m route against a preferred
                    // 10 m loses 0.48. A hidden spot behind a bend gains 2 when stage is above 1.
                    float quality = forced ? -angle * 0.25f - Mathf.Abs(routeDistance - 2.8f)
                        : (stage >= Configuration.Settings.FrontStage()
                            ? Vector3.Dot(cameraAway, toTarget.normalized) * 3f
                            : (float)rng.NextDouble())
                          - Mathf.Abs(routeDistance - preferred) * 0.12f + (blocked && stage > 1 && corners.Length > 2 ? 2f : 0f);
                    if (quality > best) { best = quality; position = spot.position; agentType = filter.agentTypeID; }
                }
            }
            return best > float.NegativeInfinity;
        }
        /// <summary>
        /// Instantiating and spawning happen only after the spot is confirmed on the navmesh. A
        /// failed warp destroys the object before it is ever networked.
        /// </summary>
        static bool Appear(PlayerControllerB target, int stage, bool forced)
        {
            Vector3 spot;
            int agentType;
            if (!FindPosition(target, stage, forced, out spot, out agentType)) return false;
            var away = Vector3.ProjectOnPlane(spot - target.transform.position, Vector3.up);
            var body = Instantiate(stage == 0 && !forced ? passivePrefab : hunterPrefab, spot, Quaternion.LookRotation(away));
            // Kept inactive while the agent is configured, so its type and size are set before it
            // enables. updatePosition and updateRotation are off, so the agent never moves the
            // transform.
            body.SetActive(false);
            var agent = body.AddComponent<UnityEngine.AI.NavMeshAgent>();
            agent.agentTypeID = agentType;
            agent.radius = WatcherBody.Radius;
            agent.height = WatcherBody.Height;
            agent.updateRotation = false;
            agent.updatePosition = false;
            body.SetActive(true);
            if (!agent.Warp(spot) || !agent.isOnNavMesh) { Destroy(body); return false; }
            agent.isStopped = true;
            if (active != null) if (active.IsSpawned) active.Despawn();
            active = body.GetComponent<Unity.Netcode.NetworkObject>();
            active.Spawn();
            observed = false;
            unseenSince = arrived = Time.time;
            // Deadline for a figure nobody has looked at: 9 s at stage 0, otherwise 9 − 0.8 ×
            // stage with a floor of 3 s (stage 5 gives 5 s).
            next = arrived + (stage == 0 ? 9f : Mathf.Max(3f, 9f - stage * 0.8f));
            return true;
        }
        void Update()
        {
            // Throttled to one pass every 0.3 s; TrackMovement's thresholds assume this spacing.
            if (!landed || Time.time < poll) return;
            poll = Time.time + 0.3f;
            var network = Unity.Netcode.NetworkManager.Singleton;
            var startOfRound = StartOfRound.Instance;
            if (network == null || !network.IsListening || !network.IsServer || startOfRound == null || startOfRound.shipIsLeaving ||
                Pages.Stage >= 8 && (!forcedAfterBanish || active == null)) { forcedAfterBanish = false; Banish(); return; }
            if (waitingForLanding)
            {
                if (startOfRound.inShipPhase || !startOfRound.shipHasLanded) return;
                waitingForLanding = false;
                next = Time.time + Configuration.Settings.Delay();
            }
            if (startOfRound.inShipPhase) { Banish(); return; }
            int stage = Pages.Stage;
            if (stage > previousStage)
            {
                // Leaving stage 0 removes the passive figure, and the next appearance is brought
                // forward to at most 1.5 s away.
                if (previousStage == 0 && active != null) { active.Despawn(); active = null; }
                next = Mathf.Min(next, Time.time + 1.5f);
                previousStage = stage;
            }
            var crew = startOfRound.allPlayerScripts;
            TrackMovement(crew);
            if (active != null && ShipZone(active.transform.position, 0.9f, 7f)) { active.Despawn(); active = null; next = Time.time + 1f; }
            if (active != null)
            {
                var body = active.GetComponent<WatcherBody>();
                bool seen = false;
                // Only eligible players count, so someone in the ship looking out does not mark
                // the figure as seen.
                foreach (var p in crew) if (Eligible(p) && p.gameplayCamera != null && body.VisibleAngle(p.gameplayCamera) < 180f) { seen = true; break; }
                if (seen) { observed = true; unseenSince = Time.time; return; }
                // A seen figure lingers until it has been out of view for Lerp(2.4, 1.2, stage/7)
                // seconds, which is 2.4 s at stage 0 and 1.2 s at stage 7. An unseen figure stays
                // until its deadline.
                if (!seen && (observed ? Time.time - unseenSince < Mathf.Lerp(2.4f, 1.2f, stage / 7f) : Time.time < next)) return;
                active.Despawn(); active = null;
                // The pause before the next appearance is 20 s at stage 0 and shrinks from 8 s to
                // 0.8 s across stages 1–7 (stage 4 gives 4.4 s). Up to 2 s of randomness is added,
                // and the total is passed through Configuration.Settings.Wait.
                next = Time.time + Configuration.Settings.Wait((stage == 0 ? 20f : Mathf.Lerp(8f, 0.8f, Mathf.Clamp01((stage - 1) / 6f))) + (float)rng.NextDouble() * 2f);
                return;
            }
            if (Time.time < next) return;
            var target = Choose(crew);
            // On no target or no valid spot, the director retries after 1.2 s without marking
            // anyone as visited.
            if (target == null || !Appear(target, stage, false)) { next = Time.time + 1.2f; return; }
            visited.Add(target.actualClientId);
        }
    }
}
