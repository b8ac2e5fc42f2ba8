/*
 * Tests the interview session page against a fake backend that answers with a sequence of response
 * blocks. Each test sets Backend.Respond, renders a new session, answers through the page and
 * waits for the resulting messages or notices, then checks the requests the backend recorded. They
 * cover streamed replies, clarifications, error blocks and failed HTTP calls with retry, a
 * content-filter stop, the redirect on completion, input checks that block sending, and the colour
 * bands of the engagement score.
 */
using System.Net;
using Bunit.TestDoubles;
using Microsoft.Extensions.DependencyInjection;
using ParticipantFrontend.Components;
using Shared.API.Participant.Session.ResponseBlocks;
using Shared.Enums;

namespace ParticipantFrontend.Tests;

public class SessionTests : AppTestContext
{
    /// <summary>
    /// Accepts the participant's answer as a1 and asks q2; a redirect address is set only when the
    /// status is Completed, which the redirect test relies on.
    /// </summary>
    private static ReplyResponseBlock NextQuestion(InterviewStatus status = InterviewStatus.Open) => new()
    {
        AcceptedMessage = Message("a1", Sender.Participant, "Tea, always"),
        NextMessage = Message("q2", Sender.System, "Why tea?"),
        ProgressPercent = 50,
        EngagementScore = 80,
        InterviewStatus = status,
        RedirectUrl = status == InterviewStatus.Completed ? "http://redirect.test/done" : null
    };

    [Fact]
    public void A_reply_streams_in_and_replaces_the_tentative_message()
    {
        // The streamed chunk arrives before the final block, so the expected three messages show
        // the streamed text does not remain as a message of its own.
        Backend.Respond = _ => FakeBackend.Blocks(new MessageChunkResponseBlock { Chunk = "Why " }, NextQuestion());
        var session = NewSession();
        var page = RenderSession(session);

        // Picking the first option is what puts the choice tea into the request body checked
        // below.
        page.FindAll(".option-button")[0].Click();
        Answer(page, "Tea, always");

        page.WaitForAssertion(() => Assert.Equal(["q1", "a1", "q2"], session.Messages.Select(m => m.MessageV2Id)));
        Assert.Contains("Why tea?", page.Find("._q2").TextContent);
        Assert.Contains("50%", page.Find(".participant-progress-bar").TextContent);
        Assert.Equal(80, page.FindComponent<EngagementScore>().Instance.Score);
        // Assert.Single both proves exactly one request was sent and hands back that request with
        // its body.
        var (request, body) = Assert.Single(Backend.Requests);
        Assert.EndsWith("/api/session/s1/reply", request.RequestUri!.AbsolutePath);
        // The substring match depends on the serialized property order: text, then choices, then
        // previousMessageId.
        Assert.Contains("\"text\":\"Tea, always\",\"choices\":[\"tea\"],\"previousMessageId\":\"q1\"", body);
    }

    [Fact]
    public void A_clarification_comes_back_as_the_next_message()
    {
        Backend.Respond = _ => FakeBackend.Blocks(new ClarifyResponseBlock
        {
            AcceptedMessage = Message("c1", Sender.Participant, "Which drinks?"),
            NextMessage = Message("q1c", Sender.System, "Tea or coffee, for example.")
        });
        var session = NewSession();
        var page = RenderSession(session);

        // Answering through the clarify button sends the text to the clarify endpoint instead of
        // the reply endpoint.
        Answer(page, "Which drinks?", ".clarify-button");

        page.WaitForAssertion(() => Assert.Equal(["q1", "c1", "q1c"], session.Messages.Select(m => m.MessageV2Id)));
        Assert.EndsWith("/api/session/s1/clarify", Backend.Requests.Single().Request.RequestUri!.AbsolutePath);
        Assert.Contains("Tea or coffee, for example.", page.Markup);
    }

