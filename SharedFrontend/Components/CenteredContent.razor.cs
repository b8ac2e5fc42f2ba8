/*
 * A wrapper component that renders its child content inside one flex div, centered both ways,
 * growing to fill a flex parent and at least as tall as its parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SharedFrontend.Components;

public class CenteredContent : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;flex-grow:1;align-items:center;justify-content:center;min-height:100%");
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }
}
