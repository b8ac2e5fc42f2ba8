/*
 * Builds the chat view by hand in BuildRenderTree from the parent's parameters, keeping only the
 * reply box's draft and its validation error as its own state. Send, Clarify and the Continue
 * button validate or build requests and hand them to OnReply or OnClarify; the parent performs the
 * call and passes back Messages, the loading text, HasError and the cached requests, which Retry
 * resends. In speech mode the newest interviewer message is rendered by MessageWithSpeechSupport,
 * whose transcript fills the draft and whose reference is exposed for pausing.
 */
using System.Text;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Shared.API.Participant.Session;
using Shared.Enums;
using Shared.ViewModels.Message;

namespace ParticipantFrontend.Components;

/// <summary>
/// The conversation: every message in order, the interviewer's message while it streams in, and
/// the reply box under the last interviewer message.
/// </summary>
public class SessionMessages : ComponentBase
{
    [Parameter] public List<MessageV2ViewModel> Messages { get; set; } = new();
    [Parameter] public EventCallback<ReplyRequest> OnReply { get; set; }
    [Parameter] public EventCallback<ClarifyRequest> OnClarify { get; set; }
    /// <summary>
    /// Requests held by the parent for Retry, which resends them unchanged.
    /// </summary>
    [Parameter] public ReplyRequest? CachedReply { get; set; }
    [Parameter] public ClarifyRequest? CachedClarify { get; set; }
    [Parameter] public bool HasError { get; set; }
    /// <summary>
    /// Adds a note above the incoming text saying the message is being written again.
    /// </summary>
    [Parameter] public bool NeedsRegeneration { get; set; }
    [Parameter] public bool SystemMessageLoading { get; set; }
    [Parameter] public InterviewStatus InterviewStatus { get; set; }
    /// <summary>
    /// Read on every render, so the parent can append streamed chunks to the same builder and
    /// re-render; an empty builder shows a spinner instead.
    /// </summary>
    [Parameter] public StringBuilder IncomingMessageText { get; set; } = new();
    [Parameter] public string? RedirectUrl { get; set; }
    [Parameter] public SystemInterviewMode SystemInterviewMode { get; set; }
    [Parameter] public bool SpeechModeEnabled { get; set; }
    [Parameter] public bool UseLocalSpeechService { get; set; }
    [Parameter] public EventCallback<bool> IsSessionPausedChanged { get; set; }
    [Parameter] public string SessionId { get; set; } = "";

    /// <summary>
    /// The last interviewer message as rendered in speech mode; null in text mode.
    /// </summary>
    public MessageWithSpeechSupport? MessageWithSpeechSupport { get; private set; }

    private const string SystemMessageStyle = "align-self:flex-start;max-width:85%;padding:8px 12px;border-radius:8px;background:#f5f5f5";
    private const string ParticipantMessageStyle = "align-self:flex-end;max-width:85%;padding:8px 12px;border-radius:8px;background:#e6f4ff";

