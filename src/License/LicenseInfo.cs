/*
 * The outcome of a passed validation, and the failure of one with the server's or client's reason.
 */
using System;

namespace ShieldwallReflect.License;

public sealed record LicenseInfo(string Reason, string Product, string ExpiresAt, bool IsLifetime);

public sealed class LicenseException(string message, string reason) : Exception(message)
{
    public string Reason { get; } = reason;
}
