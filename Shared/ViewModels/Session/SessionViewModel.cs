using Shared.Enums;
using Shared.ViewModels.Message;

namespace Shared.ViewModels.Session;

public class SessionViewModel
{
    public string SessionId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public List<MessageV2ViewModel> Messages { get; set; } = new();
    /// <summary>
    /// Null until the participant has chosen between speech and text.
    /// </summary>
    public bool? SpeechModeEnabled { get; set; }
    public bool CanChooseSpeech { get; set; }
    public bool UseLocalSpeechService { get; set; }
    public bool? ShouldRecordSession { get; set; }
    public SystemInterviewMode SystemInterviewMode { get; set; }
    public InterviewStatus InterviewStatus { get; set; }
    /// <summary>
    /// Set only once the interview has ended.
    /// </summary>
    public string? RedirectUrl { get; set; }
    public bool ShowEngagementScore { get; set; }
    public double EngagementScore { get; set; }
    public double ProgressPercent { get; set; }
}
