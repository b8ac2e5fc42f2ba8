/*
 * Root component that creates one SignalR hub connection and cascades it to every routed page,
 * around a Router that renders matched routes in MainLayout and a not-found message otherwise. The
 * connection object is built synchronously in OnInitialized, so the cascaded value is already set
 * on the first render. It is started later in OnInitializedAsync, so a first render can happen
 * before the start finishes. A failed start is only logged, and the app keeps running with a
 * connection that was never started.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using ParticipantFrontend.Layouts;
using SharedFrontend.Components;
using SharedFrontend.Extensions;

namespace ParticipantFrontend;

public class App : BaseComponent
{

    private HubConnection? _hubConnection;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // Descendants receive the connection by type, for example through a CascadingParameter of
        // type HubConnection on a page.
        builder.OpenComponent<CascadingValue<HubConnection>>(0);
        builder.AddAttribute(1, "Value", _hubConnection);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(routerBuilder => {
            routerBuilder.OpenComponent<Router>(3);
            routerBuilder.AddAttribute(4, "AppAssembly", typeof(App).Assembly);
            // For each matched route, RouteView renders the page with MainLayout as its default
            // layout, and FocusOnNavigate then moves focus to the first h1 element.
            routerBuilder.AddAttribute(5, "Found", (RenderFragment<RouteData>)(routeData => foundBuilder => {
                foundBuilder.OpenComponent<RouteView>(6);
                foundBuilder.AddAttribute(7, "RouteData", routeData);
                foundBuilder.AddAttribute(8, "DefaultLayout", typeof(MainLayout));
                foundBuilder.CloseComponent();
                foundBuilder.OpenComponent<FocusOnNavigate>(9);
                foundBuilder.AddAttribute(10, "RouteData", routeData);
                foundBuilder.AddAttribute(11, "Selector", "h1");
                foundBuilder.CloseComponent();
            }));
            // Unmatched addresses set the page title and show an alert inside the same MainLayout,
            // so they keep the normal layout.
            routerBuilder.AddAttribute(12, "NotFound", (RenderFragment)(notFoundBuilder => {
                notFoundBuilder.OpenComponent<PageTitle>(13);
                notFoundBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(15, "Not found")));
                notFoundBuilder.CloseComponent();
                notFoundBuilder.OpenComponent<LayoutView>(16);
                notFoundBuilder.AddAttribute(17, "Layout", typeof(MainLayout));
                notFoundBuilder.AddAttribute(18, "ChildContent", (RenderFragment)(layoutBuilder =>
                    layoutBuilder.AddMarkupContent(19, "<p role=\"alert\">Sorry, there's nothing at this address.</p>")));
                notFoundBuilder.CloseComponent();
            }));
            routerBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        // Rendered as a sibling after the CascadingValue, so nothing inside AntContainer receives
        // the HubConnection cascade.
        builder.OpenComponent<AntDesign.AntContainer>(20);
        builder.CloseComponent();
    }

    protected override void OnInitialized() {
        base.OnInitialized();

        // Only builds the connection; starting it is left to OnInitializedAsync.
        InitializeHubConnection();
    }

    protected override async Task OnInitializedAsync() {
        await base.OnInitializedAsync();

        await StartHubConnection();

    }

    [Inject]
    private IConfiguration Configuration { get; set; }

    private async Task StartHubConnection() {
        if(_hubConnection is not null) {
            try {
                // Runs only when InitializeHubConnection has already assigned the field.
                await _hubConnection.StartAsync();
            } catch(Exception ex) {
                // Only the message is logged and no retry happens here, so later hub calls may
                // fail; Index wraps its own hub call in a try/catch for this reason.
                Logger.LogWarning("Failed to start SignalR connection: {Message}", ex.Message);
            }
        }
    }

    private void InitializeHubConnection() {
        // The hub URL is read from configuration through the GetHubConnection extension.
        var hubConnectionString = Configuration.GetHubConnection();
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(hubConnectionString, Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets, options => {
                // SignalR allows skipping negotiation only when WebSockets is the sole transport,
                // which is why the transport is fixed on the line above.
                options.SkipNegotiation = true;
            })
            .Build();
  }  
}
