/*
 * Certificate enums: a revocation reason, the stored state of a certificate and a wider status
 * list.
 */
namespace RDPConnManager.Models;

/// <summary>Raison de révocation (RFC 5280 CRLReason) portée par une révocation.</summary>
public enum CertificateRevocationReason
{
    Unspecified = 0,
    KeyCompromise = 1,
    CaCompromise = 2,
    AffiliationChanged = 3,
    Superseded = 4,
    CessationOfOperation = 5,
    CertificateHold = 6,
    /// <summary>
    /// Values 7 and 8 are skipped, so the numbers jump from 6 to 9 and casting 7 or 8 gives an
    /// unnamed value.
    /// </summary>
    PrivilegeWithdrawn = 9,
    AaCompromise = 10,
}

public enum CertificateState
{
    Active = 0,
    Pending = 1,
    Superseded = 2,
    Revoked = 3,
}

/// <summary>
/// These members have no explicit numbers and count from 0 in order, so inserting one shifts all
/// later values. Pending is 3 here but 1 in CertificateState, so a cast between the two does not
/// keep its meaning.
/// </summary>
public enum CertificateStatus
{
    Active,
    RenewalDue,
    Expired,
    Pending,
    Superseded,
    Revoked,
    NotYetValid,
}
