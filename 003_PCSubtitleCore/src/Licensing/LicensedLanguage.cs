namespace PCSubtitle.Core.Licensing;

/// <summary>
/// Recognition languages an activation grants; written as 8 bits by <see cref="LicenseProtocol"/>.
/// </summary>
[Flags]
public enum LicensedLanguage : byte
{
    None = 0,
    Chinese = 1,
    English = 2,
    German = 4,
    ChineseEnglish = Chinese | English
}
