using System.Text.Json;

namespace RhinoSmartMenu;

internal sealed record StoredTile(int? GridSlot, string? IconResource);

/// <summary>
/// Keeps, per native toolbar item id, what the RUI file does not hold: the tile's grid slot and
/// icon reference.
/// </summary>
internal static class SmartMenuTileStore
{
    private static string PathName =>
        Path.Combine(SmartMenuStorage.RootFolder, "RhinoSmartMenu.tiles.json");

    /// <summary>Writes the tiles of every page and of the favourites; commands without an id are not stored.</summary>
    public static void Save(SmartMenuLayout layout)
    {
        var stored = new Dictionary<Guid, StoredTile>();
        foreach (var command in layout.Menus.SelectMany(page => page.Commands).Concat(layout.Favourites))
            if (command.NativeToolbarItemId is Guid itemId)
                stored[itemId] = new StoredTile(command.GridSlot, command.IconResource);
        Write(stored);
    }

    /// <summary>Puts the stored slots and icons back into the matching commands, replacing the records.</summary>
    public static void Apply(SmartMenuLayout layout)
    {
        if (Read() is not { } stored) return;
        foreach (var commands in layout.Menus.Select(page => page.Commands).Append(layout.Favourites))
        {
            for (var index = 0; index < commands.Count; index++)
            {
                if (commands[index].NativeToolbarItemId is Guid itemId && stored.TryGetValue(itemId, out var tile))
                    commands[index] = commands[index] with
                    {
                        GridSlot = tile.GridSlot ?? commands[index].GridSlot,
                        IconResource = string.IsNullOrWhiteSpace(tile.IconResource) ? commands[index].IconResource : tile.IconResource!,
                    };
            }
        }
    }

    /// <summary>
    /// Rewrites stored icons that are files on this machine as data: URIs of the file's content, so a
    /// backup carries its icons to another machine.
    /// </summary>
    public static void MakeStoredIconsPortable()
    {
        if (Read() is not { } stored) return;
        var changed = false;
        foreach (var pair in stored.ToArray())
        {
            var icon = pair.Value.IconResource;
            if (string.IsNullOrWhiteSpace(icon) || icon!.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || !File.Exists(icon)) continue;
            var mediaType = Path.GetExtension(icon).Equals(".svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml" : "image/png";
            stored[pair.Key] = pair.Value with { IconResource = $"data:{mediaType};base64,{Convert.ToBase64String(File.ReadAllBytes(icon))}" };
            changed = true;
        }
        if (changed) Write(stored);
    }

    private static Dictionary<Guid, StoredTile>? Read() =>
        File.Exists(PathName) ? JsonSerializer.Deserialize<Dictionary<Guid, StoredTile>>(File.ReadAllText(PathName)) : null;

    private static void Write(Dictionary<Guid, StoredTile> stored)
    {
        Directory.CreateDirectory(SmartMenuStorage.RootFolder);
        File.WriteAllText(PathName, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
    }
}
