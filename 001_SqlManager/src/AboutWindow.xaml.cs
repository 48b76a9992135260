/*
 * Fills the About dialog's text fields when it is built and wires its buttons to open a coffee
 * link, start a mail message or close the window.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace SqlManager;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Title = "O programie SQLens";

        NameText.Text = "SQLens";
        TaglineText.Text = "Klient SQL Server z dokumentacją tabel popularnych systemów ERP";
        VersionText.Text = "Wersja " + AppInfo.Version +
            (AppInfo.BuildDate is null ? "" : " (kompilacja " + AppInfo.BuildDate + ")");

        // Each history entry becomes a "version – date" line followed by one bullet line per
        // change, and entries are separated by a blank line.
        HistoryText.Text = string.Join(Environment.NewLine + Environment.NewLine,
            AppInfo.History.Select(h => h.Version + " – " + h.Date + Environment.NewLine +
                string.Join(Environment.NewLine, h.Changes.Select(c => "• " + c))));

        AuthorText.Text = "Jan Przykładowy";
        MailRun.Text = "autor@mail.example";
    }

    private void CoffeeLink_Click(object sender, RoutedEventArgs e) => AppInfo.OpenCoffee();

    private void MailLink_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the mailto URI to the system's default handler, and any launch
        // exception is swallowed.
        try { Process.Start(new ProcessStartInfo("mailto:autor@mail.example") { UseShellExecute = true }); }
        catch { }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
