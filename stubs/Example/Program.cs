// The start: plays one round as host with one client. Arguments: map seed, scrap points, pages grabbed.
using System;
using System.Linq;
using UnityEngine;

int seed = args.Length > 0 ? int.Parse(args[0]) : 1234;
int points = args.Length > 1 ? int.Parse(args[1]) : 10;
int grabs = args.Length > 2 ? int.Parse(args[2]) : 8;

Host.Boot();
Console.WriteLine("Round services on StartOfRound: " + string.Join(", ", Host.Round.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name)));
Host.Land(seed, points);
var pages = Host.Pages();
Console.WriteLine($"Round seed {seed}: {pages.Length} pages, {Host.Masks().Length} masks, values {string.Join(",", pages.Select(p => p.scrapValue))}");
for (int i = 0; i < Math.Min(grabs, pages.Length); i++)
{
    var page = pages[i];
    Host.Grab(Host.Players[i % 2], page);
    var scan = page.GetComponentInChildren<ScanNodeProperties>(true);
    Console.WriteLine($"Picked up {page.itemProperties.itemName} ({page.name}): value {page.scrapValue}, scan \"{scan.headerText} / {scan.subText}\", HUD \"{Host.Counter()}\"");
}
FrameLoop.Run(2);
Console.WriteLine($"Pages left in the level: {Host.Pages().Count(p => !p.isHeld)}");
Host.Wipe();
Console.WriteLine($"After the crew wipe: {Host.Pages().Length} pages, {Host.Masks().Length} masks spawned");
