/*
 * Default layout for routed pages. It is a full-height AntDesign Layout whose Content area renders
 * the page body inside an ErrorBoundary, with a footer below.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SharedFrontend.Components;

namespace ParticipantFrontend.Layouts{
    /// <summary>
    /// App passes this type as the RouteView default layout and as the not-found layout.
    /// </summary>
    public class MainLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AntDesign.Layout>(0);
            builder.AddAttribute(1, "Class", "h-screen");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(layoutBuilder =>
            {
                layoutBuilder.OpenComponent<AntDesign.Content>(3);
                layoutBuilder.AddAttribute(4, "Class", "flex flex-col");
                layoutBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    // Only the page body sits inside the boundary, so a page exception never takes
                    // down the footer.
                    contentBuilder.OpenComponent<ErrorBoundary>(6);
                    // Body is the routed page's content, supplied by LayoutComponentBase.
                    contentBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(bodyBuilder => bodyBuilder.AddContent(8, Body)));
                    // The caught exception is ignored; every page failure shows the same
                    // ErrorRobot without details.
                    contentBuilder.AddAttribute(9, "ErrorContent", (RenderFragment<Exception>)(exception => errorBuilder =>
                    {
                        errorBuilder.OpenComponent<ErrorRobot>(10);
                        errorBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();
                }));
                layoutBuilder.CloseComponent();
                // The footer sits outside the ErrorBoundary, so it stays visible while ErrorRobot
                // is shown.
                layoutBuilder.OpenComponent<AntDesign.Footer>(11);
                layoutBuilder.AddAttribute(12, "Class", "border-t cr-border");
                layoutBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(footerBuilder =>
                {
                    // The surrounding spaces in the markup keep a gap on each side of the heart
                    // icon.
                    footerBuilder.AddMarkupContent(14, "\n        Made with ");
                    footerBuilder.OpenComponent<AntDesign.Icon>(15);
                    footerBuilder.AddAttribute(16, "Type", "heart");
                    footerBuilder.AddAttribute(17, "Theme", "twoTone");
                    footerBuilder.AddAttribute(18, "TwoToneColor", "#eb2f96");
                    footerBuilder.CloseComponent();
                    footerBuilder.AddMarkupContent(19, " by the Engage team.\n    ");
                }));
                layoutBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
