/*
 * Records one rotation history row: which policy and entity it ran for, its trigger, start and
 * finish times, result, message and actor; PolicyId matches RotationPolicy.Id.
 */
namespace RDPConnManager.Models;

/// <summary>
/// One rotation history row.
/// </summary>
public sealed class RotationRun
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string PolicyId { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public string? FinishedAt { get; set; }
    public RotationTrigger Trigger { get; set; }
    public RotationResult? Result { get; set; }
    public string? Message { get; set; }
    public string? Actor { get; set; }
}
