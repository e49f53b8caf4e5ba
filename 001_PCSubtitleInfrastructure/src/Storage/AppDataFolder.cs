namespace PCSubtitle.Infrastructure.Storage;

/// <summary>
/// The program's data folder, LocalApplicationData/PCSubtitle, shared by the settings, the log,
/// the licence files and the branding images. It is not created here; each writer creates it before its first write.
/// </summary>
public static class AppDataFolder
{
    public static string Path { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCSubtitle");
}
