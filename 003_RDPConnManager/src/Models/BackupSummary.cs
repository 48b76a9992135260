namespace RDPConnManager.Models;
using RDPConnManager;
using RDPConnManager.Localization;

/// <summary>Pigułka zbiorcza statusu kopii przy nazwie hosta w drzewie/liście.</summary>
public sealed record BackupSummary(
    int? Sources, string? LastSuccess, int Failed, int Missing, string? Worst);
