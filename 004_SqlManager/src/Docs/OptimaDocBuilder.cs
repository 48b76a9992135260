namespace SqlManager.Docs;

internal static class OptimaDocBuilder
{
    /// <summary>
    /// Every key flag is ORed, so any single true marks the column as key; the type is lowercased,
    /// so "INT" becomes "int".
    /// </summary>
    public static XlColumnDoc C(string name, string type, string text = "", string options = "", string initial = "", bool key = false,
        bool pk = false, bool isPk = false, bool primaryKey = false, bool PK = false, bool isKey = false, bool isIdentity = false)
        => new XlColumnDoc { SqlName = name, SqlType = type.ToLowerInvariant(), LongDescription = Nl(text), Options = options, Initial = initial,
            IsKey = key || pk || isPk || primaryKey || PK || isKey || isIdentity };

    /// <summary>
    /// The form some catalogues call with named arguments: attrs is the SQL type, name the description.
    /// It also takes plain three-argument calls, which then need no defaults filled in.
    /// </summary>
    public static XlColumnDoc C(string column, string attrs, string name) => C(column, attrs, name, "", "", false);

    /// <summary>
    /// The pk value goes to the key parameter; the empty options and initial values match the
    /// defaults.
    /// </summary>
    public static XlColumnDoc C(string column, string attrs, string name, bool pk) => C(column, attrs, name, "", "", pk);

    public static XlIndexDoc I(string name, bool primary, bool unique, string options, string description, params string[] columns)
    {
        var index = new XlIndexDoc { SqlName = name, Primary = primary, Unique = unique, Options = options, Description = description };
        // Columns keep the order in which they are passed.
        index.Columns.AddRange(columns);
        return index;
    }

    public static (string Parent, string Child, string Type, string Join) R(string parent, string child, string type, string join)
        => (parent, child, type, join);

    public static XlTableDoc Table(
        string name, string prefix, string description, string longDescription,
        XlColumnDoc[] columns, XlIndexDoc[]? indexes = null, (string Parent, string Child, string Type, string Join)[]? relations = null, string owner = "CDN")
    {
        // Null arrays become empty, so the loops below run zero times.
        indexes ??= [];
        relations ??= [];
        var table = new XlTableDoc { Name = name, Prefix = prefix, Owner = owner, Description = Nl(description), LongDescription = Nl(longDescription) };
        // A column whose name is already present is skipped in both collections, so the first one
        // wins and ColumnList keeps declaration order.
        foreach (var column in columns)
            if (table.Columns.TryAdd(column.SqlName, column))
                table.ColumnList.Add(column);
        table.Indexes.AddRange(indexes);
        foreach (var relation in relations)
        {
            // For table "A", R("A","B",…) is outgoing with Other "B"; R("B","A",…) is incoming
            // with Other "B".
            var outgoing = relation.Parent.Equals(name, StringComparison.OrdinalIgnoreCase);
            table.Relations.Add(new XlRelationDoc { Outgoing = outgoing, Other = outgoing ? relation.Child : relation.Parent, Type = relation.Type, Join = relation.Join });
        }
        return table;
    }

    private static string Nl(string s) => s.Replace("\n", Environment.NewLine);
}
