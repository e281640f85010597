using System;

namespace Cydetra.Saml.Services;

/// <summary>
/// Compares message times with a tolerance for clock skew between the parties.
/// </summary>
public interface ISamlTimeComparer
{
    /// <summary>
    /// True only when <paramref name="time"/> is earlier than <paramref name="comparedTo"/> by more than the tolerance.
    /// </summary>
    bool IsBefore(DateTime time, DateTime comparedTo, int toleranceInSeconds);

    /// <summary>
    /// True only when <paramref name="time"/> is later than <paramref name="comparedTo"/> by more than the tolerance.
    /// </summary>
    bool IsAfter(DateTime time, DateTime comparedTo, int toleranceInSeconds);
}
