/*
 * Drives one spoken turn through browser script functions: after the first render it reads the
 * message aloud and starts capturing the answer, either with the browser's speech services or with
 * backend audio, and Done stops the capture and turns it into text. The _listening flag, set only
 * once both steps have started, shows the Done button, and _paused is toggled by Pause, which also
 * tells the parent. Failures while starting or in Done are caught and shown as a warning.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ParticipantFrontend.Clients;
using Shared.API.Speech;
using Shared.ViewModels.Message;

namespace ParticipantFrontend.Components;

/// <summary>
/// An interviewer message in speech mode: read aloud once, then the answer is listened to until the
/// participant is done, and the words heard go to OnTranscript.
/// </summary>
public class MessageWithSpeechSupport : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IMediaClient MediaClient { get; set; } = null!;

    [Parameter, EditorRequired] public MessageV2ViewModel Message { get; set; } = null!;
    /// <summary>
    /// The browser's own speech synthesis and recognition instead of the backend's.
    /// </summary>
    [Parameter] public bool UseLocalSpeechService { get; set; }
    /// <summary>
    /// Receives the new paused state on each Pause call.
    /// </summary>
    [Parameter] public EventCallback<bool> IsSessionPausedChanged { get; set; }
    [Parameter] public EventCallback<string> OnTranscript { get; set; }

    private bool _listening;
    private bool _paused;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddContent(1, Message.Text);
        builder.CloseElement();
        if (_listening)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-center gap-x-2 listening");
            builder.AddContent(4, _paused ? "Paused" : "Listening…");
            builder.OpenComponent<Button>(5);
            builder.AddAttribute(6, "Class", "done-button");
            builder.AddAttribute(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Done));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, "Done")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        if (_error is not null)
        {
            builder.OpenComponent<Alert>(10);
            builder.AddAttribute(11, "Type", "warning");
            builder.AddAttribute(12, "Message", _error);
            builder.CloseComponent();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only on the first render, so the message is spoken and capture started once per
        // instance, not again on every re-render that StateHasChanged or parameter changes cause.
        if (!firstRender)
            return;
        try
        {
            if (UseLocalSpeechService)
            {
                // Reading is awaited before capture starts; if either call throws, _listening
                // stays false and no Done button appears.
                await JS.InvokeVoidAsync("interview_gpt.speak", Message.Text);
                await JS.InvokeVoidAsync("interview_gpt.startRecognition");
            }
            else
            {
                var speech = await MediaClient.TextToSpeech(new TextToSpeechRequest { Text = Message.Text });
                // A null reply makes speech! throw a NullReferenceException, which the catch below
                // turns into the warning.
                await JS.InvokeVoidAsync("interview_gpt.play", speech!.Audio);
                await JS.InvokeVoidAsync("interview_gpt.startRecording");
            }
            _listening = true;
        }
        catch (Exception e)
        {
            // Only the text before the first line break is shown, e.g. "Failed\nmore detail"
            // becomes "Failed".
            _error = e.Message.Split('\n')[0];
        }
        // OnAfterRenderAsync does not re-render by itself, so this call is what shows the
        // listening bar or the warning.
        StateHasChanged();
    }

    private async Task Done()
    {
        // Cleared before stopping, so the Done button is gone once the handler first yields and
        // stays gone even if transcription fails.
        _listening = false;
        try
        {
            // Local mode takes the text straight from the browser's recognizer; otherwise the
            // recorded bytes go to the backend for transcription.
            var text = UseLocalSpeechService
                ? await JS.InvokeAsync<string>("interview_gpt.stopRecognition")
                : (await MediaClient.SpeechToText(new SpeechToTextRequest { Audio = await JS.InvokeAsync<byte[]>("interview_gpt.stopRecording") }))!.Text;
            // SessionMessages puts this text into the reply box's draft.
            await OnTranscript.InvokeAsync(text);
        }
        catch (Exception e)
        {
            _error = e.Message.Split('\n')[0];
        }
    }

    /// <summary>
    /// Pauses whichever is running, reading or listening; the next call resumes it.
    /// </summary>
    public async Task Pause()
    {
        // The state lives only here and starts unpaused, so calls alternate between pause and
        // resume.
        _paused = !_paused;
        await JS.InvokeVoidAsync(_paused ? "interview_gpt.pause" : "interview_gpt.resume");
        await IsSessionPausedChanged.InvokeAsync(_paused);
        // Pause is reached through the component reference rather than one of this component's own
        // event handlers, so it must request a re-render itself to switch the label between
        // Listening… and Paused.
        StateHasChanged();
    }
}
