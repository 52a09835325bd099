using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IxleLio;

// A pot/net's contents: a comma-separated ZDO list of catch keys (see Ids). The owner is
// re-claimed before each write.
internal static class CatchList
{
    public const string ZKey = "mf_catch";

    public static List<string> Get(ZDO? zdo)
    {
        // A null ZDO or an unset key reads as an empty list. Blank entries and surrounding spaces
        // are dropped, so " a,,b " gives [a, b].
        string raw = zdo?.GetString(ZKey, "") ?? "";
        return raw.Length == 0
            ? new List<string>()
            : raw.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    /// <summary>
    /// An empty list is stored as "", which Get reads back as empty. Keys must not contain commas,
    /// or they split apart on the next Get.
    /// </summary>
    public static void Set(ZDO zdo, List<string> list) => zdo.Set(ZKey, string.Join(",", list));

    public static string Describe(List<string> list)
    {
        if (list.Count == 0) return "empty";
        // Groups keep first-seen order, so the text follows the order of the list.
        return string.Join(", ", list.GroupBy(GroupName).Select(g => $"{g.Count()} {g.Key}"));
    }

    /// <summary>
    /// Vanilla keys use the fish's display name. Other keys drop everything after the last
    /// underscore, so keys that differ only in that suffix share one count. A key with no
    /// underscore, or one only at index 0, is kept whole.
    /// </summary>
    private static string GroupName(string key) =>
        Ids.IsVanillaCatchKey(key, out var item) ? VanillaFish.DisplayName(item) :
        key.LastIndexOf('_') is var cut && cut > 0 ? key.Substring(0, cut).ToLowerInvariant() : key.ToLowerInvariant();

    public static GameObject Model(string key)
    {
        var visual = Ids.IsVanillaCatchKey(key, out var item) ? VanillaFish.Visual(item) : null;
        return visual != null ? visual : ModAssets.Model(Ids.Model(key), new Vector3(0.1f, 0.08f, 0.3f));
    }

    // Pot roll: six tries, each more likely the longer the pot has soaked.
    public static List<string> RollPot(float soakMinutes, float baitMultiplier)
    {
        var items = new List<string>();
        // f is the soak fraction in 0..1. The Max(1) keeps a zero or negative config from dividing
        // by zero. Example: full soak 120, soak 60 gives f = 0.5.
        float f = Mathf.Clamp01(soakMinutes / Mathf.Max(1f, Plugin.PotFullSoakMinutes.Value));
        // Bait scales the odds of finding anything at all, at any soak length.
        float chance = Mathf.Clamp01((0.10f + 0.55f * f) * baitMultiplier);
        for (int i = 0; i < 6; i++)
        {
            if (Random.value >= chance) continue;
            string species = Random.value < 0.55f ? "Lobster" : "Crab";
            // Fuller pots tilt toward better tiers
            float tier1 = 0.7f - 0.25f * f, tier2 = 0.23f + 0.1f * f;
            // Tier odds run from 70/23/7 % when empty to 45/33/22 % when full.
            items.Add(Ids.CatchKey(species, RollTier(tier1, tier2)));
        }
        return items;
    }

    // Net roll: amount and quality follow the soak time; the amount also scales with the net length.
    // Near vanilla habitat the net can also pull up ordinary Valheim fish.
    public static List<string> RollNet(float soakMinutes, float netLength, Vector3 where)
    {
        // The habitat lookup is skipped entirely when the config share is zero.
        var vanillaPool = Plugin.NetValheimFishShare.Value > 0f ? VanillaFish.LivingAt(where) : new List<string>();
        // With no vanilla fish living here, the share is forced to 0 and every fish is a mod
        // species.
        float vanillaShare = vanillaPool.Count > 0 ? Mathf.Clamp01(Plugin.NetValheimFishShare.Value) : 0f;
        // Longer soaks bring more fish and better tiers.
        int baseMax; float tier1; float tier2;
        if (soakMinutes < 30)      { baseMax = 10; tier1 = 0.7f;  tier2 = 0.25f; }
        else if (soakMinutes < 60) { baseMax = 20; tier1 = 0.55f; tier2 = 0.33f; }
        else                       { baseMax = 30; tier1 = 0.4f;  tier2 = 0.45f; }
        // A 40-long net is the baseline (factor 1). Length 20 or less gives 0.5, and 60 or more
        // gives 1.5.
        float lengthFactor = Mathf.Clamp(netLength / 40f, 0.5f, 1.5f);
        // Example: soak 45 and length 40 gives 6..20 fish. Length 20 halves that to 3..10.
        int count = Mathf.RoundToInt(Random.Range(baseMax * 0.3f, baseMax) * lengthFactor);

        var items = new List<string>();
        for (int i = 0; i < count; i++)
        {
            if (Random.value < vanillaShare)
            {
                items.Add(Ids.VanillaCatchKey(vanillaPool[Random.Range(0, vanillaPool.Count)]));
                continue;
            }
            float r = Random.value;
            string species = r < 0.35f ? "Mackerel" : r < 0.7f ? "Haddock" : "Pollack";
            items.Add(Ids.CatchKey(species, RollTier(tier1, tier2)));
        }
        return items;
    }

    /// <summary>
    /// Tier 3 is whatever remains above tier1 + tier2. Every caller here keeps that sum at or below
    /// 1.
    /// </summary>
    private static int RollTier(float tier1, float tier2)
    {
        float r = Random.value;
        if (r < tier1) return 1;
        if (r < tier1 + tier2) return 2;
        return 3;
    }
}

// Fixed-slot visual for contents inside a pot or buoy bag: each catch shows as its own model.
// Slots sit in a circle around the gear's center, so the contents are visible from every side.
internal sealed class CatchDisplay
{
    private readonly Transform _parent;
    private readonly int _max;
    private readonly float _radius;
    private readonly float _height;
    private readonly List<GameObject> _shown = new();
    private string? _lastKey;

