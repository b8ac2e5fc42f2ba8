using Shared.ViewModels;
using Shared.ViewModels.Session;

namespace Shared.API.Participant.Session;

public class CreateSessionRequest
{
    public string EntryURLQueryString { get; set; } = "";
    public string ReferrerURL { get; set; } = "";
    /// <summary>
    /// Null leaves recording to the project's own setting.
    /// </summary>
    public bool? TrackSession { get; set; }
}

public enum CreateSessionStatus
{
    Created,
    MaxSessionsReached
}

/// <summary>
/// Session is null when the project has no place left; the customization comes either way.
/// </summary>
public class CreateSessionResponse
{
    public SessionViewModel? Session { get; set; }
    public UiCustomization? CustomizationLight { get; set; }
    public CreateSessionStatus Status { get; set; }
}

public class TakeSessionResponse { }

public class ReplyRequest
{
    public string? Text { get; set; }
    /// <summary>
    /// The ids of the chosen options; empty, never null, when nothing was chosen.
    /// </summary>
    public List<string> Choices { get; set; } = new();
    public string? PreviousMessageId { get; set; }
}

public class ClarifyRequest
{
    public string Text { get; set; } = "";
}
