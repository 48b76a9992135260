namespace SqlManager;

/// <summary>
/// Rodzaj produktu ERP, do którego należy baza danych.
/// Existing values: Xl, OptimaFirma, OptimaKonfig, Bpm.
/// </summary>
public enum ErpProduct
{
    /// <summary>
    /// Declaration order fixes the underlying values, with Xl at zero; inserting a member earlier
    /// shifts every later value, which breaks any stored or serialised numbers.
    /// </summary>
    Xl,
    OptimaFirma,
    OptimaKonfig,
    Bpm,
}

/// <summary>
/// Kind of date/time value stored in a single table column.
/// </summary>
public enum XlDateKind
{
    /// <summary>
    /// None is pinned to zero so a default-initialised value means a column that holds no date or
    /// time.
    /// </summary>
    None = 0,
    Date,
    Timestamp,
    Time,
}

/// <summary>
/// The kind of database object.
/// </summary>
public enum DbObjectKind
{
    /// <summary>
    /// Members take implicit values from zero in this order, so new kinds must be appended after
    /// Trigger.
    /// </summary>
    Table,
    View,
    Procedure,
    ScalarFunction,
    TableFunction,
    Trigger,
    Database,
    SystemTable,
    Other,
}
