using System;

namespace Cydetra.Saml.Services;

/// <summary>
/// Compares message times, allowing the parties' clocks to differ by the tolerance.
/// </summary>
public class SamlTimeComparer : ISamlTimeComparer
{
    /// <inheritdoc />
    public bool IsBefore(DateTime time, DateTime comparedTo, int toleranceInSeconds)
    {
        // Callers pass both times in UTC, so the ticks compare directly.
        return time < comparedTo.AddSeconds(-toleranceInSeconds);
    }

    /// <inheritdoc />
    public bool IsAfter(DateTime time, DateTime comparedTo, int toleranceInSeconds)
    {
        return time > comparedTo.AddSeconds(toleranceInSeconds);
    }
}
