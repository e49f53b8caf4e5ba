/*
 * Tests the offline licence service on a temporary folder with a fresh installation id. The
 * application code is checked to decode to this installation and stay the same for a second
 * service on the same folder. Empty, malformed, unsigned and wrong-installation codes are refused
 * online and offline, and nothing is kept after a refusal. A kept activation is verified again on
 * load. Signed session options are refused before activation, and the NotActivated status is saved
 * through the callback.
 */
using System.Security.Cryptography;
using PCSubtitle.Core.Licensing;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Licensing;

namespace PCSubtitle.Tests.Licensing;

public sealed class OfflineLicenseServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pcsubtitle-licence-").FullName;
    private readonly Guid _installationId = Guid.NewGuid();
    private readonly List<LicenseStatus> _saved = [];

    /// <summary>
    /// The folder and everything in it is deleted after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Each service shares the folder and installation id; the save callback records every status
    /// for later assertions.
    /// </summary>
    private OfflineLicenseService CreateService() => new(_installationId, () => 0, status =>
    {
        _saved.Add(status);
        return Task.CompletedTask;
    }, _folder);

    [Fact]
    public void DeviceApplicationCodeDecodesToThisInstallationAndKeepsItsKey()
    {
        var code = CreateService().DeviceApplicationCode;

        var application = LicenseProtocol.DecodeApplication(code);
        Assert.Equal(_installationId, application.InstallationId);
        Assert.Equal(LicenseProtocol.CurrentVersion, application.Version);
        // A second service on the same folder yields the same code, so its key is kept in the
        // folder between instances.
        Assert.Equal(code, CreateService().DeviceApplicationCode);
    }

    [Fact]
    public async Task NothingKeptIsNotActivatedAndMalformedOrUnverifiedCodesAreRefused()
    {
        var service = CreateService();
        var notActivated = await service.GetStatusAsync();
        Assert.Equal((MockLicenseState.NotActivated, "LicenseStatusNotActivated"), (notActivated.State, notActivated.MessageKey));

        var application = LicenseProtocol.DecodeApplication(service.DeviceApplicationCode);
        var today = DateOnly.FromDateTime(DateTime.Now);
        // The entitlement has the right shape for this device but random signature bytes, so it is
        // well formed and still fails verification.
        var wellFormed = LicenseProtocol.EncodeActivation(new LicenseEntitlement(LicenseProtocol.CurrentVersion,
            application.DevicePublicKeyDigest, application.DeviceFingerprintDigest, today.AddDays(-1), today.AddYears(1),
            LicensedFeature.Full, LicensedLanguage.ChineseEnglish, 1, RandomNumberGenerator.GetBytes(64)));
        var id = _installationId.ToString("D");
        // Empty, blank, garbage, a code whose first five characters are replaced by "REQ2.", a
        // code missing its last four characters, and the unsigned one.
        foreach (var code in new[] { "", "   ", "ACT2.not-a-code!", "REQ2." + wellFormed[5..], wellFormed[..^4], wellFormed })
        {
            var status = await service.ActivateOnlineAsync(code, id);
            Assert.Equal((MockLicenseState.Failed, "LicenseStatusFailed", false), (status.State, status.MessageKey, status.IsOffline));
        }

        var offline = await service.ActivateOfflineAsync(id);
        Assert.Equal((MockLicenseState.Failed, true), (offline.State, offline.IsOffline));
        // Offline activation also fails with no licence file and with the unsigned code placed in
        // license.lic.
        await File.WriteAllTextAsync(Path.Combine(_folder, "license.lic"), wellFormed);
        Assert.Equal(MockLicenseState.Failed, (await service.ActivateOfflineAsync(id)).State);
        // The unsigned code also fails with another installation id.
        Assert.Equal(MockLicenseState.Failed, (await service.ActivateOnlineAsync(wellFormed, Guid.NewGuid().ToString())).State);

        // No failed attempt wrote activation.json, so a new service still reports NotActivated.
        Assert.Equal(MockLicenseState.NotActivated, (await CreateService().GetStatusAsync()).State);
        Assert.False(File.Exists(Path.Combine(_folder, "activation.json")));
    }

    [Fact]
    public async Task KeptCodeIsVerifiedAgainRatherThanTrusted()
    {
        // A kept code that does not verify gives Failed, not the activated state kept alongside
        // it.
        await File.WriteAllTextAsync(Path.Combine(_folder, "activation.json"), """{"Code":"ACT2.AAAA","IsOffline":true}""");
        var status = await CreateService().GetStatusAsync();
        Assert.Equal((MockLicenseState.Failed, "LicenseStatusFailed"), (status.State, status.MessageKey));

        // A file that is not JSON also gives Failed.
        await File.WriteAllTextAsync(Path.Combine(_folder, "activation.json"), "not json");
        Assert.Equal(MockLicenseState.Failed, (await CreateService().GetStatusAsync()).State);
    }

    [Fact]
    public async Task SessionOptionsAreRefusedAndTheStatusSavedWhileNotActivated()
    {
        var options = new BackendSessionOptions("device", "session", "server-managed", "zh", "en", true,
            new AudioStreamFormat(16000, 1, 16, "pcm_s16le"));

        // Without an activation the service throws instead of signing the options.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => CreateService().CreateSignedSessionOptionsAsync(options, CancellationToken.None));

        // The refusal saves exactly one status, NotActivated, through the callback.
        Assert.Equal(MockLicenseState.NotActivated, Assert.Single(_saved).State);
    }
}
