using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PCSubtitle.App.Services;
using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Licensing;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Settings;
using PCSubtitle.Infrastructure.Audio;

namespace PCSubtitle.App;

/// <summary>
/// The settings form. Every change is sent at once through SettingsChanged; the two languages go
/// through their own events, because a settings save keeps the languages as they were.
/// </summary>
public partial class SettingsWindow : Window
{
    private const string StartupRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupValueName = "PCSubtitle";
    private const long MaximumBackgroundBytes = 20 * 1024 * 1024;
    private static readonly string[] BackgroundExtensions = [".jpg", ".jpeg", ".png", ".bmp"];

    private readonly WindowsAudioCaptureService _audioCapture;
    private readonly AudioLevelDisplaySmoother _levelSmoother = new();
    private readonly BrandLogoService _logoService = new(null);
    private readonly DispatcherTimer _sliderCommitTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly AboutVersionInfo _version = AboutVersionReader.Read(typeof(App).Assembly);
    private AppSettings _settings;
    private bool _loading;
    private bool _closed;

    public SettingsWindow(AppSettings settings, WindowsAudioCaptureService audioCapture)
    {
        InitializeComponent();
        _settings = settings;
        _audioCapture = audioCapture;
        _sliderCommitTimer.Tick += (_, _) =>
        {
            _sliderCommitTimer.Stop();
            CommitSettings();
        };
        VersionText.Text = _version.DisplayVersion;
        CommitText.Text = _version.ShortCommit ?? string.Empty;
        CommitText.Visibility = _version.ShortCommit is null ? Visibility.Collapsed : Visibility.Visible;
        _audioCapture.LevelChanged += OnAudioLevelChanged;
        _audioCapture.StatusChanged += OnAudioStatusChanged;
        _audioCapture.DevicesChanged += OnAudioDevicesChanged;
        Closed += (_, _) =>
        {
            _sliderCommitTimer.Stop();
            _closed = true;
            _ = _audioCapture.SetLevelMonitoringEnabledAsync(false);
            _audioCapture.LevelChanged -= OnAudioLevelChanged;
            _audioCapture.StatusChanged -= OnAudioStatusChanged;
            _audioCapture.DevicesChanged -= OnAudioDevicesChanged;
        };
        AudioStatusText.SetResourceReference(TextBlock.TextProperty, _audioCapture.Status.MessageKey);
        ApplyExternalSettings(settings);
    }

    public event Func<AppSettings, Task>? SettingsChanged;
    public event Func<string, Task>? RecognitionLanguageChanged;
    public event Func<string, Task>? TranslationLanguageChanged;
    public event Action? ActivationRequested;
    public event Action? ExitRequested;

    /// <summary>
    /// The level meter value, 0 to 100; it reads 0 while capture is paused.
    /// </summary>
    public double CurrentAudioLevelPercent =>
        _audioCapture.Status.State == AudioCaptureState.Paused ? 0 : _levelSmoother.Value;

    internal string DisplayedVersionForAcceptance => VersionText.Text;

    public void ShowAudioPanel() => PanelTabs.SelectedIndex = 1;

