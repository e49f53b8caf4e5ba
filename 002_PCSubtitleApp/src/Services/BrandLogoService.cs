using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PCSubtitle.Infrastructure.Storage;

namespace PCSubtitle.App.Services;

/// <summary>
/// Keeps the brand logo in the program's branding folder: an import is checked and stored as
/// logo.png, and Load reads a stored logo by the file name the settings hold.
/// </summary>
public sealed class BrandLogoService
{
    /// <summary>
    /// Imports larger than 2 MB are refused as FileTooLarge.
    /// </summary>
    private const long MaximumImportBytes = 2 * 1024 * 1024;

    public const string LogoFileName = "logo.png";

    private static readonly string[] SupportedExtensions = [".png", ".jpg", ".jpeg", ".bmp"];
    private readonly string _directory;

    /// <summary>
    /// A null directory means LocalApplicationData/PCSubtitle/Branding.
    /// </summary>
    public BrandLogoService(string? directory)
    {
        _directory = directory ?? Path.Combine(AppDataFolder.Path, "Branding");
    }

    public string LogoPath => Path.Combine(_directory, LogoFileName);

    /// <summary>
    /// Returns null for a blank name, a missing file or one that does not decode as an image. The
    /// file is read whole and closed, so a later import can replace it.
    /// </summary>
    public ImageSource? Load(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var path = Path.Combine(_directory, Path.GetFileName(fileName));
        if (!File.Exists(path)) return null;
        try
        {
            return Decode(File.ReadAllBytes(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or NotSupportedException or ArgumentException or FileFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the file's extension, size and image content, then stores it re-encoded as PNG under
    /// LogoFileName; the settings then name that file.
    /// </summary>
    public BrandLogoImportError Import(string sourcePath)
    {
        if (!SupportedExtensions.Contains(Path.GetExtension(sourcePath), StringComparer.OrdinalIgnoreCase))
            return BrandLogoImportError.UnsupportedFormat;
        byte[] content;
        try
        {
            if (new FileInfo(sourcePath).Length > MaximumImportBytes) return BrandLogoImportError.FileTooLarge;
            content = File.ReadAllBytes(sourcePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return BrandLogoImportError.InvalidImage;
        }

        BitmapSource image;
        try
        {
            image = Decode(content);
        }
        catch (Exception exception) when (exception is NotSupportedException or ArgumentException
                                              or IOException or FileFormatException)
        {
            return BrandLogoImportError.InvalidImage;
        }

        try
        {
            Directory.CreateDirectory(_directory);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = File.Create(LogoPath);
            encoder.Save(stream);
            return BrandLogoImportError.None;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return BrandLogoImportError.StorageUnavailable;
        }
    }

    private static BitmapSource Decode(byte[] content)
    {
        using var stream = new MemoryStream(content);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
