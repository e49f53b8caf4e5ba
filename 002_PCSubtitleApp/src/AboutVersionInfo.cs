/*
 * Builds the About box's version text. Read takes a version string from the informational-version
 * attribute, then from the file's product version, then from the assembly version. Parse splits it
 * at the first '+' into the shown version and a commit prefix of at most eight characters.
 */
using System.Diagnostics;
using System.Reflection;

namespace PCSubtitle.App;

internal sealed record AboutVersionInfo(string DisplayVersion, string? ShortCommit);

internal static class AboutVersionReader
{
    public static AboutVersionInfo Read(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // The file lookup needs an on-disk path, so this source is skipped when Location is empty.
        if (string.IsNullOrWhiteSpace(informationalVersion) &&
            !string.IsNullOrWhiteSpace(assembly.Location))
            informationalVersion = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;

        informationalVersion ??= assembly.GetName().Version?.ToString();

        return Parse(informationalVersion);
    }

    internal static AboutVersionInfo Parse(string? informationalVersion)
    {
        // A whitespace string also lands here, since the ??= in Read only replaces null.
        if (string.IsNullOrWhiteSpace(informationalVersion))
            return new AboutVersionInfo(string.Empty, null);

        var value = informationalVersion.Trim();
        var metadataSeparator = value.IndexOf('+');

        if (metadataSeparator < 0)
            return new AboutVersionInfo(value, null);

        var displayVersion = value[..metadataSeparator];
        var metadata = value[(metadataSeparator + 1)..].Trim();
        // Example: "1.4.0+9f3c2a7d1e" gives display "1.4.0" and commit "9f3c2a7d", while "1.4.0+"
        // gives a null commit.
        var shortCommit = metadata.Length == 0 ? null : metadata[..Math.Min(8, metadata.Length)];

        return new AboutVersionInfo(displayVersion, shortCommit);
    }
}
