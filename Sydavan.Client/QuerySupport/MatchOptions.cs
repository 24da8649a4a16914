namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// How the terms of one hash clause combine: all must hold, or any one.
    /// </summary>
    enum MatchOptions
    {
        MatchAll = 0,
        MatchAny = 1
    }
}
