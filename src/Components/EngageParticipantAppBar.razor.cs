/*
 * Renders the top app bar as a flex row. It shows the customer's logo when a customization is
 * supplied, and the Engage logo otherwise, followed by any child content. Each logo appears twice
 * with breakpoint classes, so only one copy is visible at a given screen width.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SharedFrontend.Components;
using Shared.ViewModels;

namespace ParticipantFrontend.Components;

public class EngageParticipantAppBar : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public required UiCustomization Customization { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relative flex justify-between gap-x-4 items-center shadow z-10 cr-bg-container h-14 px-4");
        // With no customization the value is null, and Blazor then leaves the style attribute out.
        builder.AddAttribute(2, "style", Customization?.AppbarStyles);
        if (Customization is not null)
        {
            // This copy has sm:hidden, so it shows only on narrow screens; the copy below is
            // hidden until sm and is absolutely positioned from md up.
            builder.OpenComponent<ExternalLogo>(3);
            builder.AddAttribute(4, "Customization", Customization);
            builder.AddAttribute(5, "AdditionalClasses", "sm:hidden");
            builder.CloseComponent();
            builder.OpenComponent<ExternalLogo>(6);
            builder.AddAttribute(7, "Customization", Customization);
            builder.AddAttribute(8, "AdditionalClasses", "hidden sm:flex md:absolute left-4");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "flex items-center");
            builder.OpenComponent<EngageLogo>(11);
            builder.AddAttribute(12, "AdditionalClasses", "sm:hidden w-6");
            // Narrow screens get the standalone mark at w-6, and wider screens get the full logo
            // at w-32.
            builder.AddAttribute(13, "UseStandalone", true);
            builder.CloseComponent();
            builder.OpenComponent<EngageLogo>(14);
            builder.AddAttribute(15, "AdditionalClasses", "hidden sm:flex w-32");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.AddContent(16, ChildContent);
        builder.CloseElement();
    }
}
