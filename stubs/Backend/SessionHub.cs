// Stand-in for the real backend (an AI interviewer, not available here): live updates and session recording.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace Backend;

public class SessionHub(Store store, ILogger<SessionHub> logger) : Hub
{
    /// <summary>
    /// The group named by the session id receives the session's events, such as "SignalMessageModerated".
    /// </summary>
    public Task SubscribeToSession(string sessionId) => Groups.AddToGroupAsync(Context.ConnectionId, sessionId);

    public void RecordSessionEvents(string sessionId, string promptId, List<JsonElement> events)
    {
        lock (store.Gate)
        {
            var session = store.Sessions.GetValueOrDefault(sessionId) ?? throw new HubException($"No session has the id '{sessionId}'.");
            session.Recordings.Add((promptId, events));
        }
        logger.LogInformation("Recorded {Count} events for session {SessionId} under prompt {PromptId}", events.Count, sessionId, promptId);
    }
}
