/*
 * Full-screen page shown when no session spots are left. It renders the app bar with the given
 * customization, then a centered AntDesign Result explaining that no spots are available.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Shared.Extensions;
using Shared.ViewModels;
using SharedFrontend.Components;

namespace ParticipantFrontend.Components;

public class MaxSessionsReached : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public required UiCustomization? Customization { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Fixed to screen height with overflow-auto, so long content scrolls inside this container
        // rather than the page.
        builder.AddAttribute(1, "class", "overflow-auto h-screen cr-bg-layout " + SelectorsExtensions.ToClassName(".max-sessions-reached-page"));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-col h-full");

        // Customization is forwarded as is, including null.
        builder.OpenComponent<EngageParticipantAppBar>(4);
        builder.AddAttribute(5, "Customization", Customization);
        builder.CloseComponent();

        builder.OpenComponent<CenteredContent>(6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenComponent<AntDesign.Result>(8);
            contentBuilder.AddAttribute(9, "Title", "No more spots are available.");
            contentBuilder.AddAttribute(10, "SubTitle", "You may wish to inform the person who shared this project with you that there are no more available spots");
            contentBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }
}
