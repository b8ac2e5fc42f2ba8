using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Shared.API.Participant.Session.ResponseBlocks;

namespace SharedFrontend.InternalAPI;

public interface IAPIClient
{
    Task<T?> CallApi<T>(string url, object? body, HttpMethod method);
    /// <summary>
    /// The blocks are read as the backend writes them, before the whole answer has arrived.
    /// </summary>
    Task<IAsyncEnumerable<IResponseBlock>?> CallApiStream(string url, object? body, HttpMethod method);
    /// <summary>
    /// Every later request carries this header.
    /// </summary>
    void AddGlobalRequestHeader(string name, string value);
}

/// <summary>
/// An error status throws an HttpRequestException whose message is the body's text.
/// </summary>
public class APIClient(HttpClient httpClient) : IAPIClient
{
    private readonly Dictionary<string, string> _globalHeaders = new();

    public void AddGlobalRequestHeader(string name, string value) => _globalHeaders[name] = value;

    public async Task<T?> CallApi<T>(string url, object? body, HttpMethod method)
    {
        using var response = await Send(url, body, method, HttpCompletionOption.ResponseContentRead);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    public async Task<IAsyncEnumerable<IResponseBlock>?> CallApiStream(string url, object? body, HttpMethod method)
    {
        var response = await Send(url, body, method, HttpCompletionOption.ResponseHeadersRead);
        return (IAsyncEnumerable<IResponseBlock>)response.Content.ReadFromJsonAsAsyncEnumerable<IResponseBlock>();
    }

    private async Task<HttpResponseMessage> Send(string url, object? body, HttpMethod method, HttpCompletionOption completion)
    {
        var request = new HttpRequestMessage(method, url);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType());
        foreach (var (name, value) in _globalHeaders)
            request.Headers.TryAddWithoutValidation(name, value);
        request.SetBrowserResponseStreamingEnabled(completion == HttpCompletionOption.ResponseHeadersRead);

        var response = await httpClient.SendAsync(request, completion);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(), null, response.StatusCode);
        return response;
    }
}

/// <summary>
/// Base of the app's clients: they call the backend through APIClient.
/// </summary>
public abstract class BaseClient(IServiceProvider serviceProvider)
{
    protected IAPIClient APIClient { get; } = serviceProvider.GetRequiredService<IAPIClient>();
}
