/*
 * Gives each player a component that plays timed masked voice lines, blind and punch sounds, and a
 * short stun pose layered over the animated skeleton. StartAudio arms the voice timer; each Update
 * then calls UpdateLines, which picks a line that does not repeat the last one, plays it and
 * reports it through the callback. Stun finds the spine, neck and arm bones. LateUpdate bends them
 * on top of the animation for 1.85 seconds, and Restore puts the saved rotations back at the start
 * of the next Update.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
namespace SlenderCompany;

/// <summary>
/// Update and LateUpdate run after components with a lower execution order in the same frame.
/// </summary>
[DefaultExecutionOrder(500)]
public sealed class ProxyReaction : MonoBehaviour {
    Arm left, right;
    int style;
    /// <summary>
    /// applied is true only while LateUpdate's pose is on the bones and Restore still has to undo
    /// it.
    /// </summary>
    bool applied, playing; float start;
    Transform spine, neck; Quaternion savedSpine, savedNeck;
    AudioSource speech, effects;
    Action<int> announce;
    /// <summary>
    /// lastLine of -1 means no line has played yet; nextLine is a time on the audio DSP clock.
    /// </summary>
    int mask, lastLine = -1; double nextLine;
    /// <summary>
    /// Shared by all instances, so each clip name is loaded once.
    /// </summary>
    static readonly Dictionary<string, AudioClip> clips = new();
    static readonly string[] folders = { "Porcelain", "Grimace", "Fracture" };
    /// <summary>
    /// Indexed by skin in the same order as folders.
    /// </summary>
    static readonly int[] voiceCounts = { 10, 10, 10 }, blindCounts = { 3, 3, 3 };
    /// <summary>
    /// Reuses the player's existing component before adding a new one.
    /// </summary>
    internal static ProxyReaction For(PlayerControllerB player) =>
        player.GetComponent<ProxyReaction>() ?? player.gameObject.AddComponent<ProxyReaction>();
    static AudioClip Clip(string name) {
        if (!clips.TryGetValue(name, out var clip)) { clip = CameraStatic.LoadPcm(name); clips.Add(name, clip); }
        return clip;
    }
    /// <summary>
    /// Creates the source on first use and stores it through ref so later calls reuse it; the sound
    /// is fully 3D with a maximum distance of 22.
    /// </summary>
    AudioSource Speaker(ref AudioSource source) {
        if (source == null) {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1;
            source.maxDistance = 22;
        }
        return source;
    }
    /// <summary>
    /// EndAudio runs first to drop any earlier callback and speech; setting nextLine to now lets
    /// the first line play on the next Update.
    /// </summary>
    public void StartAudio(int skin, Action<int> send) { EndAudio(); mask = skin; announce = send; lastLine = -1; nextLine = AudioSettings.dspTime; }
    /// <summary>
    /// Picks a uniform index other than last. With count 10 and last 4, Range(0, 9) gives 0..8, and
    /// 4..8 shift up to 5..9, so 4 is never picked and each other index has a 1 in 9 chance.
    /// </summary>
    internal static int NextIndex(int count, int last) {
        if (count <= 1) return 0;
        if (last < 0) return UnityEngine.Random.Range(0, count);
        int i = UnityEngine.Random.Range(0, count - 1);
        return i >= last ? i + 1 : i;
    }
    void UpdateLines() {
        if (announce == null || voiceCounts[mask] == 0 || AudioSettings.dspTime < nextLine) return;
        int index = NextIndex(voiceCounts[mask], lastLine);
        PlayLine(index);
        // The callback gets the index plus 10, not the raw index that PlayLine takes.
        announce(10 + index);
    }
    /// <summary>
    /// Ignores out-of-range indexes and updates lastLine so the local picker avoids a repeat; clip
    /// names are 1-based, so index 0 of skin 0 loads "PorcelainVoice1".
    /// </summary>
    public void PlayLine(int index) {
        if (index < 0 || index >= voiceCounts[mask]) return;
        lastLine = index;
        PlayVocal(Clip(folders[mask] + "Voice" + (index + 1)), 0);
    }
    void PlayVocal(AudioClip clip, double minimum) {
        var source = Speaker(ref speech);
        source.Stop(); source.clip = clip;
        // Starts 25 ms ahead on the DSP clock, and nextLine is measured from that same time.
        double at = AudioSettings.dspTime + .025;
        source.PlayScheduled(at);
        // A clip of 132300 samples at 44100 Hz lasts 3 s; scheduled at 100.025 it sets the next
        // line to 105.025, unless minimum pushes it later.
        nextLine = Math.Max(at + clip.samples / (double)clip.frequency + 2, AudioSettings.dspTime + minimum);
    }
    /// <summary>
    /// The Max keeps the exclusive upper bound at least 1, so a skin with no blind clips still
    /// returns 0.
    /// </summary>
    public int BlindChoice(int skin) => UnityEngine.Random.Range(0, Mathf.Max(1, blindCounts[skin]));
    /// <summary>
    /// Delays timed lines by 4.6 s even when index is out of range and no clip plays, then always
    /// starts the stun pose.
    /// </summary>
    public void Blind(int skin, int index) {
        if (speech != null) speech.Stop();
        nextLine = AudioSettings.dspTime + 4.6;
        if (index >= 0 && index < blindCounts[skin]) PlayVocal(Clip(folders[skin] + "Blind" + (index + 1)), 4.6);
        Stun(skin);
    }
    /// <summary>
    /// Only the speech source stops, so one-shots on the effects source play to the end.
    /// </summary>
    public void EndAudio() {
        announce = null;
        if (speech != null) { speech.Stop(); speech.clip = null; }
    }
    /// <summary>
    /// Indexes 0..2 map to ProxyPunchSound1..3 on the separate effects source, so a punch does not
    /// cut off speech.
    /// </summary>
    public void Hit(int index) { if (index >= 0 && index < 3) Speaker(ref effects).PlayOneShot(Clip("ProxyPunchSound" + (index + 1))); }
    public void Cough() { Speaker(ref effects).PlayOneShot(Clip("ProxyRecovery")); }
    void OnDestroy() {
        if (speech != null) Destroy(speech);
        if (effects != null) Destroy(effects);
    }
    /// <summary>
    /// Restore runs first so bones go back to their unposed rotations before they are found again.
    /// The local player uses the first-person arms model and gets no spine or neck bend. If no mesh
    /// is found, the method returns before the pose starts.
    /// </summary>
    public void Stun(int skin) {
        Restore();
        var player = GetComponent<PlayerControllerB>();
        bool local = player == GameNetworkManager.Instance.localPlayerController;
        var mesh = local ? player.thisPlayerModelArms : player.thisPlayerModel;
        if (mesh == null) return;
        var punch = GetComponent<ProxyPunch>();
        if (punch != null) punch.Cancel();
        spine = local ? null : player.upperSpine;
        neck = null;
        left = right = null;
        // Names are normalised, so "Hand_R" becomes "hand.r"; a bone needs a parent and a
        // grandparent because Arm uses both; the last match wins.
        foreach (var bone in mesh.bones) {
            if (bone == null || bone.parent == null || bone.parent.parent == null) continue;
            string name = bone.name.ToLowerInvariant().Replace('_', '.').Replace(" ", "");
            if (!local && name == "spine.004") neck = bone;
            if (name == "hand.r" || name == "hand.r1" || name.EndsWith("righthand")) right = new Arm(bone);
            if (name == "hand.l" || name == "hand.l1" || name.EndsWith("lefthand")) left = new Arm(bone);
        }
        if (left != null) left.BindFingers(mesh);
        if (right != null) right.BindFingers(mesh);
        style = skin; start = Time.time; playing = true;
    }
    /// <summary>
    /// Does nothing unless LateUpdate posed the bones since the last restore.
    /// </summary>
    void Restore() {
        if (!applied) return;
        if (spine != null) spine.localRotation = savedSpine;
        if (neck != null) neck.localRotation = savedNeck;
        if (left != null) left.Restore();
        if (right != null) right.Restore();
        applied = false;
    }
    /// <summary>
    /// LateUpdate rotates bones on top of their current rotation, so restoring here first stops the
    /// pose from adding up frame after frame.
    /// </summary>
    void Update() { Restore(); UpdateLines(); }
    void OnDisable() { Restore(); playing = false; }
    internal void StopPose() { Restore(); playing = false; }
    void LateUpdate() {
        if (!playing) return;
        float t = Time.time - start;
        // Once playing clears, the next Update's Restore removes the last pose.
        if (t >= 1.85f) { playing = false; return; }
        // w rises from 0 to 1 over the first 0.6 s, holds at 1 until 1.6 s and falls to 0 by 1.85
        // s; SmoothStep clamps its input, so at t = 1.725 w is 0.5.
        float w = t < .6f ? Mathf.SmoothStep(0, 1, t / .6f) : 1 - Mathf.SmoothStep(0, 1, (t - 1.6f) / .25f);
        // strong reaches full strength by 0.32 s for the spine and neck; late starts at 0.065 s
        // and reaches 1 at 0.6 s, so the right arm lags the left.
        float strong = t < .6f ? Mathf.SmoothStep(0, 1, t / .32f) : w;
        float late = t < .6f ? Mathf.SmoothStep(0, 1, (t - .065f) / .535f) : w;
        // Porcelain 0 and Fracture 2 each have a pose; any other value, Grimace 1, uses the third set.
        bool porcelain = style == 0, fracture = style == 2;
        // The local rotation is saved before the world rotation is changed, so Restore can undo
        // it; at full strength Porcelain pitches the spine 17 degrees about the body's right axis
        // and turns it 11 degrees about its up axis.
        if (spine != null) { savedSpine = spine.localRotation; spine.rotation = Quaternion.AngleAxis((porcelain ? 17 : fracture ? 5 : -8) * strong, transform.right) * Quaternion.AngleAxis((porcelain ? 11 : fracture ? -13 : 6) * strong, transform.up) * spine.rotation; }
        if (neck != null) { savedNeck = neck.localRotation; neck.rotation = Quaternion.AngleAxis((porcelain ? 13 : fracture ? 9 : 4) * strong, transform.right) * Quaternion.AngleAxis((porcelain ? -9 : fracture ? 40 : -12) * strong, transform.up) * neck.rotation; }
        // Hand targets in body space, given as fractions of arm reach, because Pose scales the
        // offset by the arm's length; Porcelain's p has length about 0.88.
        var p = porcelain ? new Vector3(.37f, .55f, .58f) : fracture ? new Vector3(.35f, .39f, .78f) : new Vector3(.30f, .25f, .44f);
        var q = porcelain ? new Vector3(-.29f, -.06f, .84f) : fracture ? new Vector3(.27f, -.66f, .09f) : new Vector3(-.31f, .34f, .53f);
        if (left != null) {
            // Only Porcelain uses sweep, which moves the hand along a curve instead of blending
            // rotations.
            left.Pose(transform, p, porcelain ? new Vector3(-1, -.50f, 0) : new Vector3(-1, -.06f, .10f), false, w, porcelain);
            left.ShapeHand(transform, porcelain ? new Vector3(.84f, -.12f, .18f) : fracture ? new Vector3(.92f, .20f, .15f) : new Vector3(.85f, .46f, 0), porcelain ? Vector3.forward : Vector3.down, porcelain ? .85f : 1, w);
        }
        if (right != null) {
            right.Pose(transform, q, porcelain ? new Vector3(.55f, -1, 0) : new Vector3(1, -.45f, .12f), false, late, porcelain);
            right.ShapeHand(transform, porcelain ? new Vector3(-.2f, .98f, 0) : fracture ? new Vector3(.17f, -1, .12f) : new Vector3(-.62f, .74f, 0), porcelain ? Vector3.left : fracture ? Vector3.forward : new Vector3(-.8f, -.5f, 0), fracture ? .35f : 1, late, porcelain);
        }
        applied = true;
    }
    /// <summary>
    /// Two-bone chain built from a wrist and its two parents. Pose saves the arm's local rotations
    /// in a, b and c, and ShapeHand saves the fingers, so Restore is only valid after both have
    /// run.
    /// </summary>
    sealed class Arm {
        internal Transform upper, fore, hand;
        readonly List<Transform> digits = new(); readonly List<Quaternion> open = new(), saved = new();
        Quaternion a, b, c; Transform index, little;
        internal Arm(Transform wrist) { hand = wrist; fore = wrist.parent; upper = fore.parent; }
        /// <summary>
        /// Collects finger bones under the hand. Each one's bind-pose local rotation, taken from
        /// its parent's bind pose times the inverse of its own, is the open-hand target. Direct
        /// children starting with finger2. and finger5. become the palm reference points.
        /// </summary>
        internal void BindFingers(SkinnedMeshRenderer mesh) {
            var bones = mesh.bones; var poses = mesh.sharedMesh.bindposes;
            for (int i = 0; i < bones.Length; i++) {
                var t = bones[i];
                if (t == null || !t.IsChildOf(hand) || !t.name.StartsWith("finger", StringComparison.OrdinalIgnoreCase)) continue;
                if (t.parent == hand && t.name.StartsWith("finger2.")) index = t;
                if (t.parent == hand && t.name.StartsWith("finger5.")) little = t;
                int parent = Array.IndexOf(bones, t.parent);
                if (parent < 0 || parent >= poses.Length || i >= poses.Length) continue;
                digits.Add(t); saved.Add(Quaternion.identity); open.Add((poses[parent] * poses[i].inverse).rotation);
            }
        }
        /// <summary>
        /// Blends each finger toward its bind rotation by openness times weight. If both reference
        /// fingers exist, it measures the palm frame from the knuckle midpoint and the
        /// index-to-little span, then turns the hand so that frame matches the given body-space
        /// directions.
        /// </summary>
        internal void ShapeHand(Transform body, Vector3 fingers, Vector3 thumb, float openness, float weight, bool openPalm = false) {
            for (int i = 0; i < digits.Count; i++) {
                saved[i] = digits[i].localRotation;
                digits[i].localRotation = Quaternion.Slerp(saved[i], open[i], openness * weight);
            }
            if (index == null || little == null || weight <= 0) return;
            var across = (index.position + little.position) * .5f - hand.position;
            var palm = index.position - little.position;
            var measured = Quaternion.LookRotation(across, palm);
            var target = Quaternion.LookRotation(body.TransformDirection(fingers), body.TransformDirection(thumb)) * Quaternion.Inverse(measured);
            // Without openPalm the correction is capped at 95 degrees.
            hand.rotation = (openPalm ? target : Quaternion.RotateTowards(Quaternion.identity, target, 95)) * hand.rotation;
            // c is the hand rotation Pose saved before posing, so weight 0 leaves the hand
            // unposed.
            hand.localRotation = Quaternion.Slerp(c, hand.localRotation, weight);
        }
        internal void Restore() {
            upper.localRotation = a; fore.localRotation = b; hand.localRotation = c;
            for (int i = 0; i < digits.Count; i++) digits[i].localRotation = saved[i];
        }
        /// <summary>
        /// Solves the elbow with the law of cosines. With both segments 0.3 and an offset of length
        /// 0.5, distance is 0.3, along is 0.15 and the elbow sits 0.26 off the shoulder-to-target
        /// line toward the elbow hint.
        /// </summary>
        internal void Pose(Transform body, Vector3 offset, Vector3 elbow, bool palm, float weight, bool sweep = false) {
            a = upper.localRotation; b = fore.localRotation; c = hand.localRotation;
            var root = upper.position;
            float la = Vector3.Distance(root, fore.position), lb = Vector3.Distance(fore.position, hand.position);
            if (la < .0001f || lb < .0001f) return;
            // The nested Lerps form a quadratic curve from the resting hand position through a
            // fixed forward point to the target; at weight 0.5 that gives 0.25 rest, 0.5 sweep and
            // 0.25 target. The curve carries the blend itself, so weight becomes 1.
            if (sweep) {
                float reach = la + lb;
                var restOffset = body.InverseTransformDirection(hand.position - root) / reach;
                var sweepOffset = new Vector3(elbow.x < 0 ? -.55f : .55f, .02f, .95f);
                offset = Vector3.Lerp(Vector3.Lerp(restOffset, sweepOffset, weight), Vector3.Lerp(sweepOffset, offset, weight), weight);
                elbow = Vector3.Lerp(body.InverseTransformDirection(fore.position - root) / la, elbow, weight);
                weight = 1;
            }
            var direction = body.TransformDirection(offset.normalized);
            // Clamping keeps the distance strictly between the difference and the sum of the
            // segment lengths, so the triangle can always be solved.
            float distance = Mathf.Clamp(offset.magnitude * (la + lb), Mathf.Abs(la - lb) + .0001f, la + lb - .0001f);
            float along = (la * la - lb * lb + distance * distance) / (2 * distance);
            var bendDirection = Vector3.ProjectOnPlane(body.TransformDirection(elbow), direction).normalized;
            var solved = root + direction * along + bendDirection * Mathf.Sqrt(Mathf.Max(0, la * la - along * along));
            var target = root + direction * distance;
            // The upper arm turns so the elbow lands on the solved point, then the forearm turns
            // so the hand points at the target.
            upper.rotation = Quaternion.FromToRotation(fore.position - root, solved - root) * upper.rotation;
            fore.rotation = Quaternion.FromToRotation(hand.position - fore.position, target - fore.position) * fore.rotation;
            if (palm) hand.rotation = Quaternion.AngleAxis(elbow.x < 0 ? -50 : 50, body.forward) * hand.rotation;
            // The solved rotations are captured, then blended from the saved ones by weight.
            var reached = new[] { upper.localRotation, fore.localRotation, hand.localRotation };
            upper.localRotation = Quaternion.Slerp(a, reached[0], weight);
            fore.localRotation = Quaternion.Slerp(b, reached[1], weight);
            hand.localRotation = Quaternion.Slerp(c, reached[2], weight);
        }
    }
}
