// Stand-in for RhinoCommon's Rhino namespace: the application, the document and persistent settings.
// The stand-in host (stubs/RhinoHost) plugs its main window in through the internal members.
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Rhino.Commands;
using Rhino.UI;

namespace Rhino;

public static class RhinoApp
{
    internal static Form? MainWindow;
    internal static Action<string> HistoryWriter = Console.WriteLine;
    internal static Action<string, bool>? KeystrokeSink;
    internal static Action? PromptChanged;
    private static BuiltInCommand? s_running;
    private static string s_prompt = string.Empty;

    public static ToolbarFileCollection ToolbarFiles { get; } = new();
    public static int InCommand => s_running is null ? 0 : 1;

    public static string CommandPrompt
    {
        get => s_prompt;
        set { s_prompt = value ?? string.Empty; PromptChanged?.Invoke(); }
    }

    public static void WriteLine(string message) => HistoryWriter(message);

    public static IntPtr MainWindowHandle() => MainWindow is { IsHandleCreated: true } window ? window.Handle : IntPtr.Zero;

    /// <summary>Runs the delegate later on the main window's thread, or at once without a main window.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
        if (MainWindow is { IsHandleCreated: true, IsDisposed: false } window) window.BeginInvoke(method, args);
        else method.DynamicInvoke(args);
    }

    public static void SendKeystrokes(string characters, bool appendReturn)
    {
        if (KeystrokeSink is { } sink) sink(characters, appendReturn);
        else if (appendReturn) RunScript(characters, true);
    }

    /// <summary>
    /// Runs each white-space separated token: an option of the running command, a plug-in command
    /// or a built-in command. An empty script ends the running command.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
        var tokens = script.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) { EndCommand(); return true; }
        var result = true;
        foreach (var token in tokens)
        {
            var name = token.TrimStart('!', '_', '-', '\'');
            if (name.Length == 0) continue;
            if (s_running is { } running)
            {
                var option = running.Options.FirstOrDefault(candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (option is null) { WriteLine("Unknown command option: " + name); result = false; continue; }
                WriteLine($"{running.Name} option: {option}");
                EndCommand();
            }
            else if (Command.FindPlugInCommand(name) is { } command)
            {
                WriteLine("Command: " + command.EnglishName);
                command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive);
            }
            else if (BuiltInCommand.Find(name) is { } builtIn)
            {
                WriteLine("Command: " + builtIn.Name);
                if (builtIn.Prompt is null) continue;
                s_running = builtIn;
                CommandPrompt = builtIn.Prompt;
                WriteLine(builtIn.Prompt);
            }
            else { WriteLine("Unknown command: " + name); result = false; }
        }
        return result;
    }

    /// <summary>Ends the running built-in command, as Enter on an empty line or Escape does.</summary>
    internal static void EndCommand()
    {
        if (s_running is null) return;
        s_running = null;
        CommandPrompt = string.Empty;
    }
}

/// <summary>A built-in command of the stand-in: a line "Name" or "Name|Prompt ( Option Option )" of RhinoCommands.txt.</summary>
internal sealed class BuiltInCommand(string name, string? prompt, string[] options)
{
    public string Name { get; } = name;
    public string? Prompt { get; } = prompt;
    public string[] Options { get; } = options;
    private static BuiltInCommand[]? s_all;

    public static BuiltInCommand[] All => s_all ??= Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RhinoCommands.txt"));

    public static BuiltInCommand? Find(string name) => All.FirstOrDefault(command => command.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static BuiltInCommand[] Load(string path) => !File.Exists(path) ? [] : File.ReadAllLines(path)
        .Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#"))
        .Select(line =>
        {
            var parts = line.Split(['|'], 2);
            var prompt = parts.Length > 1 ? parts[1].Trim() : null;
            var open = prompt?.IndexOf('(') ?? -1;
            var close = prompt?.LastIndexOf(')') ?? -1;
            var options = open >= 0 && close > open
                ? prompt!.Substring(open + 1, close - open - 1).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(option => option.Split('=')[0]).ToArray()
                : [];
            return new BuiltInCommand(parts[0].Trim(), prompt, options);
        }).ToArray();
}

public sealed class RhinoDoc
{
    /// <summary>
    /// A single fixed, empty document that is never null in this stub; in RhinoCommon ActiveDoc
    /// follows the open document and can be null.
    /// </summary>
    public static RhinoDoc ActiveDoc { get; } = new();
}

/// <summary>Named values kept in an XML file, written on every change so they survive a restart.</summary>
public sealed class PersistentSettings
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    internal PersistentSettings(string path)
    {
        _path = path;
        if (File.Exists(path))
            foreach (var entry in XDocument.Load(path).Root!.Elements("entry"))
                _values[(string)entry.Attribute("key")!] = (string)entry.Attribute("value")!;
    }

    public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;
    public bool GetBool(string key, bool defaultValue) => _values.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed) ? parsed : defaultValue;
    public int GetInteger(string key, int defaultValue) => _values.TryGetValue(key, out var value) && int.TryParse(value, out var parsed) ? parsed : defaultValue;
    public Color GetColor(string key, Color defaultValue) => _values.TryGetValue(key, out var value) && int.TryParse(value, out var parsed) ? Color.FromArgb(parsed) : defaultValue;
    public T GetEnumValue<T>(string key, T defaultValue) where T : struct, IConvertible
        => _values.TryGetValue(key, out var value) && Enum.TryParse<T>(value, out var parsed) ? parsed : defaultValue;

    public void SetString(string key, string value) => Set(key, value);
    public void SetBool(string key, bool value) => Set(key, value.ToString());
    public void SetInteger(string key, int value) => Set(key, value.ToString());
    public void SetColor(string key, Color value) => Set(key, value.ToArgb().ToString());
    public void SetEnumValue<T>(string key, T value) where T : struct, IConvertible => Set(key, value.ToString());

    /// <summary>
    /// This stub rewrites the whole XML file on every set; in Rhino, plug-in settings are written
    /// to disk by Rhino itself rather than on each set.
    /// </summary>
    private void Set(string key, string value)
    {
        _values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        new XElement("settings", _values.Select(pair => new XElement("entry", new XAttribute("key", pair.Key), new XAttribute("value", pair.Value)))).Save(_path);
    }
}
