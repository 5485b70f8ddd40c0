/*
 * Holds one chat or system message: channel, sender names, text and a timestamp string.
 */
namespace Client;

public class ChatMessage
{
    /// <summary>频道显示名。</summary>
    public string Channel { get; set; } = "";
    /// <summary>发言者名字；空表示系统/非聊天消息。</summary>
    public string Sender { get; set; } = "";
    /// <summary>发言者真实名字。</summary>
    public string RealSender { get; set; } = "";
    public string Text { get; set; } = "";
    public string Timestamp { get; set; } = "";
}
