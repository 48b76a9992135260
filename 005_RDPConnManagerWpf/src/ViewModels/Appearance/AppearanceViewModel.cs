/*
 * Backs an appearance settings window. It holds pending theme, accent, tree density, avatar and
 * language choices, seeded from the config and ThemeService. Each change rebuilds the swatch
 * brushes and a PreviewState. Save writes density and avatars to the config, applies any changed
 * theme and accent, closes the window, and then schedules a language change if one was picked.
 * Until Save runs, nothing is persisted or applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Data;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Appearance;

namespace RDPConnManager.Wpf.ViewModels.Appearance;

public sealed class AppearanceViewModel : WindowViewModel
{
    /// <summary>
    /// One selectable accent button. UpdatePreview reassigns its brushes and IsSelected on every
    /// change, and Set raises change notifications so bindings refresh.
    /// </summary>
    public sealed class AccentSwatch : ObservableObject
    {
        private Brush? _background;
        private Brush? _foreground;
        private bool _isSelected;

        public AccentSwatch(string key, string name)
        {
            Key = key;
            Name = name;
        }

        public string Key { get; }
        public string Name { get; }
        public bool IsSystem => Key == "system";

        public Brush? Background
        {
            get => _background;
            set => Set(ref _background, value);
        }

        public Brush? Foreground
        {
            get => _foreground;
            set => Set(ref _foreground, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }
    }

    /// <summary>
    /// Galtevik is true only when the chosen accent key is "galtevik", even if another swatch is
    /// shown as selected.
    /// </summary>
    public sealed record PreviewState(bool Dark, Color Accent, string Density, bool Avatars, bool Galtevik);

    /// <summary>
    /// The indices match DensityIndex: 0 compact, 1 normal, 2 comfortable. The constructor's switch
    /// must keep the same order.
    /// </summary>
    private static readonly string[] DensityKeys = { "compact", "normal", "comfortable" };

    private readonly AppConfig _config;
    private string _accent;
    private string _theme;
    private int _densityIndex;
    private bool _avatars;
    private PreviewState _preview;
    private LanguageChoice _language;
    private string _accentName = "";
    private string _accentInfo = "";

    public AppearanceViewModel(AppConfig config)
    {
        _config = config;
        Languages = LocalizationService.Choices();
        // Falls back to the first choice when the configured code is not listed, so Choices must
        // return at least one entry.
        _language = Languages.FirstOrDefault(l => l.Code == config.Language) ?? Languages[0];
        _accent = ThemeService.Accent;
        // Any stored theme other than Light or Dark is treated as System.
        _theme = ThemeService.Theme is "Light" or "Dark" ? ThemeService.Theme : "System";
        // A missing or unknown density value maps to index 1, which is normal.
        _densityIndex = config.TreeDensity switch
        {
            "compact" => 0,
            "comfortable" => 2,
            _ => 1,
        };
        _avatars = config.PresenceAvatars;
        // Swatch order is fixed: "galtevik" first, then "system", then one per app style with a
        // "style:" prefix.
        var sources = new List<(string Key, string Name)> { ("galtevik", L.T("core.styles.lime")), ("system", "Windows") };
        sources.AddRange(AppStyles.All.Select(s => ("style:" + s.Key, s.Name)));
        Accents = sources.Select(a => new AccentSwatch(a.Key, a.Name)).ToList();
        SelectAccentCommand = new RelayCommand<string>(key =>
        {
            _accent = key;
            UpdatePreview();
        });
        SaveCommand = new RelayCommand(Save);
        // Must run after Accents is built because UpdatePreview walks the swatches. This fills
        // their brushes and Preview before the view binds.
        UpdatePreview();
    }

    public string Theme
    {
        get => _theme;
        set
        {
            if (Set(ref _theme, value))
            {
                UpdatePreview();
            }
        }
    }

    public int DensityIndex
    {
        get => _densityIndex;
        set
        {
            if (Set(ref _densityIndex, value))
            {
                UpdatePreview();
            }
        }
    }

    public bool PresenceAvatars
    {
        get => _avatars;
        set
        {
            if (Set(ref _avatars, value))
            {
                UpdatePreview();
            }
        }
    }

    public IReadOnlyList<AccentSwatch> Accents { get; }

    public IReadOnlyList<LanguageChoice> Languages { get; }

    public LanguageChoice SelectedLanguage
    {
        get => _language;
        set => Set(ref _language, value);
    }

    public string AccentName
    {
        get => _accentName;
        private set => Set(ref _accentName, value);
    }

    public string AccentInfo
    {
        get => _accentInfo;
        private set => Set(ref _accentInfo, value);
    }

    public PreviewState Preview
    {
        get => _preview;
        private set => Set(ref _preview, value);
    }

    public ICommand SelectAccentCommand { get; }

    public ICommand SaveCommand { get; }

    /// <summary>
    /// An out-of-range index falls back to "normal". For example, -1 from a cleared selector gives
    /// "normal".
    /// </summary>
    private string Density => _densityIndex is >= 0 and < 3 ? DensityKeys[_densityIndex] : "normal";

    /// <summary>
    /// The System theme is resolved each time this is read, so the preview follows the current
    /// Windows setting.
    /// </summary>
    private bool Dark => _theme == "Dark" || (_theme == "System" && ThemeService.SystemUsesDarkTheme());

    /// <summary>
    /// Any accent key that is neither "galtevik" nor a palette accent is shown as the "system"
    /// swatch, so exactly one swatch is always marked selected.
    /// </summary>
    private string ShownAccent => _accent == "galtevik" || AccentPalette.IsPaletteAccent(_accent) ? _accent : "system";

    private void UpdatePreview()
    {
        var dark = Dark;
        foreach (var accent in Accents)
        {
            // Computed for every swatch, but the galtevik branch does not use it.
            var color = AccentPalette.PreviewColor(accent.Key, dark);
            if (accent.Key == "galtevik")
            {
                // Both stops sit at 0.5, so the brush draws a hard diagonal split between two flat
                // colours with no blend.
                accent.Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Color.FromRgb(0xc6, 0xf0, 0x3a), 0.5),
                        new GradientStop(Color.FromRgb(0x23, 0x25, 0x2b), 0.5),
                    },
                    new Point(0, 0),
                    new Point(1, 1));
                accent.Foreground = new SolidColorBrush(dark ? Color.FromRgb(0x23, 0x25, 0x2b) : Colors.White);
            }
            else
            {
                accent.Background = new SolidColorBrush(color);
                accent.Foreground = new SolidColorBrush(OnColor(color));
            }

            accent.IsSelected = accent.Key == ShownAccent;
        }

        // "Windows" is the name of the system swatch, so the fallback matches the swatch that
        // ShownAccent selects.
        AccentName = Accents.FirstOrDefault(a => a.Key == ShownAccent)?.Name ?? "Windows";
        AccentInfo = ShownAccent switch
        {
            "galtevik" => L.T("ui.appearance.accentInfo.galtevik"),
            "system" => L.T("ui.appearance.accentInfo.system"),
            _ => L.T("ui.appearance.accentInfo.palette"),
        };

        // Uses the raw _accent rather than ShownAccent, so an unrecognised key is passed to
        // PreviewColor as it is.
        Preview = new PreviewState(
            dark,
            AccentPalette.PreviewColor(_accent, dark),
            Density,
            _avatars,
            _accent == "galtevik");
    }

    /// <summary>
    /// Weights the channels 0.299, 0.587 and 0.114 to estimate brightness. Yellow (255,255,0)
    /// scores about 226, which is above 150 and gives dark text. Blue (0,0,255) scores about 29 and
    /// gives white.
    /// </summary>
    public static Color OnColor(Color color)
    {
        return color.R * 0.299 + color.G * 0.587 + color.B * 0.114 > 150
            ? Color.FromRgb(26, 27, 32)
            : Colors.White;
    }

    private void Save()
    {
        // These config fields are set before saving. If the save fails, they keep the new values
        // in memory while the window stays open.
        _config.TreeDensity = Density;
        _config.PresenceAvatars = _avatars;
        try
        {
            _config.Save();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(L.T("ui.appearance.saveFailed"), ex);
            return;
        }

        // Theme and accent are applied only after a successful save, and only when they differ
        // from the current values.
        if (ThemeService.Theme != _theme)
        {
            ThemeService.SetTheme(_theme);
        }

        if (ThemeService.Accent != _accent)
        {
            ThemeService.SetAccent(_accent);
        }

        AccentPalette.Attach();
        // The window is closed before the language change is requested. The comparison uses the
        // config's language, which Save does not update here.
        RequestClose(true);
        if (_language.Code != _config.Language)
        {
            LocalizationService.ChangeLanguageLater(_language.Code);
        }
    }
}
