using UnityEngine;

namespace SlenderCompany;

// An older repeat of ProxyTintDeadline in ProxyTintDeadline.cs, which holds everything it adds; kept out of the build (see README).
#if LEGACY_TINT_DEADLINE
public sealed class ProxyTintDeadline : MonoBehaviour {
    internal float Deadline;

    /// <summary>
    /// The unscaled real-time clock hides the object even when game time is paused.
    /// </summary>
    void Update() { if (Time.realtimeSinceStartup >= Deadline) gameObject.SetActive(false); }
}
#endif
