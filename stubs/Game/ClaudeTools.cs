// Stand-in for the console-command mod (Claude Tools): other plugins register console commands with it; a typed
// line whose first word is a registered command runs that command's handler to its end, and what the handler
// outputs is printed as indented JSON (errors as "error: message"). It keeps BepInEx/claude/shots for pictures.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[BepInPlugin("com.quad.claudetools", "Claude Tools", "1.0.0")]
public class ClaudeTools : BaseUnityPlugin
{
    private sealed class Command
    {
        public string Owner;
        public string Usage;
        public Func<string[], Action<JToken>, Action<string>, IEnumerator> Handler;
    }

    private static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "claude", "shots"));
    }

    // The mod's commands go with it.
    private void OnDestroy() => Commands.Clear();

    // A command of the same name replaces the one before.
    public static void RegisterCommand(string owner, string name, string usage,
        Func<string[], Action<JToken>, Action<string>, IEnumerator> handler)
    {
        if (string.IsNullOrWhiteSpace(name) || handler == null) throw new ArgumentException("a command needs a name and a handler");
        Commands[name.Trim()] = new Command { Owner = owner, Usage = usage, Handler = handler };
    }

    public static void UnregisterAll(string owner)
    {
        foreach (var kv in new List<KeyValuePair<string, Command>>(Commands))
            if (kv.Value.Owner == owner) Commands.Remove(kv.Key);
    }

    // False when the line's first word is no registered command. Otherwise the command runs to its end
    // (args[0] is its name) and printed holds its output, one JSON text or error line after another.
    public static bool TryRun(string line, out string printed)
    {
        printed = null;
        string[] args = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !Commands.TryGetValue(args[0], out var command)) return false;
        var text = new StringBuilder();
        Action<string> error = message => text.AppendLine("error: " + message);
        try
        {
            IEnumerator run = command.Handler(args,
                token => text.AppendLine(token == null ? "null" : token.ToString(Formatting.Indented)), error);
            while (run != null && run.MoveNext()) { }
        }
        catch (Exception e)
        {
            error((e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message);
        }
        printed = text.ToString().TrimEnd('\r', '\n');
        return true;
    }
}
