/*
 * Tests the speech choice and playback controls of the session page. ChooseSpeech is given the
 * microphone permission state: when it is granted, the backend is told once and the chooser
 * closes, while before permission is given, the page asks for it through script and sends nothing.
 * The last test toggles pause and resume on a spoken message.
 */
using Microsoft.AspNetCore.Components.Web;
using ParticipantFrontend.Components;

namespace ParticipantFrontend.Tests;

public class SpeechTests : AppTestContext
{
    [Fact]
    public void Speaking_with_the_microphone_allowed_tells_the_backend_once_and_closes_the_chooser()
    {
        var page = ChooseSpeech("granted");

        page.WaitForAssertion(() => Assert.NotEmpty(page.FindComponents<SessionMessages>()));
        // The predicate form of Assert.Single fails if the speech request was sent zero or several
        // times.
        var (_, body) = Assert.Single(Backend.Requests, r => r.Request.RequestUri!.AbsolutePath == "/api/session/s1/speech");
        Assert.Contains("\"enableSpeech\":true", body);
    }

    [Fact]
    public void Speaking_before_the_microphone_is_allowed_asks_for_it_and_sends_nothing()
    {
        var page = ChooseSpeech("prompt");

        page.WaitForAssertion(() => JSInterop.VerifyInvoke("interview_gpt.requestAudioPermission"));
        Assert.Empty(Backend.Requests);
        // No SessionMessages component means the chooser is still shown.
        Assert.Empty(page.FindComponents<SessionMessages>());
    }

    [Fact]
    public void The_pause_button_pauses_and_resumes_the_spoken_message()
    {
        var session = NewSession();
        // Both flags are set before rendering so the page opens directly in spoken playback with
        // the local service.
        session.SpeechModeEnabled = true;
        session.UseLocalSpeechService = true;
        var page = RenderSession(session);
        page.WaitForAssertion(() => page.Find(".done-button"));

        // The icon switching from pause to play shows the paused state; clicking the play icon
        // then reverses it.
        page.Find("i.fa-circle-pause").ParentElement!.Click();
        page.WaitForAssertion(() => page.Find("i.fa-circle-play"));
        JSInterop.VerifyInvoke("interview_gpt.pause");

        page.Find("i.fa-circle-play").ParentElement!.Click();
        page.WaitForAssertion(() => page.Find("i.fa-circle-pause"));
        JSInterop.VerifyInvoke("interview_gpt.resume");
    }
}
