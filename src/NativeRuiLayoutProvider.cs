/*
 * Reads and writes Smart Menu layouts in the RUI XML file that sits beside the plugin assembly.
 * Read indexes every macro_item by guid, then turns each tool_bar whose localized name starts with
 * the prefix into a menu page, or into favourites, made of items whose left macro resolves. The
 * group and tile stores are then applied to the layout. Save loads the same file, drops prefixed
 * toolbars that no longer match a page, matches or creates one toolbar per page plus FAVOURITES,
 * rewrites its items and upserts their macros, then regroups those toolbars in page order before
 * writing. Text is read for the current UI culture with fallbacks but written only under
 * locale_1033.
 */
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Rhino;
using Rhino.Commands;

namespace RhinoSmartMenu;

/// <summary>
/// ToolbarCount includes the FAVOURITES toolbar. ItemCount counts only items whose left macro
/// resolved. MacroCount is the number of macros with a parseable guid.
/// </summary>
internal sealed record NativeRuiProbeResult(SmartMenuLayout Layout, int ToolbarCount,
    int ItemCount, int MacroCount, string Path);

internal static class NativeRuiLayoutProvider
{
    private const string Prefix = "Smart Menu - ";

    /// <summary>
    /// Any failure falls back to the prototype layout, with the message echoed to the Rhino command
    /// line. That covers a malformed file, duplicate macro guids and a file with no page toolbars.
    /// </summary>
    public static SmartMenuLayout LoadOrPrototype()
    {
        try
        {
            var path = SiblingRuiPath();
            return File.Exists(path) ? Read(path).Layout : SmartMenuLayout.CreatePrototype();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Smart Menu RUI probe: " + ex.Message);
            return SmartMenuLayout.CreatePrototype();
        }
    }

