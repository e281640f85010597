using System;

namespace Cydetra.Saml.Services;

/// <summary>
/// The current time, behind an interface so message times can be fixed in tests.
/// </summary>
public interface IDateTimeService
{
    DateTimeOffset GetCurrentUtcDateTime();
}
