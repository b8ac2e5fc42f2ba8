// Stand-in for the real backend (an AI interviewer, not available here): sample projects and in-memory sessions.
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Enums;
using Shared.ViewModels;
using Shared.ViewModels.Message;
using Shared.ViewModels.Session;

namespace Backend;

public class Question
{
    public string Text { get; init; } = "";
    public string? Clarification { get; init; }
    public List<OptionViewModel> Options { get; init; } = [];
    /// <summary>
    /// Whether one of the options must be chosen.
    /// </summary>
    public bool RequiredOptions { get; init; }
}

public class Project
{
    public string Id { get; init; } = "";
    public List<Question> Questions { get; init; } = [];
    public string RedirectUrl { get; init; } = "";
    public int MaxSessions { get; init; }
    public bool CanChooseSpeech { get; init; }
    public bool? SpeechModeEnabled { get; init; }
    public bool ShowEngagementScore { get; init; }
    public bool RecordSessions { get; init; }
    public SystemInterviewMode InterviewMode { get; init; }
    public UiCustomization? Customization { get; init; }
    public List<string> FlagReasons { get; init; } = [];
    public List<string> ModeratedWords { get; init; } = [];
    public List<string> ContentFilterWords { get; init; } = [];
    /// <summary>
    /// Entries so far plus the participants that took a place; the project is full at MaxSessions.
    /// </summary>
    [JsonIgnore] public int Entered { get; set; }
    [JsonIgnore] public HashSet<string> Takers { get; } = [];
    [JsonIgnore] public bool IsFull => Entered + Takers.Count >= MaxSessions;
}

public class SessionState(Project project, SessionViewModel view, string queryString, string referrer)
{
    public Project Project { get; } = project;
    /// <summary>
    /// The session as the app sees it; its Messages hold every message sent, which is how a message id
    /// leads back to its session.
    /// </summary>
    public SessionViewModel View { get; } = view;
    public string QueryString { get; } = queryString;
    public string Referrer { get; } = referrer;
    /// <summary>
    /// One text per answered question, so its count is the index of the current question.
    /// </summary>
    public List<string> Answers { get; } = [];
    public bool RetryPending { get; set; }
    public List<(string PromptId, List<JsonElement> Events)> Recordings { get; } = [];
    public Question? Current => Answers.Count < Project.Questions.Count ? Project.Questions[Answers.Count] : null;
}

/// <summary>
/// All state lives here; callers hold Gate while reading or changing it.
/// </summary>
public class Store
{
    public object Gate { get; } = new();
    public Dictionary<string, Project> Projects { get; }
    public Dictionary<string, SessionState> Sessions { get; } = [];

    public Store()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
        options.Converters.Add(new JsonStringEnumConverter());
        var projects = JsonSerializer.Deserialize<List<Project>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "projects.json")), options)!;
        Projects = projects.ToDictionary(p => p.Id);
    }

    public SessionState? FindByMessage(string messageId) =>
        Sessions.Values.FirstOrDefault(s => s.View.Messages.Any(m => m.MessageV2Id == messageId));
}
