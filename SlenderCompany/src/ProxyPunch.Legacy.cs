using UnityEngine;

namespace SlenderCompany;

// An older repeat of ProxyPunch in Watcher.cs, which holds everything it adds; kept out of the build (see README).
#if LEGACY_PUNCH
/// <summary>
/// Order 400 keeps this LateUpdate after the default-order scripts, so the punch is layered on top
/// of the pose they leave.
/// </summary>
[DefaultExecutionOrder(400)]
public sealed class ProxyPunch : MonoBehaviour
{
    internal const float Impact = 0.64f;
    internal const float Duration = 1.08f;
    Transform upper, fore, hand;
    Quaternion savedUpper, savedFore;
    float end;
    bool applied;

    internal void Cancel()
    {
        Restore();
        end = 0;
    }

    public void Play(GameNetcodeStuff.PlayerControllerB p)
    {
        // The local player sees the first-person arms model and everyone else sees the full body,
        // so the bones come from whichever model is drawn.
        SkinnedMeshRenderer model = p == GameNetworkManager.Instance.localPlayerController ?
            p.thisPlayerModelArms : p.thisPlayerModel;
        if (model == null) return;
        hand = null; fore = null; upper = null;
        foreach (Transform bone in model.bones)
        {
            if (bone == null) continue;
            // Names are normalized so that, for example, "Hand_R" and "hand r" both become
            // "hand.r" before matching.
            string key = bone.name.ToLowerInvariant().Replace(" ", "").Replace("_", ".");
            if (key == "hand.r" || key == "hand.r1" || key == "righthand" || key.EndsWith(":righthand"))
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

    /// <summary>
    /// Update undoes the offset LateUpdate added last frame, so the rotations never pile up from
    /// frame to frame.
    /// </summary>
    void Update() => Restore();

    void OnDisable() => Restore();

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
        if (end <= Time.time || upper == null || fore == null || hand == null) return;
        // The age runs from 0 to 1.08. Swing rises until 0.4 and falls back to zero at 0.64.
        // Weight is zero before 0.4, peaks at Impact (0.64) and is gone at 1.08.
        float age = Duration - (end - Time.time);
        float swing = age < 0.4f ? Mathf.SmoothStep(0, 1, age / 0.4f) :
            1 - Mathf.SmoothStep(0, 1, (age - 0.4f) / 0.24f);
        float weight = age < Impact ? Mathf.SmoothStep(0, 1, (age - 0.4f) / 0.24f) :
            1 - Mathf.SmoothStep(0, 1, (age - Impact) / 0.44f);
        // The rotations are saved before they are changed, so the next Restore can bring back the
        // animated pose.
        savedUpper = upper.localRotation; savedFore = fore.localRotation; applied = true;
        upper.rotation = Quaternion.AngleAxis(-32 * swing, transform.up) *
            Quaternion.AngleAxis(38 * swing, transform.right) * upper.rotation;
        fore.rotation = Quaternion.AngleAxis(-48 * swing, transform.right) * fore.rotation;
        Vector3 want = (transform.forward + Vector3.up * 0.12f - transform.right * 0.15f).normalized;
        upper.rotation = Quaternion.Slerp(Quaternion.identity,
            Quaternion.FromToRotation(fore.position - upper.position, want), weight) * upper.rotation;
        fore.rotation = Quaternion.Slerp(Quaternion.identity,
            Quaternion.FromToRotation(hand.position - fore.position, want), weight) * fore.rotation;
    }
}
#endif
