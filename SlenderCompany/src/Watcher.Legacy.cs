using GameNetcodeStuff;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SlenderCompany;

// An older repeat of HostileWatcher, WatcherBody and StalkingDirector in Watcher.cs, which holds everything they add; kept out of the build (see README).
#if LEGACY_WATCHER
public sealed class HostileWatcher : MonoBehaviour { }

public sealed class WatcherBody : MonoBehaviour
{
    internal const float Height = 3.685f, Radius = 0.33f;
    internal static WatcherBody Current;
    /// <summary>
    /// Only the hunter prefab carries the HostileWatcher marker.
    /// </summary>
    internal bool Hostile => GetComponent<HostileWatcher>() != null;
    Transform visual;
    NetworkObject network;

    void LateUpdate()
    {
        GameNetworkManager m = GameNetworkManager.Instance;
        PlayerControllerB me = m != null ? m.localPlayerController : null;
        if (network == null || !network.IsSpawned || me == null || me.gameplayCamera == null) return;
        if (visual == null) visual = transform.Find("Watcher") ?? transform.Find("Watcher(Clone)");
        if (visual == null) return;
        Vector3 toObserver = Vector3.ProjectOnPlane(transform.position -
            me.gameplayCamera.transform.position, Vector3.up);
        // Yaw-only turn along the camera-to-body direction. It is skipped within 1 cm
        // horizontally, because LookRotation needs a non-zero vector there.
        if (toObserver.sqrMagnitude > 0.0001f) visual.rotation = Quaternion.LookRotation(toObserver);
    }

    void Start() => network = GetComponent<NetworkObject>();

    void Update()
    {
        // Set every frame while the body is spawned, so the last spawned body to update wins.
        if (network != null && network.IsSpawned) Current = this;
    }

    void OnDisable()
    {
        if (Current == this) Current = null;
    }

    internal static bool Blocked(Vector3 eye, Vector3 point)
    {
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault |
            LayerMask.GetMask("Room", "Default", "Colliders", "Terrain",
            "InteractableObject", "Railing", "Vehicle");
        return Physics.Linecast(eye, point, mask, QueryTriggerInteraction.Ignore);
    }

    internal float VisibleAngle(Camera camera)
    {
        Vector3 eye = camera.transform.position;
        _ = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // 180 means no sample point is on screen and in clear line of sight. Callers treat
        // anything below 180 as seen.
        float best = 180;
        for (int i = 0; i < 3; i++)
        {
            Vector3 lateral = visual != null ? visual.right : transform.right;
            // Three sample points: a centre at 1.33 m, and two at about 1.44 m offset sideways by
            // ±0.52 m (Height × 0.14).
            Vector3 point = i == 0 ? transform.position + Vector3.up * 1.33f :
                transform.position + Vector3.up * 1.4371499f +
                lateral * ((i == 1 ? -1 : 1) * Height * 0.14f);
            Vector3 view = camera.WorldToViewportPoint(point);
            // Points outside the viewport or beyond the clip planes cannot count as seen.
            if (view.z < camera.nearClipPlane || view.z > camera.farClipPlane || view.x < 0 ||
                view.x > 1 || view.y < 0 || view.y > 1) continue;
            Vector3 delta = point - eye;
            float angle = Vector3.Angle(camera.transform.forward, delta);
            if (angle < best && !Blocked(eye, point)) best = angle;
        }
        return best;
    }
}

public sealed class StalkingDirector : MonoBehaviour
{
    static GameObject passivePrefab, hunterPrefab;
    static NetworkObject active;
    private static int lastTarget = -1;
    static readonly HashSet<ulong> visited = new();
    static bool landed, waitingForLanding;
    static float next, arrived, poll, unseenSince;
    static bool observed, forcedAfterBanish;
    static UnityEngine.AI.NavMeshPath route;
    static System.Random rng;
    static int previousStage;
    static Vector3[] previousPositions;
    static Vector3[] travel;
    static bool[] tracking;
    /// <summary>
    /// Called once per 0.3 s poll. Each step is the ground-plane move since the last poll.
    /// </summary>
    static void TrackMovement(PlayerControllerB[] crew)
    {
        // The arrays are rebuilt whenever the crew size changes, because indices follow
        // allPlayerScripts.
        if (tracking == null || tracking.Length != crew.Length)
        {
            previousPositions = new Vector3[crew.Length];
            travel = new Vector3[crew.Length];
            tracking = new bool[crew.Length];
        }
        for (int i = 0; i < crew.Length; i++)
        {
            if (!Eligible(crew[i])) { tracking[i] = false; travel[i] = Vector3.zero; continue; }
            Vector3 now = crew[i].transform.position;
            if (tracking[i])
            {
                Vector3 velocity = Vector3.ProjectOnPlane(now - previousPositions[i], Vector3.up);
                // Moves between about 0.12 m and 4 m count as travel and become a unit direction.
                // Smaller moves count as standing still; larger ones are treated as jumps and
                // ignored.
                travel[i] = velocity.sqrMagnitude > 0.015f && velocity.sqrMagnitude < 16f ? velocity.normalized : Vector3.zero;
            }
            previousPositions[i] = now;
            tracking[i] = true;
        }
    }

