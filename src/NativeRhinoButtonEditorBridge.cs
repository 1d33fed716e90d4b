/*
 * Uses reflection on Rhino's internal UI assembly to keep Smart Menu tiles and Rhino's live
 * toolbar buttons in step. SynchronizeLayoutIcons pushes each tile's SVG onto its matching native
 * button. TryEdit opens Rhino's own button editor on a tile and reads the edited macros, label,
 * tooltips and icon back into a new SmartCommand. RefreshLiveRui asks a live file controller to
 * reload its source. Each toolbar lookup goes through FindToolbar, which searches the live file
 * controllers by name and then by GUID, or through FindStagingToolbar, which takes any Smart Menu
 * toolbar that is loaded. Failures in the background paths go to the command line once per session
 * through a shared static flag.
 */
using System.Collections;
using System.Reflection;
using Rhino;
using Rhino.UI;

namespace RhinoSmartMenu;

internal static class NativeRhinoButtonEditorBridge
{
    /// <summary>
    /// Used for every reflected member lookup, so private, public, instance and static members of
    /// Rhino's internal types are all found. When a member is still not found, the lookup yields
    /// null and most call sites then skip that step through the ?. operator.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
    /// <summary>
    /// Set by the first call to ReportLiveRuiUnavailable and never cleared, so later failures in
    /// the same session print nothing.
    /// </summary>
    private static bool _liveRuiWarningReported;

    /// <summary>
    /// Toolbar names are derived as "Smart Menu - " plus the menu name, so a menu named Draw maps
    /// to "Smart Menu - Draw". Because the try surrounds both loops, the first exception from any
    /// tile, such as a missing toolbar, aborts the rest of the synchronization.
    /// </summary>
    public static void SynchronizeLayoutIcons(SmartMenuLayout layout)
    {
        try
        {
            foreach (var menu in layout.Menus)
            {
                foreach (var command in menu.Commands)
                    EnsureNativeIcon("Smart Menu - " + menu.Name, command);
            }

            // Favourites use a fixed toolbar name rather than one derived from a menu.
            foreach (var command in layout.Favourites)
                EnsureNativeIcon("Smart Menu - FAVOURITES", command);
        }
        catch (Exception ex)
        {
            // The failure is swallowed so layout saving can continue, and the user sees at most
            // one warning per session.
            ReportLiveRuiUnavailable(ex);
        }
    }

