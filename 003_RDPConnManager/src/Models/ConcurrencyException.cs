/*
 * Exception for a save that hits a conflicting change: it records who changed the object and when,
 * or whether the object was deleted.
 */
using System;

namespace RDPConnManager.Models;

/// <summary>保存时发现对象已被他人修改或删除。</summary>
public sealed class ConcurrencyException : Exception
{
    public ConcurrencyException(string message, string? modifiedBy, string? modifiedAt, bool deleted = false) : base(message)
    {
        ModifiedBy = modifiedBy;
        ModifiedAt = modifiedAt;
        Deleted = deleted;
    }

    public string? ModifiedBy { get; }
    public string? ModifiedAt { get; }
    public bool Deleted { get; }
}
