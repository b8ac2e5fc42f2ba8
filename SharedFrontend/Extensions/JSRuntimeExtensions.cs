/*
 * Extension methods on IJSRuntime that call browser-side functions to read a permission's status,
 * scroll an element into view, and go back in history.
 */
using Microsoft.JSInterop;

namespace SharedFrontend.Extensions;

public static class JSRuntimeExtensions
{
    /// <summary>
    /// The browser's status string is parsed into these names ignoring case, so any value with no
    /// match here makes Enum.Parse throw.
    /// </summary>
    public enum PermissionStatus
    {
        Granted,
        Prompt,
        Denied
    }

    /// <summary>
    /// With subscribe, later changes reach the reference's OnPermissionStatusReceived(permission, status).
    /// </summary>
    public static async Task<PermissionStatus> GetPermissionStatusAsync<T>(this IJSRuntime js, string name, DotNetObjectReference<T> reference, bool subscribe) where T : class =>
        Enum.Parse<PermissionStatus>(await js.InvokeAsync<string>("CR_Engage_Shared.getPermissionStatus", name, reference, subscribe), true);

    public static ValueTask ScrollElementIntoView(this IJSRuntime js, string selector, bool smooth) =>
        js.InvokeVoidAsync("CR_Engage_Shared.scrollElementIntoView", selector, smooth);

    /// <summary>
    /// Calls the browser's own history.back, not a function from the shared script.
    /// </summary>
    public static ValueTask GoBackToPreviousPage(this IJSRuntime js) => js.InvokeVoidAsync("history.back");
}