    internal static void Register()
    {
        passivePrefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("SlenderCompany_Observer");
        MeshRenderer source = ProxyMasks.Model(passivePrefab, "Watcher", null);
        passivePrefab.AddComponent<WatcherBody>();
        hunterPrefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("SlenderCompany_Hunter");
        Instantiate(source.gameObject, hunterPrefab.transform, false);
        hunterPrefab.AddComponent<HostileWatcher>();
        hunterPrefab.AddComponent<WatcherBody>();
    }

    /// <summary>
    /// Only the server despawns, but the local references are always cleared.
    /// </summary>
    internal static void Banish()
    {
        if (active != null && active.IsSpawned && NetworkManager.Singleton != null &&
            NetworkManager.Singleton.IsServer) active.Despawn(true);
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

    internal static void Land()
    {
        route ??= new UnityEngine.AI.NavMeshPath();
        landed = true; waitingForLanding = true; previousStage = 0;
        // The random sequence depends on the map seed.
        rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 23063);
        // No appearance comes within 120 s. The timer restarts once the ship has actually landed.
        next = Time.time + 120; poll = Time.time;
    }

    static bool ShipZone(Vector3 position, float hullMargin, float doorRadius)
    {
        StartOfRound startOfRound = StartOfRound.Instance;
        // When ship data is missing, every position counts as ship, so no player is eligible and
        // no spot is accepted.
        if (startOfRound == null || startOfRound.shipBounds == null || startOfRound.shipDoorNode == null)
            return true;
        if (startOfRound.shipBounds.bounds.SqrDistance(position) <= hullMargin * hullMargin) return true;
        if ((startOfRound.shipDoorNode.position - position).sqrMagnitude <= doorRadius * doorRadius) return true;
        return startOfRound.shipInnerRoomBounds != null &&
            startOfRound.shipInnerRoomBounds.bounds.Contains(position);
    }

    internal static bool Sheltered(PlayerControllerB p)
    {
        return p.isInHangarShipRoom || ShipZone(p.transform.position, 0.15f, 2.5f);
    }

    static bool Eligible(PlayerControllerB p)
    {
        return p != null && p.isPlayerControlled && !p.isPlayerDead && !Sheltered(p);
    }

    static PlayerControllerB Choose(PlayerControllerB[] crew)
    {
        // Once every eligible player has been visited, the cycle starts over.
        if (!System.Array.Exists(crew, p => Eligible(p) && !visited.Contains(p.actualClientId))) visited.Clear();
        int chosen = -1, count = 0;
        for (int i = 0; i < crew.Length; i++)
        {
            if (!Eligible(crew[i]) || visited.Contains(crew[i].actualClientId)) continue;
            // Reservoir pick: the k-th candidate replaces the choice with probability 1/k, so each
            // unvisited eligible player is equally likely.
            if (rng.Next(++count) == 0) chosen = i;
        }
        if (chosen < 0 && lastTarget >= 0 && lastTarget < crew.Length && Eligible(crew[lastTarget])) chosen = lastTarget;
        lastTarget = chosen;
        return chosen < 0 ? null : crew[chosen];
    }

