using System;
using RDPConnManager.Localization;

namespace RDPConnManager.Models;

/// <summary>
/// 历史 / 版本中心（F5）里的一条变更记录：变动内容、变更时间、变更终端，
/// 以及从本条记录能做的 <b>还原 / 合并 / 回滚 / 撤销</b> 全靠同表里的
/// 前后镜像 <see cref="DataJson"/> 完成。
/// </summary>
/// <remarks>
/// <para><b>还原 / 解决冲突 / 回滚的只读性约定：</b></para>
/// <para>只读用户（<c>ConfigAccess.Reader</c>）打开的历史面板里，每条记录的
/// <c>[还原] [解决冲突…] [回滚到此刻]</c> 三个行内按钮都 <c>disabled</c>，hover 上
/// tooltip 提示 "请联系 管理员/开发者 申请修改权限"；所有批量预览 / 应用同样只读禁用。
/// 后端硬校验仍然兜底，UI 禁用只是反馈。</para>
/// </remarks>
public sealed class HistoryEntry
{
    /// <summary>
    /// Id orders the entries; EntityType together with EntityId is the anchor used by restore.
    /// </summary>
    public long Id { get; set; }
    /// <summary>"client" / "folder" / "config" / "user"；未来可加 "report" / "dashboard" 等。</summary>
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    /// <summary>"create" / "update" / "delete" / "restore" / "conflict"。</summary>
    public string Action { get; set; } = "";
    public string? ChangedBy { get; set; }
    public string ChangedAt { get; set; } = "";
    /// <summary>变更前后镜像（"before" / "after" 两个字段）的 JSON。</summary>
    public string DataJson { get; set; } = "";
    public string? ClientId { get; set; }
    public string? Summary { get; set; }
    /// <summary>变更对象当前名（仅展示；还原硬锚 EntityId 不变）。</summary>
    public string? Title { get; set; }

    /// <summary>展示用动作名（i18n）。<c>create/delete/restore/conflict</c> 有专属名称；
    /// 其余动作（<c>update</c> 或将来客户端不认识的值）一律按 "更新" 回退。</summary>
    public string ActionName => Action switch
    {
        "create" => L.T("core.history.action.create"),
        "delete" => L.T("core.history.action.delete"),
        "restore" => L.T("core.history.action.restore"),
        "conflict" => L.T("core.history.action.conflict"),
        _ => L.T("core.history.action.update"),
    };

    /// <summary>
    /// ChangedAt that cannot be parsed yields DateTime.MinValue instead of throwing, so bad rows
    /// sort as the oldest. RoundtripKind keeps the UTC marker, so "2024-01-01T00:00:00Z" converts
    /// to the local zone correctly.
    /// </summary>
    public DateTime ChangedAtLocal =>
        DateTime.TryParse(ChangedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToLocalTime()
            : DateTime.MinValue;
}
