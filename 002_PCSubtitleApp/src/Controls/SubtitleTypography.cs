/*
 * Creates the subtitle font family from the application's embedded font resources, and a semi-bold
 * normal typeface based on it, new on each call.
 */
using System.Windows;
using System.Windows.Media;

namespace PCSubtitle.App.Controls;

internal static class SubtitleTypography
{
    public static FontFamily FontFamily()
    {
        return new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Source Han Sans SC");
    }

    public static Typeface Typeface()
    {
        return new Typeface(
            FontFamily(),
            FontStyles.Normal,
            FontWeights.SemiBold,
            FontStretches.Normal);
    }
}
