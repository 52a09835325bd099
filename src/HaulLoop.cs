/*
 * Runs the tap-to-haul minigame and holds the HUD and buoy visuals it shares with other gear.
 * HaulLoop.Run is a coroutine that moves progress forward on each tap the player pays stamina for,
 * sends every value to the static HaulHud, and writes the outcome into a Result the caller passes
 * in once the loop ends. HaulHud keeps all its state in static fields, creates its one GameObject
 * lazily on the first Show, Flash or Prompt call, and draws in OnGUI only while a bar, prompt or
 * flash is active. BuoyVisual owns one buoy model and a two-point rope under a parent, which
 * callers move with Float or Place and Rope.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace IxleLio;

internal static class HaulLoop
{
    // Run a tap-to-haul fight: play the intro clip, then loop the strain clip and count taps until
    // progress reaches 1 (or Block or death ends the fight). Each tap costs stamina. onProgress
    // fires after each landed tap so the caller can mirror progress to other players.
    public static IEnumerator Run(Player player, FishingAnimator fa, string title, int taps,
        float startProgress, string? introClip, string loopClip, System.Action<float>? onProgress, Result result)
    {
        // Clamping keeps a resumed fight inside 0..1 even if the caller passes a stray start
        // value.
        float progress = Mathf.Clamp01(startProgress);
        // Tap counts below 1 count as 1, so the divisor is never zero and one tap never gives more
        // than full progress; for example, taps = 8 gives 0.125 per tap.
        float perTap = 1f / Mathf.Max(1, taps);
        // With no intro clip, the strain loop starts on the first frame; otherwise the start is
        // pushed back by the value fa.Play returns for the intro.
        float loopAt = Time.time;
        if (introClip != null && ModAssets.Clip(introClip) != null)
            loopAt += fa.Play(introClip, false, 0.25f, 1f);

        bool looping = false;
        // Starting far in the past keeps the strain clip paused from its first frame until the
        // first landed tap.
        float lastTap = -10f;
        HaulHud.Show(title, progress);
        try
        {
            while (progress < 1f)
            {
                if (!looping && Time.time >= loopAt) { fa.Play(loopClip, true, 0.25f, 1f); looping = true; }
                // The strain clip plays only within 0.8 s of the last landed tap and freezes
                // otherwise, so the animation follows the player's tapping pace.
                if (looping) fa.SetPaused(Time.time - lastTap > 0.8f);
                // Breaking out still runs the finally block and writes the Result, with Completed
                // left false.
                if (player == null || player.IsDead() || ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock")) break;
                if (Util.TakeInput(player) && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse") || ZInput.GetButtonDown("Attack")))
                {
                    float needed = Plugin.HaulTapStamina.Value;
                    // A tap without enough stamina only flashes a warning; it costs nothing and
                    // leaves progress unchanged.
                    if (!player.HaveStamina(needed))
                        HaulHud.Flash("Too tired - catch your breath");
                    else
                    {
                        player.UseStamina(needed);
                        lastTap = Time.time;
                        // Sums above 0.9999 snap to exactly 1 to absorb float drift; for example,
                        // ten taps of 0.1 end the loop instead of stalling just under 1.
                        progress = progress + perTap > 0.9999f ? 1f : progress + perTap;
                        onProgress?.Invoke(progress);
                    }
                }
                HaulHud.Set(progress);
                // Yielding once per frame means each GetButtonDown press is seen once.
                yield return null;
            }
        }
        finally
        {
            // This runs on every way out of the loop, including an exception, so the animator is
            // never left paused and the bar never stays on screen.
            fa.SetPaused(false); HaulHud.Hide();
        }
        // Result is only written here, after the loop, so reading it during the fight shows the
        // old values.
        result.Progress = progress;
        result.Completed = progress >= 1f;
    }

    /// <summary>
    /// Iterator methods can't take out parameters, so the caller hands in this holder and reads it
    /// after the coroutine finishes.
    /// </summary>
    public sealed class Result
    {
        public bool Completed;
        public float Progress;
    }
}

// Small screen HUD for the haul QTE and other multi-step prompts. One MonoBehaviour, drawn in
// OnGUI.
internal sealed class HaulHud : MonoBehaviour
{
    /// <summary>
    /// All HUD state is static, so any caller can drive the single HUD without holding a reference
    /// to it.
    /// </summary>
    private static HaulHud? _instance;
    private static string _title = "";
    private static float _progress;
    private static bool _visible;
    private static string? _flash;
    private static float _flashUntil;
    private static string? _prompt;
    private static Texture2D? _white;

    private static void Ensure()
    {
        if (_instance != null) return;
        // The object survives scene loads; if it is destroyed anyway, Unity's null check lets
        // Ensure build a new one.
        var go = new GameObject("BradatroFishing_Hud");         // fresh (non-clone) name
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<HaulHud>();
    }

    public static void Show(string title, float progress) { Ensure(); _title = title; _progress = progress; _visible = true; }
    public static void Set(float progress) => _progress = progress;
    public static void Hide() => _visible = false;
    public static void Flash(string msg) { Ensure(); _flash = msg; _flashUntil = Time.time + 1.5f; }
    public static void Prompt(string text) { Ensure(); _prompt = text; }

    /// <summary>
    /// These cache the localized form of the last prompt, so Util.Localize runs again only when the
    /// prompt text changes.
    /// </summary>
    private static string? _promptSource, _promptLocalized;   // prompts are stable, relocalize once

    private void OnGUI()
    {
        // A flash lasts 1.5 s after Flash is called, whether or not the bar is shown.
        bool flashing = Time.time < _flashUntil && !string.IsNullOrEmpty(_flash);
        if (!_visible && string.IsNullOrEmpty(_prompt) && !flashing) return;
        // One 1x1 white texture, tinted through GUI.color, draws every backing box and the
        // progress bar.
        if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
        // Scale is relative to a 1080-line screen with a floor of 0.8; on 720 lines the font is 16
        // px instead of 13.
        float scale = Mathf.Max(0.8f, Screen.height / 1080f);
        var label = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(20 * scale),
            richText = true, wordWrap = true
        };
        label.normal.textColor = Color.white;
        // On a 1920x1080 screen this gives min(1344, 760) = 760 wide, starting at x = 580.
        float width = Mathf.Min(Screen.width * 0.7f, 760f * scale), x = (Screen.width - width) * 0.5f;
        float y = Screen.height * 0.64f, pad = 6f * scale;
        if (_visible)
        {
            // Big centered question with a thin gold progress bar, then the controls reminder
            // below a gap so one-line prompts don't collide with the hint.
            y = TextBlock(_title, x, y, width, pad, label, 0.60f);
            float barH = 18f * scale;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(x - pad, y, width + pad * 2, barH + pad * 2), _white);
            GUI.color = new Color(0.85f, 0.65f, 0.25f, 0.95f);
            // The gold fill's width is the clamped progress times the bar width, drawn inside the
            // padded dark box.
            GUI.DrawTexture(new Rect(x, y + pad, width * Mathf.Clamp01(_progress), barH), _white);
            GUI.color = Color.white;
            y += barH + pad * 3f;
            // The hint is built on the first draw and reused from then on.
            _haulHint ??= Util.Localize(
                "Tap " + Util.KeyHint(Util.KeyUse, "") + "or " + Util.KeyHint("$KEY_Attack", "") + "to haul      " + Util.KeyHint("$KEY_Block", "Let go"));
            y = TextBlock(_haulHint, x, y, width, pad, label, 0.50f);
        }
        else if (!string.IsNullOrEmpty(_prompt))
        {
            if (_prompt != _promptSource) { _promptSource = _prompt; _promptLocalized = Util.Localize(_prompt); }
            y = TextBlock(_promptLocalized, x, y, width, pad, label, 0.55f);
        }
        // The flash stacks below whichever block was drawn last, or at the starting height if
        // nothing was.
        if (flashing)
            TextBlock("<color=#ffaa77>" + _flash + "</color>", x, y + pad, width, pad, label, 0.55f);
    }

    private static string? _haulHint;

    /// <summary>
    /// Draws a translucent black box sized to the wrapped text height, puts the label inside, and
    /// returns the y just below plus a 3-pad gap so blocks stack. Empty text draws nothing and
    /// returns y unchanged.
    /// </summary>
    private static float TextBlock(string text, float x, float y, float w, float pad, GUIStyle style, float alpha)
    {
        if (string.IsNullOrEmpty(text)) return y;
        var content = new GUIContent(text);
        float h = style.CalcHeight(content, w);
        GUI.color = new Color(0f, 0f, 0f, alpha);
        GUI.DrawTexture(new Rect(x - pad, y, w + pad * 2, h + pad * 2), _white);
        GUI.color = Color.white;
        GUI.Label(new Rect(x, y + pad, w, h), content, style);
        return y + h + pad * 3f;
    }
}

// Shared buoy visual: a bobbing buoy with a rope back to the owner.
internal sealed class BuoyVisual
{
    public readonly GameObject Root;
    private readonly LineRenderer _rope;
    private readonly float _phase;
    private static Material? _ropeMat;

    public BuoyVisual(Transform parent, string name)
    {
        // The buoy starts inactive and appears only once Show(true) is called.
        Root = Object.Instantiate(ModAssets.Model(Ids.ModelBuoy, new Vector3(0.3f, 0.55f, 0.3f)), parent, false);
        Root.name = name;
        Root.SetActive(false);
        Util.SetLayerRecursive(Root, Util.GearLayer);       // same layer as the other gear
        // A random phase keeps several buoys from bobbing in step.
        _phase = Random.value * 10f;
        var ropeGo = new GameObject(name + "_rope");
        ropeGo.transform.SetParent(parent, false);
        _rope = ropeGo.AddComponent<LineRenderer>();
        // The rope object sits under the parent, but its points are in world space, so Rope's
        // endpoints are exact world positions.
        _rope.useWorldSpace = true;
        _rope.positionCount = 2;
        _rope.startWidth = _rope.endWidth = 0.025f;
        _rope.material = RopeMaterial();
        _rope.startColor = _rope.endColor = new Color(0.45f, 0.35f, 0.2f);
        _rope.enabled = false;
    }

    /// <summary>
    /// Fetched fresh on each access, inactive children included.
    /// </summary>
    public Collider[] Colliders => Root.GetComponentsInChildren<Collider>(true);

    // Bobs at the water surface around xz; returns the world position used.
    public Vector3 Float(Vector3 xz)
    {
        float level = Water.Level(xz);
        float t = Time.time + _phase;
        // The buoy sits 0.15 below the water level and bobs 0.04 up and down; it tilts by up to 6
        // degrees, with a yaw fixed per buoy from its phase.
        var p = new Vector3(xz.x, level - 0.15f + Mathf.Sin(t * 1.7f) * 0.04f, xz.z);
        Root.transform.SetPositionAndRotation(p, Quaternion.Euler(Mathf.Sin(t * 1.3f) * 6f, _phase * 36f, Mathf.Cos(t * 1.1f) * 6f));
        return p;
    }

    public void Place(Vector3 pos) => Root.transform.SetPositionAndRotation(pos, Quaternion.identity);

    public void Show(bool on)
    {
        if (Root.activeSelf != on) Root.SetActive(on);
        // Hiding the buoy hides its rope too.
        if (!on) _rope.enabled = false;
    }

    public void Rope(Vector3 from, Vector3 to)
    {
        _rope.enabled = true;
        _rope.SetPosition(0, from);
        _rope.SetPosition(1, to);
    }

    public void HideRope() => _rope.enabled = false;

    /// <summary>
    /// One material is created on first use and shared by every rope; each Shader.Find fallback is
    /// tried in order.
    /// </summary>
    public static Material RopeMaterial()
    {
        if (_ropeMat != null) return _ropeMat;
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
            ?? Shader.Find("Standard");
        _ropeMat = new Material(shader) { color = new Color(0.45f, 0.35f, 0.2f) };
        return _ropeMat;
    }
}
