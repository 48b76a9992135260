using RDPConnManager.Data.Api;

namespace RDPConnManager.Data;

/// <summary>
/// Result of the security key prompt: the assertion got from the authenticator, or <c>null</c> with the
/// error text when none was obtained.
/// </summary>
public sealed record SecurityKeyPromptResult(SecurityKeyAssertion? Assertion, string? Error = null);