    /// <summary>
    /// Puts the saved settings into the form without sending them back.
    /// </summary>
    public void ApplyExternalSettings(AppSettings settings)
    {
        _settings = settings;
        _loading = true;
        try
        {
            SelectByTag(UiLanguageCombo, settings.UiLanguage);
            SelectByNumber(SubtitleSourceCombo, settings.SubtitleSourceMode);
            SelectByNumber(PresentationWindowCombo, settings.PresentationWindowMode);
            AutoStartCheck.IsChecked = settings.AutoStartRecognition;
            StartWithWindowsCheck.IsChecked = settings.StartWithWindows;
            SelectByNumber(AudioSourceCombo, settings.AudioSource);
            FollowDefaultDeviceCheck.IsChecked = settings.FollowDefaultAudioDevice;
            AudioDeviceCombo.IsEnabled = !settings.FollowDefaultAudioDevice;
            SetTextIfChanged(RecognitionServerText, settings.RecognitionServerHost);
            SetTextIfChanged(RemoteTranscriptText, settings.RemoteTranscriptServerAddress);
            SelectByTag(RecognitionLanguageCombo, settings.RecognitionLanguage);
            SelectByTag(TranslationLanguageCombo, settings.TranslationEnabled ? settings.TranslationTargetLanguage : "none");
            SelectByNumber(SubtitleDisplayModeCombo, settings.SubtitleDisplayMode);
            SelectByNumber(SubtitleSizeCombo, settings.Appearance.SizePreset);
            SelectByNumber(SubtitleWidthCombo, settings.Appearance.WidthPreset);
            SelectByNumber(SubtitlePositionCombo, settings.Appearance.PositionPreset);
            SetTextIfChanged(SubtitleBackgroundColorText, settings.Appearance.BackgroundColor);
            SubtitleOpacitySlider.Value = settings.Appearance.BackgroundOpacity;
            WatermarkCheck.IsChecked = settings.Branding.IsWatermarkEnabled;
            SubtitleBarWatermarkCheck.IsChecked = settings.Branding.IsSubtitleBarWatermarkEnabled;
            SetTextIfChanged(CompanyNameText, settings.Branding.CompanyName);
            SelectByNumber(WatermarkStrengthCombo, settings.Branding.WatermarkStrength);
            BackgroundImageCheck.IsChecked = settings.Branding.IsBackgroundImageEnabled;
            SelectByNumber(BackgroundStrengthCombo, settings.Branding.BackgroundImageStrength);
            var screen = settings.InterpretationScreen;
            SelectByNumber(ReadingModeCombo, screen.ReadingMode);
            SelectByNumber(MeetingRecordLayoutCombo, screen.MeetingRecordLayout);
            SelectByNumber(InterpretationDisplayModeCombo, screen.SubtitleDisplayMode);
            SelectByNumber(InterpretationSizeCombo, screen.SizePreset);
            SelectByNumber(HistoryDensityCombo, screen.HistoryDensity);
            SelectByNumber(ColorThemeCombo, screen.ColorTheme);
            SetTextIfChanged(InterpretationBackgroundColorText, screen.BackgroundColor);
            InterpretationOpacitySlider.Value = screen.BackgroundOpacity;
            InterpretationTopmostCheck.IsChecked = screen.IsTopmost;
            InterpretationLockedCheck.IsChecked = screen.IsLocked;
            RefreshLanguageAvailability();
            RefreshServerValidation();
        }
        finally
        {
            _loading = false;
        }
        RefreshLicense(settings.License);
        _ = RefreshDevicesAsync();
    }

