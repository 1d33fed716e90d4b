using System.Collections;
using System.Reflection;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RhinoSmartMenu;

/// <summary>
/// Interprets drags from Rhino's native UI instead of guessing from visual overlap.
/// Standard Rhino panels can expose different transferable payloads, so this adapter
/// normalizes common command expressions while retaining the original text as context.
/// </summary>
internal static class RhinoToolbarDropReader
{
    private static readonly Dictionary<string, string> RhinoIconAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        // Some Rhino commands share an icon whose resource name differs from the
        // command name. Keep this list limited to verified exceptions; ordinary matches
        // still come from Rhino's own icon library rather than a private translation table.
        ["Copy"] = "Rhino.UI.Resources.svg.Main1_Transform_Main_Copy.svg",
        ["BooleanUnion"] = "Rhino.UI.Resources.svg.Solid_Boolean_union.svg",
        ["Cap"] = "Rhino.UI.Resources.svg.CapPlanarHoles.svg",
        ["Explode"] = "Rhino.UI.Resources.svg.Geometry_Fix_Main2_Explode.svg",
        ["PlanarSrf"] = "Rhino.UI.Resources.svg.Surface_from_planar_curves.svg",
        // These are Rhino's standard toolbar icons; the command names themselves do
        // not identify the resource strongly enough to infer.
        // Verified Rhino UI icon names for commands whose suffix does not match
        // command tokens.
        ["Cone"] = "Rhino.UI.Resources.svg.Solids_Sidebar_Solid_Creation_Cone.svg",
        ["Cylinder"] = "Rhino.UI.Resources.svg.Solids_Sidebar_Solid_Creation_Cylinder.svg",
        ["3DFace"] = "Rhino.UI.Resources.svg.3DFace_Mesh.svg",
        ["3View"] = "Rhino.UI.Resources.svg.Viewport_Layout_3_viewports.svg",
        ["4View"] = "Rhino.UI.Resources.svg.Standard_Viewport_Layout_4_viewports.svg",
        ["ArrayCrv"] = "Rhino.UI.Resources.svg.Array_Array_along_curve.svg",
        ["ArrayCrvOnSrf"] = "Rhino.UI.Resources.svg.Array_Array_along_curve_on_surface.svg",
        ["ArraySrf"] = "Rhino.UI.Resources.svg.Array_Array_on_surface.svg"
    };


    private static string[]? _rhinoSvgResources;
    private static IconCandidate[]? _iconCandidates;
    private static IReadOnlyList<IconBackedCommand>? _iconBackedCommands;
    private static readonly Dictionary<string, string?> ResolvedIconCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> RhinoTokenAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        // Rhino command names are not always the same word as icon resources.
        // Token-level aliases retain the rigorous Rhino-icon lookup without
        // falling back to private image copies.
        ["Crv"] = "Curve",
        ["Srf"] = "Surface",
        ["Pt"] = "Point",
        ["Pts"] = "Points",
        ["PolySrf"] = "Polysurface",
        ["Obj"] = "Object",
        ["Dup"] = "Duplicate",
        ["Sel"] = "Select",
        ["Dim"] = "Dimension",
        ["Interp"] = "Interpolate",
        ["Perp"] = "Perpendicular",
        ["Tan"] = "Tangent",
        ["Horiz"] = "Horizontal",
        ["Vert"] = "Vertical",
        ["Cen"] = "Center"
    };

    /// <summary>
    /// Matches an underscore followed by a letter and then letters or digits, only where no letter
    /// or digit comes right before the underscore. "a_b" is skipped and " _Line" gives "_Line".
    /// </summary>
    private static readonly Regex CommandPattern =
        new(@"(?<![A-Za-z0-9])_[A-Za-z][A-Za-z0-9]*", RegexOptions.Compiled);

    public static bool TryRead(IDataObject data, out DroppedCommand? command, out string diagnostic)
    {
        command = null;
        if (data is null)
        {
            diagnostic = "No drag data was supplied.";
            return false;
        }

        string[] formats = data.GetFormats(false);
        List<string> textValues = [];

        // Prefer Unicode text before the broad format scan. In Rhino 8 the drag
        // preserves this value cleanly, whereas additional formats can expose
        // version/path text that would otherwise create false matches.
        try
        {
            if (data.GetDataPresent(DataFormats.UnicodeText, false) &&
                data.GetData(DataFormats.UnicodeText, false) is string unicodeText)
            {
                textValues.Add(unicodeText);
            }
        }
        catch
        {
            // A private Rhino format can be present but unreadable. The remaining
            // formats and reflected command values may still identify the command.
        }

        foreach (string format in formats)
        {
            try
            {
                CollectStrings(data.GetData(format, false), textValues, 0);
            }
            catch
            {
                // Avoid loading application-private clipboard content merely to
                // inspect optional formats. Unreadable formats are not commands.
            }
        }

        // Only the first value containing an underscore-prefixed identifier is used, so Unicode
        // text added first wins over any later format that also matches.
        string? text = textValues.FirstOrDefault(CommandPattern.IsMatch);
        if (text is not null)
        {
            var match = CommandPattern.Match(text);
            // Rhino may express the command with additional localized/context
            // text. Preserve that expression for the macro instead of coercing
            // it into a bare command name.
            string macro = text.Trim();
            // Only the first match names the command; for "_Copy _Pause" the label is "Copy",
            // while the macro keeps both commands.
            string macroCommandName = match.Value.TrimStart('_');
            string? iconName = ResolveRhinoIcon(macroCommandName);
            command = new DroppedCommand(macroCommandName, macro, iconName);
            diagnostic = string.Empty;
            return true;
        }

        foreach (string value in textValues.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            if (TryResolvePlainText(value, out string? label, out string? macro))
            {
                command = new DroppedCommand(label!, macro!, ResolveRhinoIcon(label!));
                diagnostic = string.Empty;
                return true;
            }
        }

        diagnostic = formats.Length == 0
            ? "Rhino supplied no transferable formats."
            : $"Rhino drag formats: {string.Join(", ", formats)}. " +
              $"Text values: {string.Join(" | ", textValues.Distinct().Select(ForDiagnostic))}";
        return false;
    }

    private static bool TryResolvePlainText(string value, out string? label, out string? macro)
    {
        // The out values start empty rather than null; callers only read them after a true return.
        label = macro = string.Empty;

        foreach (string raw in value.Split(['\r', '\n', '\0'], StringSplitOptions.RemoveEmptyEntries))
        {
            string line = raw.Trim();
            // GUID lines are skipped because they identify items and are not command names.
            if (line.Length == 0 || Guid.TryParse(line, out _))
                continue;

            // Accept arbitrary command expressions where Rhino put the command
            // first, for example "PlanarSrf Environment=Rhino;Version=8".
            string candidate = line.TrimStart('!', '-', '_').Trim();
            string? firstToken = candidate.Split([' ', '\t', ';', ','],
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (firstToken is not null && Rhino.Commands.Command.IsCommand(firstToken))
            {
                var id = Rhino.Commands.Command.LookupCommandId(firstToken, true);
                // The id is looked up and then turned back into a name, so the command's own name
                // (for example "_Line") gives the canonical label. The raw token is kept if the
                // lookup returns null.
                label = Rhino.Commands.Command.LookupCommandName(id, true) ?? firstToken;
                macro = "_" + label;
                return true;
            }

            // Also accept commands used as prefixes of longer descriptions.
            // This intentionally scans command-shaped tokens rather than the
            // visual caption, since a drag may originate from an icon button.
            var prefixed = Regex.Matches(candidate, @"[A-Za-z][A-Za-z0-9]*").Cast<Match>()
                .Select(match => match.Value)
                .FirstOrDefault(Rhino.Commands.Command.IsCommand);
            if (prefixed is not null)
            {
                var id = Rhino.Commands.Command.LookupCommandId(prefixed, true);
                label = Rhino.Commands.Command.LookupCommandName(id, true) ?? prefixed;
                macro = "_" + label;
                return true;
            }

            // As a final safeguard against a nearby caption, accept an exact
            // command-name match for the complete text payload only.
            string normalized = Normalize(line);
            string? exactName = Rhino.Commands.Command.GetCommandNames(true, true)
                .FirstOrDefault(name => Normalize(name)
                    .Equals(normalized, StringComparison.OrdinalIgnoreCase));
            if (exactName is not null)
            {
                label = exactName;
                macro = "_" + exactName;
                return true;
            }
        }

        return false;
    }

    private static string Normalize(string value) =>
        new(value.Where(char.IsLetterOrDigit).ToArray());

    private static string ForDiagnostic(string value)
    {
        var text = value.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\0", "\\0");
        // Long payloads are cut to 160 characters so one large format cannot flood the diagnostic.
        return text.Length <= 160 ? text : text[..160] + "…";
    }

    private static void CollectStrings(object? value, ICollection<string> output, int depth)
    {
        // Depth is capped at 2 so reflection cannot follow long or cyclic object graphs; deeper
        // values are ignored without error.
        if (value is null || depth > 2) return;
        if (value is string text)
        {
            output.Add(text);
            return;
        }

        var type = value.GetType();
        if (type.IsPrimitive || type.IsEnum)
            return;

        // Rhino's panel framework exposes drag payloads through shared types.
        // Reflection lets us discover the relevant string without binding the
        // plugin to a particular UI implementation or command object model.
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            // Indexers cannot be read without arguments, and Parent/Owner usually point back up
            // the object graph.
            if (property.GetIndexParameters().Length > 0 || property.Name is "Parent" or "Owner")
                continue;

            try
            {
                var child = property.GetValue(value);
                if (child is string childText)
                    output.Add(childText);
                else if (property.Name.Contains("Macro", StringComparison.OrdinalIgnoreCase) ||
                         property.Name.Contains("Command", StringComparison.OrdinalIgnoreCase))
                    CollectStrings(child, output, depth + 1);
            }
            catch
            {
                // Only inspect the accessible model objects shared by Rhino's
                // UI; unsupported properties are not command metadata.
            }
        }
    }

    /// <summary>
    /// Finds an existing Rhino icon by stable command/icon tokens rather than
    /// maintaining a second copy of the icons. Rhino's icon library is the UI
    /// source of truth, and exposes command names without their leading
    /// underscore.
    /// </summary>
    public static string? ResolveRhinoIcon(string commandName)
    {
        if (string.IsNullOrWhiteSpace(commandName))
            return null;

        // Misses are cached as null too, so a command with no icon is searched only once. The
        // cache is a plain Dictionary with no locking.
        if (ResolvedIconCache.TryGetValue(commandName, out string? cachedResource))
            return cachedResource;

        // This loads Rhino.UI on every cache miss; the filtered name list itself is only built
        // once.
        Assembly rhinoUi = Assembly.Load("Rhino.UI");
        string[] rhinoResources = _rhinoSvgResources ??= rhinoUi.GetManifestResourceNames()
            .Where(name => name.StartsWith("Rhino.UI.Resources.svg.", StringComparison.OrdinalIgnoreCase) &&
                           name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) &&
                           !name.Contains("darkmode", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // An alias is used only if that resource really exists in this Rhino build; otherwise
        // normal matching continues.
        if (RhinoIconAliases.TryGetValue(commandName, out string? alias) &&
            rhinoResources.Any(x => x.Equals(alias, StringComparison.OrdinalIgnoreCase)))
            return ResolvedIconCache[commandName] = alias;

        string exact = "Rhino.UI.Resources.svg." + commandName + ".svg";
        string? match = rhinoResources.FirstOrDefault(x =>
            x.Equals(exact, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return ResolvedIconCache[commandName] = match;

        string normalizedCommand = Normalize(commandName);
        IconCandidate[] candidates = _iconCandidates ??= rhinoResources
            .Select(resource =>
            {
                string stem = Path.GetFileNameWithoutExtension(
                    resource["Rhino.UI.Resources.svg.".Length..]);
                return new IconCandidate(resource, stem, Normalize(stem),
                    IdentifierTokens(stem));
            })
            .ToArray();

        // A substring match on letters and digits only. The shortest extra length wins, then the
        // shorter stem. For "Cap", "CapPlanarHoles" (14 - 3 = 11 extra) beats any longer stem.
        match = candidates
            .Where(candidate => candidate.Normalized.Contains(
                normalizedCommand, StringComparison.OrdinalIgnoreCase))
            .OrderBy(candidate => candidate.Normalized.Length - normalizedCommand.Length)
            .ThenBy(candidate => candidate.Stem.Length)
            .Select(candidate => candidate.Resource)
            .FirstOrDefault();
        if (match is null)
        {
            // Token matching runs only for multi-token names, because a single token is already
            // covered by the substring test above. Tokens are alias-expanded, so "ArrayCrv"
            // becomes ["Array", "Curve"].
            string[] commandTokens = IdentifierTokens(commandName);
            if (commandTokens.Length > 1)
                match = candidates
                    .Where(candidate => commandTokens.All(token =>
                        candidate.Tokens.Contains(token, StringComparer.OrdinalIgnoreCase)))
                    .OrderBy(candidate => candidate.Tokens.Length - commandTokens.Length)
                    .ThenBy(candidate => candidate.Stem.Length).Select(candidate => candidate.Resource)
                    .FirstOrDefault();
        }

        // Stores null when nothing matched.
        return ResolvedIconCache[commandName] = match;
    }

    public static IReadOnlyList<IconBackedCommand> DiscoverIconBackedCommands()
    {
        // The result is computed once and kept, including the empty list written after a failure,
        // so discovery is not retried.
        if (_iconBackedCommands is not null) return _iconBackedCommands;

        try
        {
            Assembly rhinoUi = Assembly.Load("Rhino.UI");
            string[] resources = _rhinoSvgResources ??= rhinoUi.GetManifestResourceNames()
                .Where(name => name.StartsWith("Rhino.UI.Resources.svg.", StringComparison.OrdinalIgnoreCase) &&
                               name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) &&
                               !name.Contains("darkmode", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            var matches = new Dictionary<string, (string Resource, int Rank)>(StringComparer.OrdinalIgnoreCase);
            foreach (string resource in resources)
            {
                string stem = Path.GetFileNameWithoutExtension(resource[
                    "Rhino.UI.Resources.svg.".Length..]);
                string[] identifierTokens = IdentifierTokens(stem);

                if (identifierTokens.Length == 0) continue;

                for (int start = 0; start < identifierTokens.Length; start++)
                {
                    // Tries every run of up to 5 consecutive tokens as a command name. A stem of n
                    // tokens gives at most 5n candidates.
                    for (int length = 1; length <= Math.Min(5, identifierTokens.Length - start); length++)
                    {
                        // Tokens have already been through the aliases, so a run joins expanded
                        // words, e.g. "Array"+"Curve" gives "ArrayCurve", not "ArrayCrv".
                        string candidateName = string.Concat(identifierTokens.Skip(start).Take(length));
                        if (candidateName.Length < 2 || !Rhino.Commands.Command.IsCommand(candidateName))
                            continue;

                        // Prefer the most exact icon resource for each command: the whole
                        // resource name, then the longest matching suffix.
                        var id = Rhino.Commands.Command.LookupCommandId(candidateName, true);
                        string commandName = Rhino.Commands.Command.LookupCommandName(id, true) ?? candidateName;
                        string normalizedStem = Normalize(stem);
                        string normalizedCommand = Normalize(commandName);
                        // Rank 0 is an exact stem match and rank 1 is a suffix match. Any other
                        // match has rank at least 2, growing with the extra characters: stem
                        // "SolidBooleanunion" (17) for "BooleanUnion" (12) is a suffix, so rank 1.
                        int rank = normalizedStem.Equals(normalizedCommand, StringComparison.OrdinalIgnoreCase)
                            ? 0
                            : normalizedStem.EndsWith(normalizedCommand, StringComparison.OrdinalIgnoreCase)
                                ? 1
                                : Math.Max(2, normalizedStem.Length - normalizedCommand.Length + 2);
                        // A strictly lower rank replaces the stored entry, so among equal ranks
                        // the resource listed first is kept.
                        if (!matches.TryGetValue(commandName, out var existing) || rank < existing.Rank)
                            matches[commandName] = (resource, rank);
                    }
                }
            }

            var discovered = matches
                .Select(pair => new IconBackedCommand(pair.Key, pair.Value.Resource))
                .OrderBy(entry => entry.CommandName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            _iconBackedCommands = discovered;
            return discovered;
        }
        catch (Exception ex)
        {
            // Failures are reported on the Rhino command line and give an empty list rather than
            // throwing to the caller.
            Rhino.RhinoApp.WriteLine("Smart Menu: icon-backed command discovery unavailable: " + ex.Message);
            var empty = Array.Empty<IconBackedCommand>();
            _iconBackedCommands = empty;
            return empty;
        }
    }

    private static string[] IdentifierTokens(string value)
    {
        // Split compound icon names into identifier tokens instead of normalizing
        // to a single lower-case token ("ArrayCrv" -> ["Array", "Curve"]).
        return Regex.Matches(value, @"[A-Z]+(?=[A-Z][a-z]|\d|\b)|[A-Z]?[a-z]+|\d+").Cast<Match>()
            .Select(match => match.Value)
            .Where(token => token.Length > 0)
            .Select(token => RhinoTokenAliases.TryGetValue(token, out string? alias) ? alias : token)
            .ToArray();
    }

    /// <summary>
    /// Precomputed per resource so each lookup does not re-split every stem.
    /// </summary>
    private sealed record IconCandidate(
        string Resource,
        string Stem,
        string Normalized,
        string[] Tokens);
}

internal sealed record DroppedCommand(
    string Label,
    string Macro,
    string? IconResource);

internal sealed record IconBackedCommand(string CommandName, string IconResource);
