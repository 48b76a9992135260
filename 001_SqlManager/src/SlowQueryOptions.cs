namespace SqlManager;

/// <summary>
/// Immutable snapshot of the options used to load the slow-query list.
/// </summary>
internal sealed record SlowQueryOptions(
    bool QueryStore,
    bool ByProcedure,
    SlowQuerySort Sort,
    int Top,
    string Database,
    string Text,
    bool SkipSystem,
    int QsHours,
    int ServerMajor);
