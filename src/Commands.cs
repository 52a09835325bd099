/*
 * Registers the mod's developer console commands as a Harmony postfix on Terminal.InitTerminal.
 * Most commands start from the local player and work on what is near them: the gear in
 * GearBase.Instances, the crabs in CrabLeash.All, or the player's own FishingAnimator. The
 * single-target commands go through Nearest, which picks the closest matching gear within 100 m.
 * Three commands are flagged as cheats, and mf_stop and mf_reset also clear the animator's locks.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace IxleLio;

/// <summary>Development console commands.</summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class Commands
{
    /// <summary>
    /// The new ConsoleCommand objects are never stored, so they must register themselves when
    /// constructed; this flag stops a second InitTerminal call from adding them all again.
    /// </summary>
    private static bool _added;

    private static void Postfix()
    {
        if (_added) return;
        _added = true;

        new Terminal.ConsoleCommand("mf_give", "[Coastal Fishing] give fishing gear, a boat hook and bait", (args) =>
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            foreach (var item in new[] { Ids.LobsterPot, Ids.GillNet, Ids.FishBox, Ids.BoatHook }) Util.GiveOrDrop(p, item, 1);
            Util.GiveOrDrop(p, Ids.Buoy, 2);
            Util.GiveOrDrop(p, "FishRaw", 5);
            args.Context.AddString("Gave pot, net, fish box, boat hook, 2 buoys and 5 raw fish (bait).");
        }, isCheat: true);

        new Terminal.ConsoleCommand("mf_play", "[Coastal Fishing] mf_play <clip> [loop] - play a fishing clip on yourself", (args) =>
        {
            var anim = FishingAnimator.Local;
            if (anim == null) return;
            // With no argument, or with the word list, the command prints the known clip names
            // instead of playing anything.
            if (args.Length < 2 || args[1] == "list")
            {
                args.Context.AddString("Clips: " + string.Join(", ", Clips.All));
                return;
            }
            // A known name matches regardless of case, so typing pickup plays PickUp; unknown text
            // passes through unchanged, so a bundle clip that is not in All can still be tried by
            // its exact name.
            var name = Clips.All.FirstOrDefault(c => c.ToLowerInvariant() == args[1].ToLowerInvariant()) ?? args[1];
            // Looping is turned on only by the exact lowercase word loop as the second argument.
            var loop = args.Length > 2 && args[2] == "loop";
            var length = anim.Play(name, loop);
            // Play has already run by this point; Clip returns null for a missing or non-humanoid
            // clip, and the message reports that case.
            var clip = ModAssets.Clip(name);
            args.Context.AddString(clip == null ? $"'{name}' is not in the bundle or is not Humanoid." : $"Playing {name} ({length:F2}s, humanMotion={clip.humanMotion}, loop={loop}).");
        },
        optionsFetcher: () => new List<string>(Clips.All));

        new Terminal.ConsoleCommand("mf_stop", "[Coastal Fishing] stop the fishing clip", (args) =>
        {
            var anim = FishingAnimator.Local;
            if (anim == null) return;
            anim.Stop();
            anim.ClearLocks();
        });

        new Terminal.ConsoleCommand("mf_status", "[Coastal Fishing] show bundle and nearby gear status", (args) =>
        {
            args.Context.AddString($"{Plugin.Name} {Plugin.Version}: {ModAssets.Summary()}");
            var me = Player.m_localPlayer;
            if (me == null) return;
            // Only gear within 80 m of the player is listed; the state text comes from StateName
            // for pots and nets and stays empty for other gear.
            foreach (var g in GearBase.Instances.Where(g => Vector3.Distance(g.transform.position, me.transform.position) < 80f))
            {
                var state = g is LobsterPotGear pot ? pot.StateName : g is GillNetGear net ? net.StateName : "";
                args.Context.AddString($"  {g.DisplayName} {state} at {g.transform.position:F1}" +
                    (g.IsCarried ? " carried" : "") +
                    (g.BoundShip != null ? " on " + Util.PrefabName(g.BoundShip.gameObject) : "") +
                    $" owner={(g.NView.IsOwner() ? "me" : "other")} catch={CatchList.Get(g.Zdo).Count}");
            }
        });

        new Terminal.ConsoleCommand("mf_soak", "[Coastal Fishing] mf_soak <minutes> - age deployed pots and nets within 60 m", (args) =>
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            // A missing or unparsable argument falls back to 60, so mf_soak 30 adds 30 minutes
            // while mf_soak abc adds 60.
            var minutes = args.Length > 1 && float.TryParse(args[1], out var m) ? m : 60f;
            var n = 0;
            // Only pots and nets within 60 m are aged and counted in n; other gear in range is
            // skipped.
            foreach (var g in GearBase.Instances.Where(g => Vector3.Distance(g.transform.position, me.transform.position) < 60f))
            {
                if (g is LobsterPotGear pot) { pot.AddSoakMinutes(minutes); n++; }
                else if (g is GillNetGear net) { net.AddSoakMinutes(minutes); n++; }
            }
            args.Context.AddString($"Added {minutes} soak minutes to {n} piece(s) of gear.");
        }, isCheat: true);

        new Terminal.ConsoleCommand("mf_catch", "[Coastal Fishing] put a test catch in the nearest pot or net", (args) =>
        {
            var gear = Nearest(g => g is LobsterPotGear || g is GillNetGear);
            if (gear == null) return;
            // Ownership is claimed first so that this client writes the catch into the gear's ZDO
            // as its owner.
            gear.ClaimOwnership();
            // Pots and nets roll from different methods, and the net roll also takes the gear's
            // position; Set then stores the result in place of the old list.
            var list = gear is LobsterPotGear ? CatchList.RollPot(60f, 1.4f) : CatchList.RollNet(90f, 40f, gear.transform.position);
            CatchList.Set(gear.Zdo, list);
            args.Context.AddString($"{gear.DisplayName}: {CatchList.Describe(list)}");
        }, isCheat: true);

        new Terminal.ConsoleCommand("mf_reset", "[Coastal Fishing] put the nearest gear back to idle at your feet", (args) =>
        {
            var me = Player.m_localPlayer;
            var gear = Nearest(_ => true);
            if (me == null || gear == null) return;
            // The gear goes 0.8 m in front of the player, turned to the player's facing, and onto
            // the ship the player stands on, if there is one.
            var at = me.transform.position + me.transform.forward * 0.8f;
            var ship = me.GetStandingOnShip();
            // Pots and nets have their own reset; any other gear ends its use and is simply
            // placed.
            if (gear is LobsterPotGear pot) pot.ResetToIdleAt(at, me.transform.rotation, ship);
            else if (gear is GillNetGear net) net.ResetToIdleAt(at, me.transform.rotation, ship);
            else { gear.EndUse(); gear.PlaceAt(at, me.transform.rotation, ship); }
            FishingAnimator.Local?.ClearLocks();
            args.Context.AddString($"Reset {gear.DisplayName}.");
        });

        new Terminal.ConsoleCommand("mf_crabs", "[Coastal Fishing] leash state of the hostile beach crabs within 100 m", (args) =>
        {
            var me = Player.m_localPlayer;
            if (me == null) return;

            var my = me.transform.position;
            // Null entries are dropped, and the crabs within 100 m are sorted nearest first.
            var nearby = CrabLeash.All
                .Where(c => c != null && Vector3.Distance(c.transform.position, my) < 100f)
                .OrderBy(c => Vector3.Distance(c.transform.position, my))
                .ToList();

            var lines = new List<string> { $"{nearby.Count} hostile crab(s) within 100 m (leash {Plugin.CrabLeashDistance.Value} m, " +
                                           $"chase {Plugin.CrabMaxChaseSeconds.Value} s, calm {Plugin.CrabCalmSeconds.Value} s)." };
            lines.AddRange(nearby.Select(c => "  " + c.Describe(my)));

            // Each line goes both to the console and to the log, with the leading indent trimmed
            // for the log.
            foreach (var line in lines)
            {
                args.Context.AddString(line);
                Plugin.Log.LogInfo("[CrabLeash] " + line.Trim());
            }
        });
    }

    /// <summary>
    /// Sorts every gear that passes the filter by distance and returns the first one within 100 m,
    /// so the closest wins; the result is null when there is no local player or no match in range.
    /// </summary>
    private static GearBase Nearest(System.Func<GearBase, bool> filter)
    {
        var me = Player.m_localPlayer;
        if (me == null) return null;
        return GearBase.Instances.Where(filter).OrderBy(g => Vector3.Distance(g.transform.position, me.transform.position)).FirstOrDefault(g => Vector3.Distance(g.transform.position, me.transform.position) < 100f);
    }
}
