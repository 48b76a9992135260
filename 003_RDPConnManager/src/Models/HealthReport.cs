using System;

namespace RDPConnManager.Models;

/// <summary>
/// 健康检查接口（F9）返回体：<c>SELECT 1</c>（检查连接）和一次
/// <c>CREATE TEMP TABLE / DROP TABLE</c>（检查写权限）的结果。
/// </summary>
/// <remarks>
/// 字段语义：
/// <list type="bullet">
///   <item><see cref="Status"/>：<c>ok</c> / <c>degraded</c>（<c>SELECT 1</c> 通但写入挂）。
///         <c>degraded</c> 给反代一个明确的中间态，让它能区分
///         "数据库 down" 和 "数据库只读"。</item>
///   <item><see cref="Database"/>：<c>SELECT 1</c> 是否成功。</item>
///   <item><see cref="Write"/>：<c>CREATE TEMP TABLE</c> 是否成功。
///         PG 备库只读时这里为 false。</item>
///   <item><see cref="Version"/>：当前进程版本，方便跨节点比对。</item>
///   <item><see cref="Time"/>：UTC 时间戳，ISO-8601 往返格式，日志友好。</item>
/// </list>
/// </remarks>
public sealed class HealthReport
{
    /// <summary><c>ok</c> / <c>degraded</c>。详细语义见类注释。</summary>
    public string Status { get; set; } = "ok";
    /// <summary>
    /// Role defaults to "single", so a report built without HA information reads as a standalone
    /// node.
    /// </summary>
    public string Role { get; set; } = "single";
    public string Version { get; set; } = "";
    /// <summary>UTC ISO-8601（与 C# `DateTime.UtcNow.ToString("o")` 同格式）。</summary>
    public string Time { get; set; } = DateTime.UtcNow.ToString("o");
    /// <summary>
    /// Database, Write and Status are independent fields; the code here does not derive Status from
    /// them.
    /// </summary>
    public bool Database { get; set; }
    /// <summary>不把备当 HA 备时 null；备为 true，主为 false。</summary>
    public bool? DatabaseInRecovery { get; set; }
    public bool Write { get; set; }
    /// <summary>promote 完成（这台从备变成了主）时的本机 UTC（秒级），供管理页显示来历；
    /// 从没 promote 过就是 null。</summary>
    public string? PromotedAt { get; set; }
    /// <summary>当前登记在线的 gateway 数。新装还没起 gateway → 0，视为 ok，仅给管理页展示。</summary>
    public int Gateways { get; set; }
}
