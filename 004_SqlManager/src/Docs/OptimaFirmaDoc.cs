namespace SqlManager.Docs;

/// <summary>
/// Stand-in: the built-in catalogue of the Optima firm database. Its table descriptions are not part
/// of this source, so the catalogue is empty: the index lists no table and Get finds none, and
/// XlDocumentation shows no built-in page for a firm database. The firm and configuration
/// databases belong to the same front-end release, so the version is the configuration one.
/// </summary>
internal static class OptimaFirmaDoc
{
    public const string Version = OptimaKonfigDoc.Version;

    public static readonly XlTableEntry[] Index = [];

    public static XlTableDoc? Get(string name) => null;
}
