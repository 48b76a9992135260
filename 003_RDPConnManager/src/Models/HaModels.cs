using System.Collections.Generic;

namespace RDPConnManager.Models;

/// <summary>管理页 "高可用与流复制" 卡片的数据模型。
/// 纯数据，无解析 / 无事件；由 <c>runtime/WinNativeHost.cs</c> 的 <c>haStatus</c> 组装并写成
/// Host JS 约定的 JSON，管理页 JSX 在 HA 卡片里读取。</summary>
public sealed class HaStatus
{
    /// <summary>是否启用了高可用。</summary>
    public bool Enabled { get; set; }
    /// <summary><c>role</c> 现在主要是 HA、单机与备用区分，不再是 GROUP 才有的概念。
    /// 视图层区分 "主(GROUP)" / "主(单机)" / "备(只读)" / "单机"。</summary>
    public string Role { get; set; } = "single";
    /// <summary>
    /// NodeName, Version and Provider default to empty strings rather than null, so the serialized
    /// JSON always carries these keys.
    /// </summary>
    public string NodeName { get; set; } = "";
    /// <summary>true 在备上；主为 false。</summary>
    public bool? DatabaseInRecovery { get; set; }
    /// <summary>主提升时刻；备端显示"主于 xx 前提升"。</summary>
    public string? PromotedAt { get; set; }
    /// <summary>版本号；管理页拼回 "v… · provider"。</summary>
    public string Version { get; set; } = "";
    public string Provider { get; set; } = "";
    /// <summary>邻端节点名。</summary>
    public string? PeerName { get; set; }

    /// <summary>
    /// Collections start as empty lists, so the JSON always has an array here even on a single
    /// node.
    /// </summary>
    public List<HaReplica> Replicas { get; set; } = new();

    /// <summary>回放滞后（备端自身相对主库）；单机时无值。</summary>
    public double? ReplayLagSeconds { get; set; }
    /// <summary>备端是否在接收主库数据；单机 / 说不清时无值。</summary>
    public bool? Receiving { get; set; }

    /// <summary>文件镜像的复制时间与状态。单机 / 从没跑过时为 <c>null</c>。</summary>
    public HaFileSync? FileSync { get; set; }

    /// <summary>
    /// Slots are filled only on the primary; on a replica or a single node this list stays empty.
    /// </summary>
    public List<HaSlot> Slots { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    /// <summary>最近一次备份成功的时刻（UTC）；从没成功过是 <c>null</c>。</summary>
    public string? LastBackupAt { get; set; }

    /// <summary>最近一次的 "恢复验证" 结果；从没试过时是 <c>null</c>。</summary>
    public RestoreTestResult? LastRestoreTest { get; set; }
}

/// <summary>一个流复制备端的状态行。</summary>
public sealed class HaReplica
{
    /// <summary>备端节点名（<c>application_name</c>）。主端登记了该名时 = 节点名；
    /// 没登记就是客户端的 application_name（e.g. <c>walreceiver</c>）。</summary>
    public string Name { get; set; } = "";
    /// <summary>主端 <c>pg_stat_replication.state</c>：<c>streaming</c> 是正常。</summary>
    public string State { get; set; } = "";
    /// <summary>
    /// A null lag or byte count means the value could not be read, which is different from a
    /// measured zero.
    /// </summary>
    public double? ReplayLagSeconds { get; set; }
    public long? LagBytes { get; set; }
    /// <summary><c>async</c> / <c>sync</c> / <c>potential</c> / <c>quorum</c>。</summary>
    public string SyncState { get; set; } = "";
}

/// <summary>一个物理复制槽的占用状态（主端才有值）。</summary>
public sealed class HaSlot
{
    /// <summary>
    /// The slot name is the key a user would drop when retained WAL grows too large.
    /// </summary>
    public string Name { get; set; } = "";
    public bool Active { get; set; }
    /// <summary>槽持有无法回收的 WAL 字节数；涨到磁盘紧张就删槽。</summary>
    public long? RetainedBytes { get; set; }
    /// <summary><c>reserved</c> 正常 / <c>unreserved</c> 正在失效 / <c>lost</c> 已失效。</summary>
    public string? WalStatus { get; set; }
}
