/*
 * Renders a full-screen grain overlay and three looping hiss layers whose strength follows values
 * pushed in from outside. Drive, DeathBurst and Clear write static fields, so every caller affects
 * whichever instance is running, and PageCollected and Clear reach it through current, set by the
 * latest Awake. Awake loads the sounds and builds the grain texture. Update eases volumes and the
 * shown opacity toward targets each frame, and OnGUI paints the grain from that eased value.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SlenderCompany
{
    // An older repeat of CameraStatic in CameraStatic.cs, which holds everything it adds; kept out of the build (see README).
#if LEGACY_CAMERA_STATIC
    public sealed class CameraStatic : MonoBehaviour
    {
        private readonly AudioSource[] layers = new AudioSource[3];
        private Texture2D grain;
        private static float intensity;
        private static float danger;
        private static float burst;
        private float displayed;
        private static float deathUntil;
        internal static void DeathBurst() { deathUntil = Time.unscaledTime + 0.52f; }
        private static CameraStatic current; private AudioSource pickup;
        internal static void Drive(float amount, float threat, bool closeArrival) { intensity = amount; danger = threat; if (closeArrival) burst = 0.38f; }
        /// <summary>
        /// Reads a 16-bit PCM WAV resource at fixed header offsets: channel count at byte 22,
        /// sample rate right after it, data length at byte 40. Samples are scaled into -1..1, so an
        /// 88200-byte stereo block gives 44100 samples and a 22050-frame clip.
        /// </summary>
        internal static AudioClip LoadPcm(string name)
        {
            using (Stream input = typeof(CameraStatic).Assembly.GetManifestResourceStream(name + ".wav"))
            using (BinaryReader r = new BinaryReader(input)) { input.Position = 22; int c = r.ReadInt16(); int hz = r.ReadInt32(); input.Position = 40; int n = r.ReadInt32() / 2; float[] d = new float[n]; for (int i = 0; i < n; i++) d[i] = r.ReadInt16() / 32768f; AudioClip clip = AudioClip.Create(name, n / c, c, hz, false); clip.SetData(d, 0); return clip; }
        }
        private AudioSource Sound(string name, bool loop)
        {
            AudioSource s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false; s.spatialBlend = 0f; s.loop = loop; s.clip = LoadPcm(name);
            if (loop) { s.volume = 0f; s.Play(); } return s;
        }
        internal static void PageCollected() { if (current != null && current.pickup != null) current.pickup.PlayOneShot(current.pickup.clip); }
        internal static void Clear()
        {
            burst = danger = intensity = 0; if (current == null) return; current.displayed = 0;
            foreach (AudioSource source in current.layers) if (source != null) source.volume = 0;
        }
        private void Awake()
        {
            current = this;
            layers[0] = Sound("staticlight", true); layers[1] = Sound("staticmedium", true); layers[2] = Sound("staticHeavySMS", true); pickup = Sound("pagegrab", false);
            Color32[] pixels = new Color32[512 * 256]; System.Random r = new System.Random(0x43A1);
            for (int y = 0; y < 256; y++)
            {
                // Each row gets a random brightness shift of -18 to 18, and every third row is
                // darkened by a further 15 to form scanlines.
                int row = r.Next(-18, 19) + (y % 3 == 0 ? -15 : 0); int previous = 128;
                // Blending four parts fresh noise with one part of the previous pixel smears the
                // grain sideways: noise 200 after 100 gives 180 before the row shift. Blue gets +5
                // for a cold tint.
                for (int x = 0; x < 512; x++) { int value = Mathf.Clamp((r.Next(256) * 4 + previous) / 5 + row, 0, 255); pixels[y * 512 + x] = new Color32((byte)value, (byte)value, (byte)Mathf.Min(255, value + 5), 255); previous = value; }
            }
            grain = new Texture2D(512, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point }; grain.SetPixels32(pixels); grain.Apply(false, true);
        }
        private void Update()
        {
            float d = intensity > 0 ? danger : 0;
            // Volume targets split danger into bands: at danger 0.45 the light layer is full, the
            // medium one half and the heavy one silent. Danger counts only while intensity is
            // above zero.
            layers[0].volume = Mathf.MoveTowards(layers[0].volume, Mathf.Clamp01(Mathf.Max(intensity * 0.45f, d / 0.3f)), Time.unscaledDeltaTime * 5f);
            layers[1].volume = Mathf.MoveTowards(layers[1].volume, Mathf.Clamp01((d - 0.3f) / 0.3f), Time.unscaledDeltaTime * 5f);
            layers[2].volume = Mathf.MoveTowards(layers[2].volume, Mathf.Clamp01((d - 0.6f) / 0.3f), Time.unscaledDeltaTime * 5f);
            burst = Mathf.Max(0f, burst - Time.deltaTime);
            // Inside the death window the target holds at 1 for about the first quarter second,
            // then falls to 0 at 0.52 seconds. The shown value rises at 12 per second but falls at
            // only 3.
            float target = Mathf.Max(intensity, 0.45f * burst / 0.38f); if (Time.unscaledTime < deathUntil) target = Mathf.Max(target, Mathf.Clamp01((deathUntil - Time.unscaledTime) * 4f)); displayed = Mathf.MoveTowards(displayed, target, Time.unscaledDeltaTime * (target > displayed ? 12f : 3f));
        }
        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || displayed <= 0.006f || grain == null) return;
            // Offsets jump once per 1/24 second by the fractional parts of the golden ratio and of
            // the square root of two, so successive frames land on scattered parts of the tile.
            float time = Time.unscaledTime; int frame = Mathf.FloorToInt(time * 24f); float ox = Mathf.Repeat(frame * 0.618034f, 1f), oy = Mathf.Repeat(frame * 0.414214f, 1f);
            Color previous = GUI.color; int depth = GUI.depth; GUI.depth = -95;
            float screenWidth = Screen.width, screenHeight = Screen.height;
            GUI.color = new Color(0.91f, 0.95f, 1f, displayed * 0.72f); GUI.DrawTextureWithTexCoords(new Rect(0, 0, screenWidth, screenHeight), grain, new Rect(ox, oy, screenWidth / 700f, screenHeight / 410f));
            float surge = Mathf.Max(Mathf.Max(danger, burst / 0.38f), Mathf.Clamp01((deathUntil - Time.unscaledTime) * 4f));
            // Up to three bands scroll down the screen, and only while surge exceeds 0.06; at 1080
            // pixels high and full surge the first band is about 25 pixels tall.
            for (int i = 0; i < 3 && surge > 0.06f; i++) { float y = Mathf.Repeat(time * (0.39f + i * 0.07f) + i * 0.357f, 1f) * screenHeight; float h = screenHeight * (0.005f + 0.018f * surge) * (1 + i * 0.4f); GUI.color = new Color(0.86f, 0.9f, 0.95f, displayed * surge * 0.62f); GUI.DrawTextureWithTexCoords(new Rect(0, y, screenWidth, h), grain, new Rect(oy + i, ox, screenWidth / 1500f, 0.03f)); }
            GUI.color = previous; GUI.depth = depth;
        }
        /// <summary>
        /// Only the current instance clears the shared state, so destroying a stale instance leaves
        /// a newer one untouched.
        /// </summary>
        private void OnDestroy() { if (current == this) { Clear(); current = null; } foreach (AudioSource source in layers) if (source != null) { Destroy(source.clip); Destroy(source); } if (pickup != null) { Destroy(pickup.clip); Destroy(pickup); } if (grain != null) Destroy(grain); }
    }
#endif
}
