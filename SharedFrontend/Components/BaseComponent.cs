using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace SharedFrontend.Components;

/// <summary>
/// The outcome of one API call: Response on success, else the error's message.
/// </summary>
public record APICallResult<T>(bool Success, T Response, string? ErrorMessage);

/// <summary>
/// Base of the pages: the common services, and API calls that report failure in their result
/// instead of throwing.
/// </summary>
public abstract class BaseComponent : ComponentBase
{
    [Inject] protected NavigationManager NavigationManager { get; set; } = null!;
    [Inject] protected IJSRuntime JS { get; set; } = null!;
    [Inject] protected ILogger<BaseComponent> Logger { get; set; } = null!;
    [Inject] private IMessageService MessageService { get; set; } = null!;

    /// <summary>
    /// showError also shows the participant the message of a failed call.
    /// </summary>
    protected async Task<APICallResult<T>> CallAPI<T>(Func<Task<T>> apiCall, bool showError = false)
    {
        try
        {
            return new(true, await apiCall(), null);
        }
        catch (Exception e)
        {
            await ReportFailure(e, showError);
            return new(false, default!, e.Message);
        }
    }

    /// <summary>
    /// A successful result for each block, then one failed result when the call fails, gives no
    /// stream, or breaks off part way.
    /// </summary>
    protected async IAsyncEnumerable<APICallResult<T>> CallAPI<T>(Func<Task<IAsyncEnumerable<T>?>> streamCall)
    {
        IAsyncEnumerator<T>? blocks = null;
        string? errorMessage = null;
        try
        {
            blocks = (await streamCall())?.GetAsyncEnumerator();
            errorMessage = blocks is null ? "No response came back." : null;
        }
        catch (Exception e)
        {
            await ReportFailure(e, false);
            errorMessage = e.Message;
        }

        while (blocks is not null)
        {
            try
            {
                if (!await blocks.MoveNextAsync())
                    break;
            }
            catch (Exception e)
            {
                await ReportFailure(e, false);
                errorMessage = e.Message;
                break;
            }
            yield return new(true, blocks.Current, null);
        }

        if (errorMessage is not null)
            yield return new(false, default!, errorMessage);
    }

    private async Task ReportFailure(Exception e, bool showError)
    {
        Logger.LogWarning(e, "API call failed: {Message}", e.Message);
        if (showError)
            await MessageService.Error(e.Message);
    }
}
