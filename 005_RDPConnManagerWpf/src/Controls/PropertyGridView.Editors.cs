/*
 * Builds the editor control for one property and writes edited values back to the shown object.
 * CreateEditor picks one control by a fixed order of checks: read-only text, checkbox for bool,
 * combo box for converter standard values, password box, multiline text box, then a plain text
 * box. Each editor adds a refresher to _refreshers so RefreshValues can re-read the stored value
 * into it. Typed text is parsed by CommitText, which reports conversion errors through setError or
 * a warning dialog. Commit writes the value only if that object is still selected, then raises
 * PropertyValueChanged and refreshes every editor.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Localization;

namespace RDPConnManager.Wpf.Controls;

// minimal ITypeDescriptorContext so converters that need context work outside a real grid.
public sealed partial class PropertyGridView
{
    /// <summary>
    /// Passes the instance and descriptor to converter standard-value queries; it offers no
    /// services (GetService always returns null) and always allows the component to change.
    /// </summary>
    private sealed class DescriptorContext(object instance, PropertyDescriptor property) : ITypeDescriptorContext
    {
        public IContainer? Container => null;
        public object Instance => instance;
        public PropertyDescriptor? PropertyDescriptor => property;
        public object? GetService(Type serviceType) => null;
        public bool OnComponentChanging() => true;
        public void OnComponentChanged()
        {
        }
    }

    /// <summary>
    /// The order of checks decides the control: a read-only bool gets the text box, not a checkbox,
    /// and a secret property with standard values gets the combo. setError is null for flat-layout
    /// rows, so parse errors go to a dialog there.
    /// </summary>
    private FrameworkElement CreateEditor(object selected, PropertyDescriptor property, Action<string?>? setError)
    {
        var readOnly = _readOnly || property.IsReadOnly;
        var converter = property.Converter;
        if (readOnly)
        {
            var label = new TextBox { IsReadOnly = true, Text = Text(selected, property), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
            // The refresher captures this object and descriptor; Show clears _refreshers, so
            // refreshers from an earlier object stop running after a rebuild.
            _refreshers.Add(() => label.Text = Text(selected, property));
            return label;
        }

        if (property.PropertyType == typeof(bool))
        {
            var check = new CheckBox { IsChecked = (bool?)property.GetValue(selected) ?? false, VerticalAlignment = VerticalAlignment.Center };
            // The caption uses the converter's text and falls back to the localized yes/no only
            // when there is no converter or it returns null.
            void RefreshCheck() => check.Content = converter?.ConvertToString(check.IsChecked ?? false) ?? (check.IsChecked ?? false ? L.T("common.yes") : L.T("common.no"));
            // loading is true only while the refresher writes IsChecked, and Click returns early
            // in that window so a refresh never commits.
            var loading = false;
            RefreshCheck();
            check.Click += (_, _) =>
            {
                if (loading)
                {
                    return;
                }

                // A null (indeterminate) check state is committed as false.
                Commit(selected, property, check.IsChecked ?? false);
                RefreshCheck();
            };
            _refreshers.Add(() =>
            {
                loading = true;
                check.IsChecked = (bool?)property.GetValue(selected) ?? false;
                RefreshCheck();
                loading = false;
            });
            return check;
        }

        var context = new DescriptorContext(selected, property);
        // The combo is used only when the converter reports a non-empty standard value list; an
        // empty list falls through to the text-based editors.
        if (converter is not null && converter.GetStandardValuesSupported(context) && converter.GetStandardValues(context) is { } standardValues && standardValues.Count > 0)
        {
            // Enums are always exclusive, so their combo cannot be typed into even if the
            // converter allows other values.
            var exclusive = converter.GetStandardValuesExclusive(context) || property.PropertyType.IsEnum;
            // Each standard value is paired with its display text; a null text becomes "", and if
            // two values share a text the first one wins on selection.
            var items = standardValues.Cast<object>().Select(v => (Value: v, Text: converter.ConvertToString(v) ?? "")).ToList();
            var combo = new ComboBox { IsEditable = !exclusive, ItemsSource = items.Select(i => i.Text).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
            var loading = false;
            void RefreshCombo()
            {
                loading = true;
                combo.Text = Text(selected, property);
                // If the current text matches no item, FirstOrDefault gives a default tuple whose
                // Text is null, so nothing is selected while an editable combo keeps the typed
                // text.
                combo.SelectedItem = items.FirstOrDefault(i => i.Text == combo.Text).Text;
                loading = false;
            }
            RefreshCombo();
            combo.SelectionChanged += (_, _) =>
            {
                // Ignores changes raised during a refresh and changes to no selection.
                if (loading || combo.SelectedItem is not string text)
                {
                    return;
                }

                Commit(selected, property, items.First(i => i.Text == text).Value);
            };
            if (!exclusive)
            {
                // In an editable combo, free text is committed on focus loss only when it differs
                // from the current display text, and it is parsed like a text box value.
                combo.LostKeyboardFocus += (_, _) =>
                {
                    if (!loading && combo.Text != Text(selected, property))
                    {
                        CommitText(selected, property, combo.Text ?? "", setError);
                    }
                };
            }

            _refreshers.Add(RefreshCombo);
            return combo;
        }

        if (property.Attributes.OfType<PasswordPropertyTextAttribute>().Any(a => a.Password))
        {
            // The value is shown as its converted text; unlike the text editors, the refresher
            // overwrites Password even while the box has focus.
            var password = new PasswordBox { Password = Text(selected, property) };
            password.GotKeyboardFocus += (_, _) => password.SelectAll();
            password.LostKeyboardFocus += (_, _) => Commit(password);
            password.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(password); } };
            _refreshers.Add(() => password.Password = Text(selected, property));
            // This local function hides the member Commit inside this block, so the call below
            // uses this.Commit; the password string is passed on unparsed, not through CommitText.
            void Commit(PasswordBox box)
            {
                if (box.Password != Text(selected, property))
                {
                    this.Commit(selected, property, box.Password);
                }
            }

            // The copy/reveal buttons are added only in the card layout.
            return CardsLayout ? PasswordTools(property, password) : password;
        }

        if (property.Attributes.OfType<DataTypeAttribute>().Any(a => a.DataType == DataType.MultilineText))
        {
            var multi = new TextBox { Text = Text(selected, property), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top };
            multi.LostKeyboardFocus += (_, _) =>
            {
                if (multi.Text != Text(selected, property))
                {
                    CommitText(selected, property, multi.Text ?? "", setError);
                }
            };
            // The refresher skips a focused box, so a refresh caused by another editor's commit
            // does not wipe text being typed.
            _refreshers.Add(() => { if (!multi.IsKeyboardFocusWithin) multi.Text = Text(selected, property); });
            return multi;
        }

        var text = new TextBox { Text = Text(selected, property) };
        text.LostKeyboardFocus += (_, _) =>
        {
            if (text.Text != Text(selected, property))
            {
                CommitText(selected, property, text.Text ?? "", setError);
            }
        };
        // Enter commits only when the text changed, and marks the key handled only then; Escape
        // restores the stored value and clears any inline error.
        text.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && text.Text != Text(selected, property))
            {
                CommitText(selected, property, text.Text ?? "", setError);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                text.Text = Text(selected, property);
                setError?.Invoke(null);
            }
        };
        _refreshers.Add(() => { if (!text.IsKeyboardFocusWithin) text.Text = Text(selected, property); });
        return text;
    }

    // copy/reveal tools for the masked secret (card layout only; the cardless grid keeps its plain masked box).
    private FrameworkElement PasswordTools(PropertyDescriptor property, PasswordBox password)
    {
        // The first column stretches for the box, and two Auto columns hold the buttons; an Auto
        // column with no button takes no width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The plain box shares column 0 with the password box; only one of them is visible at a
        // time.
        var plain = new TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed };
        plain.SetResourceReference(Control.FontFamilyProperty, "Rcm.MonoFont");
        grid.Children.Add(password);
        grid.Children.Add(plain);
        if (RevealSecret is not null)
        {
            var reveal = CircleTool("\uE890", L.T("ui.propertyGrid.showPassword"), 1);
            reveal.Click += (_, _) =>
            {
                // Hiding clears the revealed text. Revealing calls RevealSecret, and a null result
                // leaves the masked box showing.
                if (plain.Visibility == Visibility.Visible)
                {
                    plain.Text = "";
                    plain.Visibility = Visibility.Collapsed;
                    password.Visibility = Visibility.Visible;
                    reveal.ToolTip = L.T("ui.propertyGrid.showPassword");
                }
                else if (RevealSecret(property.Name) is { } secret)
                {
                    plain.Text = secret;
                    plain.Visibility = Visibility.Visible;
                    password.Visibility = Visibility.Collapsed;
                    reveal.ToolTip = L.T("ui.propertyGrid.hidePassword");
                }
            };
        }

        if (CopySecret is not null)
        {
            var copy = CircleTool("\uE8C8", L.T("ui.propertyGrid.copyPassword"), 2);
            copy.Click += (_, _) => CopySecret(property.Name);
        }

        return grid;

        // Creates a button, places it in the given column and adds it to the grid, so callers only
        // attach Click.
        Button CircleTool(string glyph, string tip, int column)
        {
            var b = new Button { Content = glyph, ToolTip = tip, Margin = new Thickness(4, 0, 0, 0) };
            b.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.IconButton");
            Grid.SetColumn(b, column);
            grid.Children.Add(b);
            return b;
        }
    }

    /// <summary>
    /// Parses typed text into the property's type, then commits it; string properties skip the
    /// converter.
    /// </summary>
    private void CommitText(object selected, PropertyDescriptor property, string text, Action<string?>? setError)
    {
        object? value;
        try
        {
            // Conversion uses the current culture, so in a culture with a comma decimal separator
            // "1,5" becomes 1.5 for a double. With no converter, the value passed on is null.
            value = property.PropertyType == typeof(string) ? text : property.Converter?.ConvertFromString(null, CultureInfo.CurrentCulture, text);
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
        {
            // With setError (card fields) the message shows inline and the bad text stays in the
            // box; without it a dialog is shown and RefreshValues puts the stored value back.
            if (setError is not null)
            {
                setError(L.F("ui.propertyGrid.invalidValue", ("error", ex.Message)));
            }
            else
            {
                Services.Dialogs.Warning(Window.GetWindow(this), L.F("ui.propertyGrid.invalidValueOf", ("name", property.DisplayName), ("error", ex.Message)));
                RefreshValues();
            }

            return;
        }

        // A successful parse clears any earlier inline error before the value is written.
        setError?.Invoke(null);
        Commit(selected, property, value);
    }

    private void Commit(object selected, PropertyDescriptor property, object? value)
    {
        // Editors keep the object they were built for; if Show has since switched objects, a late
        // commit (for example on focus loss) is dropped here.
        if (!ReferenceEquals(selected, _selected))
        {
            return;
        }

        try
        {
            property.SetValue(selected, value);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or TargetInvocationException)
        {
            // Uses the inner exception's message when there is one, so a TargetInvocationException
            // reports the setter's own error.
            Services.Dialogs.Warning(Window.GetWindow(this), L.F("ui.propertyGrid.cannotSet", ("name", property.DisplayName), ("error", (ex.InnerException ?? ex).Message)));
        }

        // Runs even after a failed set, so listeners are told and the editors return to the stored
        // value.
        PropertyValueChanged?.Invoke(property.Name);
        RefreshValues();
    }
}
