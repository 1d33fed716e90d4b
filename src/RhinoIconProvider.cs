using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text;
using Svg;

namespace RhinoSmartMenu;

/// <summary>
/// Resolves a tile's icon reference: a Rhino.UI.Resources.svg.*.svg resource of Rhino.UI, a path
/// to an .svg or .png file, or a data: URI. Native icons are registered as files in the
/// SmartMenuIcons folder beside the RUI, so the path they return survives a restart. Rendered
/// images are cached by reference and size.
/// </summary>
internal static class RhinoIconProvider
{
    private const string ResourcePrefix = "Rhino.UI.Resources.svg.";
    private static readonly Dictionary<(string Resource, int Size, bool Fitted), Image?> Cache = new();

    /// <summary>Returns the SVG text, or null when the reference is not an SVG or does not resolve.</summary>
    public static string? GetSvg(string? resource)
    {
        if (string.IsNullOrWhiteSpace(resource)) return null;
        try
        {
            if (resource!.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                using var stream = Assembly.Load("Rhino.UI").GetManifestResourceStream(resource);
                if (stream is null) return null;
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            return ReadBytes(resource, out var isSvg) is { } bytes && isSvg ? Encoding.UTF8.GetString(bytes) : null;
        }
        catch { return null; }
    }

    /// <summary>The image stretched to size by size, or null.</summary>
    public static Image? Get(string? resource, int size) => Render(resource, size, false);

    /// <summary>The image scaled inside a size by size square, keeping its aspect ratio, or null.</summary>
    public static Image? GetFitted(string? resource, int size) => Render(resource, size, true);

    public static string RegisterNativeSvg(Guid id, string svg, Guid? macroId = null)
        => Store(id.ToString("N") + (macroId is { } macro ? "-" + macro.ToString("N") : string.Empty) + ".svg",
            path => File.WriteAllText(path, svg));

    /// <summary>Keeps the largest of the bitmaps as a PNG file.</summary>
    public static string RegisterNativeBitmaps(Guid id, Bitmap[] bitmaps)
    {
        var largest = bitmaps.Where(bitmap => bitmap is not null).OrderByDescending(bitmap => bitmap.Width * bitmap.Height).First();
        return Store(id.ToString("N") + ".png", path => largest.Save(path, ImageFormat.Png));
    }

    private static string Store(string fileName, Action<string> write)
    {
        var folder = Path.Combine(Path.GetDirectoryName(NativeRuiLayoutProvider.SiblingRuiPath())!, "SmartMenuIcons");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        write(path);
        // The file may hold new art, so images rendered from it before are dropped.
        foreach (var key in Cache.Keys.Where(key => key.Resource == path).ToArray()) Cache.Remove(key);
        return path;
    }

    private static Image? Render(string? resource, int size, bool fitted)
    {
        if (string.IsNullOrWhiteSpace(resource) || size <= 0) return null;
        var key = (resource!, size, fitted);
        if (Cache.TryGetValue(key, out var cached)) return cached;
        Image? image = null;
        try
        {
            if (GetSvg(resource) is { } svg)
            {
                var document = SvgDocument.FromSvg<SvgDocument>(svg);
                var dimensions = document.GetDimensions();
                var (width, height) = Fit(dimensions.Width, dimensions.Height, size, fitted);
                using var drawn = document.Draw(width, height);
                image = Compose(drawn, width, height, size);
            }
            else if (ReadBytes(resource!, out _) is { } bytes)
            {
                using var stream = new MemoryStream(bytes);
                using var bitmap = Image.FromStream(stream);
                var (width, height) = Fit(bitmap.Width, bitmap.Height, size, fitted);
                image = Compose(bitmap, width, height, size);
            }
        }
        catch { image = null; }
        return Cache[key] = image;
    }

    private static (int Width, int Height) Fit(float width, float height, int size, bool fitted)
    {
        if (!fitted || width <= 0 || height <= 0) return (size, size);
        var scale = size / Math.Max(width, height);
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    private static Bitmap Compose(Image source, int width, int height, int size)
    {
        var canvas = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(canvas);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle((size - width) / 2, (size - height) / 2, width, height));
        return canvas;
    }

    /// <summary>
    /// The bytes of a data: URI or of an existing file; isSvg tells an SVG from a raster image.
    /// </summary>
    private static byte[]? ReadBytes(string resource, out bool isSvg)
    {
        if (resource.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var comma = resource.IndexOf(',');
            var header = comma < 0 ? string.Empty : resource.Substring(5, comma - 5);
            isSvg = header.Contains("svg", StringComparison.OrdinalIgnoreCase);
            if (comma < 0) return null;
            var payload = resource[(comma + 1)..];
            return header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(payload)
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
        }
        isSvg = Path.GetExtension(resource).Equals(".svg", StringComparison.OrdinalIgnoreCase);
        return File.Exists(resource) ? File.ReadAllBytes(resource) : null;
    }
}
