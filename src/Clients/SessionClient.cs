/*
 * Turns participant session actions into calls to an internal HTTP API. Each method builds a route
 * under the "session" prefix and hands it to the APIClient inherited from BaseClient. Reply,
 * Clarify and RegenerateLastResearcher go through CallApiStream and hand back an async stream of
 * response blocks. The other methods go through CallApi and deserialize a single typed result. The
 * class itself holds no state besides the route prefix.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Shared;
using Shared.API;
using Shared.API.Participant.Session;
using Shared.API.Speech;
using SharedFrontend.InternalAPI;

namespace ParticipantFrontend.Clients;

/// <summary>
/// Callers can depend on this contract rather than on the HTTP-backed SessionClient.
/// </summary>
public interface ISessionClient
{
    Task<TakeSessionResponse?> TakeSession(string projectId, string supplierParticipantId);
    Task<CreateSessionResponse?> Create(string projectId, CreateSessionRequest request);
    Task<IAsyncEnumerable<ResponseBlocks.IResponseBlock>?> Reply(string sessionId, ReplyRequest request);
    Task<IAsyncEnumerable<ResponseBlocks.IResponseBlock>?> Clarify(string sessionId, ClarifyRequest request);
    Task<EmptyResponse?> ChooseSpeechMode(string sessionId, ChooseSpeechInterviewModeRequest request);
    Task<IAsyncEnumerable<ResponseBlocks.IResponseBlock>?> RegenerateLastResearcher(string messageId);
    Task<int> GetProgressPercent(string sessionId, string currentPromptId);
}

public class SessionClient : SharedFrontend.InternalAPI.BaseClient, ISessionClient
{
    /// <summary>
    /// Every route in this client starts with this segment, so changing it moves all calls
    /// together.
    /// </summary>
    private const string ControllerEndpoint = "session";

    public SessionClient(IServiceProvider sp) : base(sp) { }

    public Task<TakeSessionResponse?> TakeSession(string projectId, string supplierParticipantId)
    {
        // No body is sent; both ids travel as path segments, so project "p1" and participant "s9"
        // post to session/p1/s9/take.
        return APIClient.CallApi<TakeSessionResponse>($"{ControllerEndpoint}/{projectId}/{supplierParticipantId}/take", null, HttpMethod.Post);
    }

    public async Task<CreateSessionResponse?> Create(string projectId, CreateSessionRequest request)
    {
        return await APIClient.CallApi<CreateSessionResponse>($"{ControllerEndpoint}/{projectId}/enter", request, HttpMethod.Post);
    }

    public async Task<IAsyncEnumerable<ResponseBlocks.IResponseBlock>?> Reply(string sessionId, ReplyRequest request)
    {
        return await APIClient.CallApiStream($"{ControllerEndpoint}/{sessionId}/reply", request, HttpMethod.Post);
    }

    public async Task<IAsyncEnumerable<ResponseBlocks.IResponseBlock>?> Clarify(string sessionId, ClarifyRequest request)
    {
        return await APIClient.CallApiStream($"{ControllerEndpoint}/{sessionId}/clarify", request, HttpMethod.Post);
    }

    public async Task<EmptyResponse?> ChooseSpeechMode(string sessionId, ChooseSpeechInterviewModeRequest request)
    {
        return await APIClient.CallApi<EmptyResponse>($"{ControllerEndpoint}/{sessionId}/speech", request, HttpMethod.Post);
    }

    public async Task<IAsyncEnumerable<ResponseBlocks.IResponseBlock>?> RegenerateLastResearcher(string messageId)
    {
        // This route puts a message id where the other routes put a session id.
        return await APIClient.CallApiStream($"{ControllerEndpoint}/{messageId}/regenerateLastResearcher", null, HttpMethod.Post);
    }

    public async Task<int> GetProgressPercent(string sessionId, string currentPromptId)
    {
        // This is the only GET here, with no body, and both ids are path segments.
        return await APIClient.CallApi<int>($"{ControllerEndpoint}/{sessionId}/{currentPromptId}/participantPercentageCompletion", null, HttpMethod.Get);
    }

}
