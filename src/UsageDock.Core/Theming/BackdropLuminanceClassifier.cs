/*
 * Picks a light or dark panel theme from sampled backdrop colors by their median sRGB relative
 * luminance. It keeps the previous theme when there are no samples or the median falls between the
 * two thresholds.
 */
namespace UsageDock.Core.Theming;

public static class BackdropLuminanceClassifier
{
    private const double LightThreshold = 0.62;
    private const double DarkThreshold = 0.38;

    public static PanelTheme Classify(
        IReadOnlyList<RgbSample> samples,
        PanelTheme previous)
    {
        if (samples.Count == 0) return previous;
        var values = samples.Select(RelativeLuminance).Order().ToArray();
        var middle = values.Length / 2;
        // For sorted values 0.1, 0.5, 0.7 and 0.9 the median is (0.5 + 0.7) / 2 = 0.6, which lies
        // between 0.38 and 0.62, so the previous theme is kept.
        var median = values.Length % 2 == 0
            ? (values[middle - 1] + values[middle]) / 2
            : values[middle];
        if (median >= LightThreshold) return PanelTheme.Light;
        if (median <= DarkThreshold) return PanelTheme.Dark;
        return previous;
    }

    private static double RelativeLuminance(RgbSample sample)
    {
        return 0.2126 * Linearize(sample.Red) +
               0.7152 * Linearize(sample.Green) +
               0.0722 * Linearize(sample.Blue);
    }

    private static double Linearize(byte channel)
    {
        var value = channel / 255.0;
        // A channel of 128 gives 0.502, which linearizes to about 0.216, so a uniform 128 grey
        // backdrop classifies as Dark.
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
