namespace Shared.Events;

/// <summary>
/// Sent by the hub when moderation flags the message with this id.
/// </summary>
public class MessageModerated
{
    public string MessageV2Id { get; set; } = "";
}
