namespace Shared.ViewModels;

public class UiCustomization
{
    /// <summary>
    /// The app bar's style attribute.
    /// </summary>
    public string? AppbarStyles { get; set; }
    public string? LogoUrl { get; set; }
}
