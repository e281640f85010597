using System;

namespace Cydetra.Saml.Services;

/// <summary>
/// The system clock, in UTC.
/// </summary>
public class DateTimeService : IDateTimeService
{
    /// <inheritdoc />
    public DateTimeOffset GetCurrentUtcDateTime() => DateTimeOffset.UtcNow;
}
