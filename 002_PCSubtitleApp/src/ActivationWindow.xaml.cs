/*
 * Shows the license activation screen. The owner passes in delegates that do code or offline
 * activation, and each LicenseStatus they return goes through ApplyStatus. ApplyStatus picks the
 * resource keys for the status and next-step text, the dot colour and the expiry line. Continue is
 * enabled only for an activated state and is passed to the owner as ContinueRequested, and a
 * language pick is passed on as UiLanguageChanged. Text is bound by resource reference, so it
 * follows a swap of the language dictionary without the status being applied again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PCSubtitle.Core.Models;

namespace PCSubtitle.App
{
    public partial class ActivationWindow : Window
    {
        private readonly Func<string, Task<LicenseStatus>> _activateCode;
        private readonly Func<Task<LicenseStatus>> _activateOffline;
        private readonly string _deviceApplicationCode;
        /// <summary>
        /// True while the constructor selects the saved language, so that selection does not raise
        /// UiLanguageChanged; cleared as the constructor's last step.
        /// </summary>
        private bool _initializing = true;

        public ActivationWindow(
            AppSettings settings,
            string deviceApplicationCode,
            Func<string, Task<LicenseStatus>> activateCode,
            Func<Task<LicenseStatus>> activateOffline)
        {
            InitializeComponent();
            _activateCode = activateCode;
            _activateOffline = activateOffline;
            _deviceApplicationCode = deviceApplicationCode;
            DeviceIdText.Text = deviceApplicationCode;
            SelectByTag(UiLanguageCombo, settings.UiLanguage);
            // Seeds the display from stored settings, with the message key derived from the stored
            // state and offline flag by ResolveMessageKey.
            ApplyStatus(new LicenseStatus(
                settings.License.State,
                settings.License.IsOffline,
                settings.License.ExpiresAt,
                ResolveMessageKey(settings.License)));
            _initializing = false;
        }

        public event Action<string>? UiLanguageChanged;
        public event Action? ContinueRequested;

        /// <summary>
        /// Lets the owner show a status produced outside this window's own buttons.
        /// </summary>
        internal void ShowAcceptanceStatus(LicenseStatus status) => ApplyStatus(status);

        private async void OnActivationClick(object sender, RoutedEventArgs e)
            => ApplyStatus(await _activateCode(LicenseCodeText.Text));

        private async void OnOfflineActivationClick(object sender, RoutedEventArgs e)
            => ApplyStatus(await _activateOffline());

        private void OnContinueClick(object sender, RoutedEventArgs e) => ContinueRequested?.Invoke();

        private void OnCopyApplicationCodeClick(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_deviceApplicationCode);
            StatusText.SetResourceReference(TextBlock.TextProperty, "ApplicationCodeCopied");
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing) return;
            // Falls back to zh-CN when no item is selected or its tag is not a string.
            var tag = (UiLanguageCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "zh-CN";
            UiLanguageChanged?.Invoke(tag);
        }

        private void ApplyStatus(LicenseStatus status)
        {
            StatusText.SetResourceReference(TextBlock.TextProperty, status.MessageKey);
            NextStepText.SetResourceReference(TextBlock.TextProperty, status.State switch
            {
                MockLicenseState.Activated => "LicenseNextStepActivated",
                MockLicenseState.Failed => "LicenseNextStepFailed",
                MockLicenseState.Expired => "LicenseNextStepExpired",
                _ => "LicenseNextStepNotActivated"
            });
            var activated = status.State == MockLicenseState.Activated;
            if (activated)
            {
                // A successful activation clears the typed code.
                LicenseCodeText.Clear();
            }
            LicenseDetailsText.Text = activated
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    (string)FindResource("LicenseDetailsFormat"),
                    status.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) ?? "—")
                : string.Empty;
            // The only place Continue is enabled, so the owner hears ContinueRequested only after
            // an Activated status.
            ContinueButton.IsEnabled = activated;
            StatusDot.Fill = (System.Windows.Media.Brush)FindResource(status.State switch
            {
                MockLicenseState.Activated => "SuccessBrush",
                MockLicenseState.Failed => "DangerBrush",
                MockLicenseState.Expired => "DangerBrush",
                _ => "WarningBrush"
            });
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter continues once activated and otherwise submits the typed code. Marking the key
            // handled stops it reaching the focused control.
            if (ContinueButton.IsEnabled) OnContinueClick(ContinueButton, new RoutedEventArgs());
            else OnActivationClick(ActivateButton, new RoutedEventArgs());
            e.Handled = true;
        }

        private static string ResolveMessageKey(MockLicenseSettings license) => license.State switch
        {
            MockLicenseState.Activated => license.IsOffline ? "LicenseStatusOfflineActivated" : "LicenseStatusActivated",
            MockLicenseState.Failed => "LicenseStatusFailed",
            MockLicenseState.Expired => "LicenseStatusExpired",
            _ => "LicenseStatusNotActivated"
        };

        /// <summary>
        /// Throws InvalidOperationException if no item's tag matches exactly, so the saved UI
        /// language must be one of the combo's tags.
        /// </summary>
        private static void SelectByTag(ComboBox comboBox, string tag)
            => comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().First(item => string.Equals(item.Tag as string, tag, StringComparison.Ordinal));
    }
}
