/*
 * Reports rotation state: data key and WinRM availability, supported systems, and running and
 * queued counts against MaxParallel.
 */
namespace RDPConnManager.Models;

public sealed class RotationStatus
{
    public bool DataKeyAvailable { get; set; }
    public List<RotationSystem> Systems { get; set; } = [];
    public bool WinRmAvailable { get; set; }
    public int Running { get; set; }
    public int Queued { get; set; }
    public int MaxParallel { get; set; }
    public string? Message { get; set; }
}
