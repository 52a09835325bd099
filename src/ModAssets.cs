/*
 * Finds one asset bundle next to the plugin DLL, indexes its GameObjects, Sprites and
 * AnimationClips by name without regard to case, and hands them out through Model, Icon and Clip.
 * Load must run first; until then, or when no bundle loads, every lookup takes its fallback path.
 * A missing model becomes a box placeholder cached under PrefabFactory.Holder, a missing icon
 * becomes a generated ellipse sprite, and a missing or non-humanoid clip returns null. WarnOnce
 * keeps each missing-asset warning to one log line per key.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace IxleLio;

/// <summary>
/// Loads the mod's asset bundle and exposes its models, icons and humanoid
/// animation clips by name.
///
/// If the bundle or an individual asset is missing, gear falls back to a plain
/// cube model, items get a plain icon, and clips are skipped.
/// </summary>
internal static class ModAssets
{
    /// <summary>
    /// The names are tried in order, and for each name the DLL folder is checked before its Assets
    /// subfolder; the first existing file wins.
    /// </summary>
    private static readonly string[] BundleNames = { "marcfishing", "marcs_fishing_assets" };

    private static AssetBundle _bundle;
    private static string _bundlePath;

    private static readonly Dictionary<string, GameObject> Models = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Sprite> Icons = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, AnimationClip> ClipsByName = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These two caches use default, case-sensitive keys, unlike the bundle dictionaries above.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Placeholders = new();
    private static readonly Dictionary<string, Sprite> FallbackIcons = new();
    /// <summary>
    /// Holds the keys of warnings already logged, each prefixed by its kind, such as clip: or
    /// model:.
    /// </summary>
    private static readonly HashSet<string> Warned = new();

    public static bool HasBundle => _bundle != null;

    public static void Load(string pluginDllPath)
    {
        // GetDirectoryName returns null for a root path, in which case the current directory is
        // searched.
        var dir = Path.GetDirectoryName(pluginDllPath) ?? ".";
        foreach (var name in BundleNames)
        {
            foreach (var candidate in new[] { Path.Combine(dir, name), Path.Combine(dir, "Assets", name) })
            {
                // This break leaves only the inner loop; the check after it ends the outer loop
                // once a path is set.
                if (File.Exists(candidate)) { _bundlePath = candidate; break; }
            }
            if (_bundlePath != null) break;
        }

        if (_bundlePath == null)
        {
            Plugin.Log.LogError($"Asset bundle 'marcfishing' not found next to {Path.GetFileName(pluginDllPath)}. Using placeholder boxes and no animations.");
            return;
        }

        _bundle = AssetBundle.LoadFromFile(_bundlePath);
        if (_bundle == null)
        {
            Plugin.Log.LogError($"Failed to load asset bundle {_bundlePath}. Was it built with Unity 6000.0.x for StandaloneWindows64?");
            return;
        }

        // A later asset whose name matches an earlier one regardless of case overwrites it.
        foreach (var go in _bundle.LoadAllAssets<GameObject>()) Models[go.name] = go;
        foreach (var sprite in _bundle.LoadAllAssets<Sprite>()) Icons[sprite.name] = sprite;
        foreach (var clip in _bundle.LoadAllAssets<AnimationClip>()) ClipsByName[clip.name] = clip;

        Plugin.Log.LogInfo($"Loaded bundle {_bundlePath}: {Models.Count} models, {Icons.Count} icons, {ClipsByName.Count} clips.");

        // Each expected clip is checked here; non-humanoid clips are logged as errors because Clip
        // will refuse to return them.
        foreach (var wanted in Clips.All)
        {
            if (!ClipsByName.TryGetValue(wanted, out var clip))
            {
                Plugin.Log.LogWarning($"Clip '{wanted}' missing from bundle.");
                continue;
            }
            var humanInfo = clip.humanMotion ? "humanoid OK" : "NOT HUMANOID - will not play on the player";
            // The logging method is picked per clip, LogInfo for humanoid clips and LogError
            // otherwise, cast to one delegate type so that either can be called the same way.
            var log = clip.humanMotion ? (System.Action<object>)Plugin.Log.LogInfo : Plugin.Log.LogError;
            log($"Clip {clip.name}: {clip.length:F2}s, loop={clip.isLooping}, {humanInfo}");
        }
    }

    public static string Summary()
    {
        if (_bundle == null) return "NO BUNDLE";
        // The count covers every humanoid clip in the bundle, including any not in Clips.All, and
        // is shown against the number of expected clips.
        var humanoid = ClipsByName.Values.Count(c => c.humanMotion);
        return $"bundle {Path.GetFileName(_bundlePath)}, {humanoid}/{Clips.All.Length} humanoid clips";
    }

    public static AnimationClip Clip(string name)
    {
        // A null name, an unknown name or a clip without humanMotion all return null and log one
        // warning per name.
        if (name != null && ClipsByName.TryGetValue(name, out var clip) && clip.humanMotion)
        {
            return clip;
        }
        WarnOnce("clip:" + name, $"Animation '{name}' unavailable; skipping it.");
        return null;
    }

    public static float ClipLength(string name, float fallback)
    {
        // A missing clip gives the fallback: ClipLength with PickUp and 2 returns 2 when the
        // bundle lacks PickUp.
        var clip = Clip(name);
        return clip != null ? clip.length : fallback;
    }

    /// <summary>
    /// Returns the named model from the bundle, or a box placeholder of the
    /// given size. The placeholder is created once per name and kept under
    /// the template holder.
    /// </summary>
    public static GameObject Model(string name, Vector3 placeholderSize)
    {
        if (Models.TryGetValue(name, out var model)) return model;

        WarnOnce("model:" + name, $"Model '{name}' missing from bundle; using a placeholder box.");
        // The placeholder is cached by name, so the size from the first call is kept and later
        // sizes for the same name are ignored.
        if (!Placeholders.TryGetValue(name, out var box))
        {
            box = new GameObject(name);
            box.transform.SetParent(PrefabFactory.Holder, false);

            // Visual-only child; the collider sits on the parent.
            var visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the cube's own collider at once, so only the BoxCollider on
            // the parent remains.
            Object.DestroyImmediate(visual.GetComponent<Collider>());
            visual.transform.SetParent(box.transform, false);
            visual.transform.localScale = placeholderSize;
            // Raising the cube by half its height puts its base at the parent's origin; a height
            // of 0.12 puts its centre at 0.06.
            visual.transform.localPosition = new Vector3(0f, placeholderSize.y * 0.5f, 0f);

            var col = box.AddComponent<BoxCollider>();
            col.size = placeholderSize;
            // The collider uses the cube's size and centre so that it covers exactly the visible
            // box.
            col.center = visual.transform.localPosition;

            Placeholders[name] = box;
        }
        return box;
    }

    /// <summary>Returns the named icon from the bundle, or a plain coloured one.</summary>
    public static Sprite Icon(string key)
    {
        // Bundle icons are looked up by Icon_ plus the key, and generated fallbacks by the bare
        // key.
        if (Icons.TryGetValue(Ids.Icon(key), out var icon)) return icon;
        if (FallbackIcons.TryGetValue(key, out icon)) return icon;

        WarnOnce("icon:" + key, $"Icon '{Ids.Icon(key)}' missing from bundle; using a plain icon.");
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        // Only the red channel varies, with the key's length: a key of length 5 gives 185 % 60 =
        // 5, so red is 0.25 + 0.05 = 0.30; red stays between 0.25 and 0.84.
        var c = new Color(0.25f + (key.Length * 37 % 60) / 100f, 0.45f, 0.55f, 1f);
        var pixels = new Color[64 * 64];
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                // A pixel gets the colour when it lies inside an ellipse centred at 31.5 with
                // half-widths of 28 across and 20 down; the corners stay transparent.
                var dx = (x - 31.5f) / 28f;
                var dy = (y - 31.5f) / 20f;
                pixels[y * 64 + x] = dx * dx + dy * dy <= 1f ? c : Color.clear;
            }
        }
        tex.SetPixels(pixels);
        // Apply is needed for the SetPixels data to reach the texture that is drawn.
        tex.Apply();
        icon = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        icon.name = Ids.Icon(key);
        FallbackIcons[key] = icon;
        return icon;
    }

    private static void WarnOnce(string key, string message)
    {
        // HashSet.Add returns false for a key it has already seen, so each key is logged at most
        // once.
        if (Warned.Add(key)) Plugin.Log.LogWarning(message);
    }
}