    [Fact]
    public void An_error_shows_the_notice_and_retry_sends_the_reply_again()
    {
        Backend.Respond = _ => FakeBackend.Blocks(new ErrorHasOccuredResponseBlock());
        var session = NewSession();
        var page = RenderSession(session);

        Answer(page, "Tea");
        page.WaitForAssertion(() => page.Find(".reply-error"));
        // After the error block only the opening question is in the list, so the participant's
        // answer was not added.
        Assert.Single(session.Messages);

        // The response is swapped before retrying so the second request gets a successful reply.
        Backend.Respond = _ => FakeBackend.Blocks(NextQuestion());
        page.Find(".retry-button").Click();

        page.WaitForAssertion(() => Assert.Equal(3, session.Messages.Count));
        Assert.Empty(page.FindAll(".reply-error"));
        // The retry sends a body identical to the failed request.
        Assert.Equal(Backend.Requests[0].Body, Backend.Requests[1].Body);
    }

    [Fact]
    public void A_failed_request_can_be_retried_too()
    {
        // A 500 status with a plain body, not an error block, must also show the retry notice.
        Backend.Respond = _ => new(HttpStatusCode.InternalServerError) { Content = new StringContent("down") };
        var session = NewSession();
        var page = RenderSession(session);

        Answer(page, "Which drinks?", ".clarify-button");
        page.WaitForAssertion(() => page.Find(".reply-error"));

        Backend.Respond = _ => FakeBackend.Blocks(new ClarifyResponseBlock { NextMessage = Message("q1c", Sender.System, "Tea or coffee.") });
        page.Find(".retry-button").Click();

        page.WaitForAssertion(() => Assert.Equal("q1c", session.Messages.Last().MessageV2Id));
        // Both the failed request and its retry go to clarify, so retrying keeps the kind of
        // request that failed.
        Assert.All(Backend.Requests, r => Assert.EndsWith("/clarify", r.Request.RequestUri!.AbsolutePath));
    }

    [Fact]
    public void A_content_filter_stop_ends_the_interview_with_a_notice()
    {
        Backend.Respond = _ => FakeBackend.Blocks(new MessageChunkResponseBlock { Chunk = "Wh" }, new ContentFilterBlock());
        var page = RenderSession(NewSession());

        Answer(page, "Something filtered");

        page.WaitForAssertion(() => page.Find(".end-of-interview"));
        Assert.Empty(page.FindAll("textarea.reply-text"));
        // The partial chunk Wh is dropped and the reply box is removed once the filter block ends
        // the interview.
        Assert.Empty(page.FindAll(".incoming-message"));
    }

    [Fact]
    public void A_completing_reply_sends_the_participant_to_the_redirect_address()
    {
        Backend.Respond = _ => FakeBackend.Blocks(NextQuestion(InterviewStatus.Completed));
        var page = RenderSession(NewSession());

        Answer(page, "Tea");

        page.WaitForAssertion(() => Assert.Equal("http://redirect.test/done",
            Services.GetRequiredService<BunitNavigationManager>().History.First().Uri));
    }

    /// <summary>
    /// One case sends whitespace only with no option chosen; the other sends text while an option
    /// is required but none is chosen. Neither reaches the backend.
    /// </summary>
    [Theory]
    [InlineData(false, "  ", "Type an answer or choose an option.")]
    [InlineData(true, "Tea", "Choose one of the options.")]
    public void A_reply_without_what_it_needs_is_not_sent(bool requiredOptions, string text, string reason)
    {
        var page = RenderSession(NewSession(requiredOptions));

        Answer(page, text);

        Assert.Equal(reason, page.Find(".input-error").TextContent);
        Assert.Empty(Backend.Requests);
    }

    /// <summary>
    /// The 49.9 and 50 cases pin the boundary between the red and amber bands; 80 falls in the
    /// green band.
    /// </summary>
    [Theory]
    [InlineData(49.9, "#F5222D", "exclamation-triangle")]
    [InlineData(50, "#FAAD14", "info-circle")]
    [InlineData(80, "#49AA19", "check-circle")]
    public void Each_engagement_band_has_its_colour_and_icon(double score, string color, string icon)
    {
        var engagement = Render<EngagementScore>(p => p.Add(x => x.Score, score));

        Assert.Equal("color:" + color, engagement.Find("span[style]").GetAttribute("style"));
        Assert.NotNull(engagement.Find("i.fa-" + icon));
    }
}
