using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SharedFrontend.Components;

/// <summary>
/// A Font Awesome icon, e.g. Name "circle-pause", Package "fas", Size "3x".
/// </summary>
public class Icon : ComponentBase
{
    [Parameter, EditorRequired] public string Name { get; set; } = "";
    [Parameter] public string Package { get; set; } = "fas";
    [Parameter] public string? Size { get; set; }
    [Parameter] public string? AdditionalClasses { get; set; }
    /// <summary>
    /// Aligns the icon with the text around it.
    /// </summary>
    [Parameter] public bool Inline { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "i");
        builder.AddAttribute(1, "class", $"{Package} fa-{Name} {(Size is null ? "" : "fa-" + Size)} {AdditionalClasses}");
        builder.AddAttribute(2, "style", Inline ? "vertical-align:middle" : null);
        builder.CloseElement();
    }
}
