/*
 * Models an inventory query account set per client, in two shapes. InventoryAccountRecord is the
 * stored JSON and holds the encrypted password. InventoryAccount is the public view and only says
 * whether a password exists. InventoryAccountRecord.Parse rebuilds a record from stored JSON, and
 * ToPublic turns it into the view for a given client id. AccountOf builds the one account string
 * used for authentication. InventoryAccountTest holds the result of a connection test.
 */
using System.Text.Json;

namespace RDPConnManager.Models;

/// <summary>
/// 按客户端配置的资产采集查询账号。对外只返回元数据（<see cref="HasPassword"/>），
/// 不含密码。
/// </summary>
public sealed class InventoryAccount
{
    public const string SettingPrefix = "invacct.";
    public const int MaxUsernameLength = 104;
    public const int MaxDomainLength = 255;
    public const int MaxPasswordLength = 256;

    /// <summary>
    /// The key is the prefix followed by the raw client id, so client "c1" gives "invacct.c1".
    /// </summary>
    public static string SettingKey(string clientId) => SettingPrefix + clientId;

    /// <summary>OS 凭据管理器里这份账号对应的条目名。稳定，换机 / 重启 / 应用升级后仍能取回同一份账号。</summary>
    public static string SecretLabel(string clientId) => "invacct|" + clientId;

    public string ClientId { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Domain { get; set; }
    public bool Https { get; set; }
    public bool HasPassword { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>组装 WinRM 认证链真正收到的账号形态。历史数据可以把域和用户名拆开保存，
    /// 因此调用点不能各自决定形态。用户名已带域分隔符时不再追加域前缀。</summary>
    public string Account => AccountOf(Username, Domain);

    /// <summary>
    /// The trimmed domain is added only when it is non-blank and the user has no backslash or at
    /// sign. For example, (" bob ", "CORP") gives "CORP\bob", while ("bob@corp", "CORP") gives
    /// "bob@corp".
    /// </summary>
    public static string AccountOf(string user, string? domain)
        => !string.IsNullOrWhiteSpace(domain) && !user.Contains('\\') && !user.Contains('@')
            ? domain.Trim() + "\\" + user.Trim()
            : user.Trim();
}

/// <summary>存储用的内部 JSON，含加密后的密码。响应只返回 <see cref="InventoryAccount"/>。</summary>
public sealed class InventoryAccountRecord
{
    public string Username { get; set; } = "";
    public string? Domain { get; set; }
    public bool Https { get; set; }
    public string? PasswordEnc { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static InventoryAccountRecord? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var v = JsonSerializer.Deserialize<InventoryAccountRecord>(json, Json);
            // A JSON null literal, or a record with a missing or empty username, returns null.
            // Blank or malformed input returns null too.
            return v is { Username.Length: > 0 } ? v : null;
        }
        catch (JsonException) { return null; }
    }

    public InventoryAccount ToPublic(string clientId) => new()
    {
        ClientId = clientId,
        Username = Username,
        Domain = Domain,
        Https = Https,
        HasPassword = !string.IsNullOrEmpty(PasswordEnc),
        UpdatedAt = UpdatedAt,
        UpdatedBy = UpdatedBy,
    };
}

public sealed class InventoryAccountTest
{
    public bool Ok { get; set; }
    public string Text { get; set; } = "";
    /// <summary>远端会话不是管理员时为 true。</summary>
    public bool AdminWarning { get; set; }
    public string? User { get; set; }
    public string? Computer { get; set; }
    public string? PsVersion { get; set; }
}
