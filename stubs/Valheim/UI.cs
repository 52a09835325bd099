// Stand-in of Valheim's input, HUD, messages, localization, camera and console for the Coastal Fishing mod: not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    /// <summary>Stand-in of TextMeshPro's text: it keeps its text.</summary>
    public class TMP_Text
    {
        /// <summary>
        /// A plain object that only holds its text, not a Unity component as in TextMeshPro, so it
        /// cannot be fetched with GetComponent and nothing is drawn.
        /// </summary>
        public string text { get; set; } = "";
    }
}

/// <summary>Buttons by name. The host sets their state; down holds on the first frame of a press only.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, int> Pressed = new();

    /// <summary>Stand-in only: the host presses (true) or releases (false) a button before the next frame.</summary>
    public static void SetButton(string name, bool down)
    {
        if (!down) Pressed.Remove(name);
        else if (!Pressed.ContainsKey(name)) Pressed[name] = Time.frameCount + 1;
    }

    /// <summary>Stand-in only: releases every button.</summary>
    public static void ReleaseAll() => Pressed.Clear();

    public static bool GetButton(string name) => Pressed.ContainsKey(name);
    public static bool GetButtonDown(string name) => Pressed.TryGetValue(name, out var frame) && frame == Time.frameCount;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    /// <summary>Stand-in only: every message shown, and a hook for the host to print them.</summary>
    public readonly List<(MessageType type, string text)> m_shown = new();
    public static Action<MessageType, string> OnMessage;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add((type, text));
        OnMessage?.Invoke(type, text);
    }
}

/// <summary>Fills in $tokens: $KEY_ names with their keys, others from the translation table.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_translations = new()
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift", ["KEY_Block"] = "Right Mouse", ["KEY_Attack"] = "Left Mouse",
    };

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : "[" + m.Groups[1].Value + "]");
}

/// <summary>The camera: a transform the host points.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// Only marks the container as in use and the window as visible; no inventory panel or items
    /// are shown, unlike the game's inventory window.
    /// </summary>
    public void Show(Container container)
    {
        Hide();
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.m_inUse = true;
    }

    public void Hide()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.m_inUse = false;
            m_currentContainer.m_closeEffects.Create(m_currentContainer.transform.position, Quaternion.identity);
        }
        m_currentContainer = null;
        m_visible = false;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private TMPro.TMP_Text m_hoverName = new TMPro.TMP_Text();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Stand-in only: the crosshair's hover text, as the screen shows it.</summary>
    public string GetHoverText() => m_hoverName.text;

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    /// <summary>The hovered object's hover text, each frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        var hover = player.GetHoverObject();
        var hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    protected static bool m_cheat;
    private static bool m_terminalInitialized;
    /// <summary>Stand-in only: the lines this terminal printed.</summary>
    public readonly List<string> m_output = new();
    public static Action<string> OnOutput;

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;
        public readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    /// <summary>The game's own commands: devcommands, spawn, help.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        // Only these three commands are registered here, where the game registers its whole set of
        // console commands.
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("spawn", "spawn <prefab> [amount]", args =>
        {
            var player = Player.m_localPlayer;
            var prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (player == null || prefab == null)
            {
                args.Context.AddString("Missing object " + (args.Length > 1 ? args[1] : ""));
                return;
            }
            int amount = args.Length > 2 && int.TryParse(args[2], out var n) ? n : 1;
            for (int i = 0; i < amount; i++)
                Instantiate(prefab, player.transform.position + player.transform.forward * 2f + Vector3.up
                    + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
            args.Context.AddString($"Spawning object {args[1]}");
        }, isCheat: true);
    }

    public void AddString(string text)
    {
        m_output.Add(text);
        OnOutput?.Invoke(text);
    }

    /// <summary>Runs a typed line: its command with its arguments; cheats only after devcommands.</summary>
    public void TryRunCommand(string text)
    {
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        AddString(text);
        if (!commands.TryGetValue(parts[0].ToLowerInvariant(), out var cmd))
        {
            AddString("Unknown command " + parts[0]);
            return;
        }
        if (cmd.IsCheat && !m_cheat)
        {
            AddString("Cannot use cheat command " + cmd.Command + " (devcommands is off)");
            return;
        }
        cmd.RunAction(new ConsoleEventArgs { Args = parts, FullLine = text, Context = this });
    }
}

/// <summary>The in-game console.</summary>
public class Console : Terminal
{
    public static Console instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}
