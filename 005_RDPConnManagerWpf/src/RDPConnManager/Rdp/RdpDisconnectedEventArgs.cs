namespace RDPConnManager.Rdp;

/// <summary>
/// Event data for RDP disconnection notifications.
/// </summary>
/// <param name="reason">The disconnect reason code from MSTSC COM API.</param>
/// <param name="message">Human-readable disconnection message.</param>
/// <param name="userInitiated">True if the user intentionally closed the session.</param>
public sealed class RdpDisconnectedEventArgs(int reason, string message, bool userInitiated) : EventArgs
{
	/// <summary>The numeric disconnect reason code from the MSTSC COM API.</summary>
	public int Reason { get; } = reason;

	/// <summary>A human-readable description of why the disconnection occurred.</summary>
	public string Message { get; } = message;

	/// <summary>True if the user intentionally closed the session; false if it was an unexpected disconnect.</summary>
	public bool UserInitiated { get; } = userInitiated;
}
