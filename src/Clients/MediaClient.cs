/*
 * Client for the backend's media controller: each method posts its request as JSON to a route
 * under media through the shared API client and returns the parsed reply.
 */
using Shared.API.Speech;

namespace ParticipantFrontend.Clients;

/// <summary>
/// The backend's speech: a message's text as audio, and a recorded answer as text.
/// </summary>
public interface IMediaClient
{
    Task<TextToSpeechResponse?> TextToSpeech(TextToSpeechRequest request);
    Task<SpeechToTextResponse?> SpeechToText(SpeechToTextRequest request);
}

public class MediaClient : SharedFrontend.InternalAPI.BaseClient, IMediaClient
{
    /// <summary>
    /// Route prefix for both calls; each method appends its own action name.
    /// </summary>
    private const string ControllerEndpoint = "media";

    public MediaClient(IServiceProvider sp) : base(sp) { }

    public Task<TextToSpeechResponse?> TextToSpeech(TextToSpeechRequest request)
    {
        // An error status surfaces as an HttpRequestException thrown by the API client, not as a
        // null result.
        return APIClient.CallApi<TextToSpeechResponse>($"{ControllerEndpoint}/textToSpeech", request, HttpMethod.Post);
    }

    public Task<SpeechToTextResponse?> SpeechToText(SpeechToTextRequest request)
    {
        return APIClient.CallApi<SpeechToTextResponse>($"{ControllerEndpoint}/speechToText", request, HttpMethod.Post);
    }
}
