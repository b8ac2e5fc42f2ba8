/*
 * Tests the page that opens a session for project "demo". Each test navigates to /demo with an
 * optional query, answers the referrer lookup through a stubbed JS eval, scripts FakeBackend's
 * answer to the enter call and renders Pages.Index. The cases are a created session, a full
 * project and an HTTP error; each checks what the page shows, and the first also checks what the
 * enter request carried.
 */
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Shared.API.Participant.Session;
using Shared.Enums;
using Shared.ViewModels.Session;

namespace ParticipantFrontend.Tests;

public class IndexTests : AppTestContext
{
    private IRenderedComponent<Pages.Index> RenderIndex(string query = "")
    {
        // This setup matches only an eval call whose argument is "document.referrer"; other JS
        // calls fall to the loose mode that AppTestContext sets.
        JSInterop.Setup<string>("eval", "document.referrer").SetResult("http://referrer.test/");
        // Navigating first gives the page a current address that carries the query, which the page
        // then sends as the entry query string.
        Services.GetRequiredService<NavigationManager>().NavigateTo("/demo" + query);
        return Render<Pages.Index>(p => p.Add(x => x.ProjectId, "demo").AddCascadingValue(Hub));
    }

    [Fact]
    public void A_created_session_shows_the_interview_and_the_request_carries_the_entry()
    {
        Backend.Respond = _ => FakeBackend.Json(new CreateSessionResponse { Session = NewSession(), Status = CreateSessionStatus.Created });

        var page = RenderIndex("?cr_engage_record_session=true&source=mail");

        // WaitForAssertion retries until the asynchronous enter call has finished and the page has
        // rendered again; the test expects the message q1 under the class "_q1".
        page.WaitForAssertion(() => Assert.Contains("What do you drink?", page.Find("._q1").TextContent));
        var (request, body) = Assert.Single(Backend.Requests);
        Assert.EndsWith("/api/session/demo/enter", request.RequestUri!.AbsolutePath);
        Assert.Contains("\"entryURLQueryString\":\"cr_engage_record_session=true\\u0026source=mail\"", body);
        Assert.Contains("\"referrerURL\":\"http://referrer.test/\"", body);
        // The test expects trackSession to follow cr_engage_record_session=true in the query.
        Assert.Contains("\"trackSession\":true", body);
    }

    [Fact]
    public void A_full_project_shows_the_no_more_spots_page()
    {
        Backend.Respond = _ => FakeBackend.Json(new CreateSessionResponse { Status = CreateSessionStatus.MaxSessionsReached });

        var page = RenderIndex();

        page.WaitForAssertion(() => Assert.Contains("No more spots are available.", page.Markup));
        // A full project must not render the session page next to the no-spots message.
        Assert.Empty(page.FindAll(".participant-session-page"));
    }

    [Fact]
    public void An_error_status_shows_the_error_page_with_the_message()
    {
        // A 404 with a plain-text body; the page is expected to show that text in its error
        // element.
        Backend.Respond = _ => new(HttpStatusCode.NotFound) { Content = new StringContent("No project has the id 'demo'.") };

        var page = RenderIndex();

        page.WaitForAssertion(() => Assert.Contains("No project has the id 'demo'.", page.Find(".error-robot").TextContent));
    }
}
