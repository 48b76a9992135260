using System;

namespace RDPConnManager.Models;

/// <summary>
/// 表"密级"（F9）：一条已录得自动登录密码的元数据切片。
/// 列给密级页用，<b>绝不含任何密码字节</b>。
/// </summary>
/// <remarks>
/// <para>年龄以变更时刻为准：<c>credentials</c> 是 1:1 的 <c>client_id</c> PK，<c>PUT</c> 走
/// <c>ON CONFLICT (client_id) DO UPDATE</c>，没法靠 created_at 做"建档时刻已知"
/// 的保证；事件表的修改时刻是让服务端<b>准确</b>上报"这条凭据过了多久"的来源。</para>
/// </remarks>
public sealed record PasswordAge(
    string  EntityType,   // 'client' | 'folder'
    string  EntityId,
    string  ClientId,
    string? Title,
    string  ChangedAt,     // history_log.changed_at 原文（UTC ISO-8601）
    bool    Approximate)   // true = 事件表里没有，降级读 updated_at
{
    /// <summary>
    /// Null if ChangedAt does not parse, which in turn makes AgeDays and DaysLeft null.
    /// </summary>
    public DateTime? ChangedLocal =>
        DateTime.TryParse(ChangedAt, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToLocalTime()
            : null;

    /// <summary>
    /// The cast truncates toward zero, so 6.9 days becomes 6 and a future timestamp within one day
    /// becomes 0.
    /// </summary>
    public int? AgeDays => ChangedLocal is { } t
        ? (int)(DateTime.Now - t).TotalDays
        : null;

    /// <summary>以下字段由服务端代算 + 前端只读显示，不引入新列。</summary>
    public int?    MaxAgeDays { get; init; }       // 此条凭据所属策略里的天数
    public string? DueAt      { get; init; }       // changed_at + MaxAgeDays 换算后的 UTC 到期点
    /// <summary>
    /// Overdue is supplied by the server and not recomputed here, so it can disagree with a
    /// DaysLeft value computed locally.
    /// </summary>
    public bool    Overdue    { get; init; }       // DueAt <= now；前端变红展示
    public string? Path       { get; init; }       // 由服务端拼的路径
    public string? OwnerLogin { get; init; }       // 上一次 Set 塞进的 _owner_login 标签
    public string? RotationPolicyId { get; init; } // 上一次 Set 塞进的 _rotation_policy_id 标签
    public bool    RotationEnabled  { get; init; }
    public RotationResult RotationResult { get; init; } = RotationResult.None;
    public string? RotationLastAt   { get; init; }
    public string? RotationNextAt   { get; init; }

    /// <summary>还剩多少天。前端的"轮换"列直接吃这个字段；
    /// 过期的会落在 0 或以下，列表按 DaysLeft ASC 时自然排在最上面。</summary>
    public int?    DaysLeft   => MaxAgeDays is { } max && AgeDays is { } age ? max - age : null;
}