    /// <summary>
    /// Returns true with edited holding the updated command, or false with error holding the
    /// message, in which case edited stays the original command. The native item is resolved in up
    /// to three steps: the named toolbar, then a reload and a second lookup, and finally a freshly
    /// created item, possibly on a staging toolbar.
    /// </summary>
    public static bool TryEdit(string toolbarName, Guid? toolbarId, SmartCommand command, out SmartCommand edited, out string error)
    {
        // Both out values get defaults first, so every return path, including the catch blocks,
        // leaves them assigned.
        edited = command; error = string.Empty;
        try
        {
            // Without a native item GUID nothing can be looked up or created, so the outer catch
            // turns this into error text.
            if (command.NativeToolbarItemId is not { } itemId) throw new InvalidOperationException("This tile has no native toolbar-item identity.");
            var assembly = Assembly.Load("Rhino.UI");

            // A saved row whose live item was deleted must not become a missing
            // button. The editor creates a fresh native item in a detached
            // staging toolbar, edits its private text fields, then returns them
            // so the layout provider can persist them into the ordinary row.
            var usedStagingToolbar = false;
            object fileController, toolbar;
            // When no live toolbar matches by name or GUID, any loaded Smart Menu toolbar hosts
            // the item instead. The flag records this so the reload retry below is skipped.
            try { (fileController, toolbar) = FindToolbar(assembly, toolbarName, toolbarId); }
            catch (InvalidOperationException)
            {
                (fileController, toolbar) = FindStagingToolbar(assembly);
                usedStagingToolbar = true;
            }
            // If GetItem is missing on the toolbar's runtime type, the result is null and the code
            // proceeds as if the item were absent.
            var item = toolbar.GetType().GetMethod("GetItem", Any)?.Invoke(toolbar, [itemId]);
            if (item is null && !usedStagingToolbar)
            {
                // ToolBar.GetItem consults Rhino's in-memory macro collection,
                // not the RUI file. Reload the live source file once, then
                // re-resolve the native toolbar and row.
                fileController.GetType().GetMethod("UpdateSourceFile", Any)?.Invoke(fileController, null);
                // Controller and toolbar are both resolved again rather than reused after the
                // reload. If the named toolbar can no longer be found, the staging toolbar is
                // used.
                try
                {
                    (fileController, toolbar) = FindToolbar(assembly, toolbarName, toolbarId);
                    item = toolbar.GetType().GetMethod("GetItem", Any)?.Invoke(toolbar, [itemId]);
                }
                catch (InvalidOperationException)
                {
                    (fileController, toolbar) = FindStagingToolbar(assembly);
                    usedStagingToolbar = true;
                }
            }
            // Only reached with a null item. CreateLiveItem returns null when the command has no
            // NativeLeftMacroId or no macro controller can be obtained, and the next line turns
            // that into an error.
            item ??= CreateLiveItem(fileController, toolbar, command);
            if (item is null) throw new InvalidOperationException($"Rhino's live toolbar could not create tile {itemId}.");

            var liveId = item.GetType().GetProperty("Id", Any)?.GetValue(item);
            // If the item carries a non-empty GUID that differs from the stored one, the command
            // adopts it, so the returned command and the exported icon file name use the live
            // identity.
            if (liveId is Guid createdId && createdId != Guid.Empty) command = command with { NativeToolbarItemId = createdId };
            // The SVG is attached to the item before the editor opens. This call throws when no
            // vector image can be created, which ends the edit with an error.
            EnsureNativeIcon(fileController, item, command);
            var editor = RequiredType(assembly, "Rhino.UI.Internal.TabPanels.Controls.ButtonEditor");
            var edit = editor.GetMethod("Edit", Any) ?? throw new MissingMethodException(editor.FullName, "Edit");
            var owner = assembly.GetType("Rhino.UI.RhinoEtoApp")?.GetProperty("MainWindowForOwner", Any)?.GetValue(null);
            // Edit is invoked as a static method with the item and an owner window, and the owner
            // is null if RhinoEtoApp or its property is not found. Exceptions raised inside Edit
            // arrive wrapped in TargetInvocationException and are unwrapped by the first catch.
            edit.Invoke(null, [item, owner]);

            // The item's state is read back after Edit returns. A missing right-click macro is
            // allowed; a missing left one is an error.
            var leftRef = item.GetType().GetProperty("LeftMacro", Any)?.GetValue(item);
            var rightRef = item.GetType().GetProperty("RightMacro", Any)?.GetValue(item);
            var left = leftRef?.GetType().GetProperty("Macro", Any)?.GetValue(leftRef);
            var right = rightRef?.GetType().GetProperty("Macro", Any)?.GetValue(rightRef);
            if (left is null) throw new InvalidOperationException("The edited button has no left-click macro.");

            // The label falls back from the item's button text to the left macro's ButtonText and
            // then to the existing label. For example, an empty ButtonTextString and a ButtonText
            // of "Line" give "Line".
            var label = StringProperty(item, "ButtonTextString");
            if (string.IsNullOrWhiteSpace(label)) label = StringProperty(left, "ButtonText");
            if (string.IsNullOrWhiteSpace(label)) label = command.Label;
            var macro = StringProperty(left, "Script");
            var rightMacro = right is null ? null : StringProperty(right, "Script");
            // The left tooltip falls back to help text and then to the label, so it is blank only
            // if the label is. The right tooltip has no label fallback and may be null.
            var tooltip = FirstNonBlank(StringProperty(left, "ToolTip"), StringProperty(left, "HelpText"), label);
            var rightTooltip = right is null ? null : FirstNonBlank(StringProperty(right, "ToolTip"), StringProperty(right, "HelpText"));
            // The file name uses the possibly updated item GUID. When the icon cannot be exported,
            // the previous IconResource is kept.
            var iconResource = ExportSvg(fileController, left, command.NativeToolbarItemId ?? itemId) ?? command.IconResource;
            // A blank right macro is stored as null, so the row gets no right-click action rather
            // than an empty one.
            edited = command with
            {
                Label = label,
                Macro = macro,
                RightMacro = string.IsNullOrWhiteSpace(rightMacro) ? null : rightMacro,
                IconResource = iconResource,
                Tooltip = tooltip,
                RightTooltip = rightTooltip
            };
            return true;
        }
        catch (TargetInvocationException ex) { error = ex.InnerException?.Message ?? ex.Message; return false; }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Builds a new native button for the command. It first tries to create an icon, then builds a
    /// raw macro keyed by NativeLeftMacroId and writes it into the RUI file's macro library. Next
    /// it registers a controller for that macro in the live macro collection and asks the toolbar
    /// for a new item bound to that controller. Returns null when there is no left macro GUID, no
    /// controller, or no matching NewItem.
    /// </summary>
    private static object? CreateLiveItem(object fileController, object toolbar, SmartCommand command)
    {
        if (command.NativeLeftMacroId is not { } id) return null;
        var assembly = Assembly.Load("Rhino.UI");
        // This is Guid.Empty when there is no SVG, and the macro is then built with an empty
        // bitmap reference.
        var iconId = CreateNativeVector(fileController, command);
        var rui = fileController.GetType().GetProperty("File", Any)?.GetValue(fileController)
            ?? throw new InvalidOperationException("Rhino's live RUI file is unavailable.");
        var macros = rui.GetType().GetProperty("Macros", Any)?.GetValue(rui)
            ?? throw new InvalidOperationException("Rhino's native RUI macro library is unavailable.");
        var macroType = RequiredType(assembly, "Rhino.UI.Internal.RuiIo.RuiMacro");
        // The command label is passed for each of the four string arguments around iconId, and the
        // macro script is passed last.
        var rawMacro = (macroType.GetConstructor(Any, null, [typeof(Guid), macros.GetType(), typeof(string), typeof(Guid),
            typeof(string), typeof(string), typeof(string), typeof(string), typeof(string)], null)
            ?? throw new MissingMethodException(macroType.FullName, ".ctor(Guid, RuiMacroCollection, ...)")).Invoke([id, macros,
            command.Label, iconId, command.Label, command.Label, command.Label, command.Label, command.Macro]);
        var collection = macros.GetType().GetProperty("Collection", Any)?.GetValue(macros);
        // The raw macro is written through the collection's indexer under its GUID. The step is
        // skipped silently if the collection or the indexer is missing.
        collection?.GetType().GetProperty("Item")?.SetValue(collection, rawMacro, [id]);
        var fileMacros = fileController.GetType().GetProperty("Macros", Any)?.GetValue(fileController)
            ?? throw new InvalidOperationException("Rhino's live macro collection is unavailable.");
        // RuiMacroCollection.TryAdd ignores a replacement when an item with the
        // same GUID already exists. DeleteItem is therefore required before
        // TryAdd even when Rhino still renders the old item.
        fileMacros.GetType().GetMethod("DeleteItem", Any)?.Invoke(fileMacros, [id, false]);
        var controllerType = RequiredType(assembly, "Rhino.UI.Internal.TabPanels.MacroController");
        object? rawController = (controllerType.GetConstructor(Any, null, [macroType], null)
            ?? throw new MissingMethodException(controllerType.FullName, ".ctor(RuiMacro)")).Invoke([rawMacro]);
        // TryAdd is matched by its exact (Guid, MacroController) signature. If it returns false,
        // the controller already registered under that id is fetched and used in place of the new
        // one. If TryAdd is missing, the new controller is kept.
        var added = fileMacros.GetType().GetMethod("TryAdd", Any, null, [typeof(Guid), controllerType], null)?.Invoke(fileMacros, [id, rawController]);
        if (added is bool ok && !ok) rawController = fileMacros.GetType().GetMethod("GetItem", Any)?.Invoke(fileMacros, [id]);
        if (rawController is null) return null;
        // These settings overwrite any text and script that a pre-existing controller carried with
        // the command's values.
        SetProperty(rawController, "TextString", command.Label);
        SetProperty(rawController, "ButtonText", command.Label);
        SetProperty(rawController, "MenuText", command.Label);
        SetProperty(rawController, "HelpText", command.Label);
        SetProperty(rawController, "Script", command.Macro);
        // NewItem is chosen by the controller's runtime type, and null is returned if no overload
        // matches.
        return toolbar.GetType().GetMethod("NewItem", Any, null, [rawController.GetType()], null)?.Invoke(toolbar, [rawController]);
    }

    /// <summary>
    /// Adds a native vector image for the command's SVG icon and returns its
    /// identity, or <see cref="Guid.Empty"/> when no image could be added.
    /// </summary>
    private static Guid CreateNativeVector(object fileController, SmartCommand command)
    {
        // Rhino's internal RUI importer/exporter treats BitmapId as a GUID
        // reference. Put a native SVG source in Rhino's separate VectorImage
        // library so tile macros have a valid GUID reference.
        var svg = RhinoIconProvider.GetSvg(command.IconResource);
        // An unresolved or blank SVG skips all native work and leaves the macro without an icon
        // reference.
        if (string.IsNullOrWhiteSpace(svg)) return Guid.Empty;
        var assembly = Assembly.Load("Rhino.UI");
        var images = fileController.GetType().GetProperty("Icons", Any)?.GetValue(fileController)
            ?? throw new InvalidOperationException("Rhino's vector-image controller is unavailable.");
        var imageType = RequiredType(assembly, "Rhino.UI.Internal.TabPanels.PreviewImageViewModel");
        // The preview model gets the same SVG for light and dark themes and is marked modified
        // before UpdateImageProperties runs. It is then offered to the library, and a non-null
        // result with a non-empty Id supplies the returned GUID.
        var rawImage = (imageType.GetConstructor(Any, null, [fileController.GetType()], null)
            ?? throw new MissingMethodException(imageType.FullName, ".ctor(ToolBarFileController)")).Invoke([fileController]);
        imageType.GetProperty("SvgName", Any)?.SetValue(rawImage, command.Label);
        imageType.GetProperty("LightSvg", Any)?.SetValue(rawImage, svg);
        imageType.GetProperty("DarkSvg", Any)?.SetValue(rawImage, svg);
        imageType.GetProperty("IsImageModified", Any)?.SetValue(rawImage, true);
        imageType.GetMethod("UpdateImageProperties", Any)?.Invoke(rawImage, null);
        var added = images.GetType().GetMethod("TryAdd", Any, null, [imageType], null)?.Invoke(images, [rawImage]);
        if (added is not null)
        {
            var rawId = added.GetType().GetProperty("Id", Any)?.GetValue(added);
            if (rawId is Guid generatedId && generatedId != Guid.Empty) return generatedId;
        }

        // When Rhino does not accept the preview image, create the vector
        // explicitly so the macro has a valid vector reference.
        var controllerId = Guid.NewGuid();
        // The fallback generates its own GUID and registers the controller under it, so the id is
        // known without reading it back.
        var importedImageType = RequiredType(assembly, "Rhino.UI.Internal.TabPanels.VectorImageController");
        rawImage = (importedImageType.GetConstructor(Any, null, [typeof(Guid), typeof(string[])], null)
            ?? throw new MissingMethodException(importedImageType.FullName, ".ctor(Guid, string[])")).Invoke([controllerId, Array.Empty<string>()]);
        importedImageType.GetProperty("Name", Any)?.SetValue(rawImage, command.Label);
        importedImageType.GetProperty("LightSvg", Any)?.SetValue(rawImage, svg);
        importedImageType.GetProperty("DarkSvg", Any)?.SetValue(rawImage, svg);
        added = images.GetType().GetMethod("TryAdd", Any, null, [typeof(Guid), importedImageType], null)?.Invoke(images, [controllerId, rawImage]);
        // Only a TryAdd returning true yields the GUID. A false result or a missing method gives
        // Guid.Empty.
        return added is bool ok && ok ? controllerId : Guid.Empty;
    }

    /// <summary>
    /// Resolves the tile by toolbar name only, with no GUID fallback. It returns quietly when there
    /// is no item GUID, no SVG or no live item, but FindToolbar throws InvalidOperationException
    /// when the toolbar itself is missing.
    /// </summary>
    private static void EnsureNativeIcon(string toolbarName, SmartCommand command)
    {
        if (command.NativeToolbarItemId is not { } itemId) return;
        var svg = RhinoIconProvider.GetSvg(command.IconResource);
        if (string.IsNullOrWhiteSpace(svg)) return;
        var assembly = Assembly.Load("Rhino.UI");
        var (fileController, toolbar) = FindToolbar(assembly, toolbarName);
        var item = toolbar.GetType().GetMethod("GetItem", Any)?.Invoke(toolbar, [itemId]);
        if (item is null) return;
        // Passes the already-resolved SVG so it is not fetched a second time.
        EnsureNativeIcon(fileController, item, command, svg);
    }

    /// <summary>
    /// Makes the item's left and right macros point at a vector image holding the command's SVG. If
    /// the library holds the image referenced by the left macro's BitmapId, that image is reused.
    /// Otherwise a preview image is added, and failing that a vector controller under a new GUID;
    /// if none succeeds, the method throws.
    /// </summary>
    private static void EnsureNativeIcon(object fileController, object item, SmartCommand command, string? suppliedSvg = null)
    {
        var svg = suppliedSvg ?? RhinoIconProvider.GetSvg(command.IconResource);
        if (string.IsNullOrWhiteSpace(svg)) return;
        var images = fileController.GetType().GetProperty("Icons", Any)?.GetValue(fileController)
            ?? throw new InvalidOperationException("Rhino's vector-image controller is unavailable.");

        var leftRef = item.GetType().GetProperty("LeftMacro", Any)?.GetValue(item);
        var leftMacro = leftRef?.GetType().GetProperty("Macro", Any)?.GetValue(leftRef);
        var currentId = leftMacro?.GetType().GetProperty("BitmapId", Any)?.GetValue(leftMacro);
        // An empty or non-GUID BitmapId skips the lookup and forces a new image to be created.
        var rawImage = currentId is Guid id && id != Guid.Empty
            ? images.GetType().GetMethod("GetItem", Any)?.Invoke(images, [id])
            : null;
        if (rawImage is null)
        {
            var assembly = Assembly.Load("Rhino.UI");
            var imageType = RequiredType(assembly, "Rhino.UI.Internal.TabPanels.PreviewImageViewModel");
            var previewImage = (imageType.GetConstructor(Any, null, [fileController.GetType()], null)
                ?? throw new MissingMethodException(imageType.FullName, ".ctor(ToolBarFileController)")).Invoke([fileController]);
            imageType.GetProperty("SvgName", Any)?.SetValue(previewImage, command.Label);
            imageType.GetProperty("LightSvg", Any)?.SetValue(previewImage, svg);
            imageType.GetProperty("DarkSvg", Any)?.SetValue(previewImage, svg);
            imageType.GetProperty("IsImageModified", Any)?.SetValue(previewImage, true);
            imageType.GetMethod("UpdateImageProperties", Any)?.Invoke(previewImage, null);
            // Here TryAdd's return value is used as the image object itself, unlike the fallback
            // below, where it is a success flag.
            rawImage = images.GetType().GetMethod("TryAdd", Any, null, [imageType], null)?.Invoke(images, [previewImage]);

            // The tile's native BitmapId must refer to a valid vector image.
            // Create a controller-owned vector image explicitly when Rhino has
            // not added one for us.
            if (rawImage is null)
            {
                var controllerId = Guid.NewGuid();
                var importedImageType = RequiredType(assembly, "Rhino.UI.Internal.TabPanels.VectorImageController");
                var vectorImage = (importedImageType.GetConstructor(Any, null, [typeof(Guid), typeof(string[])], null)
                    ?? throw new MissingMethodException(importedImageType.FullName, ".ctor(Guid, string[])")).Invoke([controllerId, Array.Empty<string>()]);
                importedImageType.GetProperty("Name", Any)?.SetValue(vectorImage, command.Label);
                importedImageType.GetProperty("LightSvg", Any)?.SetValue(vectorImage, svg);
                importedImageType.GetProperty("DarkSvg", Any)?.SetValue(vectorImage, svg);
                var added = images.GetType().GetMethod("TryAdd", Any, null, [typeof(Guid), importedImageType], null)?.Invoke(images, [controllerId, vectorImage]);
                if (added is bool ok && ok) rawImage = vectorImage;
            }
        }
        // Reached with null only when every creation path has failed.
        if (rawImage is null) throw new InvalidOperationException("Rhino could not create the native vector image.");

        // Assert the selected Smart Menu SVG over any image Rhino already had
        // at this GUID.
        rawImage.GetType().GetProperty("Name", Any)?.SetValue(rawImage, command.Label);
        rawImage.GetType().GetProperty("LightSvg", Any)?.SetValue(rawImage, svg);
        rawImage.GetType().GetProperty("DarkSvg", Any)?.SetValue(rawImage, svg);
        // The id is read from whichever image object was produced and must be non-empty before it
        // is written into the macros.
        var rawVectorId = rawImage.GetType().GetProperty("Id", Any)?.GetValue(rawImage);
        if (rawVectorId is not Guid vectorId || vectorId == Guid.Empty)
            throw new InvalidOperationException("Rhino created a vector image without an identity.");
        // Both macros receive the same image, and a missing right macro is skipped inside
        // SetMacroBitmap.
        SetMacroBitmap(item, "LeftMacro", vectorId);
        SetMacroBitmap(item, "RightMacro", vectorId);
    }

    /// <summary>
    /// Reloads the source file of the controller that owns the first live Smart Menu toolbar. Any
    /// failure, including no such toolbar being loaded, goes to the one-time warning.
    /// </summary>
    public static void RefreshLiveRui()
    {
        try
        {
            var assembly = Assembly.Load("Rhino.UI");
            var (fileController, _) = FindStagingToolbar(assembly);
            fileController.GetType().GetMethod("UpdateSourceFile", Any)?.Invoke(fileController, null);
        }
        catch (Exception ex)
        {
            ReportLiveRuiUnavailable(ex);
        }
    }

    private static void ReportLiveRuiUnavailable(Exception ex)
    {
        if (_liveRuiWarningReported) return;
        _liveRuiWarningReported = true;
        // The exception message is appended so the cause is visible on Rhino's command line.
        RhinoApp.WriteLine("Smart Menu: Rhino's optional live toolbar bridge is unavailable in this session. Layout changes will still be saved to the Smart Menu files. " + ex.Message);
    }

    /// <summary>
    /// Reads the saved layout from the sibling RUI path and returns the first menu toolbar that is
    /// live, trying each menu by name and then GUID. The favourites toolbar is tried last, by name
    /// only. Lookup failures are ignored until every candidate has been tried.
    /// </summary>
    private static (object FileController, object Toolbar) FindStagingToolbar(Assembly assembly)
    {
        var layout = NativeRuiLayoutProvider.Read(NativeRuiLayoutProvider.SiblingRuiPath()).Layout;
        foreach (var menu in layout.Menus)
        {
            try { return FindToolbar(assembly, "Smart Menu - " + menu.Name, menu.NativeToolbarId); }
            catch (InvalidOperationException) { }
        }
        try { return FindToolbar(assembly, "Smart Menu - FAVOURITES"); } catch (InvalidOperationException) { }
        throw new InvalidOperationException("Rhino's live UI does not contain any toolbar from the current Smart Menu setup. Restart Rhino once after installing or importing this setup.");
    }

    /// <summary>
    /// Writes the icon GUID into the named macro reference's BitmapId. A null reference or macro,
    /// or a missing property, makes this do nothing.
    /// </summary>
    private static void SetMacroBitmap(object item, string referenceName, Guid iconId)
    {
        var macroReference = item.GetType().GetProperty(referenceName, Any)?.GetValue(item);
        var macro = macroReference?.GetType().GetProperty("Macro", Any)?.GetValue(macroReference);
        macro?.GetType().GetProperty("BitmapId", Any)?.SetValue(macro, iconId);
    }

    /// <summary>
    /// Searches each controller returned by the static AllFileControllers, trying the name first
    /// and then, within that same controller, scanning by GUID if a non-empty toolbarId was given.
    /// The first match wins, so a GUID match in an earlier controller beats a name match in a later
    /// one.
    /// </summary>
    private static (object FileController, object Toolbar) FindToolbar(Assembly assembly, string toolbarName, Guid? toolbarId = null)
    {
        var fileType = RequiredType(assembly, "Rhino.UI.Internal.TabPanels.ToolBarFileController");
        // A null result from AllFileControllers is treated as an empty sequence, which leads
        // straight to the exception below.
        foreach (var controller in (IEnumerable?)(fileType.GetMethod("AllFileControllers", Any)
            ?? throw new MissingMethodException(fileType.FullName, "AllFileControllers"))
            .Invoke(null, null) ?? Array.Empty<object>())
        {
            var toolbar = fileType.GetMethod("ToolBarFromName", Any)?.Invoke(controller, [toolbarName]);
            if (toolbar is not null) return (controller, toolbar);

            // Fall back to the toolbar's native GUID when name lookup finds
            // nothing.
            if (toolbarId is { } id && id != Guid.Empty)
            {
                var collection = fileType.GetProperty("ToolBars", Any)?.GetValue(controller);
                // Uses the inner Collection when the ToolBars object exposes one, and otherwise
                // the object itself if it is enumerable.
                var enumerable = collection?.GetType().GetProperty("Collection", Any)?.GetValue(collection) as IEnumerable
                    ?? collection as IEnumerable;
                if (enumerable is not null)
                {
                    foreach (var entry in enumerable)
                    {
                        if (entry is null) continue;
                        // Entries that expose a Value property are unwrapped to it; any other
                        // entry is treated as the toolbar itself.
                        var tb = entry.GetType().GetProperty("Value", Any)?.GetValue(entry) ?? entry;
                        if (tb.GetType().GetProperty("Id", Any)?.GetValue(tb) is Guid candidate && candidate == id)
                            return (controller, tb);
                    }
                }
            }
        }
        // Thrown as InvalidOperationException because callers catch exactly that type to fall back
        // to another toolbar.
        throw new InvalidOperationException($"Rhino's live UI does not contain toolbar '{toolbarName}'. Restart Rhino once after installing this build so its sibling RUI is loaded.");
    }

    /// <summary>
    /// Copies the light-theme SVG of the macro's bitmap into a SmartMenuIcons folder beside the
    /// sibling RUI file and returns that path. It returns null when the macro has no icon or the
    /// SVG is blank. The file name is the item GUID in "N" format, which is 32 hex digits plus
    /// ".svg", so editing the same item again overwrites its file.
    /// </summary>
    private static string? ExportSvg(object fileController, object macro, Guid itemId)
    {
        var macroIcon = macro.GetType().GetProperty("BitmapId", Any)?.GetValue(macro);
        if (macroIcon is not Guid iconId || iconId == Guid.Empty) return null;
        var icons = fileController.GetType().GetProperty("Icons", Any)?.GetValue(fileController);
        var icon = icons?.GetType().GetMethod("GetItem", Any)?.Invoke(icons, [iconId]);
        var svg = icon is null ? null : StringProperty(icon, "LightSvg");
        if (string.IsNullOrWhiteSpace(svg)) return null;
        var dir = Path.Combine(Path.GetDirectoryName(NativeRuiLayoutProvider.SiblingRuiPath())!, "SmartMenuIcons");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, itemId.ToString("N") + ".svg");
        File.WriteAllText(path, svg);
        return path;
    }

    /// <summary>
    /// Turns a missing internal type into a TypeLoadException. TryEdit reports it as error text,
    /// and the sync paths report it through the one-time warning.
    /// </summary>
    private static Type RequiredType(Assembly assembly, string name) => assembly.GetType(name)
        ?? throw new TypeLoadException($"Rhino internal UI type '{name}' was not found. This Rhino build is not compatible with the native editor bridge.");
    /// <summary>
    /// Returns an empty string, never null, when the property is missing or its value is null,
    /// which is why callers test the result with IsNullOrWhiteSpace.
    /// </summary>
    private static string StringProperty(object value, string name) => value.GetType().GetProperty(name, Any)?.GetValue(value)?.ToString() ?? string.Empty;
    /// <summary>
    /// Returns the first value with visible characters, trimmed, or null when all values are blank.
    /// For example, ("  ", " Help ") gives "Help".
    /// </summary>
    private static string? FirstNonBlank(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    /// <summary>
    /// Does nothing when the property does not exist on the target's runtime type.
    /// </summary>
    private static void SetProperty(object target, string name, object? value) => target.GetType().GetProperty(name, Any)?.SetValue(target, value);
}
