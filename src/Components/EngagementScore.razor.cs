/*
 * Shows a participant's engagement score as a colored status icon with a tooltip, next to a line
 * progress bar. OnParametersSet maps Score into one of three bands, each with a color, an icon and
 * a tooltip text. BuildRenderTree reads those fields, so the icon and the bar always share a
 * color. The field initializers equal the high band; because OnParametersSet runs before the first
 * render, they are replaced before anything is drawn.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OneOf;
using Shared.Extensions;

namespace ParticipantFrontend.Components;

public class EngagementScore : ComponentBase
{
    [Parameter]
    public double Score { get; set; }

    [Parameter]
    public string? AdditionalClasses { get; set; }

    /// <summary>
    /// Same values as the high band.
    /// </summary>
    private string _color = "#49AA19";
    private string _iconName = "check-circle";

    private string _tooltipText = "High engagement: Great job! Your detailed and thoughtful responses make a big difference. Keep up the fantastic work!";

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-x-3 " + SelectorsExtensions.ToClassName(".engagement-score") + " " + AdditionalClasses);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex gap-x-2 items-center leading-none");
        builder.OpenComponent<Tooltip>(4);
        builder.AddAttribute(5, "Title", _tooltipText);
        builder.AddAttribute(6, "Placement", Placement.TopLeft);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(tooltipBuilder => {
            tooltipBuilder.OpenElement(8, "span");
            // The same _color also drives the progress bar's stroke, keeping the icon and the bar
            // in one band color.
            tooltipBuilder.AddAttribute(9, "style", "color:" + _color);
            tooltipBuilder.OpenComponent<SharedFrontend.Components.Icon>(10);
            tooltipBuilder.AddAttribute(11, "Name", _iconName);
            tooltipBuilder.CloseComponent();
            tooltipBuilder.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(12, "<span class=\"font-semibold cr-text-secondary\">\n            Engagement\n        </span>");
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "flex items-center gap-x-2 cr-bg-elevated shadow rounded-md px-2 py-1 w-32");
        builder.OpenComponent<Progress>(15);
        builder.AddAttribute(16, "Percent", Score);
        builder.AddAttribute(17, "Type", ProgressType.Line);
        builder.AddAttribute(18, "ShowInfo", false);
        // StrokeColor is a OneOf union of a string or a dictionary, so the cast selects the
        // single-color string case.
        builder.AddAttribute(19, "StrokeColor", (OneOf<string, Dictionary<string, string>>)_color);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet() {
        
        (_color, _iconName, _tooltipText) = GetEngagementScoreProperties(Score);

    }

    private (string Color, string IconName,string TooltipText) GetEngagementScoreProperties(double engagementScore)
    {
        // The bands are below 50 red, 50 up to below 80 amber, and 80 or more green. For example,
        // 79.9 is moderate and 80 is high. NaN fails both comparisons and lands in the high band.
        if (engagementScore < 50)
        {
            return ("#F5222D","exclamation-triangle","Low engagement: We're looking for more detail in your responses. Try to provide more comprehensive answers to questions to increase your score!");
        }
        else if (engagementScore < 80)
        {
            return ("#FAAD14","info-circle","Moderate engagement: You're doing well, but there's room for improvement! Adding more details or examples to your answers could help boost your engagement score.");
        }
        else
        {
            return ("#49AA19","check-circle","High engagement: Great job! Your detailed and thoughtful responses make a big difference. Keep up the fantastic work!");
        }
    }
}
