using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Help;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>Sending feedback: kind, title, description, screenshots and files; true once sent.</summary>
public partial class FeedbackSubmitWindow
{
    private readonly FeedbackSubmitViewModel _vm;

    public FeedbackSubmitWindow(ApiConnectionStore api, Window shotOf, string systemInfo, FeedbackKind kind = FeedbackKind.Bug)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new FeedbackSubmitViewModel(api, shotOf, systemInfo, kind));
        KindBox.SelectedIndex = (int)_vm.Kind;
        _vm.PropertyChanged += OnViewModelChanged;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Made see-through rather than hidden: hiding a modal window would end its dialog.
            case nameof(FeedbackSubmitViewModel.HiddenForShot): Opacity = _vm.HiddenForShot ? 0 : 1; break;
            case nameof(FeedbackSubmitViewModel.FocusTitle) when _vm.FocusTitle: TitleBox.Focus(); break;
            case nameof(FeedbackSubmitViewModel.FocusDescription) when _vm.FocusDescription: DescriptionBox.Focus(); break;
        }
    }

    private void OnKindChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm is not null && KindBox.SelectedIndex >= 0) _vm.Kind = (FeedbackKind)KindBox.SelectedIndex;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            e.Handled = _vm.PasteShortcut(Keyboard.FocusedElement is TextBox);
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _vm.AddFiles(paths);
    }

    private void OnFilesSelected(object sender, SelectionChangedEventArgs e)
    {
        _vm.SelectedFiles.Clear();
        foreach (var item in FileList.SelectedItems) _vm.SelectedFiles.Add(item);
    }
}
