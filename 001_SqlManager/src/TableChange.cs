namespace SqlManager;

/// <summary>Bir tablo parçasının tek bir değişimi: parça türü, değişim işareti, ad, metin
/// ve kaynak/hedef taraftaki karşılık gelen nesneler.</summary>
public sealed record TableChange(TablePart Part, char Kind, string Name, string Text,
    object? Source, object? Target);
