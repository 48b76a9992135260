using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Terminal;

/// <summary>
/// One terminal pane: the view, an optional second one split beside it, and the toolbar above both -- command snippets,
/// file upload and the split toggle.
/// </summary>
public sealed class SshTerminalPane : DockPanel
{
    private readonly Func<SshTerminalView> _createView;
    private readonly Func<IReadOnlyList<string>, string, ProcessStartInfo> _upload;
    private readonly Func<List<string>> _snippets;
    private readonly Func<List<string>, bool> _saveSnippets;

    /// <summary>The terminal columns and the splitter between them.</summary>
    private readonly Grid _body = new();

    private readonly Button _split;

    /// <summary>The remote directory of the last upload, offered as the default for the next one.</summary>
    private string _remoteDir = "";

    private bool _splitOn;

    /// <summary>The pane last focused, which is where a snippet or an upload goes.</summary>
    private SshTerminalView _active;

    public SshTerminalPane(Func<SshTerminalView> createView, Func<IReadOnlyList<string>, string, ProcessStartInfo> upload, Func<List<string>> snippets, Func<List<string>, bool> saveSnippets)
    {
        _createView = createView;
        _upload = upload;
        _snippets = snippets;
        _saveSnippets = saveSnippets;

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 4) };
        var snippetsButton = ToolButton(L.T("remote.terminal.commands"), "\uE756", L.T("remote.terminal.commandsTip"));
        snippetsButton.Click += (_, _) => ShowSnippets(snippetsButton);
        var uploadButton = ToolButton(L.T("remote.terminal.sendFiles"), "\uE898", L.T("remote.terminal.sendFilesTip"));
        uploadButton.Click += (_, _) => PickAndUpload();
        _split = ToolButton(L.T("remote.terminal.split"), "\uE89F", L.T("remote.terminal.splitTip"));
        _split.Click += (_, _) => SetSplit(!_splitOn);
        bar.Children.Add(snippetsButton);
        bar.Children.Add(uploadButton);
        bar.Children.Add(_split);
        var hint = new TextBlock { Text = L.T("remote.terminal.dropHint"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        hint.SetResourceReference(StyleProperty, "Rcm.Text.Caption");
        bar.Children.Add(hint);
        SetDock(bar, Dock.Top);
        Children.Add(bar);

        Children.Add(_body);
        _body.ColumnDefinitions.Add(new ColumnDefinition());
        Main = Attach(createView());
        _active = Main;
        _body.Children.Add(Main);
    }

    public SshTerminalView Main { get; }

    public SshTerminalView? Second { get; private set; }

    public bool Running => Main.Running || (Second?.Running ?? false);

    /// <summary>Moves the keyboard focus to the pane last used.</summary>
    public void FocusTerminal() => _active.FocusTerminal();

    /// <summary>Closes every terminal this pane started.</summary>
    public void Close()
    {
        Main.Close();
        Second?.Close();
    }

    private SshTerminalView Attach(SshTerminalView view)
    {
        // Dropped files upload through the view they were dropped on, not through _active.
        view.FilesDropped += files => Upload(view, files);

        // Whichever pane receives the keyboard is the one the next snippet or upload is addressed to.
        view.IsKeyboardFocusWithinChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                _active = view;
            }
        };
        return view;
    }
    private void SetSplit(bool on)
    {
        if (on && Second is null)
        {
            // A narrow column holds the splitter; the new view takes the third column.
            _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            _body.ColumnDefinitions.Add(new ColumnDefinition());
            var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
            splitter.SetResourceReference(Panel.BackgroundProperty, "Rcm.Stroke.Subtle");
            Grid.SetColumn(splitter, 1);
            Second = Attach(_createView());
            Grid.SetColumn(Second, 2);
            _body.Children.Add(splitter);
            _body.Children.Add(Second);
            _active = Second;
            _splitOn = true;
            _split.Content = L.T("remote.terminal.single");
        }
        else if (!on && Second is not null)
        {
            // Closing the right pane ends its ssh session, so a running one is confirmed first.
            if (Second.Running && !Dialogs.Ask(Window.GetWindow(this), L.T("remote.terminal.closeSecond"), L.T("remote.terminal.title")))
            {
                return;
            }

            Second.Close();
            // Removing every child and then re-adding Main drops both the splitter and the second
            // view in one step.
            _body.Children.Clear();
            // Column 0 is Main's. Every column after it belonged to the split.
            while (_body.ColumnDefinitions.Count > 1)
            {
                _body.ColumnDefinitions.RemoveAt(1);
            }

            _body.Children.Add(Main);
            Second = null;
            _active = Main;
            _splitOn = false;
            _split.Content = L.T("remote.terminal.split");
            Main.FocusTerminal();
        }
    }

    private void ShowSnippets(Button anchor)
    {
        var snippets = _snippets();
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var snippet in snippets)
        {
            var item = new MenuItem { Header = Shorten(snippet), ToolTip = snippet };
            // _active is read at click time, so the snippet goes to whichever view had focus last,
            // not to the one focused when the menu opened.
            item.Click += (_, _) => _active.Insert(snippet);
            menu.Items.Add(item);
        }

        if (snippets.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = L.T("remote.terminal.noSnippets"), IsEnabled = false });
        }

        menu.Items.Add(new Separator());
        var add = new MenuItem { Header = L.T("remote.terminal.addSnippet") };
        add.Click += (_, _) => AddSnippet();
        menu.Items.Add(add);
        if (snippets.Count > 0)
        {
            var remove = new MenuItem { Header = L.T("remote.terminal.removeSnippet") };
            foreach (var snippet in snippets)
            {
                var item = new MenuItem { Header = Shorten(snippet) };
                item.Click += (_, _) =>
                {
                    // The list is fetched fresh at click time so a removal works on the saved
                    // state. The removal matches by text, and duplicates never reach the list
                    // because AddSnippet rejects them.
                    var current = _snippets();
                    current.Remove(snippet);
                    _saveSnippets(current);
                };
                remove.Items.Add(item);
            }
            menu.Items.Add(remove);
        }

        menu.IsOpen = true;
    }

    private void AddSnippet()
    {
        // Multi-line on purpose: a snippet may hold several commands at once.
        var snippet = Dialogs.Prompt(Window.GetWindow(this), L.T("remote.terminal.snippetTitle"), L.T("remote.terminal.snippetPrompt"), true, true);
        if (string.IsNullOrWhiteSpace(snippet))
        {
            return;
        }

        var current = _snippets();
        // Line endings are normalized to \n so duplicates match and Shorten can split on \n.
        snippet = snippet.Trim().Replace("\r\n", "\n");
        if (current.Contains(snippet))
        {
            return;
        }

        current.Add(snippet);
        _saveSnippets(current);
    }

    /// <summary>First line only and capped, so a five-line snippet does not size the menu past the window. The full text
    /// is in the tooltip and is what actually gets sent.</summary>
    private static string Shorten(string snippet)
    {
        var firstLine = snippet.Split('\n')[0];
        // For example, a 70-character first line shows its first 60 characters plus an ellipsis. A
        // short first line followed by more lines shows " …".
        return firstLine.Length <= 60 ? firstLine + (snippet.Contains('\n') ? " …" : "") : firstLine[..60] + "…";
    }

    private void PickAndUpload()
    {
        var dialog = new OpenFileDialog { Title = L.T("remote.terminal.uploadDialog"), Multiselect = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) is true && dialog.FileNames.Length > 0)
        {
            // Picked files go to the last focused view.
            Upload(_active, dialog.FileNames.ToList());
        }
    }

    /// <summary>
    /// async void because it runs as an event handler. Every failure is caught and written to the
    /// terminal, so none escapes.
    /// </summary>
    private async void Upload(SshTerminalView view, List<string> files)
    {
        var names = string.Join(", ", files.Select(Path.GetFileName));

        // Asks for the destination rather than guessing it.
        var prompted = Dialogs.Prompt(Window.GetWindow(this), L.T("remote.terminal.uploadTitle"), L.F("remote.terminal.uploadPrompt", ("names", names)), default, default, _remoteDir, L.T("remote.terminal.uploadOk"));
        // Null means the prompt was cancelled. An empty string means the remote home directory.
        if (prompted is null)
        {
            return;
        }

        // The trimmed entry is kept even if the upload then fails, so the next prompt offers it
        // again.
        _remoteDir = prompted.Trim();
        var where = _remoteDir.Length == 0 ? L.T("remote.terminal.homeDir") : _remoteDir;

        ProcessStartInfo start;
        try
        {
            start = _upload(files, _remoteDir);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The upload command could not be built; the reason is shown in the terminal.
            view.Write("\r\n\u001B[31m" + L.F("remote.terminal.uploadNotSent", ("error", ex.Message)) + "\u001B[0m\r\n");
            return;
        }

        view.Write("\r\n\u001B[90m" + L.F("remote.terminal.uploading", ("where", where), ("names", names)) + "\u001B[0m\r\n");

        // Starting and waiting for the copy blocks, so it runs off the UI thread.
        var (code, error) = await Task.Run(() =>
        {
            try
            {
                using var process = Process.Start(start)!;

                // stderr is read while stdout is drained, so neither pipe fills up and blocks the copy while this waits.
                var stderr = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                // A hung copy is killed along with its child processes after 30 minutes, reporting
                // -1.
                if (!process.WaitForExit(TimeSpan.FromMinutes(30)))
                {
                    process.Kill(true);
                    return (-1, L.T("remote.terminal.uploadTimeout"));
                }

                // stderr has already completed by this point, since the process exited and its
                // pipe closed, so Result does not block.
                return (process.ExitCode, stderr.Result.Trim());
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                return (-1, L.F("remote.terminal.scpFailed", ("error", ex.Message)));
            }
        });

        // Runs back on the UI thread after the await. A nonzero code with empty stderr falls back
        // to showing the exit code.
        view.Write(code == 0
            ? "\u001B[90m" + L.F("remote.terminal.uploaded", ("where", where), ("names", names)) + "\u001B[0m\r\n"
            : "\u001B[31m" + L.F("remote.terminal.uploadFailed", ("error", error.Length > 0 ? error.Replace("\n", " ") : L.F("remote.terminal.exitCode", ("code", code)))) + "\u001B[0m\r\n");
    }

    private static Button ToolButton(string text, string glyph, string tip)
    {
        var button = new Button { Content = text, ToolTip = tip, Margin = new Thickness(0, 0, 4, 0) };
        button.SetResourceReference(StyleProperty, "Rcm.Button.Subtle");
        Ui.SetIcon(button, glyph);
        return button;
    }
}
