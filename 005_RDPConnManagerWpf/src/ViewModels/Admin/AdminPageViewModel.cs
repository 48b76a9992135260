using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Base for the AdminMode sections: the shell shows one page at a time inside the
/// main window and the page binds to its own section view model.
/// </summary>
public abstract class AdminPageViewModel : WindowViewModel
{
    /// <summary>Set by the shell after construction: slim header, no connect toolbar.</summary>
    public bool IsEmbedded { get; set; }

    /// <summary>Called by the shell each time the page becomes the shown one.</summary>
    public virtual void PageActivated() { }

    /// <summary>The shell asks before navigating away from this page;
    /// return false to keep the current page.</summary>
    public virtual bool CanLeave() => true;
}
