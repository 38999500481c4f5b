namespace RalveTo.Core;

/// <summary>
/// "1m 39s" rather than "99.4s".
///
/// Below ten seconds a tenth of a second is shown. At 10s and above there is nothing to
/// see below a second, so the decimal point goes.
/// </summary>
public static class DurationFormat
{
    public static string Format(System.TimeSpan elapsed)
    {
        // Negative spans are shown as zero.
        if (elapsed < System.TimeSpan.Zero) elapsed = System.TimeSpan.Zero;

        // Total hours, so spans over a day show as e.g. "26h 03m 07s" instead of wrapping.
        int hours = (int)elapsed.TotalHours;
        int minutes = elapsed.Minutes;
        int seconds = elapsed.Seconds;

        return hours > 0
            ? $"{hours}h {minutes:00}m {seconds:00}s"
            : minutes > 0
                ? $"{minutes}m {seconds:00}s"
                : elapsed.TotalSeconds < 10
                    ? elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "s"
                    : $"{seconds}s";
    }
}
