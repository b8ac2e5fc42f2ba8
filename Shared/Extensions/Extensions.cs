/*
 * Two small helpers, one for CSS selectors and one for lists.
 */
namespace Shared.Extensions;

public static class SelectorsExtensions
{
    /// <summary>
    /// ".engagement-score" gives "engagement-score".
    /// </summary>
    public static string ToClassName(string selector) => selector.TrimStart('.');
}

public static class ListExtensions
{
    /// <summary>
    /// An empty list throws, since the index Count - 1 is then -1.
    /// </summary>
    public static void RemoveLast<T>(this List<T> list) => list.RemoveAt(list.Count - 1);
}
