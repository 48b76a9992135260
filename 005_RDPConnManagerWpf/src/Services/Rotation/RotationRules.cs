using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Rotation;

/// <summary>The rotation policy rules shared by the policy form: default ports and the value checks.</summary>
public static class RotationRules
{
    /// <summary>The port each system listens on when none is given; 0 for no system.</summary>
    public static int DefaultPort(RotationSystem system, bool https) => system switch
    {
        RotationSystem.ActiveDirectory => https ? 636 : 389,
        RotationSystem.WindowsLocal => https ? 5986 : 5985,
        RotationSystem.Ssh => 22,
        RotationSystem.SqlServer => 1433,
        RotationSystem.PostgreSql => 5432,
        _ => 0,
    };

    /// <summary>The string key of the first value out of range, or null when the policy is valid.</summary>
    public static string? Validate(RotationPolicy policy)
    {
        if (policy.MaxAgeDays is <= 0) return "rotation.errors.badMaxAge";
        if (policy.IntervalDays < 0) return "rotation.errors.badInterval";
        if (policy.Length <= 0) return "rotation.errors.badLength";
        if (policy.TargetPort is <= 0 or > 65535) return "rotation.errors.badPort";
        return null;
    }
}
