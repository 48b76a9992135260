/*
 * Client enums with a localization key on each member. EnumDescriptionConverter is attached
 * through TypeConverterAttribute, so TypeDescriptor.GetConverter returns it for these types.
 */
using System.ComponentModel;
using RDPConnManager.UI;

namespace RDPConnManager.Models;

/// <summary>
/// Each item category carries a key under core.clientItem.category.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum ClientItemCategory
{
    [LocalizedDescription("core.clientItem.category.contact")]
    Contact = 0,
    [LocalizedDescription("core.clientItem.category.access")]
    Access = 1,
    [LocalizedDescription("core.clientItem.category.credential")]
    Credential = 2,
    [LocalizedDescription("core.clientItem.category.license")]
    License = 3,
    [LocalizedDescription("core.clientItem.category.device")]
    Device = 4,
    [LocalizedDescription("core.clientItem.category.link")]
    Link = 5,
    /// <summary>
    /// Other is 9, which leaves 6 to 8 free for new members without moving Other.
    /// </summary>
    [LocalizedDescription("core.clientItem.category.other")]
    Other = 9,
}

/// <summary>
/// Active is 0, so a default ClientStatus is Active.
/// </summary>
[TypeConverter(typeof(EnumDescriptionConverter))]
public enum ClientStatus
{
    [LocalizedDescription("core.client.status.active")]
    Active = 0,
    [LocalizedDescription("core.client.status.suspended")]
    Suspended = 1,
    [LocalizedDescription("core.client.status.archived")]
    Archived = 2,
}
