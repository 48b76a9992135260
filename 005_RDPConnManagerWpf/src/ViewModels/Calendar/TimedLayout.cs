namespace RDPConnManager.Wpf.ViewModels.Calendar;

using System.Globalization;
using System.Windows;
using RDPConnManager.Models;

/// <summary>
/// Créneau posé sur la grille horaire : jour, minutes de début et de fin,
/// sous-colonne et position relative dans la colonne du jour.
/// </summary>
/// <param name="Occurrence">Séance représentée.</param>
/// <param name="Day">Colonne (0 = premier jour de la grille).</param>
/// <param name="StartMinutes">Début dans la journée, en minutes.</param>
/// <param name="EndMinutes">Fin dans la journée, en minutes.</param>
/// <param name="Column">Sous-colonne dans le jour.</param>
/// <param name="Columns">Nombre de sous-colonnes du jour.</param>
/// <param name="Left">Offset horizontal relatif à la colonne du jour (0..1).</param>
/// <param name="Width">Largeur relative dans la colonne du jour (0..1).</param>
/// <param name="ContinuesBefore">La séance commence avant la grille.</param>
/// <param name="ContinuesAfter">La séance se poursuit après la grille.</param>
public sealed record TimedBlock(
    CalendarOccurrence Occurrence,
    int Day,
    double StartMinutes,
    double EndMinutes,
    int Column = 0,
    int Columns = 1,
    double Left = 0.0,
    double Width = 1.0,
    bool ContinuesBefore = false,
    bool ContinuesAfter = false)
{
    /// <summary>Bloc cascadé.</summary>
    public bool Cascaded { get; init; }
}

/// <summary>Séance posée en bande horizontale sur une rangée de jours.</summary>
public sealed record WeekBar(
    CalendarOccurrence Occurrence,
    int StartColumn,
    int Span,
    int Lane,
    bool ContinuesBefore,
    bool ContinuesAfter);
