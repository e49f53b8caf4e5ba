using System.Text.Json;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Settings;

namespace PCSubtitle.Infrastructure.Storage;

/// <summary>
/// Loads and saves <see cref="AppSettings"/> as one JSON file. Enums are written through the
/// converters their types carry, so no blanket string-enum converter is added here; enums without
/// one are written as numbers.
/// </summary>
public sealed class JsonSettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly string _path;

    public JsonSettingsStore()
        : this(Path.Combine(AppDataFolder.Path, "settings.json"))
    {
    }

    public JsonSettingsStore(string path) => _path = Path.GetFullPath(path);

    /// <summary>
    /// A missing file loads as new AppSettings(); a value a converter does not know falls back as
    /// that converter says, while malformed JSON throws. What is read passes through
    /// SettingsValidator.Normalize, so older or hand-edited files are migrated and cleaned as they load.
    /// </summary>
    public async Task<AppSettings> LoadAsync()
    {
        if (!File.Exists(_path))
            return new AppSettings();
        await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, true);
        return SettingsValidator.Normalize(await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions) ?? new AppSettings());
    }

    /// <summary>
    /// Saves run one at a time and each writes a fresh temporary file that then replaces the
    /// settings file, so a reader or a crash never sees a half-written file and the last save wins.
    /// </summary>
    public async Task SaveAsync(AppSettings settings)
    {
        await _saveGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
            try
            {
                await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
                    await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions);
                File.Move(temporaryPath, _path, true);
            }
            finally
            {
                File.Delete(temporaryPath);
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }
}
