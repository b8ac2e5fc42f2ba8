using Microsoft.JSInterop;
using TextCopy;

namespace SharedFrontend.Utilities;

/// <summary>
/// The clipboard through the browser's clipboard API, which is asynchronous only: the synchronous
/// read is not supported, and the synchronous write does not wait.
/// </summary>
public class CustomBlazorClipboard(IJSRuntime js) : IClipboard
{
    public Task<string?> GetTextAsync(CancellationToken cancellation = default) =>
        js.InvokeAsync<string?>("navigator.clipboard.readText", cancellation).AsTask();

    public string? GetText() => throw new NotSupportedException("The browser reads the clipboard asynchronously: use GetTextAsync.");

    public Task SetTextAsync(string text, CancellationToken cancellation = default) =>
        js.InvokeVoidAsync("navigator.clipboard.writeText", cancellation, text).AsTask();

    public void SetText(string text) => _ = SetTextAsync(text);
}
