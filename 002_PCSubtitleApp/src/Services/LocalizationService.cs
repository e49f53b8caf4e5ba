using System.Globalization;
using System.Windows;

namespace PCSubtitle.App.Services;

/// <summary>
/// Switches the merged string table and the thread cultures to the UI language; windows read the
/// strings through DynamicResource, SetResourceReference or Get.
/// </summary>
public static class LocalizationService
{
    private const string StringTablePrefix = "Strings.";

    /// <summary>
    /// Only zh-CN and en-US have a table; any other value takes zh-CN, the language
    /// SettingsValidator falls back to.
    /// </summary>
    public static void Apply(string language)
    {
        var resolved = string.Equals(language, "en-US", StringComparison.Ordinal) ? "en-US" : "zh-CN";
        var table = new ResourceDictionary
        {
            Source = new Uri($"/PCSubtitle.App;component/src/Resources/{StringTablePrefix}{resolved}.xaml",
                UriKind.Relative)
        };
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var current = dictionaries.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.Contains(StringTablePrefix, StringComparison.Ordinal) == true);
        // The new table takes the old one's place, so DynamicResource references update at once.
        if (current is null) dictionaries.Add(table);
        else dictionaries[dictionaries.IndexOf(current)] = table;

        var culture = CultureInfo.GetCultureInfo(resolved);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// A key missing from the table throws, as FindResource does for the windows.
    /// </summary>
    public static string Get(string key) => (string)Application.Current.FindResource(key);
}
