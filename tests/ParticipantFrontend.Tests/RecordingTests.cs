/*
 * Checks that the session page drives the shared recording script only when a session is flagged
 * for recording, and that the .NET references it hands to script stop working once the page's
 * components are disposed. The first test plays a one-reply interview to completion, keeps only
 * the interop calls in the session script namespace and checks their order: initialize first, an
 * update for the closing prompt, dispose last. The second test disposes the rendered components
 * and then dereferences each handed-out reference.
 */
using Microsoft.JSInterop;
using ParticipantFrontend.Components;
using Shared.API.Participant.Session.ResponseBlocks;
using Shared.Enums;

namespace ParticipantFrontend.Tests;

public class RecordingTests : AppTestContext
{
    /// <summary>
    /// Reads a property by name from the first argument of an interop call through reflection; a
    /// name the object lacks makes GetProperty return null, so the call throws instead of yielding
    /// null.
    /// </summary>
    private static object? Argument(JSRuntimeInvocation invocation, string name) =>
        invocation.Arguments[0]!.GetType().GetProperty(name)!.GetValue(invocation.Arguments[0]);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void The_session_is_recorded_only_when_it_should_be(bool shouldRecord)
    {
        Backend.Respond = _ => FakeBackend.Blocks(new ReplyResponseBlock
        {
            NextMessage = Message("end", Sender.System, "Thank you."),
            InterviewStatus = InterviewStatus.Completed,
            RedirectUrl = "http://redirect.test/done"
        });
        var session = NewSession();
        session.ShouldRecordSession = shouldRecord;
        var page = RenderSession(session);

        Answer(page, "Tea");
        // Waiting for the closing message means every interop call caused by the completing reply
        // has been made before the invocations are inspected.
        page.WaitForAssertion(() => Assert.Equal("end", session.Messages.Last().MessageV2Id));

        var calls = JSInterop.Invocations.Where(i => i.Identifier.StartsWith("CR_Engage_Shared.session.")).ToList();
        if (!shouldRecord)
        {
            Assert.Empty(calls);
            return;
        }
        var initialize = calls.First();
        Assert.Equal("CR_Engage_Shared.session.initialize", initialize.Identifier);
        // The expected values line up with the property names in order: sessionId is s1, projectId
        // is demo, hubUrl is HubAddress.
        Assert.Equal(["s1", "demo", HubAddress], new[] { "sessionId", "projectId", "hubUrl" }.Select(n => Argument(initialize, n)));
        Assert.Contains(calls, c => c.Identifier == "CR_Engage_Shared.session.updateSession" && (string?)Argument(c, "promptId") == "prompt-end");
        Assert.Equal("CR_Engage_Shared.session.dispose", calls.Last().Identifier);
    }

    [Fact]
    public async Task The_references_handed_to_script_are_released_when_the_page_goes()
    {
        var page = ChooseSpeech("prompt", record: true);
        page.WaitForAssertion(() => JSInterop.VerifyInvoke("CR_Engage_Shared.getPermissionStatus"));

        await DisposeComponentsAsync();

        // One reference travels inside the initialize argument object and the other as the second
        // positional argument of the permission check.
        var references = new[]
        {
            Argument(JSInterop.VerifyInvoke("CR_Engage_Shared.session.initialize"), "instance"),
            JSInterop.VerifyInvoke("CR_Engage_Shared.getPermissionStatus").Arguments[1]
        };
        // A disposed DotNetObjectReference throws ObjectDisposedException when Value is read, so
        // each reference must have been disposed when the page went.
        Assert.All(references, r => Assert.Throws<ObjectDisposedException>(() => ((DotNetObjectReference<Session>)r!).Value));
    }
}
