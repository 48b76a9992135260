using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>One row inside the expander's seen-by list.</summary>
/// <param name="Text">The value column.</param>
/// <param name="ToolTip">Login first, all locations after it.</param>
public sealed record ReceiptRow(bool Seen, string Text, string Login, string Name, string ToolTip);
