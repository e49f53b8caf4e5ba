/*
 * Checks the backend's input rules without any network: the subtitle event parser, the client
 * parameter validation, the capability check on session options, the mapping from failures to
 * message keys and the embedded credential provisioner. Each test builds its object directly,
 * feeds it JSON, parameters or options, and asserts either the accepted value or the exact
 * rejection reason or exception. The parser test depends on call order, because the parser keeps
 * the last final original between calls and attaches it to later translations.
 */
using System.ComponentModel;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Backend;

namespace PCSubtitle.Tests.Backend;

public class BackendRulesTests
{
    [Fact]
    public void EventsWithoutABooleanFinalFlagAreRefusedAndTranslationsCarryTheirSource()
    {
        // The parser keeps state across Parse calls, so the order of the calls below is part of
        // what is being tested.
        var parser = new BackendSubtitleEventParser();
        var now = DateTimeOffset.UtcNow;

        // A missing final flag does not throw; Parse returns null and reports the reason through
        // the out parameter.
        Assert.Null(parser.Parse("""{"kind":"asr","text":"a","seq":1}""", now, out var missing));
        Assert.Equal(FinalFlagRejectionReason.Missing, missing);
        // Only a JSON boolean counts as a final flag: the string "true" and the number 1 are both
        // rejected as InvalidType.
        Assert.Null(parser.Parse("""{"kind":"asr","text":"a","final":"true","seq":1}""", now, out var text));
        Assert.Equal(FinalFlagRejectionReason.InvalidType, text);
        Assert.Null(parser.Parse("""{"kind":"trans","text":"a","final":1,"seq":1}""", now, out var number));
        Assert.Equal(FinalFlagRejectionReason.InvalidType, number);

        // This seeds a final original "hallo" with seq 7 and then a partial "neu" with seq 8. The
        // translation with seq 7 still gets "hallo" as its source, so a partial does not replace
        // the remembered final original.
        parser.Parse("""{"kind":"asr","text":"hallo","final":true,"seq":7,"ts":1000}""", now, out _);
        parser.Parse("""{"kind":"asr","text":"neu","final":false,"seq":8}""", now, out _);
        var translation = parser.Parse("""{"kind":"trans","text":"hello","final":true,"seq":7}""", now, out var accepted);
        Assert.Equal(FinalFlagRejectionReason.None, accepted);
        Assert.Equal((BackendSubtitleKind.Translation, "hello", true, 7L), (translation!.Kind, translation.Text, translation.IsFinal, translation.Sequence!.Value));
        Assert.Equal("hallo", translation.TranslationSourceText);
        // A translation that has no seq at all is still given "hallo" as its source.
        Assert.Equal("hallo", parser.Parse("""{"kind":"trans","text":"x","final":true}""", now, out _)!.TranslationSourceText);

        // An error event throws instead of returning null, and the status, gateway code and
        // provider status are carried onto the exception.
        var error = Assert.Throws<RecognitionBackendException>(() => parser.Parse(
            """{"kind":"error","status":408,"code":"Timeout","providerStatus":"504"}""", now, out _));
        Assert.Equal((408, "Timeout", "504"), (error.StatusCode!.Value, error.BackendFailureCode, error.ProviderStatusCode));
        // A JSON array and truncated JSON both throw InvalidOperationException, unlike the
        // final-flag rejections, which return null.
        Assert.Throws<InvalidOperationException>(() => parser.Parse("[1]", now, out _));
        Assert.Throws<InvalidOperationException>(() => parser.Parse("{", now, out _));
    }