    /// <summary>
    /// The draft: TextValue comes from the textarea or a transcript, and SelectValue is the id of
    /// the single chosen option; both are reset to empty after a successful Send or Clarify.
    /// </summary>
    private ParticipantInput _input = new("", "");
    /// <summary>
    /// The validation message under the textarea; null hides it, and each Send or Clarify
    /// recomputes it.
    /// </summary>
    private string? _inputError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Found once per render, so only the newest interviewer message gets speech support and
        // earlier ones render as plain text.
        var lastSystemMessage = Messages.LastOrDefault(m => m.Sender == Sender.System);
        foreach (var message in Messages)
        {
            var isSystem = message.Sender == Sender.System;
            builder.OpenElement(0, "div");
            // Keyed by message instance so Blazor keeps each element matched to its message when
            // the list changes.
            builder.SetKey(message);
            // The _ plus id class gives each message a selector of its own, e.g. id abc gives
            // class _abc, found with "._abc".
            builder.AddAttribute(1, "class", $"{(isSystem ? "system-message" : "participant-message")} _{message.MessageV2Id}");
            builder.AddAttribute(2, "style", isSystem ? SystemMessageStyle : ParticipantMessageStyle);
            // The end-of-interview notice replaces the text, even in speech mode.
            if (message.IsEndOfInterviewFoundMessage)
            {
                builder.OpenComponent<Alert>(3);
                builder.AddAttribute(4, "Type", "warning");
                builder.AddAttribute(5, "Class", "end-of-interview");
                builder.AddAttribute(6, "Message", "The interview has ended here. Thank you for your time.");
                builder.CloseComponent();
            }
            else if (SpeechModeEnabled && message == lastSystemMessage)
            {
                builder.OpenComponent<MessageWithSpeechSupport>(7);
                builder.SetKey(message.MessageV2Id);
                builder.AddAttribute(8, "Message", message);
                builder.AddAttribute(9, "UseLocalSpeechService", UseLocalSpeechService);
                builder.AddAttribute(10, "IsSessionPausedChanged", IsSessionPausedChanged);
                // The transcript replaces the draft text and keeps the selected option.
                builder.AddAttribute(11, "OnTranscript", EventCallback.Factory.Create<string>(this, text => _input = _input with { TextValue = text }));
                // Captured on each render so the property points at the current speech component,
                // for calls such as Pause.
                builder.AddComponentReferenceCapture(12, value => MessageWithSpeechSupport = (MessageWithSpeechSupport)value);
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(13, message.Text);
            }
            // Only participant messages show their options, as tags; an interviewer message's
            // options are offered only as buttons in the reply box.
            foreach (var option in isSystem ? [] : message.Options)
            {
                builder.OpenComponent<Tag>(14);
                builder.AddAttribute(15, "Class", "chosen-option");
                builder.AddAttribute(16, "ChildContent", (RenderFragment)(b => b.AddContent(17, option.Text)));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // Stands for the interviewer message still streaming in, separate from Messages.
        if (SystemMessageLoading)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "system-message incoming-message");
            builder.AddAttribute(20, "style", SystemMessageStyle);
            if (NeedsRegeneration)
                builder.AddMarkupContent(21, "<p class=\"regeneration-note\"><em>This message is being written again.</em></p>");
            // Until the first chunk arrives the text is empty and a spinner shows; after that only
            // the text is shown.
            if (IncomingMessageText.Length == 0)
            {
                builder.OpenComponent<Spin>(22);
                builder.CloseComponent();
            }
            builder.AddContent(23, IncomingMessageText.ToString());
            builder.CloseElement();
        }

