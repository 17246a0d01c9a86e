/*
 * Renders a fullscreen film-grain overlay and mixes three looping static audio layers, all driven
 * by static values that other code sets through Drive, DeathBurst and Clear. Awake loads embedded
 * WAV clips and builds the grain texture once, and registers the instance in current so the static
 * methods can reach it. Each Update calls Pages.NetworkTick, eases the layer volumes toward
 * targets derived from intensity and danger, and eases displayed toward its target. OnGUI then
 * draws the grain and scratch bands with an alpha scaled by displayed.
 */
using System.IO;
using UnityEngine;

namespace SlenderCompany;

public sealed class CameraStatic : MonoBehaviour
{
    readonly AudioSource[] layers = new AudioSource[3];
    Texture2D grain;
    static float intensity, danger, burst;
    float displayed;
    static float deathUntil;
    static CameraStatic current;
    AudioSource pickup;

    internal static void DeathBurst() => deathUntil = Time.unscaledTime + 0.52f;
    internal static void Drive(float amount, float threat, bool closeArrival)
    {
        intensity = amount; danger = threat;
        if (closeArrival) burst = 0.38f;
    }

    internal static AudioClip LoadPcm(string name)
    {
        using Stream stream = typeof(CameraStatic).Assembly.GetManifestResourceStream(name + ".wav");
        using BinaryReader reader = new(stream);
        // Reads fixed offsets of a canonical 44-byte WAV header (channels at 22, sample rate at
        // 24, data size at 40) and decodes the body as 16-bit PCM. For example, 88200 data bytes
        // in stereo give 44100 samples and 22050 frames.
        stream.Position = 22;
        int channels = reader.ReadInt16();
        int rate = reader.ReadInt32();
        stream.Position = 40;
        int samples = reader.ReadInt32() / 2;
        float[] data = new float[samples];
        for (int i = 0; i < samples; i++) data[i] = reader.ReadInt16() / 32768f;
        AudioClip clip = AudioClip.Create(name, samples / channels, channels, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    AudioSource Sound(string name, bool loop)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false; source.spatialBlend = 0; source.loop = loop;
        source.clip = LoadPcm(name);
        // Looping layers start playing silently, so Update only needs to fade their volume.
        if (loop) { source.volume = 0; source.Play(); }
        return source;
    }

    internal static void PageCollected()
    {
        if (current != null && current.pickup != null) current.pickup.PlayOneShot(current.pickup.clip);
    }

    internal static void Clear()
    {
        intensity = danger = burst = 0;
        if (current == null) return;
        current.displayed = 0;
        foreach (AudioSource source in current.layers)
            if (source != null) source.volume = 0;
    }

    void Awake()
    {
        current = this;
        layers[0] = Sound("staticlight", true);
        layers[1] = Sound("staticmedium", true);
        layers[2] = Sound("staticHeavySMS", true);
        pickup = Sound("pagegrab", false);
        var pixels = new Color32[512 * 256];
        // The fixed seed makes the grain pattern the same on every run.
        var generator = new System.Random(17313);
        for (int y = 0; y < 256; y++)
        {
            // Each row gets a random brightness offset, and every third row is darkened by 15 more
            // to form scanlines.
            int rowBias = generator.Next(-18, 19) + (y % 3 == 0 ? -15 : 0);
            int previous = 128;
            for (int x = 0; x < 512; x++)
            {
                // Each pixel is four parts fresh noise to one part the previous pixel, which
                // smears the grain horizontally.
                int value = Mathf.Clamp((generator.Next(256) * 4 + previous) / 5 + rowBias, 0, 255);
                pixels[y * 512 + x] = new Color32((byte)value, (byte)value, (byte)Mathf.Min(255, value + 5), 255);
                previous = value;
            }
        }
        grain = new Texture2D(512, 256, TextureFormat.RGBA32, false);
        grain.wrapMode = TextureWrapMode.Repeat;
        grain.filterMode = FilterMode.Point;
        grain.SetPixels32(pixels);
        grain.Apply(false, true);
    }

    void Update()
    {
        Pages.NetworkTick();
        // Danger counts only while intensity is above zero.
        float threat = intensity > 0 ? danger : 0;
        // The three layers crossfade across threat bands of 0 to 0.3, 0.3 to 0.6 and 0.6 to 0.9.
        // For example, threat 0.45 gives light 1, medium 0.5 and heavy 0.
        layers[0].volume = Mathf.MoveTowards(layers[0].volume,
            Mathf.Clamp01(Mathf.Max(intensity * 0.45f, threat / 0.3f)), Time.unscaledDeltaTime * 5);
        layers[1].volume = Mathf.MoveTowards(layers[1].volume,
            Mathf.Clamp01((threat - 0.3f) / 0.3f), Time.unscaledDeltaTime * 5);
        layers[2].volume = Mathf.MoveTowards(layers[2].volume,
            Mathf.Clamp01((threat - 0.6f) / 0.3f), Time.unscaledDeltaTime * 5);
        // The burst decays with scaled time, while the other fades use unscaled time.
        burst = Mathf.Max(0, burst - Time.deltaTime);
        // A fresh burst of 0.38 gives a target of 0.45, which drops to zero over 0.38 s.
        float target = Mathf.Max(intensity, 0.45f * burst / 0.38f);
        // The death burst stays at full strength for its first 0.27 s, then falls linearly to zero
        // by 0.52 s.
        if (Time.unscaledTime < deathUntil) target = Mathf.Max(target, Mathf.Clamp01((deathUntil - Time.unscaledTime) * 4));
        displayed = Mathf.MoveTowards(displayed, target,
            Time.unscaledDeltaTime * (target > displayed ? 12 : 3));
    }

    void OnGUI()
    {
        if (Event.current.type != EventType.Repaint || displayed <= 0.006f || grain == null) return;
        float now = Time.unscaledTime;
        int frame = Mathf.FloorToInt(now * 24);
        // The texture offset jumps 24 times a second by irrational fractions, so consecutive
        // frames never line up.
        float offsetX = Mathf.Repeat(frame * 0.618034f, 1), offsetY = Mathf.Repeat(frame * 0.414214f, 1);
        Color save = GUI.color;
        int depth = GUI.depth; GUI.depth = -95;
        float width = Screen.width, height = Screen.height;
        GUI.color = new Color(0.91f, 0.95f, 1, displayed * 0.72f);
        GUI.DrawTextureWithTexCoords(new Rect(0, 0, width, height), grain,
            new Rect(offsetX, offsetY, width / 700, height / 410));
        float scratch = Mathf.Max(danger, burst / 0.38f,
            Mathf.Clamp01((deathUntil - Time.unscaledTime) * 4));
        // Up to three horizontal bands scroll at different speeds, and they thicken and brighten
        // as scratch grows.
        for (int i = 0; i < 3 && scratch > 0.06f; i++)
        {
            float y = Mathf.Repeat(now * (0.39f + i * 0.07f) + i * 0.357f, 1) * height;
            float band = height * (0.005f + 0.018f * scratch) * (1 + i * 0.4f);
            GUI.color = new Color(0.86f, 0.9f, 0.95f, displayed * scratch * 0.62f);
            GUI.DrawTextureWithTexCoords(new Rect(0, y, width, band), grain,
                new Rect(offsetY + i, offsetX, width / 1500, 0.03f));
        }
        GUI.color = save; GUI.depth = depth;
    }

    void OnDestroy()
    {
        // Shared static state is reset only by the registered instance.
        if (current == this) { Clear(); current = null; }
        // The clips and the texture were created at runtime, so they are destroyed explicitly
        // here.
        foreach (AudioSource source in layers) if (source != null) { Destroy(source.clip); Destroy(source); }
        if (pickup != null) { Destroy(pickup.clip); Destroy(pickup); }
        if (grain != null) Destroy(grain);
    }
}
