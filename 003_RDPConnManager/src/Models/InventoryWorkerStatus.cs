/*
 * Summary of the local inventory worker: configuration, helper reachability and version, recent
 * check and run times, 24-hour done and failed counts, the last error and the account count.
 */
namespace RDPConnManager.Models;

/// <summary>资产采集后台的本机状态摘要。数据来自本机后台回合和
/// 最近操作，不含账号或密码明文。</summary>
public sealed class InventoryWorkerStatus
{
    public bool Configured { get; set; }
    public bool HelperReachable { get; set; }
    public string? HelperVersion { get; set; }
    public string? HelperError { get; set; }
    public string? LastCheckAt { get; set; }
    public string? LastRunAt { get; set; }
    public int Done24h { get; set; }
    public int Failed24h { get; set; }
    public string? LastError { get; set; }
    public string? LastErrorAt { get; set; }
    public int AccountCount { get; set; }
    /// <summary>已配置且 Helper 可连时为 true。</summary>
    public bool Active => Configured && HelperReachable;
}
