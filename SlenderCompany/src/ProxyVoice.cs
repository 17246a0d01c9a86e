/*
 * While a session is active, keeps the local voice chat module muted and restores the earlier mute
 * state on disable. PreserveMute takes any mute value about to be set on the active comms, stores
 * it as the state to restore, and forces true instead.
 */
using Dissonance;
using UnityEngine;
namespace SlenderCompany;

public sealed class ProxyVoice : MonoBehaviour {
    DissonanceComms comms;
    bool oldMute;
    static ProxyVoice active;
    internal static void PreserveMute(DissonanceComms __instance, ref bool __0) {
        if (active != null && active.comms == __instance) { active.oldMute = __0; __0 = true; }
    }
    public void StartSession() {
        comms = StartOfRound.Instance.voiceChatModule;
        if (comms == null) return;
        oldMute = comms.IsMuted;
        comms.IsMuted = true;
        active = this;
    }
    void OnDisable() {
        if (comms == null) return;
        if (active == this) active = null;
        comms.IsMuted = oldMute;
        comms = null;
    }
}
