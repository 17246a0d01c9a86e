// The stalker, camera static, gaze, proxy possession and the wearable mask.
using System.Linq;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SlenderCompany.Tests
{
    /// <summary>
    /// Tests of the stalker and possession; the constructor only boots, and each test sets the
    /// encounter chance through Land.
    /// </summary>
    public class Threat
    {
        public Threat() { Host.Boot(); }

        /// <summary>
        /// Sets the encounter chance, zeroes the stalking delay so a figure can appear at once, and
        /// lands seed 21 with 10 points.
        /// </summary>
        static void Land(int chance)
        {
            Host.Plugin.Config.Bind("Encounter", "Encounter chance (%)", 0, "").Value = chance;
            Host.Plugin.Config.Bind("Stalking", "Initial delay (seconds)", 0f, "").Value = 0;
            Host.Land(21, 10);
        }

        /// <summary>
        /// Spawns a hunter figure at a position as a network object and ticks one frame before
        /// returning its body; the Network tests use it too.
        /// </summary>
        internal static WatcherBody Watcher(Vector3 position)
        {
            var body = Object.Instantiate(NetworkPrefabs.Prefabs.Single(p => p.name == "SlenderCompany_Hunter"), position, Quaternion.identity);
            body.SetActive(true);
            body.GetComponent<NetworkObject>().Spawn();
            FrameLoop.Tick();
            return body.GetComponent<WatcherBody>();
        }

        /// <summary>
        /// Counts only spawned figures, so destroyed or despawned ones drop out.
        /// </summary>
        static WatcherBody[] Figures() => Object.FindObjectsOfType<WatcherBody>().Where(w => w.GetComponent<NetworkObject>().IsSpawned).ToArray();

        [Fact]
        public void StalkerLandsNearAPlayerAndIsBanishedByTheEighthPage()
        {
            Land(100);
            FrameLoop.Run(2);
            var figure = Assert.Single(Figures());
            // The figure lands between 2 and 60 m from the nearest player.
            Assert.InRange(Host.Players.Min(p => Vector3.Distance(p.transform.position, figure.transform.position)), 2, 60);
            // Each page is dropped so the next grab starts with an empty hand; the eighth pickup
            // removes the figure within a second.
            foreach (var page in Host.Pages()) { Host.Grab(Host.Players[0], page); Host.Players[0].DiscardHeldObject(); }
            FrameLoop.Run(1);
            Assert.Empty(Figures());
            // No encounter rolled: the next round has no stalker.
            Land(0);
            FrameLoop.Run(3);
            Assert.Empty(Figures());
        }

        [Fact]
        public void StaticRisesNearTheWatcherAndThePageCueSounds()
        {
            Land(0);
            // Source 0 follows the static level and source 3 plays the page cue.
            var sources = Host.Round.GetComponent<CameraStatic>().GetComponents<AudioSource>();
            var figure = Watcher(Host.Players[0].transform.position + new Vector3(0, 0, -3));
            FrameLoop.Run(1);
            Assert.True(sources[0].volume > 0.2f);
            Object.Destroy(figure.gameObject);
            FrameLoop.Run(1);
            Assert.Equal(0, sources[0].volume);
            int cues = sources[3].oneShots.Count;
            Land(100);
            Host.Grab(Host.Players[0], Host.Pages()[0]);
            // Once on the host at the grab, once on the client when the pickup message arrives.
            Assert.Equal(cues + 2, sources[3].oneShots.Count);
        }

        [Fact]
        public void StaringAtTheWatcherWithAMaskStartsPossession()
        {
            Land(0);
            var player = Host.Players[0];
            ProxyMasks.Spawn(1, player.transform.position, Host.Manager);
            Host.Grab(player, Host.Masks()[0]);
            // The mask goes to the pocket, so the stare runs with it carried rather than held.
            Pocket(player);
            int warned = 0;
            // Keeping the handler in a variable lets the same delegate be removed from the static
            // event.
            System.Action<GameNetcodeStuff.PlayerControllerB> count = p => warned++;
            GazeMonitor.ProxyThresholdReached += count;
            var figure = Watcher(player.transform.position + Quaternion.Euler(0, 8, 0) * Vector3.forward * 60);
            FrameLoop.Run(7);
            Assert.Equal(0, warned);
            FrameLoop.Run(1);
            GazeMonitor.ProxyThresholdReached -= count;
            // The threshold fires once, between 7 and 8 s of staring at a figure 60 m away and 8
            // degrees off centre, and the player lives.
            Assert.Equal(1, warned);
            Assert.False(player.isPlayerDead);
            FrameLoop.Run(3.2f);
            // 3.2 s later possession is under way; 26 s after the figure is gone it has ended.
            Assert.True(ProxySession.Transforming);
            Object.Destroy(figure.gameObject);
            FrameLoop.Run(26);
            Assert.False(ProxySession.Transforming);
        }

        static void Pocket(GameNetcodeStuff.PlayerControllerB p) { p.currentlyHeldObjectServer.PocketItem(); p.currentlyHeldObjectServer = null; }

        [Fact]
        public void PossessionBlocksControlMutesVoiceAndEnds()
        {
            Land(0);
            var player = Host.Players[0];
            var voice = Host.Round.voiceChatModule;
            voice.IsMuted = false;
            Assert.True(ProxySession.Begin(player, 2));
            // A second Begin on a player already possessed returns false.
            Assert.False(ProxySession.Begin(player, 2));
            Assert.True(voice.IsMuted);
            voice.IsMuted = false;
            // Voice stays muted even when set back to false during possession.
            Assert.True(voice.IsMuted);
            Assert.Contains(player.playerGlobalHead.GetComponentsInChildren<Transform>(true), t => t.name == "Worn Proxy mask");
            int looks = player.looks;
            player.PlayerLookInput();
            Assert.Equal(looks, player.looks);
            FrameLoop.Run(1);
            // With skin 2 a FractureVoice clip plays within a second.
            Assert.Contains(player.GetComponents<AudioSource>(), a => a.clip != null && a.clip.name.StartsWith("FractureVoice"));
            FrameLoop.Run(25);
            // The proxy hunted down the other player and punched them.
            Assert.True(Host.Players[1].health < 100);
            Assert.False(ProxySession.Transforming);
            Assert.False(voice.IsMuted);
            FrameLoop.Run(1);
            player.PlayerLookInput();
            // A second after the end, look input counts again and movement is enabled.
            Assert.Equal(looks + 1, player.looks);
            Assert.False(player.disableMoveInput);
        }

        [Fact]
        public void HoldingTheMaskOnTheFaceBeginsPossessionWithItsSkin()
        {
            Land(0);
            var player = Host.Players[0];
            ProxyMasks.Spawn(2, player.transform.position, Host.Manager);
            var mask = (WearableMask)Host.Masks()[0];
            Host.Grab(player, mask);
            var use = new InputAction("Activate");
            // Press holds the action down and fires the performed callback.
            void Press() { use.SetPressed(true); player.ActivateItem_performed(new InputAction.CallbackContext(use, InputActionPhase.Performed)); }
            Press();
            FrameLoop.Run(1);
            // One second of holding puts the mask on the face.
            Assert.True(mask.Wearing);
            use.SetPressed(false);
            player.ActivateItem_canceled(new InputAction.CallbackContext(use, InputActionPhase.Canceled));
            FrameLoop.Run(3);
            // Releasing takes it off, and three seconds pass with no possession.
            Assert.False(ProxySession.Transforming);
            Press();
            FrameLoop.Run(3.2f);
            // Holding again for 3.2 s starts possession.
            Assert.True(ProxySession.Transforming);
            var worn = player.playerGlobalHead.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "Worn Proxy mask");
            // The worn mesh is the very mesh of the skin 2 prefab, so the worn skin matches the
            // mask.
            Assert.Same(ProxyMasks.Items[2].spawnPrefab.GetComponent<GrabbableObject>().mainObjectRenderer.GetComponent<MeshFilter>().sharedMesh, worn.sharedMesh);
            // 26 s lets the session end before the next test.
            FrameLoop.Run(26);
        }
    }
}
