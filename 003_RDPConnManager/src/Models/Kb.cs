namespace RDPConnManager.Models;

/// <summary>Blocs d'une note.</summary>
public enum KbBlockKind
{
    Paragraph = 0,
    Heading = 1,
    Bullet = 2,
    Numbered = 3,
    Quote = 4,
    Code = 5,
    Image = 6,
    Rule = 7,
}

/// <summary>
/// Code is block kind 5 but inline kind 3. The two enums are separate and their numbers do not
/// match.
/// </summary>
public enum KbInlineKind
{
    Text = 0,
    Bold = 1,
    Italic = 2,
    Code = 3,
    Link = 4,
}

/// <summary>
/// Messagerie interne de groupe.
/// </summary>
public static class GroupChatMessageKinds
{
    /// <summary>
    /// These are plain int constants, not an enum, so any int passes the type check; only 0 and 1
    /// are named.
    /// </summary>
    public const int Text = 0;
    public const int System = 1; // annonce interne
}

public enum GroupChatRole
{
    Member = 0,
    Admin = 1,
    Owner = 2,
}