    public void RefreshLicense(MockLicenseSettings license)
    {
        _settings = _settings with { License = license };
        LicenseStatusText.SetResourceReference(TextBlock.TextProperty, license.State switch
        {
            MockLicenseState.Activated => license.IsOffline ? "LicenseStatusOfflineActivated" : "LicenseStatusActivated",
            MockLicenseState.Failed => "LicenseStatusFailed",
            MockLicenseState.Expired => "LicenseStatusExpired",
            _ => "LicenseStatusNotActivated"
        });
        // Expiry is shown only while activated; a missing date shows "—", as in the activation
        // window.
        LicenseDetailsText.Text = license.State == MockLicenseState.Activated
            ? string.Format(CultureInfo.CurrentCulture, (string)FindResource("LicenseDetailsFormat"),
                license.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) ?? "—")
            : string.Empty;
        _loading = true;
        try
        {
            RefreshLanguageAvailability();
        }
        finally
        {
            _loading = false;
        }
    }

    public void UpdateRecognitionStatus(BackendSessionState state)
    {
        RecognitionStatusText.SetResourceReference(TextBlock.TextProperty, state switch
        {
            BackendSessionState.Connected or BackendSessionState.Recognizing or
                BackendSessionState.ActiveCapturing or BackendSessionState.Finalizing or
                BackendSessionState.KeepAlive => "RecognitionConnected",
            BackendSessionState.Connecting or BackendSessionState.Reconnecting => "RecognitionConnecting",
            BackendSessionState.Failed => "RecognitionError",
            BackendSessionState.RecognitionServerNotConfigured => "RecognitionServerNotConfigured",
            BackendSessionState.UnsupportedLanguage => "UnsupportedOfficialSpeechLanguage",
            _ => "RecognitionPaused"
        });
    }

    public void UpdateRecognitionFailure(string messageKey)
    {
        RecognitionStatusText.SetResourceReference(TextBlock.TextProperty, messageKey);
    }

    internal void ShowRecognitionForAcceptance(bool invalid)
    {
        PanelTabs.SelectedIndex = 2;
        if (invalid) ShowServerTextForAcceptance("https://example.invalid/asr");
    }

    internal void ShowEmptyRecognitionForAcceptance()
    {
        PanelTabs.SelectedIndex = 2;
        ShowServerTextForAcceptance(string.Empty);
    }

    internal void ShowPanelForAcceptance(int index) => PanelTabs.SelectedIndex = index;

    internal void ShowInterpretationSettingsForAcceptance() => PanelTabs.SelectedIndex = 6;

    internal void FocusRecognitionServerForAcceptance()
    {
        PanelTabs.SelectedIndex = 2;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            RecognitionServerText.Focus();
            Keyboard.Focus(RecognitionServerText);
        });
    }

    internal void ShowAudioForAcceptance(AudioSourceKind source, string statusKey)
    {
        PanelTabs.SelectedIndex = 1;
        _loading = true;
        SelectByNumber(AudioSourceCombo, source);
        _loading = false;
        AudioStatusText.SetResourceReference(TextBlock.TextProperty, statusKey);
        _ = RefreshDevicesAsync();
    }

    /// <summary>
    /// Shows a server value and its validation message without saving it.
    /// </summary>
    private void ShowServerTextForAcceptance(string value)
    {
        _loading = true;
        RecognitionServerText.Text = value;
        _loading = false;
        RefreshServerValidation();
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e) => CommitSettings();

    private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // A drag moves the slider many times; only its resting value is saved.
        if (_loading || !IsLoaded) return;
        _sliderCommitTimer.Stop();
        _sliderCommitTimer.Start();
    }

    private void OnAudioSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        CommitSettings();
        _ = RefreshDevicesAsync();
    }

    private void OnFollowDefaultDeviceClick(object sender, RoutedEventArgs e)
    {
        AudioDeviceCombo.IsEnabled = FollowDefaultDeviceCheck.IsChecked != true;
        CommitSettings();
    }

    private void OnStartWithWindowsClick(object sender, RoutedEventArgs e)
    {
        ApplyStartWithWindows(StartWithWindowsCheck.IsChecked == true);
        CommitSettings();
    }

    private void OnServerTextChanged(object sender, TextChangedEventArgs e) => RefreshServerValidation();

    /// <summary>
    /// A server address is saved when the field is left or Enter is pressed, and only if it is
    /// valid or empty.
    /// </summary>
    private void OnServerTextCommitted(object sender, RoutedEventArgs e)
    {
        var text = ((TextBox)sender).Text;
        if (string.IsNullOrWhiteSpace(text) ||
            RecognitionEndpoint.ValidateHost(text, out _) == RecognitionHostValidationError.None)
        {
            CommitSettings();
        }
    }

    private void OnServerTextKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnServerTextCommitted(sender, e);
    }

    private void OnRecognitionLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || SelectedTag(RecognitionLanguageCombo) is not { } value) return;
        _ = RecognitionLanguageChanged?.Invoke(value);
    }

    private void OnTranslationLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || SelectedTag(TranslationLanguageCombo) is not { } value) return;
        _ = TranslationLanguageChanged?.Invoke(value);
    }

    private async void OnRestoreDefaultsClick(object sender, RoutedEventArgs e)
    {
        var defaults = SettingsFactory.ResetUserPreferences(_settings);
        ApplyStartWithWindows(defaults.StartWithWindows);
        if (SettingsChanged is { } settingsChanged) await settingsChanged(defaults);
        if (RecognitionLanguageChanged is { } recognitionChanged) await recognitionChanged(defaults.RecognitionLanguage);
        if (TranslationLanguageChanged is { } translationChanged) await translationChanged(defaults.TranslationTargetLanguage);
    }

    private void OnActivationClick(object sender, RoutedEventArgs e) => ActivationRequested?.Invoke();

    private void OnExitClick(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();

    private void OnImportLogoClick(object sender, RoutedEventArgs e)
    {
        if (PickImage() is not { } path) return;
        var error = _logoService.Import(path);
        LogoImportText.SetResourceReference(TextBlock.TextProperty, $"BrandImport{error}");
        if (error != BrandLogoImportError.None) return;
        _settings = _settings with { Branding = _settings.Branding with { LogoFileName = BrandLogoService.LogoFileName } };
        CommitSettings();
    }

    private void OnImportBackgroundClick(object sender, RoutedEventArgs e)
    {
        if (PickImage() is not { } path) return;
        var error = ImportBackground(path);
        BackgroundImportText.SetResourceReference(TextBlock.TextProperty, $"BrandImport{error}");
        if (error != BrandBackgroundImportError.None) return;
        _settings = _settings with
        {
            Branding = _settings.Branding with { BackgroundImageFileName = "background.jpg" }
        };
        CommitSettings();
    }

    private static string? PickImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The picked image is checked and stored beside the logo as background.jpg, the only name the
    /// settings accept.
    /// </summary>
    private BrandBackgroundImportError ImportBackground(string sourcePath)
    {
        if (!BackgroundExtensions.Contains(Path.GetExtension(sourcePath).ToLowerInvariant()))
            return BrandBackgroundImportError.UnsupportedFormat;
        BitmapFrame frame;
        try
        {
            if (new FileInfo(sourcePath).Length > MaximumBackgroundBytes)
                return BrandBackgroundImportError.FileTooLarge;
            using var source = File.OpenRead(sourcePath);
            frame = BitmapDecoder.Create(source, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException
            or ArgumentException or InvalidOperationException)
        {
            return BrandBackgroundImportError.InvalidImage;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return BrandBackgroundImportError.StorageUnavailable;
        }
        try
        {
            var directory = Path.GetDirectoryName(_logoService.LogoPath) ?? string.Empty;
            Directory.CreateDirectory(directory);
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(frame);
            using var target = File.Create(Path.Combine(directory, "background.jpg"));
            encoder.Save(target);
            return BrandBackgroundImportError.None;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return BrandBackgroundImportError.StorageUnavailable;
        }
    }

    /// <summary>
    /// Start with Windows takes effect through the current user's Run key.
    /// </summary>
    private static void ApplyStartWithWindows(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StartupRunKey);
        if (enabled) key.SetValue(StartupValueName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(StartupValueName, false);
    }

    private void CommitSettings()
    {
        if (_loading) return;
        _settings = ReadSettings();
        _ = SettingsChanged?.Invoke(_settings);
    }

    /// <summary>
    /// Builds the settings from the form. A server or colour field holding an invalid value keeps the
    /// saved one; the device id is kept while the default device is followed.
    /// </summary>
    private AppSettings ReadSettings()
    {
        var followDefault = FollowDefaultDeviceCheck.IsChecked == true;
        return _settings with
        {
            UiLanguage = SelectedTag(UiLanguageCombo) ?? _settings.UiLanguage,
            SubtitleSourceMode = SelectedNumber(SubtitleSourceCombo, _settings.SubtitleSourceMode),
            PresentationWindowMode = SelectedNumber(PresentationWindowCombo, _settings.PresentationWindowMode),
            AutoStartRecognition = AutoStartCheck.IsChecked == true,
            StartWithWindows = StartWithWindowsCheck.IsChecked == true,
            AudioSource = SelectedNumber(AudioSourceCombo, _settings.AudioSource),
            FollowDefaultAudioDevice = followDefault,
            AudioDeviceId = followDefault
                ? _settings.AudioDeviceId
                : SelectedTag(AudioDeviceCombo) ?? _settings.AudioDeviceId,
            RecognitionServerHost = ServerValue(RecognitionServerText, _settings.RecognitionServerHost),
            RemoteTranscriptServerAddress = ServerValue(RemoteTranscriptText, _settings.RemoteTranscriptServerAddress),
            SubtitleDisplayMode = SelectedNumber(SubtitleDisplayModeCombo, _settings.SubtitleDisplayMode),
            Appearance = _settings.Appearance with
            {
                SizePreset = SelectedNumber(SubtitleSizeCombo, _settings.Appearance.SizePreset),
                WidthPreset = SelectedNumber(SubtitleWidthCombo, _settings.Appearance.WidthPreset),
                PositionPreset = SelectedNumber(SubtitlePositionCombo, _settings.Appearance.PositionPreset),
                BackgroundColor = ColorValue(SubtitleBackgroundColorText, _settings.Appearance.BackgroundColor),
                BackgroundOpacity = SubtitleOpacitySlider.Value
            },
            Branding = _settings.Branding with
            {
                IsWatermarkEnabled = WatermarkCheck.IsChecked == true,
                IsSubtitleBarWatermarkEnabled = SubtitleBarWatermarkCheck.IsChecked == true,
                CompanyName = CompanyNameText.Text,
                WatermarkStrength = SelectedNumber(WatermarkStrengthCombo, _settings.Branding.WatermarkStrength),
                IsBackgroundImageEnabled = BackgroundImageCheck.IsChecked == true,
                BackgroundImageStrength = SelectedNumber(BackgroundStrengthCombo,
                    _settings.Branding.BackgroundImageStrength)
            },
            InterpretationScreen = _settings.InterpretationScreen with
            {
                ReadingMode = SelectedNumber(ReadingModeCombo, _settings.InterpretationScreen.ReadingMode),
                MeetingRecordLayout = SelectedNumber(MeetingRecordLayoutCombo,
                    _settings.InterpretationScreen.MeetingRecordLayout),
                SubtitleDisplayMode = SelectedNumber(InterpretationDisplayModeCombo,
                    _settings.InterpretationScreen.SubtitleDisplayMode),
                SizePreset = SelectedNumber(InterpretationSizeCombo, _settings.InterpretationScreen.SizePreset),
                HistoryDensity = SelectedNumber(HistoryDensityCombo, _settings.InterpretationScreen.HistoryDensity),
                ColorTheme = SelectedNumber(ColorThemeCombo, _settings.InterpretationScreen.ColorTheme),
                BackgroundColor = ColorValue(InterpretationBackgroundColorText,
                    _settings.InterpretationScreen.BackgroundColor),
                BackgroundOpacity = InterpretationOpacitySlider.Value,
                IsTopmost = InterpretationTopmostCheck.IsChecked == true,
                IsLocked = InterpretationLockedCheck.IsChecked == true
            }
        };

        // A colour is taken only in the #RRGGBB form the settings keep; anything else keeps the
        // saved colour.
        static string ColorValue(TextBox box, string saved)
        {
            var text = box.Text.Trim();
            return text.Length == 7 && text[0] == '#' &&
                int.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
                ? text
                : saved;
        }

        static string ServerValue(TextBox box, string saved)
        {
            var text = box.Text.Trim();
            return text.Length == 0 ||
                RecognitionEndpoint.ValidateHost(text, out _) == RecognitionHostValidationError.None
                ? text
                : saved;
        }
    }

    private void RefreshServerValidation()
    {
        ShowValidation(RecognitionServerText, RecognitionServerValidationText, emptyAllowed: false);
        ShowValidation(RemoteTranscriptText, RemoteTranscriptValidationText, emptyAllowed: true);

        // The recognition server is needed to start; the remote transcript address only when that
        // source is used, so an empty one is not flagged.
        static void ShowValidation(TextBox box, TextBlock message, bool emptyAllowed)
        {
            var error = RecognitionEndpoint.ValidateHost(box.Text, out _);
            message.Visibility = error == RecognitionHostValidationError.None ||
                (emptyAllowed && string.IsNullOrWhiteSpace(box.Text))
                ? Visibility.Collapsed
                : Visibility.Visible;
            message.SetResourceReference(TextBlock.TextProperty,
                error == RecognitionHostValidationError.Invalid
                    ? "SettingsServerAddressInvalid"
                    : "SettingsServerAddressRequired");
        }
    }

    /// <summary>
    /// Recognition languages are offered as the licence allows, and translation targets as the
    /// licence allows for the current recognition language; "none" is always offered.
    /// </summary>
    private void RefreshLanguageAvailability()
    {
        foreach (var item in RecognitionLanguageCombo.Items.OfType<ComboBoxItem>())
            item.IsEnabled = LicenseAccessPolicy.CanUseRecognition(_settings.License, (string)item.Tag);
        foreach (var item in TranslationLanguageCombo.Items.OfType<ComboBoxItem>())
            item.IsEnabled = (string)item.Tag == "none" ||
                LicenseAccessPolicy.CanUseTranslation(_settings.License, _settings.RecognitionLanguage);
    }

    /// <summary>
    /// Lists the devices of the chosen source, selects the saved one and moves the level monitor to
    /// the chosen device.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        var source = SelectedNumber(AudioSourceCombo, _settings.AudioSource);
        var devices = await _audioCapture.GetDevicesAsync();
        _loading = true;
        try
        {
            AudioDeviceCombo.Items.Clear();
            foreach (var device in devices.Where(device => device.SourceKind == source && device.IsAvailable))
                AudioDeviceCombo.Items.Add(new ComboBoxItem { Content = device.DisplayName, Tag = device.Id });
            SelectByTag(AudioDeviceCombo, _settings.AudioDeviceId);
        }
        finally
        {
            _loading = false;
        }
        await RefreshLevelMonitoringAsync();
    }

    /// <summary>
    /// Runs the level monitor on the source and device chosen in the form, so that the meter moves
    /// while recognition is not capturing. A saved change comes back through ApplyExternalSettings,
    /// after App has stopped capture for it, so it lands here too; closing the window turns it off.
    /// </summary>
    private async Task RefreshLevelMonitoringAsync()
    {
        if (_closed) return;
        var followDefault = FollowDefaultDeviceCheck.IsChecked == true;
        await _audioCapture.SetLevelMonitoringEnabledAsync(true, new AudioDeviceSelection(
            SelectedNumber(AudioSourceCombo, _settings.AudioSource),
            followDefault ? null : SelectedTag(AudioDeviceCombo),
            followDefault));
    }

    private void OnAudioDevicesChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(async () => await RefreshDevicesAsync());

    private void OnAudioLevelChanged(object? sender, AudioLevel level) =>
        Dispatcher.BeginInvoke(() =>
        {
            // While capture is paused the meter rests at 0 whatever level still arrives.
            if (_audioCapture.Status.State == AudioCaptureState.Paused) _levelSmoother.Reset();
            else _levelSmoother.Update(level.Peak);
            AudioLevelBar.Value = _levelSmoother.Value;
        });

    private void OnAudioStatusChanged(object? sender, AudioCaptureStatus status) =>
        Dispatcher.BeginInvoke(() =>
        {
            AudioStatusText.SetResourceReference(TextBlock.TextProperty, status.MessageKey);
            if (status.State != AudioCaptureState.Paused) return;
            _levelSmoother.Reset();
            AudioLevelBar.Value = 0;
        });

    private static void SetTextIfChanged(TextBox box, string? value)
    {
        if (!string.Equals(box.Text, value ?? string.Empty, StringComparison.Ordinal))
            box.Text = value ?? string.Empty;
    }

    private static string? SelectedTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;

    private static void SelectByTag(ComboBox combo, string? tag) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, tag, StringComparison.Ordinal));

    /// <summary>
    /// Enum choices carry the member's number as their tag, so the form does not depend on member
    /// names.
    /// </summary>
    private static T SelectedNumber<T>(ComboBox combo, T fallback) where T : struct, Enum =>
        SelectedTag(combo) is { } tag && int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? (T)Enum.ToObject(typeof(T), number)
            : fallback;

    private static void SelectByNumber<T>(ComboBox combo, T value) where T : struct, Enum =>
        SelectByTag(combo, Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
}
