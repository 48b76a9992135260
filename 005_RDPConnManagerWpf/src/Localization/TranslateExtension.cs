using System.Windows.Markup;

namespace RDPConnManager.Wpf.Localization;

/// <summary>
/// <c>{l:Translate key}</c>: the text of a string-table key in the program's language. A language
/// change restarts the program, so the text is read once.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TranslateExtension : MarkupExtension
{
    public TranslateExtension()
    {
    }

    public TranslateExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
