/*
 * Data shapes for one conversation message: its sender, text and conversation part, the options it
 * offers, and the reasons it was flagged.
 */
using Shared.Enums;

namespace Shared.ViewModels.Message;

public class MessageV2ViewModel
{
    public string MessageV2Id { get; set; } = "";
    public string? PromptId { get; set; }
    public Sender Sender { get; set; }
    public string Text { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public ConversationPart ConversationPart { get; set; }
    public List<OptionViewModel> Options { get; set; } = new();
    /// <summary>
    /// Whether one of this message's options can be chosen, and whether one must be.
    /// </summary>
    public bool ChoosableOptions { get; set; }
    public bool RequiredOptions { get; set; }
    public FlagInfo FlagInfo { get; set; } = new();
    /// <summary>
    /// Marks the end-of-interview notice; SessionMessages shows a fixed alert in place of its text
    /// and offers no reply box under it.
    /// </summary>
    public bool IsEndOfInterviewFoundMessage { get; set; }
}

public class OptionViewModel
{
    public string OptionId { get; set; } = "";
    public string Text { get; set; } = "";
}

public class FlagInfo
{
    public List<string> Reasons { get; set; } = new();
}
