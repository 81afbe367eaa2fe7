// The start: does the host's part and no more. The stand-in mod loader loads the add-on
// stand-ins named with --addons, then the plug-in; the stand-in game sets up a round, applies
// the hits given as Cause:damage (CauseOfDeath names, e.g. Stabbing:40 Gravity:60), runs frames
// for --seconds, and prints the local player's health and conditions.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Frailty;
using UnityEngine;

int players = 1;
float seconds = 5f;
var addOns = new string[0];
var hits = new System.Collections.Generic.List<(CauseOfDeath cause, int damage)>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--players") players = int.Parse(args[++i]);
    else if (args[i] == "--addons") addOns = args[++i].Split(',');
    else if (args[i] == "--seconds") seconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
    else
    {
        var parts = args[i].Split(':');
        if (parts.Length != 2 || !Enum.TryParse(parts[0], true, out CauseOfDeath cause) || !int.TryParse(parts[1], out int damage))
        {
            Console.Error.WriteLine("usage: [--addons UsualScrap,AdvancedCompany,FrailtyMedical,CustomHUD] [--players N] [--seconds S] Cause:damage ...   (e.g. Stabbing:40 Gravity:60)");
            return 2;
        }
        hits.Add((cause, damage));
    }
}

foreach (var name in addOns)
{
    var addOn = typeof(UsualScrap.Plugin).Assembly.GetType(name + ".Plugin");
    if (addOn == null)
    {
        Console.Error.WriteLine($"no add-on stand-in {name}: UsualScrap, AdvancedCompany, FrailtyMedical or CustomHUD");
        return 2;
    }
    Chainloader.LoadPlugin(addOn);
}
Chainloader.LoadPlugin(typeof(Plugin));
var round = Round.Begin(players);
var local = GameNetworkManager.Instance.localPlayerController;
Engine.Frame();
foreach (var (cause, damage) in hits)
{
    Console.WriteLine($"> {local.playerUsername} takes {damage} ({cause})");
    local.DamagePlayer(damage, true, true, cause, 0, cause == CauseOfDeath.Gravity);
    Engine.Run(0.1f);
}
Engine.Run(seconds);

Console.WriteLine($"After {seconds:0.#} s: {local.playerUsername} has {local.health} HP{(local.isPlayerDead ? ", dead (" + local.causeOfDeath + ")" : "")}");
var conditions = FrailtyApi.Local?.conditions;
if (conditions == null || conditions.Count == 0) Console.WriteLine("  no conditions");
else foreach (var c in conditions)
    Console.WriteLine($"  {c.type}{(c.type == Frailty.Manager.ConditionType.Paralyze ? " tier " + c.tier : "")}: " +
        (c.percent >= 0 ? Mathf.RoundToInt(c.percent * 100) + "%" : c.TimeLeft.ToString("0.0") + " s left"));
return 0;
