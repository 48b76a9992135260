using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data;

namespace RDPConnManager.Wpf.ViewModels.Help;

/// <summary>The "About" dialog: the program's identity and environment, with a Copy button that
/// puts the same details on the clipboard in a paste-friendly form.</summary>
public sealed class AboutViewModel : WindowViewModel
{
    /// <summary>
    /// Built once in the constructor, so Copy always puts the details as they were when the dialog
    /// opened, not the current state.
    /// </summary>
    private readonly string _details;
    private string _copyText = L.T("help.about.copy");
    private string _copyIcon = "\uE8C8";

    public AboutViewModel(DatabaseSession? db)
    {
        _details = BuildDetails(db);

        var rows = new List<EnvRow>
        {
            new("\uE7F4", L.T("help.about.env.program"), $"{AppInfo.Name} {Versions.CurrentText} (WPF {AppInfo.Version})"),
            new("\uE770", L.T("help.about.env.system"), $"{RuntimeInformation.OSDescription.Trim()} ({RuntimeInformation.OSArchitecture})"),
            new("\uE943", ".NET", Environment.Version.ToString()),
        };
        // The database row appears only with a session, and the signed-in row only when that
        // session has a user. BuildDetails follows the same rules and order, so the chips and the
        // copied text list the same things.
        if (db is not null)
        {
            rows.Add(new EnvRow("\uEE94", L.T("help.about.env.database"), db.Store.Description));
            if (db.User is { } user)
            {
                rows.Add(new EnvRow("\uE77B", L.T("help.about.env.signedIn"), user.Label));
            }
        }
        rows.Add(new EnvRow("\uE8B7", L.T("help.about.env.config"), AppConfig.ConfigDirectory));
        rows.Add(new EnvRow("\uE72E", L.T("help.about.env.encryption"), L.T("help.about.env.encryptionValue")));
        EnvRows = rows;

        CopyCommand = new RelayCommand(Copy);
    }

    public string Name => AppInfo.Name;
    public string VersionText => L.F("help.about.version", ("version", Versions.CurrentText));
    /// <summary>
    /// An empty build date gives empty text; HasBuild lets the view hide the line instead of
    /// showing a blank label.
    /// </summary>
    public string BuildText => AppInfo.BuildDate.Length > 0 ? L.F("help.about.build", ("date", AppInfo.BuildDate)) : "";
    public bool HasBuild => AppInfo.BuildDate.Length > 0;
    public string Author => AppInfo.Author;
    public string Copyright => AppInfo.Copyright;
    public string Description => L.T("help.about.description");

    /// <summary>Environment chips (glyph + label + value) — same data as the details block, modern look.</summary>
    public IReadOnlyList<EnvRow> EnvRows { get; }

    /// <summary>Caption of the Copy button. Held here so the copy confirmation can change it without
    /// touching the control-toolkit button.</summary>
    public string CopyText { get => _copyText; private set => Set(ref _copyText, value); }

    /// <summary>Glyph of the Copy button (copy ↔ check on confirmation).</summary>
    public string CopyIcon { get => _copyIcon; private set => Set(ref _copyIcon, value); }

    public ICommand CopyCommand { get; }

    /// <summary>The exact text that ends up on the clipboard: a handful of plain lines
    /// (environment for a support request), first one repeats the title.</summary>
    public static string BuildDetails(DatabaseSession? db)
    {
        var b = new StringBuilder();
        // Unlike the chip, the OS description is not trimmed here, so trailing whitespace from the
        // runtime reaches the clipboard.
        b.AppendLine($"{AppInfo.Name} {Versions.CurrentText} (WPF {AppInfo.Version})  •  .NET {Environment.Version}  •  {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        if (db is not null)
        {
            b.AppendLine($"{L.T("help.about.env.database")}: {db.Store.Description}");
            if (db.User is { } user)
            {
                b.AppendLine($"{L.T("help.about.env.signedIn")}: {user.Label}");
            }
        }
        b.AppendLine($"{L.T("help.about.env.config")}: {AppConfig.ConfigDirectory}");
        b.AppendLine($"{L.T("help.about.env.encryption")}: {L.T("help.about.env.encryptionValue")}.");
        // Every line break becomes CRLF, including any inside localized strings or store
        // descriptions, so the text stays split into lines when pasted into Windows editors.
        return b.ToString().ReplaceLineEndings("\r\n");
    }

    private void Copy()
    {
        try
        {
            // The clipboard can be held by another process. SetText then throws COMException, the
            // error dialog is shown, and the button keeps its Copy caption and glyph.
            Clipboard.SetText(_details);
            CopyText = L.T("help.about.copied");
            CopyIcon = "\uE73E"; // copy → check
        }
        catch (COMException ex)
        {
            Dialogs.Error(L.T("help.about.clipboardBusy"), ex);
        }
    }

    public sealed record EnvRow(string Glyph, string Label, string Value);
}
