/*
 * Runs one participant's interview session page. It renders a modal for choosing speech or text
 * mode, an app bar with progress and an optional engagement score, a preview banner, and the
 * message list, which is handed to SessionMessages. A reply or clarification is first added as a
 * tentative message and then sent to the session client as a stream of response blocks. Chunks,
 * final messages, content-filter and error blocks update fields that are passed back to
 * SessionMessages on each render. A hub handler drops a moderated last message and requests a
 * regenerated one, and script calls start, update and stop session recording when the view model
 * asks for it.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using OneOf;
using ParticipantFrontend.Clients;
using Shared.API.Participant.Session;
using Shared.API.Participant.Session.ResponseBlocks;
using Shared.API.Speech;
using Shared.Enums;
using Shared.Events;
using Shared.Extensions;
using Shared.Utilities;
using Shared.ViewModels;
using Shared.ViewModels.Message;
using Shared.ViewModels.Session;
using SharedFrontend.Components;
using SharedFrontend.Extensions;
using SharedFrontend.InternalAPI;
using System.Text;
using static SharedFrontend.Extensions.ConfigurationExtensions;
using static SharedFrontend.Extensions.JSRuntimeExtensions;
using Icon = SharedFrontend.Components.Icon;

namespace ParticipantFrontend.Components
{
    /// <summary>
    /// Implements IAsyncDisposable so the hub subscriptions and the object reference given to
    /// script are released when the component goes away.
    /// </summary>
    public class Session : BaseComponent, IAsyncDisposable
    {
        /// <summary>
        /// Used only to subscribe to "SignalMessageModerated" in OnInitializedAsync.
        /// </summary>
        [CascadingParameter] public required HubConnection HubConnection { get; set; }
        /// <summary>
        /// The component changes this view model in place: messages are added, inserted and
        /// removed, and the progress, engagement score, status, redirect URL and speech mode are
        /// overwritten from responses.
        /// </summary>
        [Parameter] [EditorRequired] public SessionViewModel ViewModel { get; set; } = null!;
        [Parameter, EditorRequired] public required UiCustomization Customization { get; set; }
        [Inject] private ISessionClient SessionClient { get; set; } = null!;
        [Inject] private IConfiguration Configuration { get; set; } = null!;

        /// <summary>
        /// Placeholder id for a participant message shown before the backend answers;
        /// RemoveTentativeMessage removes every message with this id, and the scroll class of such
        /// a message is built from it.
        /// </summary>
        private const string TentativeMessageId = "TentativeMessageId";
        /// <summary>
        /// Latest system message, recomputed on each parameter update and replaced by every next
        /// message; a tentative reply copies its choosable and required options and picks its
        /// selected options from it.
        /// </summary>
        private MessageV2ViewModel _lastSystemMessage = null!;

        /// <summary>
        /// Tile selection inside the chooser modal; it starts on speech, the tiles set it, and the
        /// OK button passes it to ChooseSpeechOrTextMode.
        /// </summary>
        private bool _isSpeechModeChosen = true;
        /// <summary>
        /// True between sending a request and receiving its final block, content-filter block or an
        /// early error; passed to SessionMessages.
        /// </summary>
        private bool _systemMessageLoading;
        /// <summary>
        /// Reset at the start of each reply or clarify and set by HandleErrorHasOccuredResponse.
        /// </summary>
        private bool _hasError;
        /// <summary>
        /// True only while the hub handler regenerates a moderated message.
        /// </summary>
        private bool _needsRegeneration;

        /// <summary>
        /// Kept until a final reply block arrives or a regeneration completes, so after an error
        /// they stay set and are still passed to SessionMessages.
        /// </summary>
        private ReplyRequest? _cachedReply;
        private ClarifyRequest? _cachedClarify;
        /// <summary>
        /// Collects streamed chunk text for the message being generated; SetSystemMessageLoading
        /// clears it whether loading is switched on or off.
        /// </summary>
        private StringBuilder _incomingMessageText = new();

        /// <summary>
        /// Created lazily, either for session recording or after the first render, and shared by
        /// the recording script and the permission lookup.
        /// </summary>
        private DotNetObjectReference<Session>? _dotNetObjectReference;

        /// <summary>
        /// Null until the first permission lookup or callback; Denied shows the alert and disables
        /// the speech tile.
        /// </summary>
        private PermissionStatus? _microphonePermission;
        /// <summary>
        /// Its negation goes to the permission lookup, so only the first lookup receives true.
        /// </summary>
        private bool _alreadySetupPermissionCallback;

        /// <summary>
        /// Keeps the chooser open when speech was already enabled, until the participant presses OK
        /// with speech selected.
        /// </summary>
        private bool _firstPageInteractionWhenSpeechWasAlreadySelected = true;

        /// <summary>
        /// Set by SessionMessages through IsSessionPausedChanged; here it only chooses between the
        /// play and pause icons.
        /// </summary>
        private bool _isSessionPaused;
        /// <summary>
        /// Captured when the message list renders, so it stays unset while the chooser hides the
        /// list; HandlePause therefore checks for null.
        /// </summary>
        private SessionMessages _sessionMessages = null!;

        /// <summary>
        /// Holds the hub handler registrations so they can be removed on re-initialization and
        /// disposal.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new();

        #region Computed Properties

        /// <summary>
        /// LastMessage and FirstMessage assume at least one message; on an empty list these LINQ
        /// calls throw, and the first message's flag reasons are copied onto every new message.
        /// </summary>
        private MessageV2ViewModel LastMessage => ViewModel.Messages.Last();
        private MessageV2ViewModel FirstMessage => ViewModel.Messages.First();
        private int IndexOfMessageWithInput => ViewModel.Messages.Count - 1;
        private bool IsFinalPrompt => ViewModel.RedirectUrl is not null;
        /// <summary>
        /// Null and false both mean no recording.
        /// </summary>
        private bool ShouldRecordSession => ViewModel.ShouldRecordSession == true;

        /// <summary>
        /// Shown when speech can be chosen and no mode was picked yet, or when speech is already on
        /// and the participant has not yet confirmed it; for example CanChooseSpeech true with
        /// SpeechModeEnabled true hides it once ChooseSpeechOrTextMode(true) clears the flag.
        /// </summary>
        private bool ShouldShowSpeechChooser => ViewModel is
        {
            CanChooseSpeech: true,
            SpeechModeEnabled: null
        } || (ViewModel is { CanChooseSpeech: true, SpeechModeEnabled: true } && _firstPageInteractionWhenSpeechWasAlreadySelected);

        /// <summary>
        /// Base classes shared by both mode tiles; the selected tile adds the primary text and
        /// border classes.
        /// </summary>
        private const string ModeOptionClasses =
            "flex flex-col gap-y-2 items-start p-6 border rounded-lg w-full h-full text-lg font-semibold cursor-pointer hover:cr-text-primary-hover hover:cr-border-primary-border";

        #endregion

        #region Rendering

        /// <summary>
        /// Sequence numbers are fixed constants per source position, which the renderer's diffing
        /// relies on; the helper methods build separate render fragments with their own ranges.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var speechModeEnabled = ViewModel.SpeechModeEnabled == true;

            builder.OpenComponent<Modal>(0);
            // For example speech on gives "Continue with Speech?", speech choosable but not on
            // gives "Proceed with Speech Mode", otherwise "Choose Interview Mode".
            builder.AddAttribute(1, "Title", speechModeEnabled
                ? "Continue with Speech?"
                : ViewModel.CanChooseSpeech ? "Proceed with Speech Mode" : "Choose Interview Mode");
            builder.AddAttribute(2, "Visible", ShouldShowSpeechChooser);
            builder.AddAttribute(3, "Closable", false);
            builder.AddAttribute(4, "OkText", (OneOf<string, RenderFragment>?)(speechModeEnabled ? "Continue" : "Start"));
            // The modal is not closable, so OK is the only way out, and it passes the current tile
            // selection.
            builder.AddAttribute(5, "OnOk", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await ChooseSpeechOrTextMode(_isSpeechModeChosen);
            }));
            builder.AddAttribute(6, "Footer", (OneOf<string, RenderFragment>?)ModalFooter.DefaultOkFooter);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildSpeechChooser);
            builder.CloseComponent();

            // The floating pause button exists only in speech mode and forwards clicks to
            // HandlePause.
            if (speechModeEnabled)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "fixed bottom-[15px] right-[25px] md:right-0 md:left-0 flex justify-center");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandlePause));
                builder.OpenComponent<Icon>(37);
                builder.AddAttribute(38, "Name", _isSessionPaused ? "circle-play" : "circle-pause");
                builder.AddAttribute(39, "Package", "fas");
                builder.AddAttribute(40, "Size", "3x");
                builder.AddAttribute(41, "AdditionalClasses", "cr-text-primary");
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(42, "div");
            // The class derived from the selector gives the page root a fixed class name.
            builder.AddAttribute(43, "class", "overflow-auto h-screen cr-bg-layout " + SelectorsExtensions.ToClassName(".participant-session-page"));
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "flex flex-col h-full");

            builder.OpenComponent<EngageParticipantAppBar>(46);
            builder.AddAttribute(47, "Customization", Customization);
            builder.AddAttribute(48, "ChildContent", (RenderFragment)BuildAppBarContent);
            builder.CloseComponent();

            // The banner with the back button appears only for Preview and Test sessions.
            if (ViewModel.SystemInterviewMode is SystemInterviewMode.Preview or SystemInterviewMode.Test)
            {
                builder.OpenComponent<Alert>(62);
                builder.AddAttribute(63, "Type", "info");
                builder.AddAttribute(64, "Banner", true);
                builder.AddAttribute(65, "ShowIcon", false);
                builder.AddAttribute(66, "MessageTemplate", (RenderFragment)BuildPreviewBanner);
                builder.CloseComponent();
            }

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "overflow-y-auto h-full");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "flex flex-col gap-y-4 overflow-y-hidden mx-auto max-w-3xl p-8 sm:p-12");

            // While the chooser is visible, the message list is not rendered at all.
            if (!ShouldShowSpeechChooser)
            {
                builder.OpenComponent<SessionMessages>(84);
                builder.AddAttribute(85, "Messages", ViewModel.Messages);
                builder.AddAttribute(86, "OnReply", EventCallback.Factory.Create<ReplyRequest>(this, HandleReply));
                builder.AddAttribute(87, "OnClarify", EventCallback.Factory.Create<ClarifyRequest>(this, HandleClarify));
                // The cached requests, flags and chunk buffer are read on every render, which is
                // how state changes made here reach the message list.
                builder.AddAttribute(88, "CachedReply", _cachedReply);
                builder.AddAttribute(89, "CachedClarify", _cachedClarify);
                builder.AddAttribute(90, "HasError", _hasError);
                builder.AddAttribute(91, "NeedsRegeneration", _needsRegeneration);
                builder.AddAttribute(92, "SystemMessageLoading", _systemMessageLoading);
                builder.AddAttribute(93, "InterviewStatus", ViewModel.InterviewStatus);
                builder.AddAttribute(94, "IncomingMessageText", _incomingMessageText);
                builder.AddAttribute(95, "RedirectUrl", ViewModel.RedirectUrl);
                builder.AddAttribute(96, "SystemInterviewMode", ViewModel.SystemInterviewMode);
                builder.AddAttribute(97, "SpeechModeEnabled", speechModeEnabled);
                builder.AddAttribute(98, "UseLocalSpeechService", ViewModel.UseLocalSpeechService);
                // Because the callback is created with this component as receiver, the component
                // re-renders after it runs, which updates the pause icon.
                builder.AddAttribute(99, "IsSessionPausedChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
                {
                    _isSessionPaused = value;
                }));
                builder.AddAttribute(100, "SessionId", ViewModel.SessionId);
                // Stores the rendered SessionMessages instance for HandlePause.
                builder.AddComponentReferenceCapture(101, value => _sessionMessages = (SessionMessages)value);
                builder.CloseComponent();
            }

            // These four closes match the divs opened with sequences 42, 44, 80 and 82.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the modal body: a permission alert, the Speak tile and, under one condition, the
        /// Write tile.
        /// </summary>
        private void BuildSpeechChooser(RenderTreeBuilder builder)
        {
            // A single check drives both the alert and the disabled attribute on the Speak tile.
            var microphoneDenied = _microphonePermission == PermissionStatus.Denied;

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "flex flex-col gap-2 " + SelectorsExtensions.ToClassName(".speech-mode-prompt"));

            builder.OpenElement(10, "div");
            if (microphoneDenied)
            {
                builder.OpenComponent<Alert>(11);
                builder.AddAttribute(12, "type", "error");
                builder.AddAttribute(13, "Class", SelectorsExtensions.ToClassName(".denied-microphone-permission-alert"));
                builder.AddAttribute(14, "MessageTemplate", (RenderFragment)(alertBuilder =>
                {
                    alertBuilder.AddMarkupContent(15, "You will need to enable the speech permission in order to use speech capability.");
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "w-full flex flex-grow items-center gap-3 p-6");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", ModeOptionClasses + " " + (_isSpeechModeChosen ? "cr-text-primary cr-border-primary-border" : "") + " " + SelectorsExtensions.ToClassName(".choose-speech-mode-button"));
            // Clicking a tile only changes the selection; nothing is sent until OK is pressed.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _isSpeechModeChosen = true;
            }));
            builder.AddAttribute(22, "disabled", microphoneDenied);
            builder.OpenComponent<Icon>(23);
            builder.AddAttribute(24, "Name", "microphone");
            builder.AddAttribute(25, "AdditionalClasses", "pl-1");
            builder.CloseComponent();
            builder.AddMarkupContent(26, "Speak");
            builder.CloseElement();

            if (ViewModel.SpeechModeEnabled != true && !ViewModel.CanChooseSpeech)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", ModeOptionClasses + " " + (!_isSpeechModeChosen ? "cr-text-primary cr-border-primary-border" : "") + " " + SelectorsExtensions.ToClassName(".choose-text-mode-button"));
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    _isSpeechModeChosen = false;
                }));
                builder.OpenComponent<Icon>(30);
                builder.AddAttribute(31, "Name", "keyboard");
                builder.AddAttribute(32, "AdditionalClasses", "pl-1");
                builder.CloseComponent();
                builder.AddMarkupContent(33, "Write");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildAppBarContent(RenderTreeBuilder builder)
        {
            // Null and false both hide the engagement score.
            if (ViewModel.ShowEngagementScore == true)
            {
                builder.OpenComponent<EngagementScore>(49);
                builder.AddAttribute(50, "Score", ViewModel.EngagementScore);
                builder.AddAttribute(51, "AdditionalClasses", "self-center");
                builder.CloseComponent();
            }

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "flex items-center justify-center absolute left-1/2 transform -translate-x-1/2 gap-x-2 w-3/4 sm:w-1/2 lg:w-2/3 h-full");
            // Static label, hidden on small screens.
            builder.AddMarkupContent(54, "<span class=\"hidden md:flex self-center cr-text-secondary font-semibold\">Progress</span>\n                ");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "flex py-1 px-2 gap-2 shadow-md rounded w-full items-center");
            // The percent comes from the view model and is overwritten by each successful reply.
            builder.OpenComponent<Progress>(57);
            builder.AddAttribute(58, "Percent", ViewModel.ProgressPercent);
            builder.AddAttribute(59, "ShowInfo", true);
            builder.AddAttribute(60, "StrokeWidth", 8);
            builder.AddAttribute(61, "Class", "participant-progress-bar");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the preview banner: a Back link on the left and a centred mode label.
        /// </summary>
        private void BuildPreviewBanner(RenderTreeBuilder builder)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "flex flex-row items-center justify-between w-full");

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "flex absolute items-center gap-x-1 cr-text-primary font-semibold text-lg cursor-pointer hover:cr-text-primary-hover leading-none " + SelectorsExtensions.ToClassName(".preview-back-button"));
            // Back uses script history navigation rather than the navigation manager.
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                await JS.GoBackToPreviousPage();
            }));
            builder.OpenComponent<Icon>(72);
            builder.AddAttribute(73, "Name", "chevron-left");
            builder.AddAttribute(74, "Inline", true);
            builder.CloseComponent();
            builder.AddMarkupContent(75, "Back");
            builder.CloseElement();

            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "flex-grow flex justify-center cr-text-secondary font-semibold text-lg " + SelectorsExtensions.ToClassName(".interview-mode-label"));
            builder.AddMarkupContent(79, "Preview Mode");
            builder.CloseElement();

            builder.CloseElement();
        }

        #endregion

        #region Lifecycle Methods

        /// <summary>
        /// Subscribes to moderation events from the hub, then starts session recording.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // Clearing first means a repeated initialization does not leave two handlers for the
            // same hub event.
            DisposeSubscriptions();

            _subscriptions.Add(HubConnection.On<MessageModerated>("SignalMessageModerated", async message =>
            {
                // Acts only when the moderated message is the last one and is not a clarification;
                // otherwise the event is ignored.
                if (LastMessage.MessageV2Id == message.MessageV2Id && LastMessage.ConversationPart != ConversationPart.Clarify)
                {
                    // The flag and loading state are set before the message is removed, so the
                    // list renders in its regenerating state without the moderated message.
                    _needsRegeneration = true;
                    await SetSystemMessageLoading(true);
                    ViewModel.Messages.RemoveLast();

                    await InvokeAsync(StateHasChanged);
                    // The regenerated message is appended by RegenResearcherMessageStateChange
                    // when its reply block arrives.
                    await RegenNextResearcherMessage(message.MessageV2Id);

                    _needsRegeneration = false;
                    await SetSystemMessageLoading(false);
                    await ScrollToMessage(ViewModel.Messages.Last());

                    // Cleared again after regeneration so the list no longer offers the earlier
                    // reply.
                    _cachedReply = null;

                    // If the regenerated message is a phrasing retry and the interview is still
                    // open, a reply carrying only the previous message id is sent; with no text
                    // and no choices, HandleReply adds no tentative message.
                    if (LastMessage.ConversationPart == ConversationPart.PhrasingPhaseRetry && ViewModel.InterviewStatus == InterviewStatus.Open)
                    {
                        await HandleReply(new ReplyRequest { PreviousMessageId = LastMessage.MessageV2Id });
                    }
                }
            }));

            // Runs after the subscription so recording starts with the messages already present.
            await TryToStartSessionRecording();
        }

        /// <summary>
        /// Recomputed on each parameter update; LINQ Last with a predicate throws if the list has
        /// no system message.
        /// </summary>
        protected override void OnParametersSet()
        {
            _lastSystemMessage = ViewModel.Messages.Last(m => m.Sender == Sender.System);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            if (firstRender)
            {
                // Created after the first render unless the session recording already made it.
                // The chooser's OK button, which passes it to the permission check, can only be
                // used once the page has rendered.
                _dotNetObjectReference ??= DotNetObjectReference.Create(this);
            }
        }

        #endregion

        #region Message Handling

        /// <summary>
        /// The request is cached and errors are cleared first. A session that is not open only
        /// redirects. Otherwise a tentative message is shown when there is text or a choice, the
        /// reply is streamed, and a status set to Completed by the response triggers the redirect.
        /// </summary>
        private async Task HandleReply(ReplyRequest request)
        {
            _cachedReply = request;
            _hasError = false;

            if (ViewModel.InterviewStatus != InterviewStatus.Open)
            {
                await RedirectParticipant();
                return;
            }

            if (request.Text is not null || request.Choices.Any())
            {
                await DisplayNewTentativeMessage(request);
            }

            await SetSystemMessageLoading(true);
            await SendReplyToBackend(request);

            if (ViewModel.InterviewStatus == InterviewStatus.Completed)
            {
                await RedirectParticipant();
            }
        }

        /// <summary>
        /// Unlike a reply, a clarification always gets a tentative message and does not check the
        /// interview status.
        /// </summary>
        private async Task HandleClarify(ClarifyRequest request)
        {
            _cachedClarify = request;
            _hasError = false;

            await DisplayNewTentativeMessage(request);
            await SetSystemMessageLoading(true);
            await SendClarifyRequestToBackend(request);
        }

        /// <summary>
        /// Builds the placeholder for a reply. Null text becomes empty, options are those of the
        /// last system message whose ids are in request.Choices, and CreatedAt is
        /// DateTime.MinValue.
        /// </summary>
        private async Task DisplayNewTentativeMessage(ReplyRequest request)
        {
            var text = request.Text ?? string.Empty;

            var newMessage = new MessageV2ViewModel
            {
                Sender = Sender.Participant,
                Text = text,
                MessageV2Id = TentativeMessageId,
                CreatedAt = DateTime.MinValue,
                ConversationPart = ConversationPart.Phrasing,
                ChoosableOptions = _lastSystemMessage.ChoosableOptions,
                RequiredOptions = _lastSystemMessage.RequiredOptions,
                Options = _lastSystemMessage.Options.Where(o => request.Choices.Contains(o.OptionId)).ToList(),
                FlagInfo = FlagUtilities.GenerateDummyFlagInfo(FirstMessage.FlagInfo.Reasons)
            };

            // Not scrolled here; the render triggered by SetSystemMessageLoading(true) shows it.
            await DisplayNewMessage(newMessage, false);
        }

        /// <summary>
        /// Builds the clarification placeholder, with the same id and date as a tentative reply but
        /// marked as Clarify and without options.
        /// </summary>
        private async Task DisplayNewTentativeMessage(ClarifyRequest request)
        {
            var newMessage = new MessageV2ViewModel
            {
                Sender = Sender.Participant,
                Text = request.Text,
                MessageV2Id = TentativeMessageId,
                CreatedAt = DateTime.MinValue,
                ConversationPart = ConversationPart.Clarify,
                FlagInfo = FlagUtilities.GenerateDummyFlagInfo(FirstMessage.FlagInfo.Reasons)
            };

            await DisplayNewMessage(newMessage, false);
        }

        /// <summary>
        /// Copies the first message's flag reasons onto the new message, inserts it at indexToAddAt
        /// or appends it when that is -1, updates the recording with the last message's prompt id,
        /// and optionally scrolls to it.
        /// </summary>
        private async Task DisplayNewMessage(MessageV2ViewModel message, bool scroll = true, int indexToAddAt = -1)
        {
            message.FlagInfo.Reasons = FirstMessage.FlagInfo.Reasons;

            if (indexToAddAt != -1)
                ViewModel.Messages.Insert(indexToAddAt, message);
            else
                ViewModel.Messages.Add(message);

            await TryToUpdateSessionRecording();

            if (scroll)
            {
                await ScrollToMessage(message);
            }
        }

        /// <summary>
        /// Re-renders first so the element exists, then asks script to scroll to the selector built
        /// from the message id; for id "abc" the selector is "._abc".
        /// </summary>
        private async Task ScrollToMessage(MessageV2ViewModel message)
        {
            await InvokeAsync(StateHasChanged);
            await JS.ScrollElementIntoView($".{GetMessageScrollClass(message)}", true);
        }

        #endregion

        #region API Communication

        /// <summary>
        /// Streams the reply; its final block is handled by ProcessSuccessfulReplyResponse.
        /// </summary>
        private async Task SendReplyToBackend(ReplyRequest request)
        {
            await HandleStreamingApi(
                () => SessionClient.Reply(ViewModel.SessionId, request),
                ProcessSuccessfulReplyResponse
            );
        }

        /// <summary>
        /// Streams a regenerated researcher message for the given id; the final block is handled by
        /// RegenResearcherMessageStateChange.
        /// </summary>
        private async Task RegenNextResearcherMessage(string messageId)
        {
            await HandleStreamingApi(
                () => SessionClient.RegenerateLastResearcher(messageId),
                RegenResearcherMessageStateChange
            );
        }

        /// <summary>
        /// Reads blocks from CallAPI in order. A failed item or an error block ends the loop after
        /// the error handler runs, chunks are appended, a reply block goes to the caller's handler,
        /// a content-filter block adds the end message, and other block types are skipped.
        /// </summary>
        private async Task HandleStreamingApi(
            Func<Task<IAsyncEnumerable<IResponseBlock>>> apiCall,
            Func<ReplyResponseBlock, Task> handleReplyResponseBlock)
        {
            await foreach (var response in CallAPI(apiCall))
            {
                if (response.Success == false)
                {
                    await HandleErrorHasOccuredResponse();
                    return;
                }

                switch (response.Response)
                {
                    case MessageChunkResponseBlock { Chunk: var chunk }:
                        HandleMessageChunkResponseBlock(chunk);
                        break;
                    case ReplyResponseBlock replyResponse:
                        await handleReplyResponseBlock(replyResponse);
                        break;
                    case ContentFilterBlock:
                        await HandleContentFilterBlock();
                        break;
                    case ErrorHasOccuredResponseBlock:
                        await HandleErrorHasOccuredResponse();
                        return;
                }
            }
        }

        /// <summary>
        /// Unlike a normal reply, no tentative message is removed, and the accepted and next
        /// messages are appended at the end.
        /// </summary>
        private async Task RegenResearcherMessageStateChange(ReplyResponseBlock replyResponse)
        {
            _cachedReply = null;
            await SetSystemMessageLoading(false);
            await AddNewMessagesToSession(replyResponse.NextMessage, replyResponse.AcceptedMessage);
        }

        /// <summary>
        /// Appends the chunk and requests a render without awaiting it, so reading the stream is
        /// not held up by rendering.
        /// </summary>
        private void HandleMessageChunkResponseBlock(string chunk)
        {
            _incomingMessageText.Append(chunk);
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Ends loading and appends a system message with a fixed id, marked as the
        /// end-of-interview message and with empty text; it is scrolled to.
        /// </summary>
        private async Task HandleContentFilterBlock()
        {
            await SetSystemMessageLoading(false);
            await InvokeAsync(StateHasChanged);

            await DisplayNewMessage(new MessageV2ViewModel
            {
                Sender = Sender.System,
                Text = string.Empty,
                MessageV2Id = "EndOfInterviewFoundMessageId",
                CreatedAt = DateTime.Now,
                ConversationPart = ConversationPart.Phrasing,
                IsEndOfInterviewFoundMessage = true,
                FlagInfo = FlagUtilities.GenerateDummyFlagInfo(FirstMessage.FlagInfo.Reasons)
            });
        }

        /// <summary>
        /// Same loop as HandleStreamingApi, but a ClarifyResponseBlock is the final block, and
        /// there is no content-filter case, so such blocks are skipped.
        /// </summary>
        private async Task SendClarifyRequestToBackend(ClarifyRequest request)
        {
            await foreach (var response in CallAPI(() => SessionClient.Clarify(ViewModel.SessionId, request)))
            {
                if (response.Success == false)
                {
                    await HandleErrorHasOccuredResponse();
                    return;
                }

                switch (response.Response)
                {
                    case MessageChunkResponseBlock { Chunk: var chunk }:
                        HandleMessageChunkResponseBlock(chunk);
                        break;
                    case ClarifyResponseBlock clarifyResponse:
                        await HandleClarifyResponseBlock(clarifyResponse);
                        break;
                    case ErrorHasOccuredResponseBlock:
                        await HandleErrorHasOccuredResponse();
                        return;
                }
            }
        }

        #endregion

        #region Response Handlers

        /// <summary>
        /// Removes the placeholder and remembers its index so the accepted message takes its slot;
        /// for example with [S1, tentative] the index is 1, the accepted message is inserted at 1
        /// and the next message appended at 2. Then the view model fields are overwritten for
        /// HandleReply's status check.
        /// </summary>
        private async Task ProcessSuccessfulReplyResponse(ReplyResponseBlock response)
        {
            _cachedReply = null;
            var tentativeMessageIndex = RemoveTentativeMessage();

            await SetSystemMessageLoading(false);
            await AddNewMessagesToSession(response.NextMessage, response.AcceptedMessage, tentativeMessageIndex);

            ViewModel.ProgressPercent = response.ProgressPercent;
            ViewModel.EngagementScore = response.EngagementScore;
            ViewModel.InterviewStatus = response.InterviewStatus;
            ViewModel.RedirectUrl = response.RedirectUrl;
        }

        private async Task HandleClarifyResponseBlock(ClarifyResponseBlock response)
        {
            _cachedClarify = null;
            // The returned index is not used, so here the accepted message is appended at the end.
            RemoveTentativeMessage();

            await SetSystemMessageLoading(false);
            await AddNewMessagesToSession(response.NextMessage, response.AcceptedMessage);
        }

        /// <summary>
        /// If nothing was streamed, the placeholder is removed and loading ends; if partial text
        /// arrived, the text and loading state stay as they are. Either way the error flag is set
        /// and a render follows.
        /// </summary>
        private async Task HandleErrorHasOccuredResponse()
        {
            if (string.IsNullOrWhiteSpace(_incomingMessageText.ToString()))
            {
                RemoveTentativeMessage();
                await SetSystemMessageLoading(false);
            }

            _hasError = true;
            await InvokeAsync(StateHasChanged);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the last index of a tentative message before all of them are removed, or -1 when
        /// there is none.
        /// </summary>
        private int RemoveTentativeMessage()
        {
            if (ViewModel.Messages.Any(m => m.MessageV2Id == TentativeMessageId))
            {
                var tentativeMessageIndex = ViewModel.Messages.FindLastIndex(m => m.MessageV2Id == TentativeMessageId);
                ViewModel.Messages.RemoveAll(m => m.MessageV2Id == TentativeMessageId);
                return tentativeMessageIndex;
            }

            return -1;
        }

        /// <summary>
        /// The accepted message is placed without scrolling, at indexToAddAt or at the end; the
        /// next message becomes the last system message and is appended with a scroll.
        /// </summary>
        private async Task AddNewMessagesToSession(MessageV2ViewModel nextMessage, MessageV2ViewModel? acceptedMessage, int indexToAddAt = -1)
        {
            if (acceptedMessage is not null)
            {
                await DisplayNewMessage(acceptedMessage, false, indexToAddAt);
            }

            _lastSystemMessage = nextMessage;
            await DisplayNewMessage(nextMessage);
        }

        /// <summary>
        /// Turning loading off does not render here; callers rely on the render that follows in
        /// DisplayNewMessage or HandleErrorHasOccuredResponse.
        /// </summary>
        private async Task SetSystemMessageLoading(bool isLoading)
        {
            _systemMessageLoading = isLoading;
            _incomingMessageText.Clear();

            if (isLoading)
            {
                await InvokeAsync(StateHasChanged);
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Prefixes the id with an underscore to form the class used by ScrollToMessage.
        /// </summary>
        private static string GetMessageScrollClass(MessageV2ViewModel message) => $"_{message.MessageV2Id}";

        /// <summary>
        /// Recording is stopped even when there is no redirect URL; forceLoad makes the browser
        /// load the target page fully.
        /// </summary>
        private async Task RedirectParticipant()
        {
            await TryToStopSessionRecording();

            if (ViewModel.RedirectUrl is not null)
            {
                NavigationManager.NavigateTo(ViewModel.RedirectUrl, forceLoad: true);
            }
        }

        #endregion

        #region Session Recording Methods

        /// <summary>
        /// Hands script the session, project, hub URL and this component's reference, creating the
        /// reference if needed, then sends the current prompt. Script errors are logged and not
        /// rethrown, so the page still loads.
        /// </summary>
        private async Task TryToStartSessionRecording()
        {
            if (ShouldRecordSession)
            {
                try
                {
                    await JS.InvokeVoidAsync("CR_Engage_Shared.session.initialize", new
                    {
                        sessionId = ViewModel.SessionId,
                        projectId = ViewModel.ProjectId,
                        instance = _dotNetObjectReference ??= DotNetObjectReference.Create(this),
                        hubUrl = Configuration.GetHubConnection(),
                        shouldRecordSession = ViewModel.ShouldRecordSession
                    });

                    await TryToUpdateSessionRecording();
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Error while initializing the participant session page.");
                }
            }
        }
        /// <summary>
        /// Sends the prompt id of the last message in the list; after an insert this is not the
        /// inserted message.
        /// </summary>
        private async Task TryToUpdateSessionRecording()
        {
            if (ShouldRecordSession)
            {
                try
                {
                    await JS.InvokeVoidAsync("CR_Engage_Shared.session.updateSession", new
                    {
                        sessionId = ViewModel.SessionId,
                        promptId = LastMessage.PromptId
                    });
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Error while updating session information.");
                }
            }
        }

        /// <summary>
        /// Called only before a redirect; failures are logged.
        /// </summary>
        private async Task TryToStopSessionRecording()
        {
            if (ShouldRecordSession)
            {
                try
                {
                    await JS.InvokeVoidAsync("CR_Engage_Shared.session.dispose", new
                    {
                        sessionId = ViewModel.SessionId
                    });
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Error while trying to stop the session recording.");
                }
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// For speech, the first-interaction flag is cleared and the microphone permission is
        /// looked up. Granted sends the choice only if no mode was stored yet, Prompt asks script
        /// to request access, and Denied leaves the alert showing. Text sends the choice directly,
        /// and the view model changes only when the call succeeds.
        /// </summary>
        private async Task ChooseSpeechOrTextMode(bool speech)
        {
            if (speech)
            {
                _firstPageInteractionWhenSpeechWasAlreadySelected = false;
                // The null-forgiving reference is expected to exist because the OK button can only
                // be used after the first render.
                _microphonePermission = await JS.GetPermissionStatusAsync("microphone", _dotNetObjectReference!, !_alreadySetupPermissionCallback);
                _alreadySetupPermissionCallback = true;
                switch (_microphonePermission)
                {
                    case PermissionStatus.Granted:
                        if (ViewModel.SpeechModeEnabled is null)
                        {
                            var result = await CallAPI(() => SessionClient.ChooseSpeechMode(ViewModel.SessionId, new ChooseSpeechInterviewModeRequest()
                            {
                                EnableSpeech = speech
                            }), true);

                            if (result.Success)
                                ViewModel.SpeechModeEnabled = speech;
                        }
                        break;
                    case PermissionStatus.Prompt:
                        // This only requests access; the result arrives through
                        // OnPermissionStatusReceived, and the participant must press OK again to
                        // continue.
                        await JS.InvokeVoidAsync("interview_gpt.requestAudioPermission");
                        break;
                    case PermissionStatus.Denied:
                        break;
                }
            }
            else
            {
                var result = await CallAPI(() => SessionClient.ChooseSpeechMode(ViewModel.SessionId, new ChooseSpeechInterviewModeRequest()
                {
                    EnableSpeech = speech
                }), true);

                if (result.Success)
                    ViewModel.SpeechModeEnabled = speech;
            }
        }

        /// <summary>
        /// Called from script when a permission changes. Only the microphone is handled, the status
        /// is parsed case-insensitively, and a value that cannot be parsed keeps the previous
        /// status but still re-renders.
        /// </summary>
        [JSInvokable]
        public async Task OnPermissionStatusReceived(string permission, string status)
        {
            if (permission == "microphone")
            {
                if (Enum.TryParse(status, true, out PermissionStatus s))
                {
                    _microphonePermission = s;
                }
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Forwards the pause to the message that currently supports speech, if the list has one.
        /// </summary>
        private async Task HandlePause()
        {
            if (_sessionMessages?.MessageWithSpeechSupport is not null)
            {
                await _sessionMessages.MessageWithSpeechSupport.Pause();
            }
        }

        /// <summary>
        /// Disposes each registration and empties the list so a second call does nothing.
        /// </summary>
        private void DisposeSubscriptions()
        {
            _subscriptions.ForEach(sub => sub.Dispose());
            _subscriptions.Clear();
        }

        #endregion

        /// <summary>
        /// The hub subscriptions and the object reference handed to script are released here.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            // All the work is synchronous, so a completed task is returned.
            DisposeSubscriptions();
            _dotNetObjectReference?.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
