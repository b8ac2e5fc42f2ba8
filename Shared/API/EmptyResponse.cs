namespace Shared.API;

/// <summary>
/// The answer of a call that has nothing to return.
/// </summary>
public class EmptyResponse { }