        if (HasError)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "reply-error");
            builder.OpenComponent<Alert>(26);
            builder.AddAttribute(27, "Type", "error");
            builder.AddAttribute(28, "Message", "Your message could not be answered.");
            builder.CloseComponent();
            // Retry resends the parent's cached request; it does not read the current draft.
            BuildButton(builder, "Retry", "retry-button", Retry, false);
            builder.CloseElement();
        }

        // The reply box shows only while the interview is open, nothing is loading, and the last
        // message is an interviewer message that is not the end notice; e.g. when the
        // participant's own message is last, no box appears.
        if (InterviewStatus == InterviewStatus.Open && !SystemMessageLoading && Messages.LastOrDefault() is { Sender: Sender.System, IsEndOfInterviewFoundMessage: false } last)
        {
            BuildReplyBox(builder, last);
        }
        else if (InterviewStatus != InterviewStatus.Open && RedirectUrl is not null)
        {
            // Once the interview is closed and a redirect address exists, Continue sends an empty
            // ReplyRequest through OnReply instead of showing a reply box.
            BuildButton(builder, "Continue", "continue-button", () => OnReply.InvokeAsync(new ReplyRequest()), true);
        }
    }

    private void BuildReplyBox(RenderTreeBuilder builder, MessageV2ViewModel message)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "reply-box");
        builder.AddAttribute(32, "style", "display:flex;flex-direction:column;gap:8px");
        // Option buttons appear only when the message's options can be chosen; a click replaces
        // SelectValue, so at most one option is chosen at a time.
        if (message.ChoosableOptions)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "options");
            foreach (var option in message.Options)
            {
                builder.OpenComponent<Button>(35);
                builder.AddAttribute(36, "Class", "option-button");
                // The chosen option is highlighted by comparing its id with the draft's
                // SelectValue.
                builder.AddAttribute(37, "Type", _input.SelectValue == option.OptionId ? ButtonType.Primary : ButtonType.Default);
                builder.AddAttribute(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _input = _input with { SelectValue = option.OptionId }));
                builder.AddAttribute(39, "ChildContent", (RenderFragment)(b => b.AddContent(40, option.Text)));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.OpenElement(41, "textarea");
        builder.AddAttribute(42, "class", "reply-text ant-input");
        builder.AddAttribute(43, "rows", 3);
        builder.AddAttribute(44, "placeholder", "Type your answer");
        // value and oninput bind the textarea by hand; each keystroke stores the text so a
        // re-render keeps it.
        builder.AddAttribute(45, "value", _input.TextValue);
        builder.AddAttribute(46, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _input = _input with { TextValue = e.Value?.ToString() ?? "" }));
        builder.CloseElement();
        if (_inputError is not null)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "input-error");
            builder.AddAttribute(49, "style", "color:#f5222d");
            builder.AddContent(50, _inputError);
            builder.CloseElement();
        }
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "style", "display:flex;gap:8px");
        // Send receives the message so the reply can carry its id as PreviousMessageId and apply
        // its RequiredOptions rule.
        BuildButton(builder, "Send", "send-button", () => Send(message), true);
        BuildButton(builder, "Ask for clarification", "clarify-button", Clarify, false);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared by every button here; wrapping the handler in an EventCallback on this component
    /// makes it re-render after the click.
    /// </summary>
    private void BuildButton(RenderTreeBuilder builder, string text, string className, Func<Task> onClick, bool primary)
    {
        builder.OpenComponent<Button>(53);
        builder.AddAttribute(54, "Class", className);
        builder.AddAttribute(55, "Type", primary ? ButtonType.Primary : ButtonType.Default);
        builder.AddAttribute(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(b => b.AddContent(58, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// A reply needs text or a choice, and a choice where the message requires one.
    /// </summary>
    private async Task Send(MessageV2ViewModel message)
    {
        // At most one choice is sent; an empty SelectValue gives an empty list, never null.
        var choices = string.IsNullOrEmpty(_input.SelectValue) ? new List<string>() : [_input.SelectValue];
        // Whitespace-only text counts as none and becomes null; other text is trimmed, e.g. "  yes
        // " gives "yes".
        var text = string.IsNullOrWhiteSpace(_input.TextValue) ? null : _input.TextValue.Trim();
        // RequiredOptions is checked first: text "hi" with no choice still fails with the choice
        // error when the message requires one.
        _inputError = message.RequiredOptions && choices.Count == 0 ? "Choose one of the options."
            : text is null && choices.Count == 0 ? "Type an answer or choose an option." : null;
        if (_inputError is not null)
            return;

        // The draft is cleared only after validation passes, so a rejected reply keeps what was
        // typed.
        _input = new("", "");
        await OnReply.InvokeAsync(new ReplyRequest { Text = text, Choices = choices, PreviousMessageId = message.MessageV2Id });
    }

    private async Task Clarify()
    {
        // A clarification needs text only; any chosen option is ignored and is dropped along with
        // the draft.
        _inputError = string.IsNullOrWhiteSpace(_input.TextValue) ? "Type what you would like clarified." : null;
        if (_inputError is not null)
            return;

        var text = _input.TextValue.Trim();
        _input = new("", "");
        await OnClarify.InvokeAsync(new ClarifyRequest { Text = text });
    }

    private async Task Retry()
    {
        // The clarification is tried first, so it is the one resent when both are set; with
        // neither set, the button does nothing.
        if (CachedClarify is not null)
            await OnClarify.InvokeAsync(CachedClarify);
        else if (CachedReply is not null)
            await OnReply.InvokeAsync(CachedReply);
    }
}
