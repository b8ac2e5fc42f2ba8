using System.Text.Json.Serialization;
using Shared.Enums;
using Shared.ViewModels.Message;

namespace Shared.API.Participant.Session.ResponseBlocks;

/// <summary>
/// One block of a streamed answer. The discriminator keeps each block's own type through JSON.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(MessageChunkResponseBlock), "chunk")]
[JsonDerivedType(typeof(ReplyResponseBlock), "reply")]
[JsonDerivedType(typeof(ClarifyResponseBlock), "clarify")]
[JsonDerivedType(typeof(ContentFilterBlock), "contentFilter")]
[JsonDerivedType(typeof(ErrorHasOccuredResponseBlock), "error")]
public interface IResponseBlock { }

/// <summary>
/// A piece of the interviewer's next message as it is written.
/// </summary>
public class MessageChunkResponseBlock : IResponseBlock
{
    public string Chunk { get; set; } = "";
}

public class ReplyResponseBlock : IResponseBlock
{
    public MessageV2ViewModel NextMessage { get; set; } = new();
    public MessageV2ViewModel? AcceptedMessage { get; set; }
    public double ProgressPercent { get; set; }
    public double EngagementScore { get; set; }
    public InterviewStatus InterviewStatus { get; set; }
    public string? RedirectUrl { get; set; }
}

public class ClarifyResponseBlock : IResponseBlock
{
    public MessageV2ViewModel NextMessage { get; set; } = new();
    public MessageV2ViewModel? AcceptedMessage { get; set; }
}

/// <summary>
/// The content filter stopped the interview.
/// </summary>
public class ContentFilterBlock : IResponseBlock { }

public class ErrorHasOccuredResponseBlock : IResponseBlock { }
