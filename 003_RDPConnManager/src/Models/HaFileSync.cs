namespace RDPConnManager.Models;

/// <summary>HA 备端上 "取主库文件镜像" 的最近一次复制时间与状态。</summary>
public sealed class HaFileSync
{
    /// <summary>最近一次尝试的 UTC 时刻（<c>yyyy-MM-ddTHH:mm:ss</c>）；从没跑过是 <c>null</c>。</summary>
    public string? At { get; set; }

    /// <summary>最近一次尝试是否成功。</summary>
    public bool Ok { get; set; }

    /// <summary>最近一次的失败说明；成功时是 <c>null</c>。</summary>
    public string? Message { get; set; }

    /// <summary>最近一次<em>成功</em>的 UTC 时刻；<c>null</c> = 尚无任何一次成功记录。</summary>
    public string? LastOkAt { get; set; }

    /// <summary>最近一次成功后走了多少秒；<c>LastOkAt</c> 为 <c>null</c> 时是 <c>null</c>。</summary>
    public double? Seconds { get; set; }
}
