namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Shared access to the call engine and the call manager the call controls bind to.</summary>
public static class CallServices
{
    /// <summary>
    /// The field is not locked, so two threads first touching Engine at once could each build an
    /// engine.
    /// </summary>
    private static ICallEngine? _engine;

    /// <summary>Created lazily on first use.</summary>
    public static ICallEngine Engine => _engine ??= new CallEngine();

    /// <summary>The facade the call controls bind to — a call manager or a fake in tests.</summary>
    public static ICallManager? Manager { get; set; }
}
