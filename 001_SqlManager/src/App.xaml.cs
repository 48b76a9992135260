/*
 * Builds a feedback dialog that saves a PNG of the owner's content and lets the user choose bug or
 * suggestion, enter a subject and description, and optionally attach technical details. The
 * screenshot path and the technical text are fixed once, in the constructor. MailSubject and
 * MailBody read the controls only when a report is sent or copied. Send first tries to create a
 * mail item in Outlook through late-bound COM. If that fails, it opens a mailto link, fills the
 * clipboard and selects the screenshot in Explorer; if that also throws, it copies the report and
 * shows the failure in the status line.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace SqlManager;

public sealed class FeedbackWindow : Window
{
    private readonly System.Windows.Controls.RadioButton _bug;
    private readonly System.Windows.Controls.RadioButton _idea;
    private readonly System.Windows.Controls.TextBox _subject;
    private readonly System.Windows.Controls.TextBox _description;
    private readonly System.Windows.Controls.CheckBox _attachShot;
    private readonly System.Windows.Controls.CheckBox _attachInfo;
    private readonly System.Windows.Controls.TextBox _infoBox;
    /// <summary>
    /// Path of the temporary PNG written by CaptureWindow, or null when capture failed; null leaves
    /// the attach box unchecked and disabled and skips the preview image.
    /// </summary>
    private readonly string? _screenshotPath;
    /// <summary>
    /// Shared message line for the empty-form warning, the copy confirmation and the final send
    /// failure.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _status;

    public FeedbackWindow(DependencyObject owner, string? context = null, Exception? error = null)
    {
        // Runs before any of this dialog's own content is built, so the image holds only what the
        // owner currently shows.
        _screenshotPath = CaptureWindow(owner);
        SqlensHost.SetOwner(this, owner);
        Title = "Zgłoś błąd lub sugestię";
        Icon = SqlensHost.IconFor(owner);
        Width = 760;
        SizeToContent = SizeToContent.Height;
        // With SizeToContent.Height the window grows with its panel; capping it at the work area
        // minus 40 keeps it on screen, and the ScrollViewer set as Content below scrolls whatever
        // no longer fits.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        var intro = new System.Windows.Controls.TextBlock
        {
            Text = "Zgłoszenie trafi do autora programu (Jan Przykładowy, zgloszenia@feedback.example). " +
                   "Po kliknięciu „Wyślij” otworzy się gotowa wiadomość e-mail – sprawdź ją i wyślij.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        intro.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
        panel.Children.Add(intro);

        _bug = new System.Windows.Controls.RadioButton { Content = new System.Windows.Controls.TextBlock { Text = "Błąd" }, GroupName = "kind", IsChecked = true, MinWidth = 0, Margin = new Thickness(0, 0, 18, 0) };
        _idea = new System.Windows.Controls.RadioButton { Content = new System.Windows.Controls.TextBlock { Text = "Sugestia / pomysł" }, GroupName = "kind", MinWidth = 0 };
        var kind = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        kind.Children.Add(Label("Rodzaj:", 70));
        kind.Children.Add(_bug);
        kind.Children.Add(_idea);
        panel.Children.Add(kind);

        _subject = new System.Windows.Controls.TextBox { Padding = new Thickness(6, 4, 6, 4) };
        var subjectRow = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var subjectLabel = Label("Temat:", 70);
        System.Windows.Controls.DockPanel.SetDock(subjectLabel, System.Windows.Controls.Dock.Left);
        subjectRow.Children.Add(subjectLabel);
        subjectRow.Children.Add(_subject);
        panel.Children.Add(subjectRow);

        panel.Children.Add(Label("Opis – co się stało / co by pomogło (kroki, oczekiwany wynik):", 0));
        _description = new System.Windows.Controls.TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 150,
            Margin = new Thickness(0, 4, 0, 10),
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Padding = new Thickness(6, 4, 6, 4)
        };
        panel.Children.Add(_description);

        // Both checked state and enabled state follow the capture result, so the box cannot
        // request an image that does not exist.
        _attachShot = new System.Windows.Controls.CheckBox { Content = new System.Windows.Controls.TextBlock { Text = "Dołącz zrzut okna programu" }, IsChecked = _screenshotPath != null, IsEnabled = _screenshotPath != null, MinWidth = 0 };
        panel.Children.Add(_attachShot);
        if (_screenshotPath != null)
        {
            var image = new System.Windows.Controls.Image
            {
                Source = LoadImage(_screenshotPath),
                MaxHeight = 150,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(28, 6, 0, 10),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Kliknij, aby otworzyć zrzut w pełnym rozmiarze. " +
                          "Uwaga: na zrzucie mogą być dane z bazy – odznacz, jeśli nie chcesz ich wysyłać."
            };
            // Shell-executing the PNG path opens it in whatever program is registered for that
            // file type.
            image.MouseLeftButtonUp += (_, _) => OpenFile(_screenshotPath);
            panel.Children.Add(new System.Windows.Controls.Border { Child = image, HorizontalAlignment = HorizontalAlignment.Left });
        }

        _attachInfo = new System.Windows.Controls.CheckBox { Content = new System.Windows.Controls.TextBlock { Text = "Dołącz informacje techniczne (wersja, system, ostatnie błędy programu)" }, IsChecked = true, MinWidth = 0, Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(_attachInfo);
        // Generated once here; MailBody appends whatever this box holds at send time, so the user
        // can read exactly what would be included.
        _infoBox = new System.Windows.Controls.TextBox
        {
            Text = TechnicalInfo(context, error),
            IsReadOnly = true,
            Height = 110,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
            FontSize = 11.5,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Margin = new Thickness(28, 2, 0, 0)
        };
        panel.Children.Add(_infoBox);

        _status = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        _status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
        panel.Children.Add(_status);

        // TryFindResource returns null when no PrimaryButton style exists, leaving the button with
        // the default style.
        var send = new System.Windows.Controls.Button { Content = "Wyślij…", MinWidth = 110, IsDefault = true, Margin = new Thickness(8, 0, 0, 0), Style = System.Windows.Application.Current.TryFindResource("PrimaryButton") as Style };
        send.Click += (_, _) => Send();
        var copy = new System.Windows.Controls.Button { Content = "Kopiuj treść", MinWidth = 110, Margin = new Thickness(8, 0, 0, 0) };
        copy.Click += (_, _) => { CopyAll(); _status.Text = "Skopiowano treść zgłoszenia do schowka."; };
        var close = new System.Windows.Controls.Button { Content = "Anuluj", MinWidth = 90, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        // Added in this order so Send ends up rightmost; Enter triggers it through IsDefault and
        // Esc closes the dialog through IsCancel.
        buttons.Children.Add(copy);
        buttons.Children.Add(close);
        buttons.Children.Add(send);
        panel.Children.Add(buttons);

        var scroll = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        Content = scroll;

        // With an exception, the subject is prefilled as type name plus message cut to 80
        // characters, and the description starts with a prompt line followed by a blank line.
        if (error != null)
        {
            _subject.Text = $"{error.GetType().Name}: {Shorten(error.Message, 80)}";
            _description.Text = $"Co robiłem, gdy wystąpił błąd:{Environment.NewLine}{Environment.NewLine}";
        }
        // Focus goes to the description when an exception prefilled the subject, otherwise to the
        // subject; the caret is moved past the prefilled prompt so typing continues after it.
        Loaded += (_, _) =>
        {
            (error != null ? (System.Windows.Controls.Control)_description : _subject).Focus();
            _description.CaretIndex = _description.Text.Length;
        };
    }

    private static System.Windows.Controls.TextBlock Label(string text, double width)
    {
        var label = new System.Windows.Controls.TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        // A width of 0 leaves the label auto-sized, as for the description caption that sits on
        // its own row.
        if (width > 0) label.Width = width;
        label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
        return label;
    }

    /// <summary>
    /// Example: bug selected and a blank subject gives "[name and version] Błąd: (bez tematu)"; a
    /// non-blank subject is trimmed.
    /// </summary>
    private string MailSubject => $"[{AppInfo.NameWithVersion}] {(_bug.IsChecked == true ? "Błąd" : "Sugestia")}: " +
                                  (string.IsNullOrWhiteSpace(_subject.Text) ? "(bez tematu)" : _subject.Text.Trim());

    /// <summary>
    /// Layout is a kind heading, a blank line, the trimmed description or a placeholder, then the
    /// technical block only while its box is checked.
    /// </summary>
    private string MailBody()
    {
        string nl = Environment.NewLine;
        var body = new System.Text.StringBuilder();
        body.Append(_bug.IsChecked == true ? "ZGŁOSZENIE BŁĘDU" : "SUGESTIA").Append(nl).Append(nl);
        body.Append(string.IsNullOrWhiteSpace(_description.Text) ? "(brak opisu)" : _description.Text.Trim()).Append(nl);
        if (_attachInfo.IsChecked == true)
            body.Append(nl).Append("---- Informacje techniczne ----").Append(nl).Append(_infoBox.Text).Append(nl);
        return body.ToString();
    }

    private static string TechnicalInfo(string? context, Exception? error)
    {
        string nl = Environment.NewLine;
        var info = new System.Text.StringBuilder();
        // The build date is added in parentheses only when AppInfo.BuildDate is non-null.
        info.Append($"Program:   {AppInfo.NameWithVersion}{(AppInfo.BuildDate is { } b ? $" (kompilacja {b})" : "")}").Append(nl);
        info.Append($"Plik:      {Environment.ProcessPath}").Append(nl);
        info.Append($"System:    {System.Runtime.InteropServices.RuntimeInformation.OSDescription}, {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}").Append(nl);
        info.Append($".NET:      {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}").Append(nl);
        info.Append($"Użytkownik: {Environment.UserDomainName}\\{Environment.UserName} na {Environment.MachineName}").Append(nl);
        info.Append($"Motyw:     {(ThemeManager.IsDark ? "ciemny" : "jasny")}, ekran {SystemParameters.PrimaryScreenWidth}×{SystemParameters.PrimaryScreenHeight}").Append(nl);
        info.Append($"Data:      {DateTime.Now:yyyy-MM-dd HH:mm:ss}").Append(nl);
        if (!string.IsNullOrWhiteSpace(context))
            info.Append(context.TrimEnd()).Append(nl);
        // Appending the exception object writes its ToString, which includes the type, message and
        // stack trace.
        if (error != null)
            info.Append(nl).Append("Błąd:").Append(nl).Append(error).Append(nl);
        try
        {
            string log = Path.Combine(ConnectionStore.Folder, "bledy.log");
            // The error log is added only when no exception was passed in. A log of 5000
            // characters is cut to an ellipsis followed by its last 3000 characters.
            if (File.Exists(log) && error == null)
            {
                string tail = File.ReadAllText(log);
                if (tail.Length > 0)
                {
                    if (tail.Length > 3000) tail = "…" + tail[^3000..];
                    info.Append(nl).Append("Ostatnie wpisy z bledy.log:").Append(nl).Append(tail.TrimEnd()).Append(nl);
                }
            }
        }
        catch
        {
        }
        return info.ToString();
    }

    private void CopyAll()
    {
        // Clipboard access can throw when another process holds it; such failures are ignored
        // here.
        try { System.Windows.Clipboard.SetText(MailSubject + Environment.NewLine + Environment.NewLine + MailBody()); }
        catch { }
    }

    private void Send()
    {
        // A report needs at least a subject or a description; whitespace alone counts as empty.
        if (string.IsNullOrWhiteSpace(_description.Text) && string.IsNullOrWhiteSpace(_subject.Text))
        {
            _status.Text = "Wpisz temat albo opis zgłoszenia.";
            _subject.Focus();
            return;
        }
        // Null when the box is unchecked or no screenshot exists, which makes both send paths skip
        // the image.
        string? attachment = _attachShot.IsChecked == true ? _screenshotPath : null;

        // 1. Preferowana droga: gotowa wiadomość w Outlooku (zrzut jako prawdziwy załącznik).
        if (TryOutlook(attachment, out string? outlookError))
        {
            // Setting DialogResult to true closes a dialog opened with ShowDialog and reports
            // success to the caller.
            DialogResult = true;
            return;
        }

        // 2. Zapasowo (brak Outlooka): mailto + zaznaczenie zrzutu w Eksploratorze + schowek.
        try
        {
            string body = MailBody();
            if (attachment != null)
                body += Environment.NewLine + $"(Zrzut ekranu: dołącz plik {attachment} – jest też w schowku)" + Environment.NewLine;
            // A body of 2500 characters keeps its first 1800 plus a note. The limit applies before
            // escaping, so the escaped URI is longer still.
            bool truncated = body.Length > 1800;
            if (truncated)
                body = body[..1800] + Environment.NewLine + "… (treść skrócona – pełna w schowku, wklej poniżej)";
            var uri = $"mailto:zgloszenia@feedback.example?subject={Uri.EscapeDataString(MailSubject)}&body={Uri.EscapeDataString(body)}";
            // Shell execution hands the mailto URI to the registered mail handler; if no handler
            // is registered this throws into the catch below.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });

            // With a screenshot, the clipboard receives the image rather than the text, unless the
            // body was cut; then the full text is copied and the image stays in the file.
            if (attachment != null)
            {
                if (truncated) CopyAll();
                else try { System.Windows.Clipboard.SetImage(LoadImage(attachment)); } catch { }
                // The /select switch opens Explorer with the PNG highlighted, ready to be dragged
                // into the message.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{attachment}\"") { UseShellExecute = true });
            }
            else
            {
                CopyAll();
            }
            MessageBox.Show(this,
                "Otworzył się program pocztowy z gotową wiadomością." +
                (attachment != null
                    ? Environment.NewLine + Environment.NewLine + (truncated
                        ? "Pełna treść zgłoszenia jest w schowku, a zrzut ekranu w pliku zaznaczonym w Eksploratorze – dołącz go do wiadomości."
                        : "Zrzut ekranu jest w schowku (Ctrl+V w treści wiadomości) oraz w pliku zaznaczonym w Eksploratorze – dołącz go do wiadomości.")
                    : ""),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The report is still put on the clipboard. The Outlook error is shown when there is
            // one, and the mailto exception message otherwise.
            CopyAll();
            _status.Text = $"Nie udało się otworzyć programu pocztowego ({outlookError ?? ex.Message}). " +
                           "Treść zgłoszenia skopiowano do schowka – wklej ją do wiadomości do zgloszenia@feedback.example.";
        }
    }

    /// <summary>
    /// Tworzy wiadomość w zainstalowanym Outlooku przez late-bound COM (<c>Outlook.Application</c>).
    /// Brak Outlooka lub błąd COM → false i wysyłka zapasowa.
    /// </summary>
    private bool TryOutlook(string? attachment, out string? error)
    {
        error = null;
        try
        {
            // Returns null when no COM class is registered under this ProgID, which ends the
            // attempt without creating anything.
            Type? type = Type.GetTypeFromProgID("Outlook.Application");
            if (type == null) { error = "brak Outlooka"; return false; }
            dynamic app = Activator.CreateInstance(type)!;
            dynamic mail = null!;
            // CreateItem bywa odrzucane, gdy Outlook jest zajęty – ponowiona próba po chwili.
            for (int attempt = 0; mail == null; attempt++)
            {
                try
                {
                    mail = app.CreateItem(0); // 0 = olMailItem
                }
                catch (System.Runtime.InteropServices.COMException) when (attempt < 20)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
            mail.To = "zgloszenia@feedback.example";
            mail.Subject = MailSubject;
            mail.Body = MailBody();
            // Rechecks the file because the temporary PNG may have been removed since capture.
            if (attachment != null && File.Exists(attachment))
                mail.Attachments.Add(attachment);
            // Display(false) shows the message window without blocking, so the user reviews and
            // sends it there.
            mail.Display(false);
            return true;
        }
        catch (Exception ex)
        {
            // Kept so Send can show this message if the mailto fallback fails as well.
            error = ex.Message;
            return false;
        }
    }

    private static string? CaptureWindow(DependencyObject owner)
    {
        try
        {
            // The owner may be a Window, whose Content is rendered, or any element, which is
            // rendered itself; other objects give null.
            FrameworkElement? content = owner is Window w ? w.Content as FrameworkElement : owner as FrameworkElement;
            // An ActualWidth below 1 means the element has not been laid out, so there is nothing
            // to render.
            if (content == null || content.ActualWidth < 1) return null;
            DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(content);
            // Sizes are converted from device-independent units to pixels. For example, 1000×700
            // at 150% scaling gives a 1500×1050 bitmap at 144 DPI.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(content.ActualWidth * dpi.DpiScaleX), (int)(content.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(content);
            // The name is stamped to the second, and File.Create overwrites an existing file, so
            // two captures in the same second share one path.
            string path = Path.Combine(Path.GetTempPath(), $"SQLens_zgloszenie_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using var stream = File.Create(path);
            encoder.Save(stream);
            return path;
        }
        catch
        {
            return null;
        }
    }

    private static System.Windows.Media.Imaging.BitmapImage LoadImage(string path)
    {
        var source = new System.Windows.Media.Imaging.BitmapImage();
        source.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the bitmap does not keep reading from
        // the file afterwards.
        source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(path);
        source.EndInit();
        // Freezing makes the image read-only, and a frozen image can be used from any thread.
        source.Freeze();
        return source;
    }

    private static void OpenFile(string? path)
    {
        // Called only from the preview click, which exists only for a non-null path; launch
        // failures are ignored.
        try { Process.Start(new ProcessStartInfo(path!) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Example: a 100-character string with max 80 becomes its first 80 characters followed by an
    /// ellipsis.
    /// </summary>
    private static string Shorten(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
