/*
 * Code-behind for the knowledge window, which subscribes to the view model's PropertyChanged and
 * WrapSelectionRequested events before binding it. When preview blocks change, the preview is
 * rebuilt through KbDocument. The handlers also move focus into edit mode and keep the article
 * list selection in sync. Formatting, screen snips and pasted bitmaps are applied to BodyBox or
 * handed to the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Knowledge;
using RDPConnManager.Wpf.Views.Messages;

namespace RDPConnManager.Wpf.Views.Knowledge;

public partial class KnowledgeWindow : Window
{
    public KnowledgeViewModel Model { get; }

    public KnowledgeWindow(IMainHost host, ConnectionNode? client, ConnectionNode? focusNode, string? articleId)
    {
        InitializeComponent();
        Model = new KnowledgeViewModel(host, client, focusNode, articleId);
        Model.PropertyChanged += Model_PropertyChanged;
        Model.WrapSelectionRequested += WrapSelection;
        ViewBinding.Bind(this, Model);
    }

    void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // The whole FlowDocument is rebuilt on every change, which also restarts all image
            // loads.
            case nameof(KnowledgeViewModel.PreviewBlocks):
                Preview.Document = KbDocument.Build(Model.PreviewBlocks, Model.ImageAsync, Model.OpenLink);
                break;
            case nameof(KnowledgeViewModel.IsEditing):
                // Focus is deferred to Input priority so that it runs after the edit controls
                // become available. It goes to TitleBox when the title is empty and to BodyBox
                // otherwise.
                if (Model.IsEditing)
                    Dispatcher.BeginInvoke(() => (string.IsNullOrEmpty(Model.EditTitle) ? TitleBox : BodyBox).Focus(),
                        System.Windows.Threading.DispatcherPriority.Input);
                break;
            case nameof(KnowledgeViewModel.Selected):
                // The comparison keeps the code from setting the same item again when the change
                // came from the list itself.
                if (ArticleList.SelectedItem != Model.Selected)
                    ArticleList.SelectedItem = Model.Selected;
                break;
        }
    }

    /// <summary>Formatleiste: Selektion rahmen bzw. Platzhalter einfügen, Cursor dazwischen.</summary>
    void WrapSelection(string before, string after, string placeholder)
    {
        var start = BodyBox.SelectionStart;
        var selected = BodyBox.SelectedText;
        var content = selected.Length > 0 ? selected : placeholder;
        // Steht der Cursor schon am Zeilenanfang, entfällt der führende Zeilenumbruch.
        if (before.StartsWith('\n') && (start == 0 || BodyBox.Text[start - 1] == '\n'))
            before = before[1..];
        BodyBox.SelectedText = before + content + after;
        // The replaced text is reselected. For example, with start 10, before "**" and content
        // "text", the selection covers characters 12 to 15.
        BodyBox.SelectionStart = start + before.Length;
        BodyBox.SelectionLength = content.Length;
        BodyBox.Focus();
    }

    async void Snip_Click(object sender, RoutedEventArgs e)
    {
        var bitmap = await ScreenSnipWindow.SnipAsync(this);
        // Brings this window back to the front after the snip overlay closes, even when the snip
        // was cancelled.
        Activate();
        if (bitmap is not null)
            await Model.AttachImageAsync(bitmap);
        BodyBox.Focus();
    }

    /// <summary>Strg+V: Bild aus der Zwischenablage als eigene Grafik einfügen.</summary>
    async void BodyBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Clipboard data that also has text is left to the normal text paste, so only bitmap-only
        // data is intercepted.
        if (e.DataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText) ||
            !e.DataObject.GetDataPresent(System.Windows.DataFormats.Bitmap))
            return;

        // Cancels the default paste so that the TextBox does not insert anything itself.
        e.CancelCommand();
        var bitmap = System.Windows.Clipboard.GetImage();
        if (bitmap is not null)
            await Model.AttachImageAsync(bitmap);
    }
}
