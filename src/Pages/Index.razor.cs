/*
 * Page for /{ProjectId} that creates a participant session when it is initialized and renders one
 * of four states. CreateNewSession reads the browser referrer, sends a create request with the
 * entry query string and the record flag, and stores the returned session, customization and
 * status. When a session comes back, its id becomes an Anonymous-Id header on the internal API
 * client, and the page subscribes to hub notifications for that session. BuildRenderTree checks an
 * error message first, then the session, then the max-sessions status, and shows a spinner
 * otherwise.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using ParticipantFrontend.Clients;
using ParticipantFrontend.Components;
using Shared.API;
using Shared.API.Participant.Session;
using Shared.ViewModels;
using Shared.ViewModels.Session;
using SharedFrontend.Components;
using SharedFrontend.InternalAPI;
using SharedFrontend.Utilities;

namespace ParticipantFrontend.Pages;

[Route("/{ProjectId}")]
public class Index : BaseComponent
{
    [Inject]
    private ISessionClient SessionClient { get; set; }

    [Inject]
    private IAPIClient InternalApiClient { get; set; }

    [Parameter]
    public string ProjectId { get; set; } = "";

    /// <summary>
    /// Comes from App's CascadingValue and may never have been started, which is why the subscribe
    /// call catches exceptions.
    /// </summary>
    [CascadingParameter]
    public required HubConnection HubConnection { get; set;}

    /// <summary>
    /// Null when the query key is absent; forwarded unchanged as TrackSession.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "cr_engage_record_session")]
    public bool? RecordSession{get;set;}

    /// <summary>
    /// An absent value is treated as false when copied onto the session.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "cr_engage_local_speech")]
    public bool? UseLocalSpeechService{get;set;}

    private SessionViewModel? _session;
    private string? _pageErrorMessage;
    private UiCustomization? _customization;

    private CreateSessionStatus? _createSessionStatus;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // An error message takes priority over every other state.
        if(!string.IsNullOrWhiteSpace(_pageErrorMessage)) {
            builder.OpenComponent<ErrorRobot>(0);
            builder.AddAttribute(1, "ErrorMessage", _pageErrorMessage);
            builder.CloseComponent();
        } else if(_session is not null) {
            builder.OpenComponent<ParticipantFrontend.Components.Session>(2);
            builder.AddAttribute(3, "ViewModel", _session);
            builder.AddAttribute(4, "Customization", _customization);
            builder.CloseComponent();
        } else if(_createSessionStatus == CreateSessionStatus.MaxSessionsReached) {
            builder.OpenComponent<MaxSessionsReached>(5);
            builder.AddAttribute(6, "Customization", _customization);
            builder.CloseComponent();
        } else {
            builder.OpenComponent<CenteredContent>(7);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(contentBuilder => {
                contentBuilder.OpenComponent<AntDesign.Spin>(9);
                contentBuilder.AddAttribute(10, "Size", "large");
                contentBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
 
    protected override async Task OnInitializedAsync() {
        await CreateNewSession();
    }

    private async Task CreateNewSession() {
        
        var referrer = await GetReferrer();

        var result = await CallAPI(() => SessionClient.Create(
            ProjectId, new CreateSessionRequest {
                EntryURLQueryString = NavigationManager.Uri.Split('?').ElementAtOrDefault(1) ?? "",
                ReferrerURL = referrer,
                TrackSession = RecordSession
            })
        );

        if(result.Success) {

            var sessionViewModel = result.Response.Session;

            if(sessionViewModel is not null) {
                
                // Set before subscribing, so later internal API calls carry the session id.
                InternalApiClient.AddGlobalRequestHeader("Anonymous-Id", sessionViewModel.SessionId);

                sessionViewModel.UseLocalSpeechService = UseLocalSpeechService ?? false;
                _session = sessionViewModel;
                
                // Notify the server that we want notifications from this Session
                try {
                    // The method name must match the server hub method.
                    await HubConnection.InvokeAsync("SubscribeToSession",_session.SessionId);
                } catch(Exception e) {
                    // Subscription failure is logged but does not block the page; the session
                    // still renders.
                    Logger.LogWarning(e,$"Failed to subscribe to Session {{SessionId}}: {e}",_session.SessionId);
                }
            }
            // Stored even when no session is returned, so the max-sessions page can still show the
            // customer's branding.
            _customization = result.Response.CustomizationLight;
            _createSessionStatus = result.Response.Status;
        } else {
            _pageErrorMessage = result.ErrorMessage;
        }

    }

    /// <summary>
    /// Runs document.referrer in the browser; it is an empty string when there is no referrer.
    /// </summary>
    private async Task<string> GetReferrer() => await JS.InvokeAsync<string>("eval","document.referrer");
}
