/*
 * Defines backup source identifiers and maps each to a readable label for display.
 */
namespace RDPConnManager.Models;

/// <summary>Stałe źródeł danych o kopii i ich etykiety.</summary>
public static class BackupSource
{
    public const string VeeamAgent = "VeeamAgent";
    public const string VeeamBr = "VeeamBR";
    public const string Wsb = "WSB";
    public const string Sql = "SQL";

    /// <summary>
    /// Unknown or differently cased values are returned unchanged, and null yields "?", so the
    /// label is never null.
    /// </summary>
    public static string DisplayName(string source) => source switch
    {
        VeeamAgent => "Veeam Agent",
        VeeamBr => "Veeam Backup & Replication",
        Wsb => "Windows Server Backup",
        Sql => "SQL Server",
        _ => source ?? "?",
    };
}
