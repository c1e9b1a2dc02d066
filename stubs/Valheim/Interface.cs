// Stand-in for the game's console, chat, on-screen messages, input, camera, start-up and helpers that
// src/MovingDay calls: Terminal (a typed line is parsed and dispatched to its registered command),
// Console, Chat, MessageHud, ZInput (reads the stand-in engine's Input), GameCamera, Game, Utils,
// StringExtensionMethods and the Input System keyboard. Written from the plug-in's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string FullLine;
        public Terminal Context;
    }
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly ConsoleEvent Action;
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command; Description = description; Action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool s_initialized;
    public readonly List<string> m_chatBuffer = new List<string>();
    public bool m_typing;

    protected virtual void Awake() { InitTerminal(); }
    public static bool IsTyping() => (Console.instance != null && Console.instance.m_typing) || (Chat.instance != null && Chat.instance.m_typing);

    /// <summary>Registers the built-in commands once per run.</summary>
    private static void InitTerminal()
    {
        if (s_initialized) return;
        s_initialized = true;
        new ConsoleCommand("help", "List the commands", args =>
        {
            foreach (var c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }
    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[console] " + text);
    }
    /// <summary>Runs a typed line: the first word names the command, which gets the whole line.</summary>
    public void TryRunCommand(string text)
    {
        string[] parts = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (commands.TryGetValue(parts[0].ToLowerInvariant(), out ConsoleCommand cmd))
            cmd.Action(new ConsoleEventArgs { FullLine = text, Context = this });
        else AddString("Unknown command: " + parts[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    protected override void Awake() { instance = this; base.Awake(); }
}

public class Chat : Terminal
{
    public static Chat instance;
    protected override void Awake() { instance = this; base.Awake(); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();
    void Awake() { instance = this; }
    /// <summary>Shows a message; one repeated every frame is shown once.</summary>
    public void ShowMessage(MessageType type, string text)
    {
        if (m_messages.Count > 0 && m_messages[m_messages.Count - 1] == text) return;
        m_messages.Add(text);
        System.Console.WriteLine("[hud] " + text);
    }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>Follows the local player; the wheel zooms the camera in and out.</summary>
public class GameCamera : MonoBehaviour
{
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f;
    void LateUpdate() { UpdateCamera(Time.deltaTime); }
    private void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);
    }
}

public class Game : MonoBehaviour
{
    private void Start() { Debug.Log("Game started"); }
}

public static class Utils
{
    public static byte[] Compress(byte[] data)
    {
        var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Fastest)) gz.Write(data, 0, data.Length);
        return output.ToArray();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 + c;
            return hash;
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The Input System keyboard; this stand-in has none, so the plug-in reads keys through ZInput.</summary>
    public class Keyboard
    {
        public static Keyboard current => null;
        public KeyControl pageUpKey, pageDownKey, upArrowKey, downArrowKey, homeKey, escapeKey, leftShiftKey, rightShiftKey, leftCtrlKey, rightCtrlKey, leftAltKey, rightAltKey;
    }
    public class KeyControl
    {
        public bool isPressed => false;
        public bool wasPressedThisFrame => false;
    }
}
