/*
 * Builds a cached catalogue of Rhino's native commands by reflecting over Rhino.UI's internal
 * toolbar file controllers, and resolves extra icons on demand afterwards. Load skips files that
 * hold the Smart Menu toolbars and registers every file icon's SVG by icon Id. It then catalogues
 * each macro record and each toolbar item's left macro, and keeps one entry per label and
 * normalized script, preferring the best icon. Load also fills _macrosById and ToolbarItemsById.
 * ResolveRenderedIcon and ResolveToolbarPreviewIcon read only those maps, so they find nothing
 * until Load has run. Most reflective failures return null; Load logs a failure and caches an
 * empty list.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using Rhino;

namespace RhinoSmartMenu;

internal static class NativeRhinoCommandCatalog
{
    /// <summary>
    /// Covers instance, static, public and non-public members, so the internal Rhino.UI members
    /// that the reflective lookups below need are reachable.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Maps each macro Id to the first macro record with that Id. Load replaces it on success, and
    /// until then it is empty.
    /// </summary>
    private static IReadOnlyDictionary<Guid, object> _macrosById = new Dictionary<Guid, object>();
    /// <summary>
    /// Null means Load has not run. A failed Load stores an empty array, so the catalogue is never
    /// rebuilt in that process.
    /// </summary>
    private static IReadOnlyList<NativeCommandEntry>? _cached;
    /// <summary>
    /// Filled by Load with the first toolbar item seen for each button Id and never cleared;
    /// ResolveToolbarPreviewIcon can only find items stored here.
    /// </summary>
    private static readonly Dictionary<Guid, object> ToolbarItemsById = new();
    /// <summary>
    /// Both caches store null results as well, so an Id whose icon could not be produced is not
    /// retried on later calls.
    /// </summary>
    private static readonly Dictionary<Guid, string?> RenderedIconCache = new();
    private static readonly Dictionary<Guid, string?> ToolbarPreviewIconCache = new();

    public static IReadOnlyList<NativeCommandEntry> Load()
    {
        if (_cached is not null)
        {
            return _cached;
        }

        try
        {

            // Rhino's own toolbar family is the authority for command display.
            var rhinoUi = Assembly.Load("Rhino.UI");
            // Throwing here sends control to the catch below, which logs the message and caches an
            // empty catalogue.
            var fileType = rhinoUi.GetType("Rhino.UI.Internal.TabPanels.ToolBarFileController")
                ?? throw new TypeLoadException("Rhino's live toolbar controller is unavailable.");
            // AllFileControllers is invoked as a static method, and a null result becomes an empty
            // array. Files that contain either Smart Menu toolbar are filtered out, so the menu's
            // own buttons are not catalogued as native commands.
            var fileControllers = ((System.Collections.IEnumerable)((fileType
                .GetMethod("AllFileControllers", Any)
                ?? throw new MissingMethodException(fileType.FullName, "AllFileControllers"))
                .Invoke(null, null) ?? Array.Empty<object>()))
                .Cast<object>()
                .Where(file => !IsSmartMenuToolbarFile(fileType, file))
                .ToArray();
            // Keyed by icon Id across all files. If two files carry the same icon Id, the file
            // enumerated later overwrites the earlier token.
            var iconResources = new Dictionary<Guid, string>();
            foreach (var controller in fileControllers)
            {
                foreach (var record in CollectionValues(Property(controller, "Icons")))
                {
                    // The `as Guid?` cast turns a missing or non-Guid Id into null, which becomes
                    // Guid.Empty, and such records are skipped.
                    var iconId = Property(record, "Id") as Guid? ?? Guid.Empty;
                    if (iconId == Guid.Empty)
                    {
                        continue;
                    }

                    // The light SVG is preferred, and the dark SVG is used only when the light one
                    // is blank.
                    var svg = Property(record, "LightSvg")?.ToString();
                    if (string.IsNullOrWhiteSpace(svg))
                    {
                        svg = Property(record, "DarkSvg")?.ToString();
                    }

                    if (!string.IsNullOrWhiteSpace(svg))
                    {
                        iconResources[iconId] = RhinoIconProvider.RegisterNativeSvg(iconId, svg);
                    }
                }
            }

            var collected = new List<NativeCommandEntry>();
            var toolbarItems = 0;
            var itemIcons = 0;
            // Macros from every file are flattened into one array, so the same Id can occur more
            // than once.
            var everyMacro = fileControllers.SelectMany(file => CollectionValues(Property(file, "Macros"))).ToArray();
            // Only records with a non-empty Guid Id are kept, and on duplicate Ids the first
            // record wins.
            _macrosById = everyMacro
                .Where(macro => Property(macro, "Id") is Guid id && id != Guid.Empty)
                .GroupBy(macro => (Guid)Property(macro, "Id")!)
                .ToDictionary(group => group.Key, group => group.First());

            // Every macro record is catalogued, so a macro that has no toolbar
            // item still appears. Read the macro records once.
            foreach (var macro in everyMacro)
            {
                var script = Property(macro, "Script")?.ToString() ?? string.Empty;
                // A script with no token that starts with a letter yields null, and the macro is
                // left out of the catalogue.
                var name = FirstCommandName(script);
                if (name is null)
                {
                    continue;
                }

                // The label falls back from ButtonText to TextString to the parsed command name.
                // For example, a blank ButtonText and TextString with script "_Line" gives the
                // label "Line".
                var label = FirstNonBlank(Property(macro, "ButtonText")?.ToString(), Property(macro, "TextString")?.ToString(), name);
                var tooltip = FirstNonBlank(Property(macro, "ToolTip")?.ToString(), Property(macro, "HelpText")?.ToString(), label);
                var bitmapId = Property(macro, "BitmapId") as Guid? ?? Guid.Empty;
                var macroId = Property(macro, "Id") as Guid? ?? Guid.Empty;
                // The icon is looked up first by the macro's BitmapId in the global table, then
                // through the macro's own image data and its source chain.
                iconResources.TryGetValue(bitmapId, out var resource);
                resource ??= ExtractMacroOrSourceIcon(macro, everyMacro, iconResources);
                // Macro entries carry an empty button Id and quality 1 when an icon was found,
                // else 0.
                collected.Add(new NativeCommandEntry(name, label, script, tooltip, resource, macroId, Guid.Empty, resource is null ? 0 : 1));
            }

            foreach (var file in fileControllers)
            {
                var toolbars = Property(file, "ToolBars");
                // ControllerValues is used at both levels, because a group may expose its children
                // through a Collection property or by being enumerable itself.
                foreach (var collection in ControllerValues(toolbars))
                {
                    // ToolBarCollectionController.Collection lists groups. Its
                    // CollectionChildren/Children property exposes ToolBarItems.
                    foreach (var item in ControllerValues(collection))
                    {
                        // Every visited item is counted for the log line, including items skipped
                        // below.
                        toolbarItems++;

                        var left = Property(item, "LeftMacro");
                        var macro = left is null ? null : Property(left, "Macro");
                        if (macro is null)
                        {
                            continue;
                        }

                        var script = Property(macro, "Script")?.ToString() ?? string.Empty;
                        var name = FirstCommandName(script);
                        if (name is null)
                        {
                            continue;
                        }
                        var label = FirstNonBlank(Property(item, "ButtonTextString")?.ToString(), Property(macro, "ButtonText")?.ToString(), name);
                        var tooltip = FirstNonBlank(Property(macro, "ToolTip")?.ToString(), Property(macro, "HelpText")?.ToString(), label);
                        // A non-empty BitmapId on the toolbar item overrides the BitmapId of its
                        // macro.
                        var bitmapId = Property(item, "BitmapId") is Guid itemBitmapId && itemBitmapId != Guid.Empty
                            ? itemBitmapId
                            : (Property(macro, "BitmapId") as Guid?) ?? Guid.Empty;
                        var macroId = Property(macro, "Id") as Guid? ?? Guid.Empty;
                        var buttonId = Property(item, "Id") as Guid? ?? Guid.Empty;
                        if (buttonId != Guid.Empty)
                        {
                            // TryAdd keeps the first item for a button Id, even when later files
                            // repeat it.
                            ToolbarItemsById.TryAdd(buttonId, item);
                        }
                        // An icon found in this item's own file gets quality 3. An icon from the
                        // global table or the source chain gets 1, and no icon gets 0.
                        var resource = ExtractFileScopedIcon(file, bitmapId, macroId);
                        var iconQuality = resource is null ? 0 : 3;
                        if (resource is null)
                        {
                            iconResources.TryGetValue(bitmapId, out resource);
                        }
                        resource ??= ExtractMacroOrSourceIcon(macro, everyMacro, iconResources);
                        if (resource is not null && iconQuality == 0)
                        {
                            iconQuality = 1;
                        }

                        if (resource is not null)
                        {
                            itemIcons++;
                        }
                        // Toolbar entries are added after all macro entries. OrderByDescending is
                        // stable, so when the grouping below sees equal IconQuality, the earlier
                        // macro entry is kept.
                        collected.Add(new NativeCommandEntry(name, label, script, tooltip, resource, macroId, buttonId, iconQuality));
                    }
                }
            }

            // The same command can be found both as a macro and as a toolbar
            // item. Keep the more complete copy only.
            var entries = collected
                .GroupBy(entry => MacroIdentity(entry), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(entry => entry.IconQuality).First())
                .OrderBy(entry => entry.Label, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(entry => entry.Script, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            // The last figure counts kept entries that have an icon against all kept entries after
            // deduplication.
            RhinoApp.WriteLine($"Smart Menu native catalogue: {fileControllers.Length} files, {everyMacro.Length} macros, {toolbarItems} toolbar items, {itemIcons} item icons, {entries.Count(entry => entry.IconResource is not null)}/{entries.Length} command icons.");
            // The cache is assigned only after the whole walk succeeded.
            _cached = entries;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Smart Menu: native command catalogue unavailable; using fallback icons. {ex.Message}");
            _cached = Array.Empty<NativeCommandEntry>();
        }

        return _cached;
    }

    /// <summary>
    /// Reads only the controller's Collection property, never the controller itself, and unwraps
    /// each child's Value property, as for key/value pairs. Children with no Value or a null Value
    /// are dropped.
    /// </summary>
    private static IEnumerable<object> CollectionValues(object? controller)
    {
        if (controller is null || Property(controller, "Collection") is not System.Collections.IEnumerable collection)
        {
            yield break;
        }

        foreach (var child in collection)
        {
            var value = child?.GetType().GetProperty("Value", Any)?.GetValue(child);
            if (value is not null)
            {
                yield return value;
            }
        }
    }

/// <summary>
/// Unlike CollectionValues, this falls back to the controller itself when it is enumerable, and
/// yields the child itself when it has no Value.
/// </summary>
private static IEnumerable<object> ControllerValues(object? controller)
{
    if (controller is null)
    {
        yield break;
    }

    var collection = Property(controller, "Collection") as System.Collections.IEnumerable
                     ?? controller as System.Collections.IEnumerable;
    if (collection is null)
    {
        yield break;
    }

    // A string is enumerable (it enumerates characters), but it is never a toolbar collection.
    if (controller is string)
    {
        yield break;
    }

    foreach (var child in collection)
    {
        if (child is null)
        {
            continue;
        }

        // Dictionary-style children are unwrapped to their Value; any other child is yielded as it
        // is.
        var value = child.GetType().GetProperty("Value", Any)?.GetValue(child);
        yield return value ?? child;
    }
}

    /// <summary>
    /// Returns null when the type has no property of that name. An exception thrown by the getter
    /// reaches the caller.
    /// </summary>
    private static object? Property(object target, string name)
        => target.GetType().GetProperty(name, Any)?.GetValue(target);

    /// <summary>
    /// Resolves a bitmap Id against one file's Icons only, through its GetItem method, and returns
    /// null for an empty Id, a missing record, blank SVGs or any exception.
    /// </summary>
    private static string? ExtractFileScopedIcon(object file, Guid bitmapId, Guid macroId)
    {
        if (bitmapId == Guid.Empty)
        {
            return null;
        }

        try
        {
            var icons = Property(file, "Icons");
            var record = icons?.GetType().GetMethod("GetItem", Any)?.Invoke(icons, new object[] { bitmapId });
            if (record is null)
            {
                return null;
            }

            var svg = Property(record, "LightSvg")?.ToString();
            if (string.IsNullOrWhiteSpace(svg))
            {
                svg = Property(record, "DarkSvg")?.ToString();
            }
            // The macro Id is passed to the registration only when it is non-empty.
            return string.IsNullOrWhiteSpace(svg) ? null : RhinoIconProvider.RegisterNativeSvg(bitmapId, svg, macroId == Guid.Empty ? null : macroId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns Rhino's rendered macro icon, including generated icons for macros
    /// that have no saved BitmapId.
    /// </summary>
    public static string? ResolveRenderedIcon(Guid macroId)
    {
        if (macroId == Guid.Empty)
        {
            return null;
        }

        if (RenderedIconCache.TryGetValue(macroId, out var cached))
        {
            return cached;
        }

        // A miss is cached as null, and the cache is never cleared. An Id asked for before Load
        // filled _macrosById therefore stays null afterwards.
        if (!_macrosById.TryGetValue(macroId, out var macro))
        {
            RenderedIconCache[macroId] = null;
            return null;
        }

        // The result, including null, is cached under the macro Id.
        var token = ExtractRenderedMacroIcon(macro, macroId);
        RenderedIconCache[macroId] = token;
        return token;
    }

    /// <summary>
    /// Resolves the preview image of the native toolbar item, rather than
    /// the command-list bitmap.
    /// </summary>
    public static string? ResolveToolbarPreviewIcon(Guid toolbarItemId)
    {
        if (toolbarItemId == Guid.Empty)
        {
            return null;
        }

        if (ToolbarPreviewIconCache.TryGetValue(toolbarItemId, out var cached))
        {
            return cached;
        }

        // Only button Ids recorded during Load can be resolved; any other Id is cached as null.
        if (!ToolbarItemsById.TryGetValue(toolbarItemId, out var item))
        {
            ToolbarPreviewIconCache[toolbarItemId] = null;
            return null;
        }

        try
        {
            var viewModelType = Assembly.Load("Rhino.UI")
                .GetType("Rhino.UI.Internal.TabPanels.ToolBarItemViewModel");
            if (viewModelType is null)
            {
                ToolbarPreviewIconCache[toolbarItemId] = null;
                return null;
            }

            // The view model needs a constructor that takes exactly the item's runtime type;
            // without one the result is null.
            var constructor = viewModelType.GetConstructor(Any, null, new[] { item.GetType() }, null);
            if (constructor is null)
            {
                ToolbarPreviewIconCache[toolbarItemId] = null;
                return null;
            }

            // The model is disposed in the finally block whether or not the preview image could be
            // registered.
            var model = constructor.Invoke(new object[] { item });
            try
            {
                var etoImage = Property(model, "PreviewImage");
                var token = etoImage is null ? null : RegisterEtoIcon(etoImage, toolbarItemId);
                ToolbarPreviewIconCache[toolbarItemId] = token;
                return token;
            }
            finally
            {
                (model as IDisposable)?.Dispose();
            }
        }
        catch
        {
            ToolbarPreviewIconCache[toolbarItemId] = null;
            return null;
        }
    }

    /// <summary>
    /// Returns true when the file's ToolBarFromName finds either Smart Menu toolbar name. A missing
    /// method or an exception returns false, so that file stays in the catalogue.
    /// </summary>
    private static bool IsSmartMenuToolbarFile(Type fileType, object file)
    {
        try
        {
            var byName = fileType.GetMethod("ToolBarFromName", Any);
            if (byName is null)
            {
                return false;
            }

            return byName.Invoke(file, new object[] { "Smart Menu - CREATE" }) is not null
                   || byName.Invoke(file, new object[] { "Smart Menu - FAVOURITES" }) is not null;
        }
        catch
        {
            return false;
        }
    }

/// <summary>
/// GetImageDataForMacro fills three out slots: Bitmap[] at index 0, light SVG at 1 and dark SVG at
/// 2. They are tried in the order light SVG, dark SVG, bitmaps.
/// </summary>
private static string? ExtractMacroIcon(object macro)
    {
        try
        {
            var method = macro.GetType().GetMethod("GetImageDataForMacro", Any);
            if (method is null)
            {
                return null;
            }

            var arguments = new object?[] { null, null, null };
            _ = method.Invoke(macro, arguments);
            // A macro without a usable Id is registered under a fresh random Guid, so that token
            // is unique to this call.
            var macroId = Property(macro, "Id") is Guid id && id != Guid.Empty ? id : Guid.NewGuid();
            if (arguments[1] is string lightSvg && !string.IsNullOrWhiteSpace(lightSvg))
            {
                return RhinoIconProvider.RegisterNativeSvg(macroId, lightSvg);
            }

            if (arguments[2] is string darkSvg && !string.IsNullOrWhiteSpace(darkSvg))
            {
                return RhinoIconProvider.RegisterNativeSvg(macroId, darkSvg);
            }

            // The bitmap array is used only when at least one element is non-null.
            if (arguments[0] is Bitmap[] bitmaps && bitmaps.Any(bitmap => bitmap is not null))
            {
                return RhinoIconProvider.RegisterNativeBitmaps(macroId, bitmaps!);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Uses Rhino.UI's own CreateIcon path for macros with no serialized
    /// SVG/Bitmap icon.
    /// </summary>
    private static string? ExtractRenderedMacroIcon(object macro, Guid id)
    {
        try
        {
            // Without a CreateIcon method on the macro's type, there is no rendered icon.
            var createIcon = macro.GetType().GetMethod("CreateIcon", Any);
            if (createIcon is null)
            {
                return null;
            }

            // Do not take a compile-time reference to Eto.Forms here. Rhino 8
            // commonly loads Eto.dll (not Eto.Forms.dll). This canvas only needs
            // the Drawing/Image APIs, and will fail safely if they are absent.
            var eto = Assembly.Load("Eto");
            var sizeType = eto.GetType("Eto.Drawing.Size");
            var imageFormatType = eto.GetType("Eto.Drawing.ImageFormat");
            if (sizeType is null || imageFormatType is null)
            {
                return null;
            }

            // The icon is requested at 32 by 32 through a reflectively built Eto.Drawing.Size.
            var size = Activator.CreateInstance(sizeType, 32, 32)!;
            var descriptor = createIcon.Invoke(macro, new object[] { size, false });
            if (descriptor is null)
            {
                return null;
            }

            // The returned Eto image goes through the same rasterizing path as toolbar preview
            // images.
            return RegisterEtoIcon(descriptor, id);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rasterizes Rhino's returned Eto image generically: select the largest
    /// standard frame, read its backing native bitmap, and PNG-encode it here.
    /// </summary>
    private static string? RegisterEtoIcon(object etoIcon, Guid id)
    {
        try
        {
            var imageFormatType = Assembly.Load("Eto")
                .GetType("Eto.Drawing.ImageFormat");
            if (imageFormatType is null)
            {
                return null;
            }

            // Frames are ranked by PixelSize.Width, and a frame with no PixelSize ranks 0. With
            // widths 16, 32 and 64, the 64-pixel frame is chosen.
            var frame = Property(etoIcon, "Frames") is System.Collections.IEnumerable frames
                ? frames.Cast<object>().OrderByDescending(candidate =>
                {
                    var pixelSize = Property(candidate, "PixelSize");
                    return pixelSize is null
                        ? 0
                        : Convert.ToInt32(Property(pixelSize, "Width") ?? 0);
                }).FirstOrDefault()
                : null;
            var bitmap = frame is null ? null : Property(frame, "Bitmap");
            if (bitmap is null)
            {
                return null;
            }

            // Eto WinForms stores the Windows GDI HBITMAP. Convert that native
            // handle directly.
            if (Property(bitmap, "NativeHandle") is nint bitmapHandle &&
                bitmapHandle != IntPtr.Zero)
            {
                // The handle is converted into a GDI+ image. A new Bitmap copy is registered
                // because this image is disposed when the block ends.
                using var nativeBitmap = System.Drawing.Image.FromHbitmap(bitmapHandle);
                return RhinoIconProvider.RegisterNativeBitmaps(id, new[]
                {
                    new System.Drawing.Bitmap(nativeBitmap)
                });
            }


            // A WPF-backed bitmap is a BitmapSource. Encode it as PNG and load
            // it as a GDI image.
            if (Property(bitmap, "ControlObject") is System.Windows.Media.Imaging.BitmapSource sourceBitmap)
            {
                // The WPF frame is encoded to PNG in memory and read back, giving a GDI+ image
                // without copying pixels by hand.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(sourceBitmap));
                using var memory = new System.IO.MemoryStream();
                encoder.Save(memory);
                // The stream is rewound after saving, or FromStream would start reading at its
                // end.
                memory.Position = 0;
                // A GDI+ image loaded from a stream needs that stream while it lives. The copy
                // into a new Bitmap lets both the stream and this image be disposed.
                using var streamImage = System.Drawing.Image.FromStream(memory);
                return RhinoIconProvider.RegisterNativeBitmaps(id,
                    new[] { new System.Drawing.Bitmap(streamImage) });
            }

            // The last fallback asks Eto itself to encode the bitmap through
            // ToByteArray(ImageFormat.Png).
            var png = imageFormatType.GetProperty("Png",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
            var toByteArray = bitmap.GetType().GetMethod(
                "ToByteArray", Any, null,
                new[] { imageFormatType }, null);
            // Returns null when the Png format or the ToByteArray overload is missing, or when the
            // result is not a non-empty byte array.
            if (png is null ||
                toByteArray?.Invoke(bitmap, new[] { png }) is not byte[] bytes ||
                bytes.Length == 0)
            {
                return null;
            }

            using var imageStream = new System.IO.MemoryStream(bytes);
            using var image = System.Drawing.Image.FromStream(imageStream);
            return RhinoIconProvider.RegisterNativeBitmaps(id, new[] { new System.Drawing.Bitmap(image) });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows a macro's SourceId chain for at most five hops. At each hop it tries the macro's own
    /// image data, then its embedded macro's BitmapId in the global icon table, and it stops on an
    /// empty, repeated or unresolved source.
    /// </summary>
    private static string? ExtractMacroOrSourceIcon(
        object macro,
        IReadOnlyList<object> allMacros,
        IReadOnlyDictionary<Guid, string> iconResources)
    {
        var current = macro;
        var visited = new HashSet<Guid>();
        for (var depth = 0; depth < 5; depth++)
        {
            var rendered = ExtractMacroIcon(current);
            if (rendered is not null)
            {
                return rendered;
            }

            // Resolve an item icon from the embedded macro's own BitmapId
            // first, then from a resolved macro source.
            var embeddedMacro = Property(current, "Macro");
            var macroBitmapId = embeddedMacro is null ? Guid.Empty : Property(embeddedMacro, "BitmapId") as Guid? ?? Guid.Empty;
            if (macroBitmapId != Guid.Empty && iconResources.TryGetValue(macroBitmapId, out var sourceResource))
            {
                return sourceResource;
            }

            var sourceId = Property(current, "SourceId") as Guid? ?? Guid.Empty;
            // The visited set stops a chain that loops back to a source Id it has already
            // followed.
            if (sourceId == Guid.Empty || !visited.Add(sourceId))
            {
                break;
            }

            var sourceFileId = Property(current, "SourceFileId") as Guid? ?? Guid.Empty;
            // A candidate from the expected source file is preferred, and a candidate with no Guid
            // FileId also counts. Otherwise the first macro with that Id from any file is used.
            var source = allMacros.FirstOrDefault(candidate =>
            {
                if (Property(candidate, "Id") is Guid candidateId && candidateId == sourceId)
                {
                    return sourceFileId == Guid.Empty ||
                           Property(candidate, "FileId") is not Guid candidateFileId ||
                           candidateFileId == sourceFileId;
                }
                return false;
            }) ?? allMacros.FirstOrDefault(candidate =>
                Property(candidate, "Id") is Guid candidateId && candidateId == sourceId);
            if (source is null)
            {
                break;
            }

            current = source;
        }

        return null;
    }

    /// <summary>
    /// Splits on whitespace and ';', strips any leading run of the characters ! - _ and ', and
    /// returns the first token that starts with a letter and is all letters or digits. For example,
    /// "!_-Line; Pause" gives "Line", while "Line.x Move" gives "Move".
    /// </summary>
    private static string? FirstCommandName(string script)
        => script.Split(new[] { ' ', '\t', '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                 .Select(part => part.TrimStart('!', '-', '_', '\''))
                 .FirstOrDefault(part => part.Length > 0 && char.IsLetter(part[0]) && part.All(char.IsLetterOrDigit));

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when all values are blank or
    /// null.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// Label and normalized script are joined with the unit separator character, so that different
    /// splits between label and script cannot produce the same key. Callers compare keys ignoring
    /// case.
    /// </summary>
    private static string MacroIdentity(NativeCommandEntry entry)
        => entry.Label.Trim() + "\u001f" + NormalizeScript(entry.Script);

    /// <summary>
    /// The null separator splits on any whitespace, so "_Line   _Pause\n" becomes "_Line _Pause".
    /// </summary>
    private static string NormalizeScript(string script)
        => string.Join(" ", script.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
