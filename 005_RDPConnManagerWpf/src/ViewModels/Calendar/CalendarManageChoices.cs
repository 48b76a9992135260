/*
 * Two view-model items for a management sub-dialog: a palette swatch whose brush is built once
 * from its hex string and which tracks whether it is selected, and an access-group entry that
 * shows the group's name and member count and tracks whether it is checked.
 */
using System;
using System.Linq;
using System.Windows.Media;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// <summary>Colour-palette swatch with checkbox state.</summary>
public sealed class CalendarSwatch : ObservableObject
{
    private bool _isSelected;

    public CalendarSwatch(string hex)
    {
        Hex = hex;
        Brush = CalendarText.Brush(CalendarText.ColorOf(hex));
    }

    public string Hex { get; }
    public Brush Brush { get; }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>Group checkbox entry in the sub-dialog.</summary>
public sealed class CalendarGroupChoice : ObservableObject
{
    private bool _isChecked;

    public CalendarGroupChoice(AccessGroup group, bool isChecked)
    {
        _isChecked = isChecked;
        Group = group;
    }

    public AccessGroup Group { get; }
    public string Name => Group.Name;
    /// <summary>
    /// Computed on every read from the group's current user count, so it is not a stored snapshot.
    /// </summary>
    public string Members => L.N("calendar.manage.members", Group.UserIds.Count);
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}
