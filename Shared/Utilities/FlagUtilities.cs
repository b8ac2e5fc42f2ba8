using Shared.ViewModels.Message;

namespace Shared.Utilities;

public static class FlagUtilities
{
    /// <summary>
    /// A flag info for a message made on this side, carrying the given reasons.
    /// </summary>
    public static FlagInfo GenerateDummyFlagInfo(List<string> reasons) => new() { Reasons = reasons };
}
