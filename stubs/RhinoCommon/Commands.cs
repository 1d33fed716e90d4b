// Stand-in for RhinoCommon's Rhino.Commands: plug-in commands register themselves when created,
// built-in commands come from the host's RhinoCommands.txt.
using System.Security.Cryptography;
using System.Text;

namespace Rhino.Commands;

public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

public enum RunMode { Interactive = 0, Scripted = 1 }

public abstract class Command
{
    private static readonly List<Command> s_plugInCommands = new();

    protected Command() => s_plugInCommands.Add(this);

    public abstract string EnglishName { get; }

    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal static Command? FindPlugInCommand(string name)
        => s_plugInCommands.FirstOrDefault(command => command.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static bool IsCommand(string name) => CanonicalName(name) is not null;

    /// <summary>A stable id per command name, or Guid.Empty for an unknown name.</summary>
    public static Guid LookupCommandId(string name, bool searchForEnglishName)
    {
        var canonical = CanonicalName(name);
        if (canonical is null) return Guid.Empty;
        // This stub derives the id from an MD5 hash of the lowercased name, so equal names always
        // give equal ids; RhinoCommon returns the id registered for the command.
        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToLowerInvariant())));
    }

    public static string? LookupCommandName(Guid commandId, bool englishName)
        => commandId == Guid.Empty ? null : GetCommandNames(englishName, true).FirstOrDefault(name => LookupCommandId(name, true) == commandId);

    public static string[] GetCommandNames(bool english, bool loaded)
        => BuiltInCommand.All.Select(command => command.Name).Concat(s_plugInCommands.Select(command => command.EnglishName)).ToArray();

    private static string? CanonicalName(string name)
    {
        var trimmed = (name ?? string.Empty).Trim().TrimStart('_');
        return trimmed.Length == 0 ? null : GetCommandNames(true, true).FirstOrDefault(candidate => candidate.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
    }
}
