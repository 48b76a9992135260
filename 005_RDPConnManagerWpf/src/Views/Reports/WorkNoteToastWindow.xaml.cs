using System.Windows;
using System.Windows.Input;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>
/// The work-note prompt after a session: one card a session, shown in the lower right corner of
/// the work area. Enter saves a card, Shift+Enter starts a new line.
/// </summary>
public partial class WorkNoteToastWindow : Window
{
    readonly WorkNoteToastViewModel _vm;

    public WorkNoteToastWindow(WorkNoteToastViewModel model)
    {
        InitializeComponent();
        _vm = this.Bind(model);
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };
    }

    void OnNoteKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        if ((sender as FrameworkElement)?.DataContext is WorkNoteToastViewModel.Entry entry && _vm.SaveCommand.CanExecute(entry))
            _vm.SaveCommand.Execute(entry);
        e.Handled = true;
    }
}
