using UnityEngine;

namespace SlenderCompany;

public sealed class ProxyTintDeadline : MonoBehaviour {
    internal float Deadline;

    /// <summary>
    /// The unscaled real-time clock hides the object even when game time is paused.
    /// </summary>
    void Update() { if (Time.realtimeSinceStartup >= Deadline) gameObject.SetActive(false); }
}
