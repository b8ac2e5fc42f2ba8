/*
 * Two image components for logos: one takes the project's logo address from its customization, the
 * other shows one of two images bundled in the shared library's static content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Shared.ViewModels;

namespace SharedFrontend.Components;

/// <summary>
/// The project's own logo, from the customization's logo address.
/// </summary>
public class ExternalLogo : ComponentBase
{
    [Parameter, EditorRequired] public UiCustomization Customization { get; set; } = null!;
    [Parameter] public string? AdditionalClasses { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "img");
        // A null LogoUrl leaves the src attribute out entirely, because Blazor drops element
        // attributes whose string value is null.
        builder.AddAttribute(1, "src", Customization.LogoUrl);
        builder.AddAttribute(2, "alt", "Logo");
        // The h-8 class is always applied; AdditionalClasses is appended after a space, and null
        // appends nothing.
        builder.AddAttribute(3, "class", "h-8 " + AdditionalClasses);
        builder.CloseElement();
    }
}

/// <summary>
/// The product's logo, or its small mark with UseStandalone.
/// </summary>
public class EngageLogo : ComponentBase
{
    [Parameter] public string? AdditionalClasses { get; set; }
    [Parameter] public bool UseStandalone { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "img");
        // Both paths point into the SharedFrontend library's static web assets, served under
        // _content.
        builder.AddAttribute(1, "src", UseStandalone ? "_content/SharedFrontend/images/engage-logo-mark.svg" : "_content/SharedFrontend/images/engage-logo.svg");
        builder.AddAttribute(2, "alt", "Engage");
        builder.AddAttribute(3, "class", AdditionalClasses);
        builder.CloseElement();
    }
}
