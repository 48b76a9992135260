using RDPConnManager.Data.Api;

namespace RDPConnManager.Data;

/// <summary>
/// A request to obtain a code string from the user.
/// </summary>
/// <param name="Title">The title of the window.</param>
/// <param name="Message">The message to be shown to the user, explaining what is occurring.</param>
/// <param name="Error">The error from the previous asking, or <c>null</c>.</param>
/// <param name="Digits">The number of digits in the code.</param>
/// <param name="OkText">The text of the <c>OK</c> button; an empty string gives the default text.</param>
/// <param name="Headline">The headline lines, or <c>null</c>.</param>
/// <param name="FieldCaption">The caption of the input field, or <c>null</c>.</param>
public sealed record CodePromptRequest
{
    /// <summary>
    /// The default OkText is the empty string rather than null, so that callers leaving it out get
    /// the localized default through the replacement in the constructor body.
    /// </summary>
    public CodePromptRequest(string? Title, string? Message, string? Error = null, int Digits = 6,
                             string? OkText = "", string?[]? Headline = null, string? FieldCaption = null)
    {
        this.Title = Title;
        this.Message = Message;
        this.Error = Error;
        this.Digits = Digits;
        this.Headline = Headline;
        this.FieldCaption = FieldCaption;
        // Only the exact empty string is replaced by the localized default caption, while a null
        // caption stays null, so passing null and passing nothing give different buttons.
        this.OkText = OkText == "" ? L.T("core.session.confirm") : OkText;
    }

    /// <summary>The title of the window.</summary>
    public string? Title { get; init; }

    /// <summary>The message to be shown to the user.</summary>
    public string? Message { get; init; }

    /// <summary>The error from the previous asking, or <c>null</c>.</summary>
    public string? Error { get; init; }

    /// <summary>The number of digits in the code.</summary>
    public int Digits { get; init; }

    /// <summary>The headline lines: see <see cref="Headline"/>.</summary>
    public string?[]? Headline { get; init; }

    /// <summary>The caption of the input field: see <see cref="FieldCaption"/>.</summary>
    public string? FieldCaption { get; init; }

    /// <summary>The text of the OK button.</summary>
    public string? OkText { get; init; }

    /// <summary>
    /// Hand-written because the explicit constructor replaces the positional one; the order of
    /// outputs differs from the constructor's parameters, with OkText placed after Digits.
    /// </summary>
    public void Deconstruct(out string? Title, out string? Message, out string? Error, out int Digits,
                            out string? OkText, out string?[]? Headline, out string? FieldCaption)
    {
        Title = this.Title;
        Message = this.Message;
        Error = this.Error;
        Digits = this.Digits;
        // This yields the already resolved caption, so an empty string passed in comes back as the
        // default text, never as the empty string.
        OkText = this.OkText;
        Headline = this.Headline;
        FieldCaption = this.FieldCaption;
    }
}
