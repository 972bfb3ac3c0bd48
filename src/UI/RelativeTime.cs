namespace Daltedor.Revit.UI;

public static class RelativeTime
{
    /// <summary>
    /// "just now", "5 minutes ago", "3 hours ago" or "2 days ago"; empty when there is no time (0 or less).
    /// </summary>
    public static string FormatRelativeTo(long thenUnixSeconds, long nowUnixSeconds)
    {
        if (thenUnixSeconds <= 0)
        {
            return string.Empty;
        }

        var seconds = Math.Max(0, nowUnixSeconds - thenUnixSeconds);
        return seconds switch
        {
            < 60 => "just now",
            < 3_600 => Plural(seconds / 60, "minute"),
            < 86_400 => Plural(seconds / 3_600, "hour"),
            _ => Plural(seconds / 86_400, "day"),
        };
    }

    private static string Plural(long count, string unit) => count == 1 ? $"1 {unit} ago" : $"{count} {unit}s ago";
}
