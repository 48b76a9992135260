namespace SqlManager;

/// <summary>Tek bir diff satırı: + eklendi, − silindi, ~ değişti, (boş) ortak.
/// <see cref="TargetNo"/>/<see cref="SourceNo"/> sırasıyla Target ve Source belgesindeki
/// satır numarası — bir tarafta yoksa null.</summary>
public record DiffLine(DiffKind Kind, int? TargetNo, int? SourceNo, string Text)
{
    /// <summary>
    /// Removed uses the Unicode minus sign, not the ASCII hyphen, so a check against "-" will not
    /// match; any Kind outside the three named ones yields an empty marker.
    /// </summary>
    public string Marker => Kind switch { DiffKind.Added => "+", DiffKind.Removed => "−", DiffKind.Changed => "~", _ => "" };
    /// <summary>
    /// Null means the line does not exist on the Target side, so the bound column shows an empty
    /// cell instead of a number.
    /// </summary>
    public string TargetNoText => TargetNo?.ToString() ?? "";
    public string SourceNoText => SourceNo?.ToString() ?? "";
}

/// <summary>Şema yapı karşılaştırma sonucundaki bir nesne.</summary>
public sealed class SchemaDiffItem : System.ComponentModel.INotifyPropertyChanged
{
    public required SchemaDiffStatus Status { get; init; }
    public required SchemaObjectType Type { get; init; }
    public required string Schema { get; init; }
    public required string Name { get; init; }

    /// <summary>Dahil (işaretli): senkronize script'e yazmak için. Ağaçtaki kutucuk buna bağlanır.</summary>
    private bool _include;

    public SchemaTable? SourceTable { get; init; }
    public SchemaTable? TargetTable { get; init; }
    public SchemaModule? SourceModule { get; init; }
    public SchemaModule? TargetModule { get; init; }
    /// <summary>
    /// The event fires only when the value actually changes, so re-setting the same value from the
    /// tree checkbox raises no notification.
    /// </summary>
    public bool Include { get => _include; set { if (_include == value) return; _include = value; PropertyChanged?.Invoke(this, new(nameof(Include))); } }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Kısa özet metni.</summary>
    public string Summary { get; init; } = "";
    public List<TableChange> Changes { get; } = [];
    public string DisplayName => $"{Schema}.{Name}";
    /// <summary>
    /// Schema and name are quoted separately, so a dot inside either name is not read as a
    /// separator.
    /// </summary>
    public string FullName => $"{SchemaCompare.Q(Schema)}.{SchemaCompare.Q(Name)}";
    public string StatusText => SchemaCompare.StatusLabel(Status);
    public string TypeText => SchemaCompare.TypeLabel(Type);
    public bool IsTable => Type == SchemaObjectType.Table;
}

/// <summary>Fark hesabının ayarları: sütun sırası, boşluk/büyük-küçük harf yoksayma.</summary>
public sealed class SchemaCompareOptions
{
    public bool ColumnOrder { get; init; }
    public bool IgnoreWhitespaceAndCase { get; init; }
}

/// <summary>Şema karşılaştırmasının tam sonucu: nesne farkları + denetlenip aynı bulunanların sayısı.</summary>
public sealed class SchemaCompareResult
{
    public List<SchemaDiffItem> Items { get; } = new();
    /// <summary>
    /// Only counts the objects found equal; these are not added to Items.
    /// </summary>
    public int Identical { get; set; }
}
