namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Call-engine error carrying the name of the failing operation.</summary>
public sealed class CallEngineException : InvalidOperationException
{
    /// <summary>Name of the failing operation.</summary>
    public string Name { get; }

    /// <summary>Creates a named call-engine exception.</summary>
    public CallEngineException(string name, string message) : base(message)
    {
        // Keeps the operation name apart from the message, so callers can tell which engine call
        // failed without parsing text.
        Name = name;
    }
}
