using System.Collections.Generic;

namespace RDPConnManager.Models;

/// <summary>
/// 群聊系统事件的 JSON 编码。
///
/// <para>设计要点：</para>
/// <list type="bullet">
///   <item>存在 <c>group_chat_message.text</c> 里（不能新增列）作为 <c>is_system = 1</c> 行的
///         正文；客户端 <c>chatBubbleText</c> 在 <c>is_system == 1</c> 时按本类型解析并渲染成
///         居中灰字（"admin 创建了群聊" / "admin 添加了 carl" 等）。</item>
///   <item>字段全部 OPTIONAL（除 <c>event</c>），让服务端按场景填，老客户端按"看 <c>event</c>
///         拼文案"处理，新字段加进来也不会破坏向前兼容。</item>
///   <item>UTF‑8 直接写入 text。</item>
/// </list>
///
/// <para>使用原则：</para>
/// <list type="bullet">
///   <item>服务端只用本类型的 <see cref="Events"/> 常量去构造 event 字段值，避免拼字符串。</item>
///   <item>客户端/Web 都按相同字典把 event 翻译成 i18n 文案，不存文案本身进 JSON
///         （否则改一次文案要重启服务端）。</item>
/// </list>
/// </summary>
public sealed record GroupChatSystemEvent(
    string Event,
    string By,
    List<string>? Users = null,
    string? Text = null)
{
    // 不暴露"Empty"语义：构造时至少要有 event 和 by，否则调用方根本不该发系统消息。
    // 序列化选项：Users / Text 可能为 null，为 null 时不写出。
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>序列化为 <c>group_chat_message.text</c> 的 JSON 正文。</summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// 反序列化为本类型；输入为空 / 不是合法 JSON 时返回 null，
    /// 让上层（客户端 chatItems，服务端 list pipe）走"按纯文本渲染"兜底。
    /// </summary>
    public static GroupChatSystemEvent? Parse(string? json)
    {
        // Empty or whitespace-only input returns null before the parser runs, so callers fall back
        // to rendering the row as plain text instead of catching an exception.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Web defaults make property names camelCase and matching case-insensitive, so
            // "event", "by", "users" and "text" bind to the positional parameters; a JSON null
            // still deserializes to a non-null instance.
            return System.Text.Json.JsonSerializer.Deserialize<GroupChatSystemEvent>(json, Options);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException is swallowed; any other exception still propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// <c>event</c> 字段允许取值；客户端扩展只能往前追加、绝不可改名，否则老 JSON 行会
    /// 被误判。如果 i18n 文案要再细分（例如同名事件不同变体），靠 <c>users</c> / <c>text</c>
    /// 补足，而不是在 event 上再开一层命名空间。
    /// </summary>
    public static class Events
    {
        /// <summary>
        /// These strings are persisted inside stored message rows, so changing a value makes
        /// existing rows decode to an unknown event.
        /// </summary>
        public const string Created = "created";
        public const string Added = "added";
        public const string Removed = "removed";
        public const string Left = "left";
        public const string Renamed = "renamed";
        public const string Owner = "owner";
        /// <summary>
        /// The constant name and its stored value differ ("admin" versus MadeAdmin); readers match
        /// on the value.
        /// </summary>
        public const string MadeAdmin = "admin";
        public const string RevokedAdmin = "unadmin";
    }
}
