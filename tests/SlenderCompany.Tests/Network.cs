// Settings sync, pickup recovery, the network message checks,
// and the Porcelain/Grimace pose of ProxyReaction.
using SlenderCompany.Configuration;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SlenderCompany.Tests
{
    /// <summary>
    /// Each test drives the shared Host, and Send below forges raw pickup messages.
    /// </summary>
    public class Network
    {
        /// <summary>
        /// xUnit makes a new instance per test, so this reboots the host and sets the encounter
        /// chance to 100 before each one.
        /// </summary>
        public Network() { Host.Boot(); Host.Plugin.Config.Bind("Encounter", "Encounter chance (%)", 0, "").Value = 100; }

        /// <summary>
        /// Sends id, stage and reward as one named message, then calls Deliver so the asserts after
        /// it see the receiver's state.
        /// </summary>
        static void Send(NetworkManager from, ulong to, string channel, ulong id, int stage, int reward)
        {
            // The three values take 16 bytes (8 for the ulong, 4 for each int), well within the 32
            // reserved.
            using var w = new FastBufferWriter(32, Allocator.Temp);
            w.WriteValueSafe(id); w.WriteValueSafe(stage); w.WriteValueSafe(reward);
            from.CustomMessagingManager.SendNamedMessage(channel, to, w);
            NetworkManager.Deliver();
        }

        [Fact]
        public void HostSettingsReachTheRoundAndTheClient()
        {
            var first = Host.Plugin.Config.Bind("Page values", "Page 1", 0, "");
            var mask = Host.Plugin.Config.Bind("Mask values", "Maskys Mask", 0, "");
            var gaze = Host.Plugin.Config.Bind("Gaze", "Lethal static speed", 0f, "");
            first.Value = 55; mask.Value = 300; gaze.Value = 3;
            Host.Land(34, 10);
            Assert.Contains(Host.Masks(), m => m.scrapValue == 300);
            Settings.Send(Host.Client.LocalClientId);
            // What the client held before the host's message arrived.
            Pages.Rewards[0] = 1;
            // Rewards[0] changes from the preset 1 to 55 only once the host's message is
            // delivered.
            NetworkManager.Deliver();
            Assert.Equal(55, Pages.Rewards[0]);
            // A stare at 40 m kills in about 6 s at speed 1.
            var figure = Threat.Watcher(Host.Players[0].transform.position + Vector3.forward * 40);
            // At speed 3 the six seconds become about two, so three seconds of frames are enough.
            FrameLoop.Run(3);
            Object.Destroy(figure.gameObject);
            Assert.True(Host.Players[0].isPlayerDead);
            // Restores 40, 125 and 1, which the other tests expect, such as a first page paying
            // 40.
            first.Value = 40; mask.Value = 125; gaze.Value = 1;
        }

        [Fact]
        public void PickupMessagesOnlyCountFromTheServerWithinEightPages()
        {
            Host.Land(31, 10);
            ulong id = Host.Pages()[0].NetworkObjectId;
            // Only the server is heeded: the client's message and stage 9, past the eighth page,
            // leave the stage at 0, while stage 2 is taken even though stage 1 was skipped.
            Send(Host.Client, NetworkManager.ServerClientId, "SlenderCompany.PagePickup.v2", id, 5, 100);
            Assert.Equal(0, Pages.Stage);
            Send(Host.Server, Host.Client.LocalClientId, "SlenderCompany.PagePickup.v2", id, 9, 100);
            Assert.Equal(0, Pages.Stage);
            Send(Host.Server, Host.Client.LocalClientId, "SlenderCompany.PagePickup.v2", id, 2, 80);
            Assert.Equal(2, Pages.Stage);
        }

        [Fact]
        public void UnconfirmedHeldPageIsRecoveredAndPaidOnce()
        {
            Host.Land(32, 10);
            var page = Host.Pages()[0];
            var player = Host.Players[1];
            // The page reached the player's hand without the confirmed grab.
            player.currentlyHeldObjectServer = page; page.playerHeldBy = player; page.isHeld = true;
            // Within half a second the held page is settled as the first pickup, worth 40, and the
            // later confirmed grab pays nothing more.
            FrameLoop.Run(0.5f);
            Assert.Equal((1, 40), (Pages.Stage, page.scrapValue));
            Host.Grab(player, page);
            Assert.Equal(1, Pages.Stage);
        }

        [Fact]
        public void RoundFeedTakesOnlyNewerOrders()
        {
            var feed = new RoundFeed();
            // After (3, 5, 2) is taken, an older first value, or a repeat of the same first and
            // third values, is refused whatever the middle one; a higher third value appends 6 and
            // 0, and first value 4 starts a fresh list 1, 2.
            Assert.True(feed.Accept(3, 5, 2));
            Assert.Equal(new[] { 5 }, feed.Alerts.ToArray());
            Assert.False(feed.Accept(2, 6, 0));
            Assert.False(feed.Accept(3, 4, 2));
            Assert.False(feed.Accept(3, 9, 2));
            Assert.True(feed.Accept(3, 6, 3));
            Assert.Equal(new[] { 5, 6, 0 }, feed.Alerts.ToArray());
            Assert.True(feed.Accept(4, 2, 0));
            Assert.Equal(new[] { 1, 2 }, feed.Alerts.ToArray());
        }

        [Fact]
        public void PorcelainAndGrimaceReactionsTiltTheSpineDifferently()
        {
            Host.Land(33, 10);
            var player = Host.Players[1];
            // Measures the spine tilt 0.7 s into a stun with the given skin, then runs two more
            // seconds so the next call starts from a settled pose.
            float Tilt(int skin)
            {
                var reaction = ProxyReaction.For(player);
                reaction.Stun(skin);
                FrameLoop.Run(0.7f);
                float angle = Vector3.Angle(player.transform.up, player.upperSpine.up);
                FrameLoop.Run(2);
                return angle;
            }
            // Precision 1 rounds to one decimal, so skin 0 must read from 16.95 to 17.05 degrees.
            Assert.Equal(17, Tilt(0), 1);
            Assert.Equal(8, Tilt(1), 1);
        }
    }
}
