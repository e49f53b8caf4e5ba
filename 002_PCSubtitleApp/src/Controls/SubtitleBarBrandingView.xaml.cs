/*
 * Shows a logo and a company name as a watermark on the subtitle bar. ApplySettings reloads the
 * logo through the logo service only on the first call or when the file identity (name, existence,
 * size, write time) changes. It then sets the visibility of the logo, the name and the divider,
 * and takes opacity from the watermark strength. The control collapses entirely when the watermark
 * is off or there is nothing to show. UpdateAvailableWidth caps the width relative to the host.
 */
using System.IO;
using System.Windows.Controls;
using PCSubtitle.App.Services;
using PCSubtitle.Core.Models;

namespace PCSubtitle.App.Controls;

public partial class SubtitleBarBrandingView : UserControl
{
    private readonly BrandLogoService _logoService;
    private LogoFileIdentity _loadedLogoIdentity;
    /// <summary>
    /// This flag forces the first load, since the default identity could otherwise compare equal to
    /// a computed one.
    /// </summary>
    private bool _logoCacheInitialized;
    private System.Windows.Media.ImageSource? _cachedLogo;

    public SubtitleBarBrandingView() : this(new BrandLogoService(null))
    {
    }

    internal SubtitleBarBrandingView(BrandLogoService logoService)
    {
        ArgumentNullException.ThrowIfNull(logoService);
        _logoService = logoService;
        InitializeComponent();
        CompanyNameText.FontFamily = SubtitleTypography.Typeface().FontFamily;
    }

    public bool HasVisibleBranding { get; private set; }
    internal int LogoLoadAttemptCountForTest { get; private set; }
    internal bool LogoVisibleForTest => LogoImage.Visibility == System.Windows.Visibility.Visible;
    internal bool CompanyNameVisibleForTest => CompanyNameText.Visibility == System.Windows.Visibility.Visible;
    internal bool InnerDividerVisibleForTest => BrandDivider.Visibility == System.Windows.Visibility.Visible;
    internal string CompanyNameForTest => CompanyNameText.Text;
    internal System.Windows.TextTrimming CompanyNameTrimmingForTest => CompanyNameText.TextTrimming;
    internal System.Windows.TextWrapping CompanyNameWrappingForTest => CompanyNameText.TextWrapping;
    internal double AvailableWidthForTest => MaxWidth;

    public void ApplySettings(BrandingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var logoIdentity = ReadLogoIdentity(settings.LogoFileName);
        if (!_logoCacheInitialized || logoIdentity != _loadedLogoIdentity)
        {
            // The counter rises once per real load, not once per ApplySettings call.
            LogoLoadAttemptCountForTest++;
            _cachedLogo = _logoService.Load(settings.LogoFileName);
            _loadedLogoIdentity = logoIdentity;
            _logoCacheInitialized = true;
        }

        // Trimming makes a whitespace-only name count as empty, which hides the text and the
        // divider.
        var companyName = settings.CompanyName.Trim();
        LogoImage.Source = _cachedLogo;
        LogoImage.Visibility = _cachedLogo is null
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        CompanyNameText.Text = companyName;
        CompanyNameText.Visibility = companyName.Length == 0
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        // The divider appears only when both the logo and the name are shown.
        BrandDivider.Visibility = _cachedLogo is not null && companyName.Length > 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // Unknown or standard strength falls back to 0.86 opacity.
        BrandRoot.Opacity = settings.WatermarkStrength switch
        {
            WatermarkStrength.Subtle => 0.72,
            WatermarkStrength.Strong => 1.00,
            _ => 0.86
        };
        HasVisibleBranding = settings.IsSubtitleBarWatermarkEnabled && (_cachedLogo is not null || companyName.Length > 0);
        BrandRoot.Visibility = HasVisibleBranding
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // The control follows BrandRoot, so collapsed branding takes no layout space.
        Visibility = BrandRoot.Visibility;
    }

    public void UpdateAvailableWidth(double hostWidth)
    {
        // A non-finite or non-positive host width falls back to 480.
        var available = double.IsFinite(hostWidth) && hostWidth > 0 ? hostWidth : 480;
        // For example, a host width of 1000 gives 280. A width of 200 gives 56, which is raised to
        // 104, and a width of 2000 gives 560, which is capped at 360.
        MaxWidth = Math.Clamp(available * 0.28, 104, 360);
    }

    private LogoFileIdentity ReadLogoIdentity(string logoFileName)
    {
        // Any other name gets an identity with Exists false and zeros, without checking the disk,
        // so only a name change triggers a reload.
        if (!string.Equals(logoFileName, BrandLogoService.LogoFileName,
                StringComparison.OrdinalIgnoreCase))
            return new LogoFileIdentity(logoFileName, false, 0, 0);

        try
        {
            // The file checked is the service's LogoPath, not a path built from the settings name.
            var file = new FileInfo(_logoService.LogoPath);
            return file.Exists
                ? new LogoFileIdentity(logoFileName, true, file.Length, file.LastWriteTimeUtc.Ticks)
                : new LogoFileIdentity(logoFileName, false, 0, 0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or NotSupportedException)
        {
            return new LogoFileIdentity(logoFileName, false, 0, 0);
        }
    }

    /// <summary>
    /// Value equality across all four fields decides whether ApplySettings reloads the logo.
    /// </summary>
    private readonly record struct LogoFileIdentity(
        string FileName,
        bool Exists,
        long Length,
        long LastWriteTimeUtcTicks);
}
