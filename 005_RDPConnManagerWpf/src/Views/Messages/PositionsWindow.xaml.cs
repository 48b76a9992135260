using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

/// <summary>
/// Gestión de listas (mensajería.md §32): añadir, renombrar, borrar y reordenar los
/// puestos del desplegable con el <b>recuento de cuántos técnicos los usan</b>.
/// Orden persistente (va en el DOC de ajustes globales).
///
/// La ventana principal guarda la lista como JSON (<see cref="ToJson"/>,
/// <see cref="Parse"/>) bajo <see cref="SettingKey"/>.
/// </summary>
public partial class PositionsWindow
{
    /// <summary>
    /// Clave del ajuste que guarda el JSON de puestos.
    /// </summary>
    public const string SettingKey = "users.positions";

    private readonly PositionsViewModel _vm;

    /// <summary>
    /// La lista — tal como quedó al cerrar con Guardar; <see langword="null"/> si
    /// se canceló o la lista no se cargó.
    /// </summary>
    public List<Position>? Result => _vm.Result;

    /// <summary>
    /// Abre la ventana con la <paramref name="current"/> (en el orden del
    /// desplegable) y el recuento de las <paramref name="users"/> que usan cada
    /// puesto.
    /// </summary>
    public PositionsWindow(List<Position> current, IEnumerable<AppUser>? users = null)
    {
        InitializeComponent();
        // The view model asks for the row to be scrolled into view, for example after adding or
        // moving a row, and the view only carries it out.
        _vm = ViewBinding.Bind(this, new PositionsViewModel(current, users));
        _vm.ScrollIntoViewRequested += row => List.ScrollIntoView(row);
        Loaded += (_, _) =>
        {
            // With rows, focus starts on the list; with an empty list it goes to the name box so a
            // first position can be typed.
            if (_vm.Rows.Count > 0) List.Focus(); else NewNameBox.Focus();
        };
    }

    #region JSON de la lista

    /// <summary>Lee el <b>array de objetos</b> que guarda esta ventana; lista vacía si no hay JSON o no es válido.</summary>
    public static List<Position> Parse(string? json)
    {
        // Null, empty or whitespace input gives an empty list without calling the serializer.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // Reading is case-insensitive so it also accepts PascalCase or hand-edited keys
            // besides the camelCase that ToJson writes. A literal JSON null yields null, which
            // becomes an empty list.
            return System.Text.Json.JsonSerializer.Deserialize<List<Position>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        }
        catch (JsonException) { return []; } // metido a mano mal — mejor vacío que caerse
    }

    /// <summary>El JSON que se guarda en <see cref="SettingKey"/> — array de objetos, camelCase.</summary>
    public static string ToJson(List<Position> list)
        => System.Text.Json.JsonSerializer.Serialize(list,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

    #endregion
}