    static bool FindPosition(PlayerControllerB target, int stage, bool forced, out Vector3 position, out int agentType)
    {
        position = Vector3.zero; agentType = -1;
        Vector3 player = target.transform.position;
        Transform eyes = target.gameplayCamera.transform;
        Vector3 ahead = Vector3.ProjectOnPlane(eyes.forward, Vector3.up).normalized;
        // From stage 5 the last target's travel direction replaces the camera facing, so spots
        // land along the player's path.
        if (!forced && stage >= 5 && lastTarget >= 0 && travel != null && travel[lastTarget].sqrMagnitude > 0.5f)
            ahead = travel[lastTarget];
        if (ahead.sqrMagnitude < 0.1f) ahead = target.transform.forward;
        float best = float.NegativeInfinity;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // Stage 0 uses 42 m. Later stages shrink from 11.45 m at stage 1 to 5.15 m at stage 7.
        float tightRange = stage == 0 ? 42 : 12.5f - stage * 1.05f;
        for (int a = 0; a < UnityEngine.AI.NavMesh.GetSettingsCount(); a++)
        {
            var settings = UnityEngine.AI.NavMesh.GetSettingsByIndex(a);
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = settings.agentTypeID, areaMask = UnityEngine.AI.NavMesh.AllAreas };
            if (!UnityEngine.AI.NavMesh.SamplePosition(player, out var origin, 1.8f, filter)) continue;
            int attempts = forced ? 15 : 28;
            for (int i = 0; i < attempts; i++)
            {
                // A forced search tries yaws of -16, -8, 0, 8 and 16° at distances of 2.8, 3.55
                // and 4.3 m. Otherwise the yaw is random within ±180°, or ±55° for the first 16
                // tries from stage 5.
                float horizontal = forced ? (i % 5 - 2) * 8 :
                    (float)(rng.NextDouble() - 0.5) * (stage >= 5 && i < 16 ? 110 : 360);
                float distance = forced ? 2.8f + (i / 5) * 0.75f : tightRange * (0.8f + 0.55f * (float)rng.NextDouble());
                Vector3 wanted = Quaternion.Euler(0, horizontal, 0) * ahead * distance;
                if (!UnityEngine.AI.NavMesh.SamplePosition(origin.position + wanted, out var spot, forced ? 1 : 3, filter)) continue;
                if (ShipZone(spot.position, 0.9f, 7)) continue;
                Vector3 aheadDelta = spot.position - origin.position;
                // Below stage 5, spots within 45° of straight ahead are rejected.
                if (!forced && stage < 5 && Vector3.Angle(ahead, Vector3.ProjectOnPlane(aheadDelta, Vector3.up)) < 45) continue;
                // A passive watcher must stay at least 32 m from every eligible player on the same
                // side of the facility entrance.
                if (!forced && stage == 0 && System.Array.Exists(StartOfRound.Instance.allPlayerScripts,
                    member => Eligible(member) && member.isInsideFactory == target.isInsideFactory &&
                    Vector3.Distance(member.transform.position, spot.position) < 32)) continue;
                Vector3 toObserver = aheadDelta;
                // Spots closer than 62% of the range are rejected, or closer than 2 m when forced.
                if (toObserver.magnitude < (forced ? 2f : tightRange * 0.62f)) continue;
                // The figure's full capsule must fit without touching geometry.
                if (Physics.CheckCapsule(spot.position + Vector3.up * 0.37f,
                    spot.position + Vector3.up * (Height - Radius), Radius, mask,
                    QueryTriggerInteraction.Ignore)) continue;
                bool another = false;
                foreach (PlayerControllerB member in StartOfRound.Instance.allPlayerScripts)
                {
                    if (member == target || member == null || !member.isPlayerControlled || member.isPlayerDead) continue;
                    // Keeps spots at least 2.5 m (squared, 6.25) from any other living player.
                    if ((member.transform.position - spot.position).sqrMagnitude < 6.25f) { another = true; break; }
                }
                if (another || !UnityEngine.AI.NavMesh.CalculatePath(origin.position,
                    spot.position, filter, route) || route.status != UnityEngine.AI.NavMeshPathStatus.PathComplete) continue;
                Vector3[] corners = route.corners;
                float walked = 0;
                for (int node = 1; node < corners.Length; node++) walked += Vector3.Distance(corners[node - 1], corners[node]);
                // The walkable route may be at most 2.3 times the range, or 7 m when forced, so
                // the spot cannot be close in a straight line but far by path.
                if (walked > (forced ? 7 : tightRange * 2.3f)) continue;
                Vector3 eye = spot.position + Vector3.up * 2.5058f;
                bool occluded = Physics.Linecast(eyes.position, eye, mask, QueryTriggerInteraction.Ignore);
                float viewAngle = Vector3.Angle(eyes.forward, eye - eyes.position);
                // A forced spot must be in plain view, within 28° of where the player looks.
                if (forced && (occluded || viewAngle > 28)) continue;
                // Forced spots favour the view centre and a 2.8 m walk. Otherwise the score is a
                // forward match from stage 5 or a random value earlier, minus 0.12 per metre off
                // the range. From stage 2 it adds 2 for a hidden spot reached around a corner.
                float score = forced ? -viewAngle * 0.25f - Mathf.Abs(walked - 2.8f) :
                    (stage >= 5 ? Vector3.Dot(ahead, aheadDelta.normalized) * 3f :
                    (float)rng.NextDouble()) - Mathf.Abs(walked - tightRange) * 0.12f +
                    (occluded && stage > 1 && corners.Length > 2 ? 2 : 0);
                if (score > best)
                {
                    best = score;
                    position = spot.position;
                    agentType = filter.agentTypeID;
                }
            }
        }
        // False when no candidate passed for any agent type.
        return best > float.NegativeInfinity;
    }

    static bool Appear(PlayerControllerB target, int stage, bool forced)
    {
        if (!FindPosition(target, stage, forced, out Vector3 position, out int agentType)) return false;
        Vector3 forward = Vector3.ProjectOnPlane(position - target.transform.position, Vector3.up);
        var made = Object.Instantiate(stage == 0 && !forced ? passivePrefab : hunterPrefab, position,
            Quaternion.LookRotation(forward));
        // The agent is added and set up while the object is inactive, so it is configured before
        // it first enables.
        made.SetActive(false);
        var nav = made.AddComponent<UnityEngine.AI.NavMeshAgent>();
        nav.agentTypeID = agentType; nav.radius = WatcherBody.Radius; nav.height = WatcherBody.Height;
        nav.updateRotation = false; nav.updatePosition = false;
        made.SetActive(true);
        // A spot the agent cannot warp onto is discarded before anything is spawned.
        if (!nav.Warp(position) || !nav.isOnNavMesh) { Object.Destroy(made); return false; }
        nav.isStopped = true;
        if (active != null && active.IsSpawned) active.Despawn(true);
        active = made.GetComponent<NetworkObject>();
        active.Spawn(true);
        observed = false;
        unseenSince = Time.time;
        arrived = Time.time;
        // The figure stays 9 s at stage 0; later it stays 9 - 0.8 × stage seconds, at least 3 (for
        // example 5 s at stage 5).
        next = arrived + (stage == 0 ? 9 : Mathf.Max(3, 9 - stage * 0.8f));
        return true;
    }

    void Update()
    {
        if (!landed || Time.time < poll) return;
        poll = Time.time + 0.3f;
        NetworkManager net = NetworkManager.Singleton;
        StartOfRound sor = StartOfRound.Instance;
        if (net == null || !net.IsListening || !net.IsServer || sor == null ||
            sor.shipIsLeaving || (Pages.Stage >= 8 && (!forcedAfterBanish || active == null))) { forcedAfterBanish = false; Banish(); return; }
        if (waitingForLanding)
        {
            if (sor.inShipPhase || !sor.shipHasLanded) return;
            waitingForLanding = false;
            next = Time.time + 120;
        }
        if (sor.inShipPhase) { Banish(); return; }
        int stage = Pages.Stage;
        if (stage > previousStage)
        {
            // A passive watcher left over from stage 0 is removed when pages advance, and the next
            // appearance is pulled within 1.5 s.
            if (previousStage == 0 && active != null) { active.Despawn(true); active = null; }
            next = Mathf.Min(next, Time.time + 1.5f);
            previousStage = stage;
        }
        PlayerControllerB[] crew = sor.allPlayerScripts;
        TrackMovement(crew);
        // A figure that ends up in the ship area is removed, with a retry after 1 s.
        if (active != null && ShipZone(active.transform.position, 0.9f, 7))
        {
            active.Despawn(true);
            active = null;
            next = Time.time + 1;
        }
        if (active != null)
        {
            var body = active.GetComponent<WatcherBody>();
            bool seen = false;
            foreach (PlayerControllerB p in crew)
                if (Eligible(p) && p.gameplayCamera != null && body.VisibleAngle(p.gameplayCamera) < 180) { seen = true; break; }
            // While anyone sees it, the figure stays and its unseen timer restarts.
            if (seen) { observed = true; unseenSince = Time.time; return; }
            // Once it has been seen, it vanishes after being unseen for 2.4 s at stage 0, down to
            // 1.2 s at stage 7. If never seen, it lasts until its stay ends.
            if (!seen && (observed ? Time.time - unseenSince < Mathf.Lerp(2.4f, 1.2f, stage / 7f) : Time.time < next)) return;
            active.Despawn(true); active = null;
            // The cooldown is 20 s at stage 0, then drops from 8 s at stage 1 to 0.8 s at stage 7,
            // plus up to 2 s at random.
            next = Time.time + (stage == 0 ? 20 : Mathf.Lerp(8, 0.8f, Mathf.Clamp01((stage - 1) / 6f))) +
                (float)rng.NextDouble() * 2;
            return;
        }
        if (Time.time < next) return;
        PlayerControllerB target = Choose(crew);
        // Failures retry after 1.2 s, and a player is marked visited only when an appearance
        // succeeds.
        if (target == null || !Appear(target, stage, false)) { next = Time.time + 1.2f; return; }
        visited.Add(target.actualClientId);
    }
}
#endif
