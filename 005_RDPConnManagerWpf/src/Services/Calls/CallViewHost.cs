namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Disposable video surface handle exposed to the WPF host.</summary>
public sealed class CallViewHost : IDisposable
{
    private readonly CallEngine _engine;
    private bool _disposed;

    internal CallViewHost(CallEngine engine, nint parent, System.Drawing.Rectangle bounds, CallViewMode mode)
    {
        _engine = engine;
        Parent = parent;
        Bounds = bounds;
        Mode = mode;
    }

    /// <summary>Native parent window handle.</summary>
    public nint Parent { get; }

    /// <summary>Current surface bounds.</summary>
    public System.Drawing.Rectangle Bounds { get; private set; }

    /// <summary>View mode.</summary>
    public CallViewMode Mode { get; }

    /// <summary>Moves the surface to new bounds.</summary>
    public void Move(System.Drawing.Rectangle bounds)
    {
        // Skips the engine call when the view is disposed or the bounds did not change, so
        // repeated layout passes with the same area never reach the engine.
        if (_disposed || bounds == Bounds) return;
        Bounds = bounds;
        // Bounds is set first because the engine receives this handle and reads the new area from
        // it.
        _engine.MoveView(this);
    }

    /// <summary>Detaches the view from the engine.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before detaching, so a second Dispose returns early and DetachView runs
        // only once.
        _disposed = true;
        _engine.DetachView(this);
    }
}
