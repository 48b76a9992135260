using System.Windows.Media;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Ein Anhang einer Anmerkung (Ticket-Anhang oder Feedback-Datei) – reiner
/// Anzeige-Wrapper für die gemeinsame Anhang-Liste des Dialogs.
/// </summary>
public sealed class FeedbackFileItem : ObservableObject
    {
    private ImageSource? _thumb;

    public FeedbackFileItem(FeedbackFile file)
        {
        File = file;
        }

    /// <summary>Die Datei (Name, Größe, hochladende Person).</summary>
    public FeedbackFile File { get; }

    public string Caption => File.FileName + " (" + Attachment.FormatSize(File.Size) + ")";

    /// <summary>Tooltip: wer angehängt hat – ohne Namen-Auflösung.</summary>
    public string ToolTip => L.F("admin.feedback.fileAddedBy", ("user", File.AddedBy));

    /// <summary>Dateityp als Platzhalter-Wort ohne Vorschaubild (Größe in der Caption).</summary>
    public string Extension
        {
        get
            {
            // A file name without an extension, or ending in a dot, gives an empty string here and
            // shows as "?" instead.
            string ext = System.IO.Path.GetExtension(File.FileName).TrimStart('.').ToUpperInvariant();
            return ext.Length == 0 ? "?" : ext;
            }
        }

    public ImageSource? Thumb
        {
        get => _thumb;
        set
            {
            // Set reports whether the value actually changed, so HasThumb is raised only on a real
            // change of the preview image.
            if (Set(ref _thumb, value))
                OnPropertyChanged(nameof(HasThumb));
            }
        }

    /// <summary>
    /// Derived from the backing field, so it only announces a change when the Thumb setter raises
    /// it; writing _thumb directly would leave bindings to HasThumb stale.
    /// </summary>
    public bool HasThumb => _thumb is not null;
    }

/// <summary>Ein Kommentar im Feedback-Dialog (kompaktes Diskussions-Format).</summary>
public sealed record FeedbackCommentItem(
    string Header,
    string StatusText,
    Tone StatusTone,
    string Text,
    bool Mine,
    string Author = "",
    string? AuthorName = null);
