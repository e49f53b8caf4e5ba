/*
 * Tests the JSON settings store. A missing file loads as default settings, and a full save loads
 * back equal, with chosen enums written as camelCase strings and the licence state as a number.
 * Unknown or invalid enum values fall back to each converter's default. An older or hand-edited
 * file is normalised on load: schema version raised, size preset taken from font size, a bad
 * installation id cleared, and languages mapped to supported values. Concurrent saves leave one
 * whole settings file and no other files.
 */
using PCSubtitle.Core.Licensing;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Storage;

namespace PCSubtitle.Tests.Storage;

public sealed class JsonSettingsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pcsubtitle-store-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task SavedSettingsLoadBackWithEveryFieldAndTheConvertersStrings()
    {
        // The data subfolder is not created beforehand, so saving has to create it.
        var path = Path.Combine(_folder, "data", "settings.json");
        var store = new JsonSettingsStore(path);
        // A missing file loads as default settings.
        Assert.Equal(new AppSettings(), await store.LoadAsync());

        var settings = new AppSettings
        {
            InstallationId = Guid.NewGuid().ToString("D"),
            UiLanguage = "en-US",
            RecognitionServerHost = "ws://127.0.0.1:5000",
            RecognitionLanguage = "de",
            TranslationTargetLanguage = "en",
            SubtitleSourceMode = SubtitleSourceMode.RemoteSubtitles,
            AudioSource = (AudioSourceKind)1,
            FollowDefaultAudioDevice = false,
            AudioDeviceId = "device-1",
            SubtitleDisplayMode = (SubtitleDisplayMode)2,
            PresentationWindowMode = PresentationWindowMode.InterpretationScreen,
            InterpretationScreen = new InterpretationScreenSettings
            {
                ReadingMode = InterpretationReadingMode.MeetingRecord,
                MeetingRecordLayout = MeetingRecordLayout.TranslationOnly,
                ColorTheme = InterpretationColorTheme.HighContrast,
                Left = 12.5,
                MonitorDeviceName = @"\\.\DISPLAY2"
            },
            Branding = new BrandingSettings { CompanyName = "公司", WatermarkStrength = WatermarkStrength.Strong, BackgroundImageStrength = BackgroundImageStrength.Clear },
            Appearance = new SubtitleAppearance { SizePreset = SubtitleSizePreset.Large, FontSize = 40, Top = 300 },
            License = new MockLicenseSettings
            {
                State = MockLicenseState.WrongDevice,
                IsOffline = true,
                ExpiresAt = new DateTimeOffset(2030, 1, 2, 0, 0, 0, TimeSpan.FromHours(8)),
                AcceptedIssueSequence = 7,
                Features = LicensedFeature.Full,
                Languages = LicensedLanguage.ChineseEnglish
            }
        };
        await store.SaveAsync(settings);

        // A new store on the same path loads settings equal to those saved, so every field
        // round-trips.
        Assert.Equal(settings, await new JsonSettingsStore(path).LoadAsync());
        var json = await File.ReadAllTextAsync(path);
        // Source mode, window mode, reading mode, layout, theme and both strength settings are
        // written as camelCase strings.
        foreach (var text in new[] { "\"remoteSubtitles\"", "\"interpretationScreen\"", "\"meetingRecord\"", "\"translationOnly\"", "\"highContrast\"", "\"strong\"", "\"clear\"" })
            Assert.Contains(text, json);
        // The licence state is written as a number.
        Assert.Contains("\"State\": 4", json);
    }

    [Fact]
    public async Task UnknownEnumStringsFallBackAsTheConvertersSay()
    {
        var path = Path.Combine(_folder, "settings.json");
        await File.WriteAllTextAsync(path, """
            {"UiLanguage":"en-US","SubtitleSourceMode":"cloud","PresentationWindowMode":7,
             "Branding":{"WatermarkStrength":"loud","BackgroundImageStrength":"strong"},
             "InterpretationScreen":{"ReadingMode":"Scroll","ColorTheme":null}}
            """);

        var loaded = await new JsonSettingsStore(path).LoadAsync();

        Assert.Equal("en-US", loaded.UiLanguage);
        // "cloud" falls back to LocalAudio and the undefined 7 to SubtitleBar.
        Assert.Equal(SubtitleSourceMode.LocalAudio, loaded.SubtitleSourceMode);
        Assert.Equal(PresentationWindowMode.SubtitleBar, loaded.PresentationWindowMode);
        Assert.Equal(WatermarkStrength.Standard, loaded.Branding.WatermarkStrength);
        // "strong" is valid for the watermark but not for the background image, so the latter
        // falls back to Standard.
        Assert.Equal(BackgroundImageStrength.Standard, loaded.Branding.BackgroundImageStrength);
        Assert.Equal(InterpretationReadingMode.LiveScroll, loaded.InterpretationScreen.ReadingMode);
        // "Scroll" maps to LiveScroll, and a null theme becomes BlueGold.
        Assert.Equal(InterpretationColorTheme.BlueGold, loaded.InterpretationScreen.ColorTheme);
    }

    [Fact]
    public async Task AnOlderOrHandEditedFileLoadsNormalised()
    {
        var path = Path.Combine(_folder, "settings.json");
        await File.WriteAllTextAsync(path, """
            {"SchemaVersion":7,"InstallationId":"not-a-guid","UiLanguage":"fr-FR","RecognitionLanguage":"en-US",
             "Appearance":{"FontSize":40}}
            """);

        var loaded = await new JsonSettingsStore(path).LoadAsync();

        // Schema version 7 is raised to 20 on load.
        Assert.Equal(20, loaded.SchemaVersion);
        // A font size of 40 with no preset loads with the Large preset.
        Assert.Equal(SubtitleSizePreset.Large, loaded.Appearance.SizePreset);
        // An installation id that is not a GUID becomes empty, "fr-FR" becomes "zh-CN" and "en-US"
        // becomes "en".
        Assert.Equal("", loaded.InstallationId);
        Assert.Equal("zh-CN", loaded.UiLanguage);
        Assert.Equal("en", loaded.RecognitionLanguage);
    }

    [Fact]
    public async Task SavesFromSeveralPlacesAtOnceLeaveOneWholeFile()
    {
        var path = Path.Combine(_folder, "settings.json");
        var store = new JsonSettingsStore(path);
        var saved = Enumerable.Range(0, 16).Select(index => new AppSettings { AudioDeviceId = $"device-{index}", TranslationEnabled = false }).ToArray();

        // Sixteen saves on separate threads write through one store at the same time.
        await Task.WhenAll(saved.Select(settings => Task.Run(() => store.SaveAsync(settings))));

        // The file loads as one of the sixteen whole settings, not a mixture or a broken file.
        Assert.Contains(await store.LoadAsync(), saved);
        // Only settings.json remains in the folder.
        Assert.Equal(["settings.json"], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }
}
