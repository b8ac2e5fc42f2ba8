/*
 * Tests the API client that AppTestContext registers over FakeBackend: the path and headers it
 * sends, and how it turns a streamed reply body into typed blocks. Each test sets Backend.Respond
 * to script the answer, calls through ISessionClient, and then checks Backend.Requests or the
 * blocks it got back. The last test goes through BaseComponent's CallAPI, by way of a rendered
 * StreamCaller, to see how a stream that breaks off is reported.
 */
using System.Net;
using ParticipantFrontend.Clients;
using Shared.API.Participant.Session;
using Shared.API.Participant.Session.ResponseBlocks;
using SharedFrontend.Components;
using SharedFrontend.InternalAPI;

namespace ParticipantFrontend.Tests;

public class APIClientTests : AppTestContext
{
    /// <summary>
    /// Opens BaseComponent's streaming CallAPI to the test.
    /// </summary>
    private class StreamCaller : BaseComponent
    {
        public IAsyncEnumerable<APICallResult<IResponseBlock>> Call(Func<Task<IAsyncEnumerable<IResponseBlock>?>> streamCall) => CallAPI(streamCall);
    }

    private ISessionClient Client => Services.GetService<ISessionClient>()!;

    [Fact]
    public async Task A_global_header_reaches_every_later_call()
    {
        // The answer depends on the path: the take call gets an empty object and the progress call
        // gets the number 40, so each call is parsed against a body of its own shape.
        Backend.Respond = r => r.RequestUri!.AbsolutePath.EndsWith("/take") ? FakeBackend.Json(new { }) : FakeBackend.Json(40);

        // The header is added once, before either call, and the assertion below requires it on
        // both requests, including take, whose path names no session.
        Services.GetService<IAPIClient>()!.AddGlobalRequestHeader("Anonymous-Id", "s1");
        var percent = await Client.GetProgressPercent("s1", "p2");
        await Client.TakeSession("demo", "participant-7");

        Assert.Equal(40, percent);
        // The order of the requests follows the order of the calls, because each call is awaited
        // before the next one starts.
        Assert.Equal(["/api/session/s1/p2/participantPercentageCompletion", "/api/session/demo/participant-7/take"],
            Backend.Requests.Select(r => r.Request.RequestUri!.AbsolutePath));
        Assert.All(Backend.Requests, r => Assert.Equal("s1", r.Request.Headers.GetValues("Anonymous-Id").Single()));
    }

    [Fact]
    public async Task A_streamed_body_comes_back_as_typed_blocks_in_order()
    {
        // The body is one complete JSON array of three blocks, and the two chunks split "Hello",
        // so the test can check that they come back in order and are not merged.
        Backend.Respond = _ => FakeBackend.Blocks(new MessageChunkResponseBlock { Chunk = "Hel" }, new MessageChunkResponseBlock { Chunk = "lo" }, new ContentFilterBlock());

        var blocks = await (await Client.Reply("s1", new ReplyRequest { Text = "Hi" }))!.ToListAsync();

        Assert.Equal(["Hel", "lo"], blocks.OfType<MessageChunkResponseBlock>().Select(b => b.Chunk));
        Assert.IsType<ContentFilterBlock>(blocks.Last());
    }

    [Fact]
    public async Task A_stream_that_breaks_off_gives_one_failed_result_after_the_blocks_read()
    {
        // The first element is complete, and the second is cut off inside its type name, so a
        // reader that parses element by element yields one block and then fails.
        Backend.Respond = _ => new(HttpStatusCode.OK) { Content = new StringContent("[{\"$type\":\"chunk\",\"chunk\":\"Hel\"},{\"$type\":\"chu") };
        var caller = Render<StreamCaller>().Instance;

        var results = await caller.Call(() => Client.Reply("s1", new ReplyRequest { Text = "Hi" })).ToListAsync();

        // The test expects CallAPI to report the block it read as a success and the break as one
        // more result carrying an error message, rather than throwing out of the enumeration.
        Assert.Equal([true, false], results.Select(r => r.Success));
        Assert.Equal("Hel", ((MessageChunkResponseBlock)results[0].Response).Chunk);
        Assert.NotNull(results[1].ErrorMessage);
    }
}
