/*
 * Draws the people shown in People as a horizontal row of overlapping avatar circles, with either
 * a "+N" counter or the first person's name beside them. Setting People through its dependency
 * property is the only trigger: the change callback calls Rebuild, which clears the children and
 * creates new ones. Diameter and ShowName are plain properties, so they take effect only at the
 * next change of People.
 */
using System.Windows;
using System.Windows.Controls;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// Overlay avatarów obecności, re-render w view, nie w viewmodelu.
/// </summary>
public sealed class PresenceAvatarsView : StackPanel
{
    /// <summary>The avatar circle diameter in device-independent pixels.</summary>
    public double Diameter { get; set; } = 24;

    /// <summary>Shows the first person's name, and how many more there are, beside the avatars.</summary>
    public bool ShowName { get; set; } = true;

    /// <summary>
    /// A null value is treated as an empty list by Rebuild, which then leaves the panel empty and
    /// removes the tooltip.
    /// </summary>
    public static readonly DependencyProperty PeopleProperty =
        DependencyProperty.Register(nameof(People), typeof(IReadOnlyList<PresencePerson>),
            typeof(PresenceAvatarsView), new PropertyMetadata(null, (d, _) => ((PresenceAvatarsView)d).Rebuild()));

    public PresenceAvatarsView()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(6, 0, 0, 0);
    }

    public IReadOnlyList<PresencePerson> People
    {
        get => (IReadOnlyList<PresencePerson>)GetValue(PeopleProperty);
        set => SetValue(PeopleProperty, value);
    }

    private void Rebuild()
    {
        Children.Clear();
        var people = People ?? Array.Empty<PresencePerson>();
        // The tooltip lists every name, one per line, including those beyond the three drawn
        // avatars.
        ToolTip = people.Count == 0 ? null : string.Join("\n", people.Select(p => p.Name));

        var first = true;
        // At most three avatars; each one after the first is moved 4 pixels left so that it
        // overlaps its neighbour.
        foreach (var person in people.Take(3))
        {
            var avatar = new AvatarCircle
            {
                Login = person.Login,
                DisplayName = person.Name,
                Width = Diameter,
                Height = Diameter,
                Margin = new Thickness(first ? 0 : -4, 0, 0, 0),
                EnlargeOnClick = false
            };
            // A ring in the background colour, so each avatar stands out where it
            // overlaps the one before.
            avatar.SetResourceReference(AvatarCircle.RingProperty, "SolidBackgroundFillColorBaseBrush");
            Children.Add(avatar);
            first = false;
        }

        // The counter appears only when the name label is hidden; with 5 people it reads "+2", for
        // the two that are not drawn.
        if (people.Count > 3 && !ShowName)
        {
            var more = new TextBlock
            {
                Text = $"+{people.Count - 3}",
                FontSize = 11,
                Margin = new Thickness(3, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            more.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            Children.Add(more);
        }

        // With 5 people the label reads the first name followed by " +4", which counts everyone
        // but the first, not just those without an avatar.
        if (ShowName && people.Count > 0)
        {
            var name = new TextBlock
            {
                Text = people[0].Name + (people.Count > 1 ? $" +{people.Count - 1}" : ""),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.PresenceBrush");
            Children.Add(name);
        }
    }
}
