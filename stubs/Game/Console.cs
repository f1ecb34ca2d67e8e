// Stand-in for the game's console and text UI: Terminal with its command table, ConsoleEventArgs, Console, Chat, Localization and MessageHud.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ConsoleEventArgs
{
    public string[] Args;
    public string FullLine;
    public Terminal Context;

    public ConsoleEventArgs(string line, Terminal context)
    {
        FullLine = line;
        Context = context;
        Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public int Length => Args.Length;
    public string this[int index] => Args[index];
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected readonly List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        new ConsoleCommand("help", "Shows the console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
                args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine(text);
    }

    /// <summary>
    /// skipAllowedCheck is ignored and IsCheat, IsNetwork and OnlyServer are never read, so any
    /// registered command runs; the game refuses cheat commands unless its cheat mode is on.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? string.Empty, this);
        if (args.Length == 0)
            return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail)
                AddString("Unknown command: " + args[0]);
            return;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception error)
        {
            AddString("Command failed: " + error.Message);
        }
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Only writes the line to this client's buffer and standard output, whereas the game's
    /// SendText sends the message over the network to other players.
    /// </summary>
    public void SendText(Talker.Type type, string text)
    {
        string name = Game.instance && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "player";
        AddString("[" + type + "] " + name + ": " + Localization.instance.Localize(text));
    }
}

public class Localization
{
    private static Localization s_instance;
    /// <summary>
    /// Starts empty and loads nothing, so each $token shows as [key] until AddWord supplies it;
    /// SetLanguage only stores the name, whereas the game loads the translation table of the chosen
    /// language.
    /// </summary>
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>(StringComparer.Ordinal);
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
            return text;
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int start = text.IndexOf('$', i);
            if (start < 0)
            {
                result.Append(text, i, text.Length - i);
                break;
            }
            result.Append(text, i, start - i);
            int end = start + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                end++;
            string key = text.Substring(start + 1, end - start - 1);
            if (key.Length == 0)
                result.Append('$');
            else if (m_words.TryGetValue(key, out string word))
                result.Append(word);
            else
                result.Append('[').Append(key).Append(']');
            i = end;
        }
        return result.ToString();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = Localization.instance.Localize(text);
        if (amount > 0)
            line += " x" + amount;
        System.Console.Out.WriteLine("[" + type + "] " + line);
    }
}
