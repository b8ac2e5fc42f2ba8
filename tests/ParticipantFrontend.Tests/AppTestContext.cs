using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AntDesign;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ParticipantFrontend.Clients;
using ParticipantFrontend.Components;
using Shared.API.Participant.Session.ResponseBlocks;
using Shared.Enums;
using Shared.ViewModels.Message;
using Shared.ViewModels.Session;
using SharedFrontend.InternalAPI;

namespace ParticipantFrontend.Tests;

/// <summary>
/// Answers the app's HTTP calls in place of the backend and keeps what it was sent.
/// </summary>
public class FakeBackend : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();
    public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } = _ => Json(new { });

    public static HttpResponseMessage Json(object value) => new(HttpStatusCode.OK) { Content = JsonContent.Create(value) };
    public static HttpResponseMessage Blocks(params IResponseBlock[] blocks) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(blocks, JsonSerializerOptions.Web)) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        return Respond(request);
    }
}

/// <summary>
/// The app's services as Program.cs joins them, over the fake backend, with a hub connection that is
/// never started and JS interop in loose mode.
/// </summary>
public abstract class AppTestContext : BunitContext
{
    protected const string HubAddress = "http://backend.test/hub";
    protected readonly FakeBackend Backend = new();
    protected readonly HubConnection Hub = new HubConnectionBuilder().WithUrl(HubAddress).Build();

    protected AppTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // AntDesign's Alert measures itself after rendering.
        JSInterop.Setup<AntDesign.JsInterop.HtmlElement>(_ => true).SetResult(new());
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["HubConnection"] = HubAddress }).Build());
        Services.AddSingleton<IAPIClient>(new APIClient(new HttpClient(Backend) { BaseAddress = new Uri("http://backend.test/api/") }));
        Services.AddSingleton<ISessionClient, SessionClient>();
        Services.AddSingleton<IMediaClient, MediaClient>();
        Services.AddAntDesign();
    }

    protected static MessageV2ViewModel Message(string id, Sender sender, string text, bool requiredOptions = false) => new()
    {
        MessageV2Id = id,
        PromptId = "prompt-" + id,
        Sender = sender,
        Text = text,
        Options = [new() { OptionId = "tea", Text = "Tea" }, new() { OptionId = "coffee", Text = "Coffee" }],
        ChoosableOptions = sender == Sender.System,
        RequiredOptions = requiredOptions,
        FlagInfo = new() { Reasons = ["abuse"] }
    };

    protected static SessionViewModel NewSession(bool requiredOptions = false) => new()
    {
        SessionId = "s1",
        ProjectId = "demo",
        Messages = [Message("q1", Sender.System, "What do you drink?", requiredOptions)],
        SpeechModeEnabled = false,
        ShowEngagementScore = true
    };

    protected IRenderedComponent<Session> RenderSession(SessionViewModel session) =>
        Render<Session>(p => p.Add(x => x.ViewModel, session).Add(x => x.Customization, null!).AddCascadingValue(Hub));

    /// <summary>
    /// Types the text in the reply box and presses the button with the given class.
    /// </summary>
    protected static void Answer(IRenderedComponent<Session> session, string text, string button = ".send-button")
    {
        session.Find("textarea.reply-text").Input(text);
        session.Find(button).Click();
    }

    /// <summary>
    /// Renders an undecided session and presses Speak, then OK, with the microphone in the given state.
    /// </summary>
    protected IRenderedComponent<Session> ChooseSpeech(string permission, bool record = false)
    {
        JSInterop.Setup<string>("CR_Engage_Shared.getPermissionStatus", _ => true).SetResult(permission);
        var session = NewSession();
        session.CanChooseSpeech = true;
        session.SpeechModeEnabled = null;
        session.ShouldRecordSession = record;
        var page = RenderSession(session);

        page.Find(".choose-speech-mode-button").Click();
        page.Find(".ant-modal-footer .ant-btn-primary").Click();
        return page;
    }
}
