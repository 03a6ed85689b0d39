namespace NorveNor.Data;

/// <summary>
/// Conversions between TimeSpan ticks and seconds.
/// </summary>
public static class TickConversions
{
    /// <summary>Converts TimeSpan ticks to seconds.</summary>
    /// <param name="ticks">Ticks of 100 ns.</param>
    /// <returns>Seconds.</returns>
    public static double ToSeconds(this long ticks) => (double)ticks / TimeSpan.TicksPerSecond;
}
