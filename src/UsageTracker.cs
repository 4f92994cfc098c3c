namespace ConnectIVRTester;

/// <summary>
/// The messages shown when the demo key's test calls or a batch's size run into their limits.
/// </summary>
public static class UsageTracker
{
    public const string LimitMessage =
        "You've used all the test calls included with your demo key.";

    /// <summary>
    /// Follows "You selected N scripts." or "Batch X has N scripts."; the limit is
    /// MainWindow.MaxBatchScripts.
    /// </summary>
    public const string BatchSizeLimitMessage =
        "A batch can hold at most 3 scripts - remove some and try again.";
}
