// Load, registration, round services, page placement, pickups and cleanup,
// each played through the start example's host.
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlenderCompany.Tests
{
    /// <summary>
    /// The assembly attribute above runs tests one at a time, since they share static state such as
    /// Pages.Stage; each test reboots the host with every landing set to roll an encounter.
    /// </summary>
    public class Round
    {
        public Round() { Host.Boot(); Host.Plugin.Config.Bind("Encounter", "Encounter chance (%)", 0, "").Value = 100; }

        [Fact]
        public void LoadBindsSettingsAndPatchesTheGame()
        {
            var last = Host.Plugin.Config.Bind("Page values", "Page 8", 0, "");
            last.Value = 200000;
            // A 200000 entry reads back as 100000, so page values are capped there; the last line
            // restores 5000, the eighth reward the pickup test expects.
            Assert.Equal(100000, last.Value);
            // The three game methods must list the pages Harmony id as an owner, and the
            // end-of-round despawn must list the cleanup id.
            foreach (var method in new[] { AccessTools.Method(typeof(StartOfRound), "Start"), AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"), AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "GrabObjectClientRpc") })
                Assert.Contains("slendercompany.pages", Harmony.GetPatchInfo(method).Owners);
            Assert.Contains("slendercompany.pages.cleanup", Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "DespawnPropsAtEndOfRound")).Owners);
            last.Value = 5000;
        }

        [Fact]
        public void RegistrationAddsPagesMasksAndWatcher()
        {
            var names = Items.Registered.Select(i => i.name).ToList();
            // The bare page name plus seven suffixed names make eight items, one per page.
            foreach (var art in new[] { "", "_Forest", "_AlwaysWatches", "_DontLook", "_CantRun", "_LeaveMeAlone", "_HelpMe", "_NoNoNo" }) Assert.Contains("SlenderCompanyPage" + art, names);
            foreach (var mask in new[] { "Porcelain", "Grimace", "Fracture" })
            {
                var prefab = Items.Registered.Single(i => i.name == "ProxyMask" + mask).spawnPrefab;
                // Each mask's mesh has four vertices, a single quad.
                Assert.Equal(4, prefab.GetComponentInChildren<MeshFilter>(true).sharedMesh.vertices.Length);
            }
            // Both figure prefabs are registered, but only the hunter carries HostileWatcher.
            Assert.NotNull(NetworkPrefabs.Prefabs.Single(p => p.name == "SlenderCompany_Hunter").GetComponent<HostileWatcher>());
            Assert.Null(NetworkPrefabs.Prefabs.Single(p => p.name == "SlenderCompany_Observer").GetComponent<HostileWatcher>());
        }

        [Fact]
        public void RoundStartAttachesServicesAndCataloguesRankedPages()
        {
            foreach (var service in new[] { typeof(GazeMonitor), typeof(ProxySession), typeof(StalkingDirector), typeof(CameraStatic) })
                Assert.Single(Host.Round.GetComponents<Component>(), c => c.GetType() == service);
            // The catalogue also holds ranked page items, here the eighth reward named Eighth
            // page.
            Assert.Contains(Host.Round.allItemsList.itemsList, i => i.name == "SlenderCompanyPage_NoNoNo_Reward8" && i.itemName == "Eighth page");
        }

        [Fact]
        public void PagesLandAtSeededScrapPointsWithNoValue()
        {
            Host.Land(77, 10);
            var first = Host.Pages().Select(p => p.transform.position).ToArray();
            Assert.Equal(8, first.Length);
            // Pages land worth 0 and gain their value only when picked up.
            Assert.All(Host.Pages(), p => Assert.Equal(0, p.scrapValue));
            Assert.Equal(3, Host.Masks().Length);
            // Landing again with seed 77 puts every page at the same spot.
            Host.Land(77, 10);
            Assert.Equal(first, Host.Pages().Select(p => p.transform.position).ToArray());
            // Three points for eight pages: the extra pages are nudged off the shared points.
            Host.Land(77, 3);
            var wrapped = Host.Pages().Select(p => p.transform.position).ToArray();
            Assert.Equal(8, wrapped.Distinct().Count());
            var points = Object.FindObjectsOfType<RandomScrapSpawn>().Select(s => s.transform.position + Vector3.up * 0.1f).ToArray();
            // Three pages sit 0.1 above a point and the other five exactly 0.29 from one, so no
            // two of the eight share a position.
            Assert.Equal(3, wrapped.Count(p => points.Any(s => Vector3.Distance(p, s) < 1e-4f)));
            Assert.Equal(5, wrapped.Count(p => points.Any(s => Mathf.Abs(Vector3.Distance(p, s) - 0.29f) < 1e-4f)));
        }

        [Fact]
        public void PickupsPayTheRewardsInOrderAndReachTheClient()
        {
            Host.Land(5, 10);
            var pages = Host.Pages();
            var paid = new int[8];
            // Players alternate by i % 2, so the pay has to follow pickup order rather than the
            // player.
            for (int i = 0; i < 8; i++)
            {
                Host.Grab(Host.Players[i % 2], pages[i]);
                paid[i] = pages[i].scrapValue;
                if (i == 0)
                {
                    // A repeat grab of the same page pays nothing more.
                    Host.Grab(Host.Players[0], pages[0]);
                    Assert.Equal(1, Pages.Stage);
                    Assert.Equal("1/8", Host.Counter());
                }
            }
            // Rewards double from 40 up to 2560, and the eighth pays 5000.
            Assert.Equal(new[] { 40, 80, 160, 320, 640, 1280, 2560, 5000 }, paid);
            Assert.Equal(8, Pages.Stage);
            Assert.Equal("Eighth page", pages[7].itemProperties.itemName);
            // The final counter only has to begin with 8/8.
            Assert.StartsWith("8/8", Host.Counter());
        }

        [Fact]
        public void EachLandingStartsAHuntAndARepeatGrabSoundsTheCue()
        {
            var log = new System.IO.StringWriter();
            var console = System.Console.Out;
            // Console output is captured and restored in finally, so a failing step still puts the
            // console back.
            System.Console.SetOut(log);
            try
            {
                Host.Land(4, 10);
                var page = Host.Pages()[0];
                Host.Grab(Host.Players[0], page);
                Host.Grab(Host.Players[0], page);
            }
            finally { System.Console.SetOut(console); }
            // The backreference \1 requires one hunt number for both the first pickup and the
            // repeat, logged as pickup 1 and pickup 0, each with audio.
            Assert.Matches(@"Starting hunt (\d+)[\s\S]*Hunt \1 pickup 1 audio=True[\s\S]*Hunt \1 pickup 0 audio=True", log.ToString());
        }

        [Fact]
        public void GrabOfAnythingButAPageCountsNothing()
        {
            Host.Land(6, 10);
            Host.Grab(Host.Players[0], Host.Masks()[0]);
            Assert.Equal(0, Pages.Stage);
        }

        [Fact]
        public void ClientLabelsAPageFromTheValueTheServerSent()
        {
            Host.Land(8, 10);
            var page = Host.Pages()[0];
            Host.Players[0].GrabObjectClientRpc(true, new NetworkObjectReference(page.NetworkObject));
            // The client's copy has no ledger record of its own yet.
            Object.DestroyImmediate(page.GetComponent<PageRecord>());
            FrameLoop.Run(0.1f);
            var record = page.GetComponent<PageRecord>();
            // A new record appears within 0.1 s with rank 1 and price 40.
            Assert.Equal((1, 40), (record.rank, record.price));
        }

        [Fact]
        public void CrewWipeRemovesRemainingPagesAndMasks()
        {
            Host.Land(9, 10);
            // The end-of-round despawn called with false keeps all eight pages; only the crew wipe
            // removes pages and masks.
            Host.Manager.DespawnPropsAtEndOfRound(false);
            Assert.Equal(8, Host.Pages().Length);
            Host.Wipe();
            Assert.Empty(Host.Pages());
            Assert.Empty(Host.Masks());
        }
    }
}