    [Fact]
    public void ClientParametersAndSessionOptionsAreValidatedBeforeConnecting()
    {
        var validator = new RecognitionClientParameterValidator();
        // The local helper turns the bool-plus-out result of TryValidate into null on success or
        // the failure reason on failure.
        RecognitionParameterValidationFailure? Failure(RecognitionClientParameters? parameters) =>
            validator.TryValidate(parameters, out var failure) ? null : failure;

        // An empty store loads to something the validator treats as Missing, the same result as a
        // whitespace-only value.
        Assert.Equal(RecognitionParameterValidationFailure.Missing, Failure(new InMemoryRecognitionClientParameterStore().Load()));
        Assert.Equal(RecognitionParameterValidationFailure.Missing, Failure(new RecognitionClientParameters(" ")));
        Assert.Equal(RecognitionParameterValidationFailure.Invalid, Failure(new RecognitionClientParameters("not base64!")));
        // A string that is valid base64 but decodes to only 15 bytes is still Invalid, so being
        // well-formed is not enough.
        Assert.Equal(RecognitionParameterValidationFailure.Invalid, Failure(new RecognitionClientParameters(Convert.ToBase64String(new byte[15]))));
        // With Failure set, every store call throws. Here Load turns Win32Exception(5) into
        // parameters that validate as CredentialStoreUnavailable, rather than letting the
        // exception escape.
        var broken = new InMemoryRecognitionClientParameterStore { Failure = new Win32Exception(5) };
        Assert.Equal(RecognitionParameterValidationFailure.CredentialStoreUnavailable, Failure(broken.Load()));
        // CreateValidatedProvider throws on bad input instead of reporting a failure, so callers
        // run TryValidate first, as CreateLocalSession does.
        Assert.Throws<ArgumentException>(() => validator.CreateValidatedProvider(new RecognitionClientParameters("short")));

        var valid = new InMemoryRecognitionClientParameterStore { Value = BackendTestSupport.SigningKey }.Load();
        Assert.Null(Failure(valid));
        // The signature is 64 lowercase hex characters, which is 32 bytes written as hex.
        Assert.Matches("^[0-9a-f]{64}$", validator.CreateValidatedProvider(valid!).Create().Signature);

        var capability = new ClientParameterRecognitionBackendCapabilityValidator();
        // This is the baseline that passes. Each with-copy below changes one field and is refused.
        var options = BackendTestSupport.LocalOptions(new AppSettings { TranslationTargetLanguage = "none" });
        capability.Validate(options);
        Assert.Equal(OfficialSpeechLanguageStatus.UnsupportedLanguage, Assert.Throws<UnsupportedOfficialSpeechLanguageException>(
            () => capability.Validate(options with { SourceLanguage = "fr" })).Status);
        Assert.Equal(OfficialSpeechLanguageStatus.UnsupportedLanguage, Assert.Throws<UnsupportedOfficialSpeechLanguageException>(
            () => capability.Validate(options with { TargetLanguage = "ja" })).Status);
        Assert.Equal(OfficialSpeechLanguageStatus.UnsupportedEngine, Assert.Throws<UnsupportedOfficialSpeechLanguageException>(
            () => capability.Validate(options with { Engine = "other" })).Status);
        // A 48 kHz stereo format raises ArgumentException, not the language exception, so the
        // audio format is checked separately from language and engine.
        Assert.Throws<ArgumentException>(() => capability.Validate(options with { AudioFormat = new AudioStreamFormat(48000, 2, 16, "pcm_s16le") }));
    }

    [Fact]
    public void FailureMapperPrefersTheGatewayCodeThenTheStatusThenTheProvider()
    {
        // Key chains Map into MessageKeyFor, so each assertion checks the whole path from raw
        // failure fields to the text key.
        static string Key(int? status, string? code, string? provider) =>
            RecognitionBackendFailureMapper.MessageKeyFor(RecognitionBackendFailureMapper.Map(status, code, provider));

        // A known gateway code decides the key even when a status is also present.
        Assert.Equal("UnsupportedOfficialSpeechLanguage", Key(403, "UnsupportedLanguage", null));
        // Status 401 wins over the provider status 504, which would otherwise mean a timeout.
        Assert.Equal("RecognitionAuthenticationMissing", Key(401, null, "504"));
        // Status 500 does not pick a specific key, so the provider status 504 decides and the
        // result is a timeout.
        Assert.Equal("RecognitionBackendTimeout", Key(500, null, "504"));
        Assert.Equal("RecognitionBackendPayloadInvalid", Key(null, "InvalidAudio", null));
        // An unknown code with status 500 and an unrecognised provider status falls back to the
        // generic start failure.
        Assert.Equal("RecognitionStartFailed", Key(500, "Unheard", "busy"));
    }

    [Fact]
    public void ProvisionerWithoutAnEmbeddedPayloadStoresNothing()
    {
        // The test assembly carries no embedded payload, so the result is PayloadUnavailable and
        // nothing is written to the store.
        var empty = new InMemoryRecognitionClientParameterStore();
        Assert.Equal(EmbeddedCredentialProvisioningResult.PayloadUnavailable,
            new EmbeddedRecognitionCredentialProvisioner(empty, typeof(BackendRulesTests).Assembly).ProvisionIfMissing());
        Assert.Null(empty.Value);

        // A store that already holds a value reports AlreadyConfigured and keeps that value
        // unchanged.
        var configured = new InMemoryRecognitionClientParameterStore { Value = "stored" };
        Assert.Equal(EmbeddedCredentialProvisioningResult.AlreadyConfigured,
            new EmbeddedRecognitionCredentialProvisioner(configured, typeof(BackendRulesTests).Assembly).ProvisionIfMissing());
        Assert.Equal("stored", configured.Value);
    }
}