    public static NativeRuiProbeResult Read(string path)
    {
        var document = XDocument.Load(path, LoadOptions.None);
        // For example, an en-US UI culture has LCID 1033 and so gives "locale_1033".
        var locale = "locale_" + CultureInfo.CurrentUICulture.LCID;
        // The label falls back from button_text to text to "Command". Macros without a parseable
        // guid are dropped, and ToDictionary throws on a repeated guid.
        var macros = document.Descendants().Where(Is("macro_item")).Select(element =>
            new
            {
                Id = GuidValue(element, "guid"),
                Label = Localized(element, "button_text", locale, Localized(element, "text", locale, "Command")),
                Script = ChildValue(element, "script"),
                Tooltip = Localized(element, "tooltip", locale, "")
            })
            .Where(macro => macro.Id != Guid.Empty)
            .ToDictionary(macro => macro.Id);

        var layout = new SmartMenuLayout();
        var toolbarCount = 0; var itemCount = 0;
        foreach (var toolbar in document.Descendants().Where(Is("tool_bar")))
        {
            var toolbarId = GuidValue(toolbar, "guid");
            var rawName = Localized(toolbar, "text", locale, "");
            // The prefix is matched case-insensitively and the rest is trimmed, so "smart menu -
            // Draw " gives the page name "Draw".
            if (!rawName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
            toolbarCount++;
            var name = rawName[Prefix.Length..].Trim();
            var commands = new List<SmartCommand>();
            foreach (var item in toolbar.Elements().Where(Is("tool_bar_item")))
            {
                var left = ChildGuid(item, "left_macro_id");
                var right = ChildGuid(item, "right_macro_id");
                // An item is skipped if its left macro id is missing or unknown. The right macro
                // is optional: rightMacro stays null when its id is not found, but a non-empty
                // right id is still kept on the command.
                if (left == Guid.Empty || !macros.TryGetValue(left, out var leftMacro)) continue;
                macros.TryGetValue(right, out var rightMacro);
                // Text on the toolbar item overrides the macro's own label.
                var label = Localized(item, "text", locale, leftMacro.Label);
                // The icon is looked up by the first recognised command in the left script, else
                // by the label.
                var commandName = FirstCommandName(leftMacro.Script);
                commands.Add(new SmartCommand(label, leftMacro.Script,
                    RhinoToolbarDropReader.ResolveRhinoIcon(commandName ?? label),
                    RightMacro: rightMacro?.Script,
                    NativeLeftMacroId: left, NativeRightMacroId: right == Guid.Empty ? null : right,
                    NativeToolbarItemId: GuidValue(item, "guid"),
                    Tooltip: leftMacro.Tooltip, RightTooltip: rightMacro?.Tooltip));
                itemCount++;
            }
            // Favourites are capped at 26 and do not count as a page, so a file with only a
            // FAVOURITES toolbar still throws below.
            if (name.Equals("FAVOURITES", StringComparison.OrdinalIgnoreCase))
                layout.Favourites.AddRange(commands.Take(26));
            else
                layout.Menus.Add(new SmartMenuPage(name, commands) { NativeToolbarId = toolbarId });
        }

        if (layout.Menus.Count == 0)
            throw new InvalidDataException("No 'Smart Menu - …' native toolbars were found.");
        // Both stores run only after every page exists, since they adjust the finished layout.
        SmartMenuGroupStore.Apply(layout);
        SmartMenuTileStore.Apply(layout);
        return new NativeRuiProbeResult(layout, toolbarCount, itemCount, macros.Count, path);
    }

    /// <summary>
    /// Returns a copy in which missing ids get fresh guids. The right id is cleared whenever there
    /// is no right script, even if one was set.
    /// </summary>
    public static SmartCommand EnsureNativeIdentity(SmartCommand command)
    {
        return command with {
            NativeLeftMacroId = command.NativeLeftMacroId ?? Guid.NewGuid(),
            NativeRightMacroId = string.IsNullOrWhiteSpace(command.RightMacro) ? null : command.NativeRightMacroId ?? Guid.NewGuid(),
            NativeToolbarItemId = command.NativeToolbarItemId ?? Guid.NewGuid()
        };
    }

    public static void Save(SmartMenuLayout layout)
    {
        var path = SiblingRuiPath();
        var document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        var macroHost = document.Descendants().FirstOrDefault(Is("macros")) ??
            throw new InvalidDataException("RUI macro collection is missing.");
        // Favourites go last with no stored toolbar id, so their toolbar is found by name only.
        var collections = layout.Menus.Select(page => (page.Name, page.NativeToolbarId, page.Commands))
            .Append((Name: "FAVOURITES", NativeToolbarId: null as Guid?, Commands: layout.Favourites)).ToArray();
        var validNames = collections.Select(collection => Prefix + collection.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Stale toolbars are found by their locale_1033 name. A renamed page loses its old toolbar
        // here, because the old name is no longer valid, and then gets a new element created below
        // under its stored id.
        document.Descendants().Where(Is("tool_bar"))
            .Where(toolbar => {
                var name = Localized(toolbar, "text", "locale_1033", "");
                return name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && !validNames.Contains(name);
            })
            .Remove();

        var orderedToolbars = new List<XElement>(collections.Length);
        // Ids claimed by any page, so the name fallback cannot take another page's toolbar.
        var knownIds = collections.Select(collection => collection.NativeToolbarId).OfType<Guid>().ToHashSet();
        foreach (var collection in collections)
        {
            // The stored toolbar id wins. The name match also lets toolbars without a known id be
            // reused, so a toolbar of another page is never taken by its old name.
            var toolbars = document.Descendants().Where(Is("tool_bar")).ToArray();
            var toolbar = toolbars.FirstOrDefault(element => collection.NativeToolbarId.HasValue && GuidValue(element, "guid") == collection.NativeToolbarId.Value) ??
                toolbars.FirstOrDefault(element => !knownIds.Contains(GuidValue(element, "guid")) &&
                Localized(element, "text", "locale_1033", "").Equals(Prefix + collection.Name, StringComparison.OrdinalIgnoreCase));
            if (toolbar is null)
            {
                var parent = document.Descendants().FirstOrDefault(Is("tool_bars"));
                // With no tool_bars container, the collection is skipped and not written.
                if (parent is null) continue;
                toolbar = new XElement("tool_bar", new XAttribute("guid", collection.NativeToolbarId ?? Guid.NewGuid()),
                    LocalizedElement("text", Prefix + collection.Name));
                parent.Add(toolbar);
            }
            // A reused toolbar takes the page's current name, which differs after names are swapped.
            SetLocalized(toolbar, "text", Prefix + collection.Name);
            orderedToolbars.Add(toolbar);
            // Old items are removed, but their macro_item entries stay in the macro collection.
            toolbar.Elements().Where(Is("tool_bar_item")).Remove();
            foreach (var original in collection.Commands)
            {
                var command = EnsureNativeIdentity(original);
                EnsureMacro(macroHost, command.NativeLeftMacroId!.Value, command.Label, command.Macro, command.Tooltip);
                // A right macro is written only when there is both an id and a script.
                // EnsureNativeIdentity has already cleared the id when the script is blank, so the
                // right_macro_id below matches.
                if (command.NativeRightMacroId is { } rightId && !string.IsNullOrWhiteSpace(command.RightMacro))
                    EnsureMacro(macroHost, rightId, command.Label + " (right click)", command.RightMacro, command.RightTooltip);
                var element = new XElement("tool_bar_item", new XAttribute("guid", command.NativeToolbarItemId!.Value),
                    LocalizedElement("text", command.Label), new XElement("left_macro_id", command.NativeLeftMacroId!.Value));
                if (command.NativeRightMacroId is { } right)
                    element.Add(new XElement("right_macro_id", right));
                toolbar.Add(element);
            }
        }
        // Done before saving so the file lists Smart Menu toolbars together in page order.
        ReorderSmartMenuToolbars(orderedToolbars);
        document.Save(path);
        SmartMenuTileStore.Save(layout);
    }

    /// <summary>
    /// Moves the toolbars, in list order, to where the earliest of them stood. It does nothing if
    /// the list is empty or they do not share one parent. Example: siblings [A, P2, B, P1] with
    /// order [P1, P2]: the anchor is A, so the result is [A, P1, P2, B].
    /// </summary>
    private static void ReorderSmartMenuToolbars(IReadOnlyList<XElement> orderedToolbars)
    {
        if (orderedToolbars.Count == 0)
            return;
        var host = orderedToolbars[0].Parent;
        if (host is null || orderedToolbars.Any(toolbar => toolbar.Parent is not { } parent || parent != host))
            return;

        // With whitespace preserved, the anchor may be a text node. It only serves as an insertion
        // point.
        var anchor = orderedToolbars.OrderBy(toolbar => toolbar.ElementsBeforeSelf().Count()).First().PreviousNode;
        foreach (var toolbar in orderedToolbars)
            toolbar.Remove();

        // A null anchor means the earliest toolbar was the first child. Adding to the front in
        // reverse keeps list order.
        if (anchor is null)
        {
            for (var index = orderedToolbars.Count - 1; index >= 0; index--)
                host.AddFirst(orderedToolbars[index]);
            return;
        }

        foreach (var toolbar in orderedToolbars)
        {
            anchor.AddAfterSelf(toolbar);
            anchor = toolbar;
        }
    }

    /// <summary>
    /// Updates or creates the macro with this guid among the host's direct children. A blank
    /// tooltip is replaced by the label.
    /// </summary>
    private static void EnsureMacro(XElement macroHost, Guid id, string label, string script, string? tooltip)
    {
        var tip = string.IsNullOrWhiteSpace(tooltip) ? label : tooltip.Trim();
        var existing = macroHost.Elements().FirstOrDefault(element => Is("macro_item")(element) && GuidValue(element, "guid") == id);
        if (existing is not null)
        {
            SetLocalized(existing, "text", label);
            SetLocalized(existing, "tooltip", tip);
            SetLocalized(existing, "button_text", label);
            var scriptElement = existing.Elements().FirstOrDefault(Is("script"));
            if (scriptElement is null) existing.Add(new XElement("script", script));
            else scriptElement.Value = script;
            return;
        }
        macroHost.Add(new XElement("macro_item", new XAttribute("guid", id), LocalizedElement("text", label),
            LocalizedElement("tooltip", tip), LocalizedElement("button_text", label), new XElement("script", script)));
    }

    /// <summary>
    /// Only locale_1033 is written. Other locale children are left as they are, so Read in another
    /// culture may still return their older text.
    /// </summary>
    private static void SetLocalized(XElement parent, string name, string value)
    {
        var container = parent.Elements().FirstOrDefault(Is(name));
        if (container is null) { parent.Add(LocalizedElement(name, value)); return; }
        var locale = container.Elements().FirstOrDefault(Is("locale_1033"));
        if (locale is null) container.Add(new XElement("locale_1033", value)); else locale.Value = value;
    }

    private static XElement LocalizedElement(string name, string value) =>
        new(name, new XElement("locale_1033", value));

    public static string SiblingRuiPath() => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "RhinoSmartMenu.rui");
    /// <summary>
    /// Splits the script on whitespace, strips leading prefix characters and returns the first
    /// token Rhino reports as a command, or null. For example "!_-Line" becomes "Line".
    /// </summary>
    private static string? FirstCommandName(string script) =>
        script.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.TrimStart('!', '-', '_', '\''))
            .FirstOrDefault(Command.IsCommand);
    /// <summary>
    /// Matches on local name only, so namespaces and letter case are ignored.
    /// </summary>
    private static Func<XElement, bool> Is(string localName) =>
        element => element.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A missing or unparseable attribute gives Guid.Empty, which the callers treat as absent.
    /// </summary>
    private static Guid GuidValue(XElement element, string attribute) =>
        Guid.TryParse(element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(attribute, StringComparison.OrdinalIgnoreCase))?.Value, out var v) ? v : Guid.Empty;
    private static Guid ChildGuid(XElement element, string name) => Guid.TryParse(ChildValue(element, name), out var v) ? v : Guid.Empty;
    private static string ChildValue(XElement element, string name) =>
        element.Elements().FirstOrDefault(Is(name))?.Value.Trim() ?? string.Empty;
    /// <summary>
    /// Tries the requested locale, then locale_1033, then the container's first child. It uses the
    /// fallback when the container is missing or empty.
    /// </summary>
    private static string Localized(XElement element, string containerName, string locale, string fallback)
    {
        var container = element.Elements().FirstOrDefault(Is(containerName));
        if (container is null) return fallback;
        var localized = container.Elements().FirstOrDefault(Is(locale));
        var neutral = container.Elements().FirstOrDefault(Is("locale_1033"));
        return (localized ?? neutral ?? container.Elements().FirstOrDefault())?.Value.Trim() ?? fallback;
    }
}