    public CatchDisplay(Transform parent, int max, float radius, float height)
    {
        _parent = parent;
        _max = max;
        _radius = radius;
        _height = height;
    }

    // Keyed on the exact shown sequence, so any change in the shown catch repacks the display.
    public void Refresh(List<string> list, bool visible)
    {
        // Only the first _max entries form the key, so changes past the last slot don't rebuild.
        // Hidden state keys as "", so hiding clears once and then stays idle.
        string key = visible ? string.Join(",", list.Take(_max)) : "";
        if (key == _lastKey) return;
        _lastKey = key;
        Clear();
        if (!visible) return;
        int count = Mathf.Min(_max, list.Count);
        for (int i = 0; i < count; i++)
        {
            var model = Object.Instantiate(CatchList.Model(list[i]), _parent, false);
            model.SetActive(true);
            // Display copies lose their colliders so they don't block the gear or the player.
            foreach (var col in model.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
            float angle = i * 137.5f * Mathf.Deg2Rad;            // golden-angle spread
            // The square root spreads slots evenly over the disc's area. Example: count 4, radius
            // 0.2 puts slot 0 at 0.071 and slot 3 at 0.187.
            float r = _radius * Mathf.Sqrt((i + 0.5f) / Mathf.Max(1, count));
            // Each later slot sits 0.015 higher, so overlapping models don't share one height.
            model.transform.localPosition = new Vector3(Mathf.Cos(angle) * r, _height + i * 0.015f, Mathf.Sin(angle) * r);
            model.transform.localRotation = Quaternion.Euler(0f, i * 71f, 90f);
            _shown.Add(model);
        }
    }

    public void Clear()
    {
        // Models may already be gone with their parent; those are skipped.
        foreach (var go in _shown) if (go != null) Object.Destroy(go);
        _shown.Clear();
    }
}

// Sorting catch into a fish box: while a box is within reach, face it, play the stow clip with
// the held fish shown, and move up to 5 of one kind per trip. A full box ends the run and what
// didn't fit goes back; Block ends the run after the current trip.
// With no box nearby, the whole catch goes straight into the inventory as far as it fits.
internal static class CatchSorting
{
    private const int FishPerTrip = 5;

    /// <summary>
    /// Picks the nearest box that isn't being carried. A box exactly at range is not found.
    /// </summary>
    public static FishBoxGear? FindBoxNear(Vector3 pos, float range = 4.5f)
    {
        FishBoxGear? best = null;
        float bestD = range;
        foreach (var gear in GearBase.Instances)
        {
            if (gear is not FishBoxGear box || box.IsCarried) continue;
            float d = Vector3.Distance(pos, box.transform.position);
            if (d < bestD) { bestD = d; best = box; }
        }
        return best;
    }

