/*
 * Four enums for access grant status, review decisions, review state and the kind of source an
 * access comes from; every member has an explicit integer, so its value does not depend on
 * declaration order.
 */
namespace RDPConnManager.Models;

public enum AccessGrantStatus
{
    Pending = 0,
    Approved = 1,
    Denied = 2,
    Revoked = 3,
    Expired = 4,
}

public enum AccessReviewDecision
{
    Pending = 0,
    Keep = 1,
    Revoke = 2,
}

public enum AccessReviewState
{
    Open = 0,
    Completed = 1,
    Cancelled = 2,
}

public enum AccessSourceKind
{
    Assignment = 0,
    Group = 1,
    Team = 2,
    Grant = 3,
}
