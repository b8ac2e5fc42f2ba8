// Stand-in for the real backend (an AI interviewer, not available here): hosts the app and answers its API and hub.
using Backend;
using Microsoft.AspNetCore.SignalR;
using Shared.API;
using Shared.API.Participant.Session;
using Shared.API.Speech;
using Shared.Events;
using Shared.ViewModels;
using Shared.ViewModels.Session;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
builder.Services.AddSignalR();

var app = builder.Build();
var store = app.Services.GetRequiredService<Store>();
var hub = app.Services.GetRequiredService<IHubContext<SessionHub>>();

app.UseBlazorFrameworkFiles();
app.UseStaticFiles();

var api = app.MapGroup("/api");
api.MapMedia();

api.MapPost("session/{projectId}/enter", (string projectId, CreateSessionRequest request) =>
{
    lock (store.Gate)
    {
        if (!store.Projects.TryGetValue(projectId, out var project))
            return Results.Text($"No project has the id '{projectId}'.", statusCode: 404);
        var customization = project.Customization;
        if (project.IsFull)
            return Results.Ok(new CreateSessionResponse { Status = CreateSessionStatus.MaxSessionsReached, CustomizationLight = customization });

        project.Entered++;
        var view = new SessionViewModel
        {
            SessionId = Guid.NewGuid().ToString("N"),
            ProjectId = project.Id,
            SpeechModeEnabled = project.SpeechModeEnabled,
            CanChooseSpeech = project.CanChooseSpeech,
            ShouldRecordSession = request.TrackSession ?? project.RecordSessions,
            SystemInterviewMode = project.InterviewMode,
            ShowEngagementScore = project.ShowEngagementScore
        };
        var session = new SessionState(project, view, request.EntryURLQueryString, request.ReferrerURL);
        Interview.Ask(session);
        store.Sessions[view.SessionId] = session;
        return Results.Ok(new CreateSessionResponse { Status = CreateSessionStatus.Created, Session = view, CustomizationLight = customization });
    }
});

api.MapPost("session/{projectId}/{supplierParticipantId}/take", (string projectId, string supplierParticipantId) =>
{
    lock (store.Gate)
    {
        if (!store.Projects.TryGetValue(projectId, out var project))
            return Results.Text($"No project has the id '{projectId}'.", statusCode: 404);
        if (!project.Takers.Contains(supplierParticipantId))
        {
            if (project.IsFull)
                return Results.Text($"No place is left in project '{projectId}'.", statusCode: 409);
            project.Takers.Add(supplierParticipantId);
        }
        return Results.Ok(new TakeSessionResponse());
    }
});

api.MapPost("session/{sessionId}/reply", (string sessionId, ReplyRequest request, HttpContext context) =>
    WithSession(context, sessionId, session => Interview.Reply(session, request, messageId => async () =>
    {
        // Late enough for the app to have handled the block the stream ended with.
        await Task.Delay(500);
        await hub.Clients.Group(sessionId).SendAsync("SignalMessageModerated", new MessageModerated { MessageV2Id = messageId });
    })));

api.MapPost("session/{messageId}/regenerateLastResearcher", (string messageId, HttpContext context) =>
    Guarded(context, () => store.FindByMessage(messageId), $"No message has the id '{messageId}'.",
        session => Interview.Regenerate(session, messageId)));

api.MapPost("session/{sessionId}/clarify", (string sessionId, ClarifyRequest request, HttpContext context) =>
    WithSession(context, sessionId, session => Interview.Clarify(session, request)));

api.MapPost("session/{sessionId}/speech", (string sessionId, ChooseSpeechInterviewModeRequest request, HttpContext context) =>
    WithSession(context, sessionId, session =>
    {
        session.View.SpeechModeEnabled = request.EnableSpeech;
        return Results.Ok(new EmptyResponse());
    }));

api.MapGet("session/{sessionId}/{promptId}/participantPercentageCompletion", (string sessionId, string promptId, HttpContext context) =>
    WithSession(context, sessionId, session =>
        Interview.Percent(session, promptId) is int percent
            ? Results.Ok(percent)
            : Results.Text($"No prompt has the id '{promptId}'.", statusCode: 404)));

app.MapHub<SessionHub>("/hub");
app.MapFallbackToFile("index.html");
app.Run();

IResult WithSession(HttpContext context, string sessionId, Func<SessionState, IResult> act) =>
    Guarded(context, () => store.Sessions.GetValueOrDefault(sessionId), $"No session has the id '{sessionId}'.", act);

/// <summary>
/// Finds the session and acts on it under the store's gate: 404 when there is none, 401 unless the
/// Anonymous-Id header names it.
/// </summary>
IResult Guarded(HttpContext context, Func<SessionState?> find, string missing, Func<SessionState, IResult> act)
{
    lock (store.Gate)
    {
        var session = find();
        if (session is null)
            return Results.Text(missing, statusCode: 404);
        if (context.Request.Headers["Anonymous-Id"] != session.View.SessionId)
            return Results.Text("The Anonymous-Id header does not name this session.", statusCode: 401);
        return act(session);
    }
}
