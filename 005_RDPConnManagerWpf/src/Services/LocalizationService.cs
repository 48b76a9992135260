using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Wpf.Views;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Aktywny język interfejsu (WPF). Wybór utrwalany jest w <see cref="AppConfig"/>, a przy
/// połączeniu z serwerem — także na koncie użytkownika.
/// </summary>
public static class LocalizationService
{
    private static AppConfig? _config;

    /// <summary>
    /// If Initialize was not called, the config is loaded lazily on first use. Initialize replaces
    /// it.
    /// </summary>
    public static AppConfig Config => _config ??= RDPConnManager.Data.AppConfig.Load();

    /// <summary>Połączenie z serwerem — do zapisu wyboru języka na koncie.</summary>
    public static ApiConnectionStore? Api { get; set; }

    /// <summary>Skonfigurowany język z <see cref="AppConfig"/>; <c>null</c> = systemowy.</summary>
    public static string? Configured => Config.Language;

    /// <summary>
    /// Wywoływać możliwie wcześnie, przed utworzeniem okien. Ustawia kulturę wątku na wypadek,
    /// gdy podsystemy czytają ją zamiast <see cref="L.Language"/>.
    /// </summary>
    public static void Initialize(AppConfig config)
    {
        _config = config;
        string language = L.SetLanguage(config.Language);

        // The pseudo-language qps has no culture of its own, so formatting uses the "pl" culture.
        var culture = L.CultureFor(language == "qps" ? "pl" : language);
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;

        // domyślny język elementów WPF (formatowanie w wiązaniach) według tej samej kultury
        try
        {
            // Metadata for a type can be overridden only once. A second Initialize throws
            // ArgumentException, which is caught below.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        }
        catch (ArgumentException)
        {
            // metadane nadpisane już wcześniej
        }

        L.MissingKey += (_, _) => { };   // brak tłumaczenia nie przerywa działania
    }

    /// <summary>
    /// Po ustawieniu języka: dobiera czcionkę marki dla cyrylicy i tłumaczy podpowiedź pól daty.
    /// </summary>
    public static void ApplyResources()
    {
        ApplyFonts();
        LocalizeDatePickers();
    }

    /// <summary>Podpowiedź pustego pola <c>DatePicker</c> zastępowana tłumaczeniem przy
    /// załadowaniu i zmianie daty.</summary>
    private static void LocalizeDatePickers()
    {
        // Both the load and the date change reapply the watermark text.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.DatePicker),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => OnDatePicker(sender, null)));
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.DatePicker),
            System.Windows.Controls.DatePicker.SelectedDateChangedEvent,
            new EventHandler<System.Windows.Controls.SelectionChangedEventArgs>((sender, _) => OnDatePicker(sender, null)));
    }

    private static void OnDatePicker(object? sender, RoutedEventArgs? e)
    {
        if (sender is not System.Windows.Controls.DatePicker picker) return;
        // Work is deferred to Loaded priority so the template parts exist when FindName runs.
        picker.Dispatcher.BeginInvoke(() =>
        {
            picker.ApplyTemplate();                 // bez zastosowanego szablonu FindName zwraca null
            if (picker.Template?.FindName("PART_TextBox", picker)
                is not System.Windows.Controls.Primitives.DatePickerTextBox box) return;
            box.ApplyTemplate();                    // to samo dla szablonu pola tekstowego
            if (box.Template?.FindName("PART_Watermark", box) is System.Windows.Controls.ContentControl wm)
                wm.Content = L.T("common.selectDate");
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Dla języków zapisywanych cyrylicą (ukraiński, rosyjski) czcionka marki zamieniana jest
    /// na <c>Segoe UI Variable Display</c> z rezerwą <c>Segoe UI</c>.
    /// </summary>
    private static void ApplyFonts()
    {
        if (Application.Current is null) return;
        string activeCode = L.Language;
        // Only uk and ru change the brand font. The replacement is not undone within this process
        // for any other language.
        bool cyrillic = activeCode is "uk" or "ru";
        if (!cyrillic) return;
        Application.Current.Resources["Rcm.Font.Brand"] =
            new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI");
    }

    /// <summary>Selektor języka: opcja systemowa + wszystkie języki + «pseudo» (qps) tylko po
    /// skonfigurowaniu.</summary>
    public static IReadOnlyList<LanguageChoice> Choices()
    {
        // The system option (null code) is always first.
        var list = new List<LanguageChoice> { new(null, L.T("l10n.language.system")) };
        list.AddRange(L.Languages.Select(l => new LanguageChoice(l.Code, l.NativeName)));
        if (Configured == "qps")
            list.Add(new LanguageChoice("qps", "Pseudo (qps)"));
        return list;
    }

    /// <summary>
    /// Zapisuje wybór i, gdy język faktycznie się zmienia, proponuje restart programu — okna już
    /// otwarte nie zmieniają języka same. Zwraca <c>false</c>, gdy zapisu nie dało się
    /// przeprowadzić, żeby wywołujący nie zamknął okna wyboru.
    /// </summary>
    public static bool ChangeLanguage(string? language, Window? owner)
    {
        // qps is kept verbatim and is not passed to Normalize.
        language = language == "qps" ? "qps" : L.Normalize(language);
        // Both values are normalized, so picking the system option again (null to null) is a
        // no-op.
        if (language == Configured) return true;            // nie rysuj restartu na pusto

        string? previous = Config.Language;
        Config.Language = language;
        try { Config.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory value is reverted so it matches the file that failed to save.
            Config.Language = previous;
            Dialogs.Error(owner, L.T("l10n.save.error"), ex);
            return false;
        }

        // dalsze komunikaty już w wybranym języku
        var pluginHost = L.In(L.Resolve(language));

        // wybór zapisywany także na serwerze (poza pseudojęzykiem)
        if (Api is not null && language != "qps")
        {
            // The server is never sent the pseudo-language.
            try { Api.SetMyLanguage(language); }
            catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex)) { }   // stara wersja: lokalny wybór wystarcza
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or IOException)
            {
                Dialogs.Warning(owner, pluginHost.F("l10n.server.saveFailed", ("error", ex.Message)));
            }
        }

        // ten sam język co bieżący — restart niepotrzebny
        if (pluginHost.Language == L.Language) return true;

        var main = Application.Current?.MainWindow as MainWindow;
        string questionFallback =
            pluginHost.T("l10n.restart.question")
            + (main is null ? "" : "\n\n" + pluginHost.T("l10n.restart.sessionsWarning"));
        var pick = Dialogs.Choose(owner, pluginHost.T("l10n.restart.title"), null,
            questionFallback,
            DialogKind.Question,
            [pluginHost.T("l10n.restart.now"), pluginHost.T("l10n.restart.notNow")], 0, 1);
        if (pick != 0)
        {
            Dialogs.Info(owner, pluginHost.T("l10n.restart.later"), pluginHost.T("l10n.restart.title"));
            return true;
        }

        // Without a main window, the process is restarted directly.
        if (main is not null) main.RequestRestart();
        else RestartProcess();
        return true;
    }

    /// <summary>Zmiana języka odłożona na kolejkę Dispatchera — do wywołania z wnętrza okna wyboru.</summary>
    public static void ChangeLanguageLater(string? language)
        => Application.Current?.Dispatcher.BeginInvoke(() => ChangeLanguage(language, null));

    private static void RestartProcess()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            // If the process path is unknown, no new process starts, but the current one still
            // exits below.
            if (exe is not null)
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            ErrorLog.Write("Restart (język)", ex);
            return;
        }
        StartupGuard.Exit();
        Environment.Exit(0);
    }
}

/// <param name="Code">Kod języka albo <c>null</c> dla opcji systemowej.</param>
public sealed record LanguageChoice(string? Code, string Name)
{
    public override string ToString() => Name;          // tekst pozycji na liście wyboru
}
