// Citrix: shared settings for launching a Citrix/VDI desktop — the resource to launch, instructions, the
// multi-factor mode and copyable reference values.
//
// Citrix: разделяемые настройки запуска десктопа Citrix/VDI — запускаемый ресурс, инструкции, режим
// многофакторной проверки и копируемые справочные значения.
namespace RDPConnManager.Models;

// A copyable reference value: a label and its stored secret value.
public sealed class CitrixCopyField
{
    /// <summary>
    /// The label is the key that KeepCopyFieldSecretsFrom uses to match a row to its earlier value,
    /// so renaming a label loses the saved value.
    /// </summary>
    public string Label { get; set; } = "";
    public string? ValueEnc { get; set; }
}

/// <summary>
/// The secret values live on the copy-field rows, so the helpers below must run over the same
/// CopyFields list that gets saved.
/// </summary>
public sealed class CitrixSettings
{
    public string? ResourceName { get; set; }
    public CitrixMfaMode Mfa { get; set; }
    public string? Instructions { get; set; }

    public List<CitrixCopyField>? CopyFields { get; set; }
    public string? StorePath { get; set; }

    // True when any copy-field row has a stored secret value (e.g. a
    // certificate serial).
    // True, если у какой-то строки копирования есть сохранённое секретное значение (напр. серийник сертификата).
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasCopyFieldSecrets => CopyFields?.Any(f => !string.IsNullOrEmpty(f.ValueEnc)) == true;

    // The stored secret value of every copy-field row, in order (nulls kept
    // where a row has none).
    // Сохранённое секретное значение каждой строки копирования по порядку (null там, где его нет).
    public List<string?>? CopyFieldSecrets() => CopyFields?.Select(f => f.ValueEnc).ToList();

    // Clear the in-memory secret values of every copy-field row.
    // Очистка секретных значений строк копирования в памяти.
    public void StripCopyFieldSecrets()
    {
        // A null list is treated as empty, so stripping never throws.
        foreach (var f in CopyFields ?? [])
            f.ValueEnc = null;
    }

    // Rows without a value of their own take the value saved under the same label in the previous settings.
    // Строки без собственного значения берут значение, сохранённое под той же подписью в прежних настройках.
    public void KeepCopyFieldSecretsFrom(CitrixSettings? previous)
    {
        var prevFields = previous?.CopyFields;
        // Returns early with nothing to copy from, or with no rows of its own; a row's empty
        // string then stays as it is.
        if (prevFields is not { Count: > 0 } || CopyFields is null)
            return;
        for (var i = 0; i < CopyFields.Count; i++)
        {
            var field = CopyFields[i];
            // An explicitly entered value always wins over the previous one.
            if (!string.IsNullOrEmpty(field.ValueEnc))
                continue;
            // Match by label: same position, else matching label anywhere, else none.
            // Сопоставление по подписи: та же позиция, иначе где бы ни, иначе никто.
            var prev = i < prevFields.Count && prevFields[i].Label == field.Label
                        ? prevFields[i]
                        : prevFields.FirstOrDefault(o => o.Label == field.Label);
            // With no matching label, this sets null even where the row held an empty string. With
            // duplicate labels, a row off its old position takes the first match, e.g. old rows
            // [A,B,A] and new rows [B,A,A] give new rows 1 and 2 the value of old row 2, and new
            // row 0 that of old row 1.
            field.ValueEnc = prev?.ValueEnc;
        }
    }
}
