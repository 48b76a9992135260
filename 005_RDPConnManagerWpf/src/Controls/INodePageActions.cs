using System.Windows;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// What the buttons of the node page ask of the window that shows it.
/// </summary>
public interface INodePageActions
{
    void Connect(bool external);
    void OpenInBrowser();
    void EditCitrix();
    void OpenClientCard();
    void ShowHistory();
    void ToggleFavorite();
    void ToggleEdit();
    void ShowMore(FrameworkElement anchor);
    void ShowDashboard();
    void ConnectAll();
    void AddConnection();
}
