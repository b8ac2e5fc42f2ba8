/*
 * Renders the error display as an Ant Design Result with status 500 and a fixed title, wrapped in
 * CenteredContent so it sits in the middle of the available space.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SharedFrontend.Components;

/// <summary>
/// The error page: the given message, or a general one without it.
/// </summary>
public class ErrorRobot : ComponentBase
{
    [Parameter] public string? ErrorMessage { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CenteredContent>(0);
        // The Result is handed to CenteredContent as its ChildContent fragment, so the sequence
        // numbers inside belong to the nested builder and only need to be unique there.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenComponent<AntDesign.Result>(2);
            contentBuilder.AddAttribute(3, "Status", "500");
            contentBuilder.AddAttribute(4, "Title", "Something went wrong");
            contentBuilder.AddAttribute(5, "SubTitle", ErrorMessage ?? "An unexpected error has occurred. Please try again later.");
            contentBuilder.AddAttribute(6, "Class", "error-robot");
            contentBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
