/*
 * Holds one chat entry as immutable values fixed at construction; HasText and HasImage let a view
 * show the line, the picture, or both.
 */
using System;
using System.Windows.Media.Imaging;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>One exchange in a station's chat (ADR-0067): a line, a picture, or both.</summary>
public sealed class StationChatItem
{
    public StationChatItem(string from, string? text, BitmapImage? image, bool mine, DateTimeOffset at)
    {
        From = from;
        Text = text;
        Image = image;
        Mine = mine;
        // Converted to local time and formatted once, with the current culture's short time
        // pattern.
        Time = at.ToLocalTime().ToString("t");
    }

    public string From { get; }

    public string? Text { get; }

    public BitmapImage? Image { get; }

    public bool Mine { get; }

    public string Time { get; }

    public bool HasText => !string.IsNullOrEmpty(Text);

    public bool HasImage => Image is not null;
}
