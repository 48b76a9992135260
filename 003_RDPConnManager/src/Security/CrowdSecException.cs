/*
 * Sealed exception that passes its key, optional inner exception and named arguments unchanged to
 * LocalizedException.
 */
namespace RDPConnManager.Security;

public sealed class CrowdSecException : LocalizedException
{
    public CrowdSecException(string key, Exception? inner, params (string Key, object Value)[] args)
        : base(key, inner, args)
    {
    }
}
