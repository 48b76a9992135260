/*
 * User enums for service health, authentication source and role. Only UserRole carries
 * EnumDescriptionConverter and localization keys.
 */
using System.ComponentModel;
using RDPConnManager.UI;

namespace RDPConnManager.Models;

/// <summary>
/// ServiceHealth has no explicit numbers, so Ok through Off are 0 to 3 in declaration order, and a
/// default value is Ok.
/// </summary>
public enum ServiceHealth
{
    Ok,
    Warning,
    Error,
    Off,
}

public enum UserAuthSource
{
    Rcm = 0,
    Entra = 1,
    Both = 2,
}

/// <summary>
/// Roles rise from User 0 to Admin 2.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum UserRole
{
    [LocalizedDescription("core.roles.user")]
    User = 0,
    [LocalizedDescription("core.roles.editor")]
    Editor = 1,
    [LocalizedDescription("core.roles.admin")]
    Admin = 2,
}