    public static void Start(Player player, GearBase source)
    {
        var fa = player.GetComponent<FishingAnimator>();
        // A locked animator means another action is running, so the request is ignored.
        if (fa == null || fa.IsLocked) return;
        var box = FindBoxNear(player.transform.position);
        if (box == null) { TakeAllToInventory(player, source); return; }
        if (!box.CanStore(out var refuse)) { Util.Center(refuse); return; }
        // A successful TryBeginUse is paired with EndUse in the routine's finally.
        if (!source.TryBeginUse(player)) return;
        player.GetComponent<LocalFishingInput>().Run(SortRoutine(player, fa, source, box));
    }

    private static void TakeAllToInventory(Player player, GearBase source)
    {
        source.ClaimOwnership();
        var list = CatchList.Get(source.Zdo);
        var left = new List<string>();
        int taken = 0;
        foreach (string key in list)
        {
            var item = Util.ItemPrefab(Ids.CatchItemFromKey(key));
            // An item is taken only if the inventory has room. Keys with no item prefab stay in
            // the gear.
            if (item != null && player.GetInventory().CanAddItem(item, 1) && player.GetInventory().AddItem(item, 1))
                taken++;
            else left.Add(key);
        }
        // Only the leftovers are written back, in their original order.
        CatchList.Set(source.Zdo, left);
        Util.Center(left.Count == 0
            ? $"Took {taken} from the {source.DisplayName.ToLowerInvariant()}."
            : $"Took {taken}; no room for the other {left.Count}. Bring a fish box.");
    }

    private static IEnumerator SortRoutine(Player player, FishingAnimator fa, GearBase source, FishBoxGear box)
    {
        fa.Lock();
        bool clipOk = ModAssets.Clip(Clips.PlaceFish) != null;
        float scoopWait = clipOk ? Clips.PlaceFishGrab : 0.3f;
        float holdWait = clipOk ? 2.1f : 0.4f;
        var stowedHook = Util.FreeHands(player);                // re-drawn when the run ends
        try
        {
            // Stops if the gear or the box is destroyed between trips.
            while (source != null && box != null)
            {
                var list = CatchList.Get(source.Zdo);
                if (list.Count == 0) break;
                Vector3 flat = box.transform.position - player.transform.position;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.01f)
                    Util.Face(player, Quaternion.Euler(0f, -Clips.PlaceFishTurnDeg, 0f) * flat.normalized);
                float len = fa.Play(Clips.PlaceFish, false, 0.2f, 1.2f);
                yield return new WaitForSeconds(scoopWait);
                string key = list[0];
                // A trip carries the first entry's kind, up to 5 of it, collected from anywhere in
                // the list. Remove drops one matching entry per call.
                int take = Mathf.Min(FishPerTrip, list.Count(k => k == key));
                for (int i = 0; i < take; i++) list.Remove(key);
                // The fish leave the gear before the hold wait, so they are never both held and
                // still listed.
                source.ClaimOwnership();
                CatchList.Set(source.Zdo, list);
                fa.SetHeldItem(key);
                yield return new WaitForSeconds(holdWait);
                int stored = box.Store(Ids.CatchItemFromKey(key), take);
                fa.SetHeldItem(null);
                if (stored < take)
                {
                    // Whatever doesn't fit goes back into the gear.
                    list = CatchList.Get(source.Zdo);
                    for (int i = stored; i < take; i++) list.Add(key);
                    CatchList.Set(source.Zdo, list);
                    Util.Center("The fish box is full.");
                    break;
                }
                // The next trip starts 0.4 s before the clip would end; a short clip means no
                // extra wait.
                yield return new WaitForSeconds(Mathf.Max(0f, len - (scoopWait + holdWait) - 0.4f));
                // Block is only checked between trips, so the current trip always finishes.
                if (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock")) break;
            }
        }
        finally
        {
            // Runs however the loop ends, including when the coroutine is stopped. It releases the
            // held fish, the gear, the lock and the hands.
            fa.SetHeldItem(null);
            fa.Stop(0.3f);
            if (source != null) source.EndUse();
            fa.Unlock();
            Util.RestoreHands(player, stowedHook);
        }
        if (source != null)
        {
            // Shows no message when the gear was destroyed during the run.
            int left = CatchList.Get(source.Zdo).Count;
            Util.TopLeft(left == 0 ? "Catch sorted into the fish box." : $"{left} left in the {source.DisplayName.ToLowerInvariant()}.");
        }
    }
}
