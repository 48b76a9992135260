namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// A present person: the login for the avatar, the display name for the label.
/// </summary>
public sealed record PresencePerson(string Login, string Name);
