namespace PCSubtitle.Core.Licensing;

/// <summary>
/// Features an activation grants; written as 16 bits by <see cref="LicenseProtocol"/>.
/// </summary>
[Flags]
public enum LicensedFeature : ushort
{
    None = 0,
    OriginalSubtitles = 1,
    ChineseEnglishTranslation = 2,
    Full = OriginalSubtitles | ChineseEnglishTranslation
}
