/*
 * Builds documentation records for a run of tables in the WMS schema, one parameterless static
 * method per table, each returning the XlTableDoc made by a single OptimaDocBuilder.Table call.
 * Every call passes the table name, an empty second argument, a short description, a long
 * description, an array of column records from OptimaDocBuilder.C, an empty XlIndexDoc array, an
 * empty array of four-string tuples, and the schema name "WMS". The methods share no state, so
 * they can be called in any order, and each call builds new arrays. Enumerated column values are
 * written inside the description strings as lines separated by \n.
 */
using System.Collections.Generic;
namespace SqlManager.Docs;
internal static partial class WmsDoc
{
    static XlTableDoc T_QueueHistory() => OptimaDocBuilder.Table(
        "QueueHistory", "",
        "The table contains the list of operations performed in the WMS.Queue table.",
        "The table contains the list of operations performed in the WMS.Queue table.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("MessageId", "", "Reference to WMS.Queue table.", "", "", false),
            OptimaDocBuilder.C("Status", "", "Message processing status. Available statuses:\n0 - Done\n1 - New message\n2 - Message received by synchronization service\n3, 4 - Not used\n5 - Internal error during message processing\n6 - Error during message processing\n7 - Waiting for conditions that allow message processing\n8 - Message only partially done due to errors\n9 - Message discarded", "", "", false),
            OptimaDocBuilder.C("Date", "", "The date of an operation.", "", "", false),
            OptimaDocBuilder.C("Error", "", "Information about errors that occurred during a message process.", "", "", false),
            OptimaDocBuilder.C("ProgramName", "", "It indicates the program in which an operation has been performed. Fetched from the sql Program_Name() function.", "", "", false),
            OptimaDocBuilder.C("Hostname", "", "It indicates the name of a host that performed an operation. Fetched from the sql Host_Name() function.", "", "", false),
            OptimaDocBuilder.C("Spid", "", "Session ID of a user process. Taken from the sql @@SPID value.", "", "", false),
            OptimaDocBuilder.C("Operation", "", "Operation performed in the WMS.Queue table:\n- I - Insert\n- U - Update\n- D - Delete", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the seven columns of RefreshTokens. The short and long descriptions are the same
    /// string, as in most methods in this file. OperatorLogin is described as a link to an
    /// operators table that no method in this file documents. Expires, Created and Revoked are
    /// three separate timestamps for each token, and CreatedByIp records the client address that
    /// requested it.
    /// </summary>
    static XlTableDoc T_RefreshTokens() => OptimaDocBuilder.Table(
        "RefreshTokens", "",
        "Contains refresh tokens used for automatic reauthorization",
        "Contains refresh tokens used for automatic reauthorization",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("OperatorLogin", "", "Foregin key to operators table", "", "", false),
            OptimaDocBuilder.C("Token", "", "Refresh token", "", "", false),
            OptimaDocBuilder.C("Expires", "", "Date and time when token expires", "", "", false),
            OptimaDocBuilder.C("Created", "", "Date and time when token was created", "", "", false),
            OptimaDocBuilder.C("CreatedByIp", "", "IP of client that created this token", "", "", false),
            OptimaDocBuilder.C("Revoked", "", "Date and time of token revocation", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the four columns of Reports. Every column except Id repeats the same obsolete text
    /// used for both table descriptions, so changing that wording means editing five string
    /// literals in this method. The flag on Id follows the same first-column pattern as every other
    /// method in this file.
    /// </summary>
    static XlTableDoc T_Reports() => OptimaDocBuilder.Table(
        "Reports", "",
        "Obsolete, table not used.",
        "Obsolete, table not used.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("Name", "", "Obsolete, table not used.", "", "", false),
            OptimaDocBuilder.C("Description", "", "Obsolete, table not used.", "", "", false),
            OptimaDocBuilder.C("Definition", "", "Obsolete, table not used.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the ten columns of ResourceChanges. The middle six columns come in Suggested and
    /// Released pairs for location, lot and logistic unit, with the algorithm's value first and the
    /// operator's value second in each pair. The array order is the order handed to
    /// OptimaDocBuilder.Table, so a new pair should keep this layout.
    /// ResourcesAvailableForChangesId points at the table built by T_ResourcesAvailableForChanges,
    /// and ItemId links to WMS.Items.
    /// </summary>
    static XlTableDoc T_ResourceChanges() => OptimaDocBuilder.Table(
        "ResourceChanges", "",
        "The table logs changes made to the algorithm location, lot and logistic unit suggestions by operators",
        "The table logs changes made to the algorithm location, lot and logistic unit suggestions by operators",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("ResourcesAvailableForChangesId", "", "Resource available for changes id.", "", "", false),
            OptimaDocBuilder.C("SuggestedLocalizationId", "", "Localization suggested by algorithm.", "", "", false),
            OptimaDocBuilder.C("ReleasedLocalizationId", "", "Released localization by operator.", "", "", false),
            OptimaDocBuilder.C("SuggestedLotId", "", "Lot suggested by algorithm.", "", "", false),
            OptimaDocBuilder.C("ReleasedLotId", "", "Released lot by operator.", "", "", false),
            OptimaDocBuilder.C("SuggestedLogisticUnitId", "", "Logistic unit suggested by algorithm.", "", "", false),
            OptimaDocBuilder.C("ReleasedLogisticUnitId", "", "Logistic unit released by operator.", "", "", false),
            OptimaDocBuilder.C("Date", "", "Date of changes.", "", "", false),
            OptimaDocBuilder.C("ItemId", "", "Reference to WMS.Items table.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the four columns of ResourcesAvailableForChanges, whose rows are the targets of
    /// ResourceChanges.ResourcesAvailableForChangesId in the method above. AuthenticationResultId
    /// refers to a PinAuthenticationResult, which is not built in this file. DocumentId and LotId
    /// name the document and lot an operator may override.
    /// </summary>
    static XlTableDoc T_ResourcesAvailableForChanges() => OptimaDocBuilder.Table(
        "ResourcesAvailableForChanges", "",
        "The table contains resources that operators can change suggestion made by the algorithm for",
        "The table contains resources that operators can change suggestion made by the algorithm for",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("AuthenticationResultId", "", "Id of PinAuthenticationResult", "", "", false),
            OptimaDocBuilder.C("DocumentId", "", "Document id.", "", "", false),
            OptimaDocBuilder.C("LotId", "", "Lot id.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the four columns of ScannedQuantityCodes. Each row is one scanned code, so one
    /// item with several scanned codes has several rows sharing the same ItemId and differing in
    /// Code and Date. Both descriptions are the same string.
    /// </summary>
    static XlTableDoc T_ScannedQuantityCodes() => OptimaDocBuilder.Table(
        "ScannedQuantityCodes", "",
        "The table contains the list of scanned codes on scanning multiple physical object tasks.",
        "The table contains the list of scanned codes on scanning multiple physical object tasks.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("ItemId", "", "It indicates an item where a code has been scanned.", "", "", false),
            OptimaDocBuilder.C("Code", "", "A scanned item code.", "", "", false),
            OptimaDocBuilder.C("Date", "", "Date when a code was scanned.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the three columns of SessionConfiguration. It joins the Sessions table, built by
    /// T_Sessions just below, to a ProcessStages table. As a result, one session can hold several
    /// process stages, one row each. The text for both links uses the same "Link to ... table" form
    /// as other link columns in this file.
    /// </summary>
    static XlTableDoc T_SessionConfiguration() => OptimaDocBuilder.Table(
        "SessionConfiguration", "",
        "Contains informations about running processes in specific session.",
        "Contains informations about running processes in specific session.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("SessionId", "", "Link to Sessions table", "", "", false),
            OptimaDocBuilder.C("ProcessStageId", "", "Link to ProcessStages table", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the eight columns of Sessions. Column names are passed as literal strings, so the
    /// upper-case "ID" and "HostID" here are exactly what the record carries, unlike the "Id"
    /// spelling used by most other methods. Created and Closed together bound a session's lifetime.
    /// The ERPSessionId text points back to a Sessions table.
    /// </summary>
    static XlTableDoc T_Sessions() => OptimaDocBuilder.Table(
        "Sessions", "",
        "Contains sessions created in WMS",
        "Contains sessions created in WMS",
        new[]
        {
            OptimaDocBuilder.C("ID", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("Hostname", "", "Name of host which created session", "", "", false),
            OptimaDocBuilder.C("HostID", "", "Id of host which created session", "", "", false),
            OptimaDocBuilder.C("AppName", "", "Specifies application name which session was created in", "", "", false),
            OptimaDocBuilder.C("LanguageId", "", "Language of session", "", "", false),
            OptimaDocBuilder.C("Created", "", "Date of session creation", "", "", false),
            OptimaDocBuilder.C("Closed", "", "Date of session closing", "", "", false),
            OptimaDocBuilder.C("ERPSessionId", "", "Link to Sessions table", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the four columns of SharedLocations. The Type description lists its values in
    /// "Name = value," form, one per \n line, so 0 is Fixed, 1 Shared, 2 Mixed and 3 All.
    /// LocationId links to StructureObjects and WarehouseId to Warehouses, neither of which is
    /// built in this file.
    /// </summary>
    static XlTableDoc T_SharedLocations() => OptimaDocBuilder.Table(
        "SharedLocations", "",
        "Containst locations which are shared with other warehouse (used in virtual warehouse and its component warehouses)",
        "Containst locations which are shared with other warehouse (used in virtual warehouse and its component warehouses)",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("LocationId", "", "Link to StructureObjects table", "", "", false),
            OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table", "", "", false),
            OptimaDocBuilder.C("Type", "", "Fixed = 0,\nShared = 1,\nMixed = 2,\nAll = 3", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the four columns of Shifts. StartTime and EndTime are stored with a fixed date
    /// part that the text says is ignored, so only the time of day carries meaning. ShiftName is
    /// the label shown in configuration. The short and long descriptions match.
    /// </summary>
    static XlTableDoc T_Shifts() => OptimaDocBuilder.Table(
        "Shifts", "",
        "The table contains shifts names and times.",
        "The table contains shifts names and times.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("ShiftName", "", "Shift name displayed in configuration of AI component in Management.", "", "", false),
            OptimaDocBuilder.C("StartTime", "", "Start time of shift. Date part is set to 1900-01-01 and is ignored.", "", "", false),
            OptimaDocBuilder.C("EndTime", "", "End time of shift. Date part is set to 1900-01-01 and is ignored.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the thirteen columns of ShipmentPackages, one row per package on a shipment
    /// document. WaybillFileType lists 0 PDF, 1 ZPL and 2 EPL on separate lines. WaybillFilename
    /// and AcceptanceReportFile hold full paths to downloaded copies. ShipperId refers to the table
    /// built by T_Shippers, and the text says Status is currently always 0.
    /// </summary>
    static XlTableDoc T_ShipmentPackages() => OptimaDocBuilder.Table(
        "ShipmentPackages", "",
        "Contains information about packages on a shipment document.",
        "Contains information about packages on a shipment document.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("ShipmentDocumentId", "", "Id of shipment document", "", "", false),
            OptimaDocBuilder.C("LogisticUnitId", "", "Id of logistic unit that represent this package", "", "", false),
            OptimaDocBuilder.C("OrdinalNumber", "", "Ordinal number of package in shipment", "", "", false),
            OptimaDocBuilder.C("CreationDate", "", "Package creation date", "", "", false),
            OptimaDocBuilder.C("PackageNumber", "", "Package identification number in shipper system", "", "", false),
            OptimaDocBuilder.C("WaybillFileType", "", "Type of received waybill for package\nPDF = 0,\nZPL = 1,\nEPL = 2", "", "", false),
            OptimaDocBuilder.C("WaybillFilename", "", "Full path to copy of downloaded waybill for package", "", "", false),
            OptimaDocBuilder.C("Status", "", "Status of package (Currently always set to 0)", "", "", false),
            OptimaDocBuilder.C("ShipperId", "", "Id of shipper that was used to send this package", "", "", false),
            OptimaDocBuilder.C("IsInternational", "", "Determines whether a package is international", "", "", false),
            OptimaDocBuilder.C("AcceptanceReportNumber", "", "Number of last acceptance report obtained for given package", "", "", false),
            OptimaDocBuilder.C("AcceptanceReportFile", "", "Full path to copy of downloaded acceptance report file", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the three columns of ShipmentPackagesProperties, a name and value store for
    /// packages. PackageId carries the first-column flag, and each property name paired with a
    /// package gives one value, so a package with five properties has five rows. PackageId is the
    /// package id from ShipmentPackages documented above.
    /// </summary>
    static XlTableDoc T_ShipmentPackagesProperties() => OptimaDocBuilder.Table(
        "ShipmentPackagesProperties", "",
        "Contains detailed properties of packages.",
        "Contains detailed properties of packages.",
        new[]
        {
            OptimaDocBuilder.C("PackageId", "", "Id of package", "", "", true),
            OptimaDocBuilder.C("Name", "", "Name of property", "", "", false),
            OptimaDocBuilder.C("Value", "", "Value of given property for given package", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the two columns of ShipmentPackagesRelations. PackageId links to ShipmentPackages
    /// and PackageDocumentId to a Documents table, so one package can appear against each warehouse
    /// document it was created from. The flag sits on PackageId as the first column.
    /// </summary>
    static XlTableDoc T_ShipmentPackagesRelations() => OptimaDocBuilder.Table(
        "ShipmentPackagesRelations", "",
        "Contains information about all packages created from warehouse document.",
        "Contains information about all packages created from warehouse document.",
        new[]
        {
            OptimaDocBuilder.C("PackageId", "", "Link to ShipmentPackages table", "", "", true),
            OptimaDocBuilder.C("PackageDocumentId", "", "Link to Documents table", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the four columns of Shippers. Its Id is what ShipperId refers to in
    /// ShipmentPackages, ShippersPrinters, ShippingConfiguration and ShippingOrderTemplates, all
    /// built in this file. StrategyAssembly names the assembly holding shipper-specific code, and
    /// DisplayName is the readable counterpart of InternalName.
    /// </summary>
    static XlTableDoc T_Shippers() => OptimaDocBuilder.Table(
        "Shippers", "",
        "Contains list of available shippers.",
        "Contains list of available shippers.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Internal id of shipper", "", "", true),
            OptimaDocBuilder.C("InternalName", "", "Shipper internal name", "", "", false),
            OptimaDocBuilder.C("DisplayName", "", "Readable name of shipper", "", "", false),
            OptimaDocBuilder.C("StrategyAssembly", "", "Assembly name with code specific to shipper", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the three columns of ShippersPrinters, a relation between Shippers and Printers.
    /// RelationType lists 0 waybill, 1 acceptance report and 2 external acceptance report, one per
    /// \n line. The same shipper and printer can therefore be related once for each printed output.
    /// The flag is on ShipperId.
    /// </summary>
    static XlTableDoc T_ShippersPrinters() => OptimaDocBuilder.Table(
        "ShippersPrinters", "",
        "Relational table between shippers and printers.",
        "Relational table between shippers and printers.",
        new[]
        {
            OptimaDocBuilder.C("ShipperId", "", "Link to Shippers table", "", "", true),
            OptimaDocBuilder.C("PrinterId", "", "Link to Printers table", "", "", false),
            OptimaDocBuilder.C("RelationType", "", "Type of printer relation\n0 = Waybill,\n1 = Acceptance report,\n2 = External acceptance report (WZ)", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the six columns of ShippingAttributesClasses. The text calls both AttributeClassId
    /// and PropertyName primary key, while the boolean flag is set only on AttributeClassId, as on
    /// the first column of every method here. IsMultiValue ties this table to
    /// ShippingAttributesValues below, and the 0/1 columns IsSpecial and SqlEvaluation switch the
    /// standard handling off or turn values into SQL expressions. TemplateId links to
    /// ShippingOrderTemplates.
    /// </summary>
    static XlTableDoc T_ShippingAttributesClasses() => OptimaDocBuilder.Table(
        "ShippingAttributesClasses", "",
        "Contains mapping between properties used in shipping and attributes.",
        "Contains mapping between properties used in shipping and attributes.",
        new[]
        {
            OptimaDocBuilder.C("AttributeClassId", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("PropertyName", "", "Primary key", "", "", false),
            OptimaDocBuilder.C("IsMultiValue", "", "It determines if attribute values have a closed set of values that is stored in WMS.ShippingAttributesValues.", "", "", false),
            OptimaDocBuilder.C("IsSpecial", "", "If set to 1, a given attribute class will be ignored by the standard mechanism.", "", "", false),
            OptimaDocBuilder.C("SqlEvaluation", "", "If set to 1, the value of an attribute will be evaluated as SQL expression.", "", "", false),
            OptimaDocBuilder.C("TemplateId", "", "Reference to WMS.ShippingOrderTemplates table.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the five columns of ShippingAttributesValues. Each row maps one AttributeValue to
    /// a PropertyValue for a given PropertyName under a template. For example, when an attribute
    /// holds the matching value, the listed property value is used. TemplateId links to the
    /// ShippingOrderTemplates table built further down, as in ShippingAttributesClasses and
    /// ShippingConfiguration.
    /// </summary>
    static XlTableDoc T_ShippingAttributesValues() => OptimaDocBuilder.Table(
        "ShippingAttributesValues", "",
        "Contains value of attributes used to parametrization of shipping.",
        "Contains value of attributes used to parametrization of shipping.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("PropertyName", "", "Name of a property that a given mapping is referring to.", "", "", false),
            OptimaDocBuilder.C("AttributeValue", "", "Attribute value that this mapping is referring to.", "", "", false),
            OptimaDocBuilder.C("PropertyValue", "", "Property value that will be used if given attribute values match.", "", "", false),
            OptimaDocBuilder.C("TemplateId", "", "Reference to WMS.ShippingOrderTemplates table.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the six columns of ShippingConfiguration, a set of name and value keys for each
    /// shipper and template. The Type text lists ten value kinds from 0 to 9 on separate \n lines,
    /// so a key with Type 7 holds SQL and one with Type 9 a boolean. ShipperId links to Shippers
    /// and TemplateId to ShippingOrderTemplates.
    /// </summary>
    static XlTableDoc T_ShippingConfiguration() => OptimaDocBuilder.Table(
        "ShippingConfiguration", "",
        "Contains configuration of shipping.",
        "Contains configuration of shipping.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("Name", "", "Shipping configuration key name.", "", "", false),
            OptimaDocBuilder.C("Value", "", "Shipping configuration key value.", "", "", false),
            OptimaDocBuilder.C("Type", "", "Unknow = 0,\nString = 1,\nInteger = 2,\nDecimal = 3,\nDate = 4,\nDateTime = 5,\nTime = 6,\nSql = 7,\nXml = 8,\nBoolean = 9", "", "", false),
            OptimaDocBuilder.C("ShipperId", "", "Link to Shippers table", "", "", false),
            OptimaDocBuilder.C("TemplateId", "", "Reference to WMS.ShippingOrderTemplates table.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the four columns of ShippingOrderTemplates. Its Id is the target of the TemplateId
    /// columns in the three shipping methods above, and ShipperId ties each template to a row of
    /// Shippers. InternalName is described as matching its counterpart in WMS.Translations, and
    /// NameTranslationId links there as well.
    /// </summary>
    static XlTableDoc T_ShippingOrderTemplates() => OptimaDocBuilder.Table(
        "ShippingOrderTemplates", "",
        "The table contains the names of shipping order templates and their connection to the translation table.",
        "The table contains the names of shipping order templates and their connection to the translation table.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("InternalName", "", "A name that represents a shipping order template. It is the same as its counterpart in WMS.Translations.", "", "", false),
            OptimaDocBuilder.C("NameTranslationId", "", "Reference to WMS.Translations table.", "", "", false),
            OptimaDocBuilder.C("ShipperId", "", "Reference to WMS.Shippers table.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the twelve columns of SourceElementsRelations, which link WMS items to ERP
    /// subitems by quantity. SourceLotElementId and SourceLotId carry one \n line for each ERP
    /// variant. ParentRelationId refers to another row of the same table, and ParentRelationType 0
    /// or 1 tells whether that child came from the processed or unprocessed part. Quantity and
    /// RealizedQuantity track the planned and processed amounts of one relation.
    /// </summary>
    static XlTableDoc T_SourceElementsRelations() => OptimaDocBuilder.Table(
        "SourceElementsRelations", "",
        "The table contains quantitative relations between WMS.Items and ERP subitems of related documents.",
        "The table contains quantitative relations between WMS.Items and ERP subitems of related documents.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("WmsItemId", "", "Reference to WMS.Items table.", "", "", false),
            OptimaDocBuilder.C("SourceWmsItemId", "", "Reference to WMS.Items table. Used if WmsItemId points to an item from a grouped document.", "", "", false),
            OptimaDocBuilder.C("SourceLotElementId", "", "Reference to an ERP subitem.\nXL: Reference to WMS.ErpSubitemsIds\nStandard: Reference to Sales.Subitems", "", "", false),
            OptimaDocBuilder.C("SourceLotId", "", "Initial lot ID of a source item.\nXL: MaE_TpaId from CDN.MagElem\nAltum: LotId from Sales.Subitems", "", "", false),
            OptimaDocBuilder.C("Quantity", "", "It indicates the quantity of a given relation. Both related items can have a greater quantity than a single relation.", "", "", false),
            OptimaDocBuilder.C("RealizedQuantity", "", "It indicates how much of a relation has been processed in WMS.", "", "", false),
            OptimaDocBuilder.C("RelationSource", "", "It indicates a relation's source: 0 - ERP, 1 - WMS", "", "", false),
            OptimaDocBuilder.C("RelationType", "", "Always 0. For future use.", "", "", false),
            OptimaDocBuilder.C("ParentRelationId", "", "Reference to a different relation in this table.", "", "", false),
            OptimaDocBuilder.C("ParentRelationType", "", "It indicates if a relation has been created from a processed part of a parent relation.\n0 - from processed\n1 - from unprocessed", "", "", false),
            OptimaDocBuilder.C("RowVersion", "", "Column defines row version.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the ten columns of SourceItems, which keep items removed from canceled warehouse
    /// documents. Each column's text names the CDN.MagElem column it mirrors, so TypeId, DocumentId
    /// and ItemId together follow that table's GID fields. Keep each name pairing intact if columns
    /// are added.
    /// </summary>
    static XlTableDoc T_SourceItems() => OptimaDocBuilder.Table(
        "SourceItems", "",
        "The table contains information about removed items from canceled XL warehouse documents.",
        "The table contains information about removed items from canceled XL warehouse documents.",
        new[]
        {
            OptimaDocBuilder.C("TypeId", "", "Type of XL warehouse document, the same as 'MaE_GIDTyp' from CDN.MagElem.", "", "", true),
            OptimaDocBuilder.C("DocumentId", "", "Identifier of XL warehouse document, the same as 'MaE_GIDNumer' from CDN.MagElem.", "", "", false),
            OptimaDocBuilder.C("ItemId", "", "XL warehouse document item, the same as 'MaE_GIDLp' from CDN.MagElem.", "", "", false),
            OptimaDocBuilder.C("Number", "", "Document item number, the same as 'MaE_Pozycja' from CDN.MagElem.", "", "", false),
            OptimaDocBuilder.C("ArticleId", "", "It indicates the ID of a document item, the same as 'MaE_TwrNumer' from CDN.MagElem.", "", "", false),
            OptimaDocBuilder.C("ArticleCode", "", "Document item code, the same as 'MaE_TwrKod' from CDN.MagElem.", "", "", false),
            OptimaDocBuilder.C("Quantity", "", "Quantity of a document item, the same as 'MaE_Ilosc' from CDN.MagElem.", "", "", false),
            OptimaDocBuilder.C("UnitCode", "", "Unit of measure used for an item, the same as 'MaE_JmZ' from CDN.MagElem.", "", "", false),
            OptimaDocBuilder.C("LotId", "", "Document item's lot, the same as 'MaE_TpaId' from CDN.MagElem.", "", "", false),
            OptimaDocBuilder.C("Description", "", "Document item's description, the same as 'MaE_Opis' from CDN.MagElem.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the ten columns of StageProcessTasks. Type lists 0 to 6 on separate lines.
    /// LogisticUnitStage is a bit mask where 1, 2 and 4 select the 1st, 2nd and 3rd nesting stage,
    /// so 6 is binary 110 and means 2nd plus 3rd, and 7 means all three. The text notes the UI
    /// offers only all stages or single ones, while the database accepts every combination.
    /// </summary>
    static XlTableDoc T_StageProcessTasks() => OptimaDocBuilder.Table(
        "StageProcessTasks", "",
        "Contains informations about process taks available in specified process stage.",
        "Contains informations about process taks available in specified process stage.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("StageId", "", "Link to ProcessStages table", "", "", false),
            OptimaDocBuilder.C("ProcessTaskId", "", "Link to ProcessTasks table", "", "", false),
            OptimaDocBuilder.C("Order", "", "Number indicating order of process stage.", "", "", false),
            OptimaDocBuilder.C("IsOptional", "", "Indicates whether process task is required during realization.", "", "", false),
            OptimaDocBuilder.C("ProcessTaskStage", "", "The column informs about the substage of a batch process.", "", "", false),
            OptimaDocBuilder.C("AvailabilityId", "", "Reference to WMS.AvailabilitySettings table.", "", "", false),
            OptimaDocBuilder.C("Type", "", "Column defines that StageProcessTask refers to:\n0 - Undefined\n1 - Document Header\n2 - Position Realization\n3 - Logistic Unit Operation\n4 - Many Positions Realization\n5 - Many Logistic Units Operation\n6 - Logistic Unit Content", "", "", false),
            OptimaDocBuilder.C("LogisticUnitStage", "", "Mask defines to which logistic unit nesting stage this StageProcessTask refers to:\n1 - 001 -> 1st\n2 - 010 -> 2nd\n4 - 100 -> 3rd\n3 - 011 -> 1st + 2nd\n5 - 101 -> 1st + 3rd\n6 - 110 -> 2nd + 3rd\n7 - 111 -> 1st + 2nd + 3rd\nFrom UI it is possible to select only all stages or break it down into 3 components: 1st, 2nd, 3rd. From DB all combinations are possible.", "", "", false),
            OptimaDocBuilder.C("SubStage", "", "Defines the substage identifier for the process task. Can be used for more granular task categorization.", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the three columns of StocktakingCancellationReasons. Unlike most methods, the long
    /// description is longer than the short one, adding that a link to Translations is required.
    /// That link is TranslationId, and Name is marked not used, so the displayed reason text comes
    /// through Translations.
    /// </summary>
    static XlTableDoc T_StocktakingCancellationReasons() => OptimaDocBuilder.Table(
        "StocktakingCancellationReasons", "",
        "The table contains the list of reasons for canceling inventory sheets.",
        "The table contains the list of reasons for canceling inventory sheets. It requires a link to the Translations table.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("Name", "", "Not used", "", "", false),
            OptimaDocBuilder.C("TranslationId", "", "Reference key to WMS.Translations", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the ten columns of StocktakingElements, with one row per lot on a stocktaking
    /// sheet. IsGrouped and GroupElementId describe grouping through a parent item.
    /// SynchronizationStatus lists 0, 1 and 2, where 2 adds that quantities were split between
    /// warehouses. SourceElementId is set only when a sheet is created from an ERP sheet, and Price
    /// applies to one ERP variant.
    /// </summary>
    static XlTableDoc T_StocktakingElements() => OptimaDocBuilder.Table(
        "StocktakingElements", "",
        "Contains elements of stocktaking sheets divided by artcile lots.",
        "Contains elements of stocktaking sheets divided by artcile lots.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("StocktakingID", "", "Id from WMS.StocktakingSheets", "", "", false),
            OptimaDocBuilder.C("ArticleId", "", "Id of article.", "", "", false),
            OptimaDocBuilder.C("LotId", "", "Id of article lot.", "", "", false),
            OptimaDocBuilder.C("SourceElementId", "", "Contains Id of related stocktaking sheet element from ERP system. Column is set while creating stocktaking sheet based on source stocktaking sheet from ERP system.", "", "", false),
            OptimaDocBuilder.C("SystemQuantity", "", "Quantity of given lot from ERP system.", "", "", false),
            OptimaDocBuilder.C("IsGrouped", "", "It indicates whether an item is grouped", "", "", false),
            OptimaDocBuilder.C("GroupElementId", "", "Identifier of a parent grouping item", "", "", false),
            OptimaDocBuilder.C("Price", "", "Item prices taken from CDN.InwTwr. Only used with XL ERP", "", "", false),
            OptimaDocBuilder.C("SynchronizationStatus", "", "Status of stocktaking sheet element synchronization to ERP stocktaking.\n0 - Not synchronized.\n1 - Added to reading.\n2 - Added to reading and has splitted quantities between warehouses", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the five columns of StocktakingElementsPhysicalLogisticUnitCodes, which hold codes
    /// read during a count. Each row ties a Code to a readout and an element. ObjectId is left null
    /// for a newly found code, and the text says an identifier is assigned only after differential
    /// documents are generated, so nulls are expected before that step.
    /// </summary>
    static XlTableDoc T_StocktakingElementsPhysicalLogisticUnitCodes() => OptimaDocBuilder.Table(
        "StocktakingElementsPhysicalLogisticUnitCodes", "",
        "The table contains the physical object codes of logistic units read during an inventory count.",
        "The table contains the physical object codes of logistic units read during an inventory count.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("ReadingId", "", "It points to a readout where a code has been scanned", "", "", false),
            OptimaDocBuilder.C("ElementId", "", "It indicates an item associated with a code", "", "", false),
            OptimaDocBuilder.C("ObjectId", "", "Codes table reference - WMS.LogisticUnitPhysicalObjects. Null means a newly found code, an identifier will be assigned after generating differential documents", "", "", false),
            OptimaDocBuilder.C("Code", "", "A code read during an inventory readout", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the seventeen columns of StocktakingElementsSummary, the largest table in this
    /// file, and its long description extends the short one. For TradeWithoutWarehouseQuantity, a
    /// trade document of 10 with a related warehouse document of 4 gives 6, and with no related
    /// warehouse document it gives 10. WarehouseWithoutTradeQuantity uses the same rule with the
    /// roles swapped. DocumentGenerationStatus moves from 0 to 2, and a null ScheduleId marks an
    /// on-demand count.
    /// </summary>
    static XlTableDoc T_StocktakingElementsSummary() => OptimaDocBuilder.Table(
        "StocktakingElementsSummary", "",
        "Table is used in internal stocktaking for generating ERP document.",
        "Table is used in internal stocktaking for generating ERP document. Also provides information about quantities for each lot from stocktaking sheets in WMS and ERP system.",
        new[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("ElementId", "", "Link to StocktakingElements table", "", "", false),
            OptimaDocBuilder.C("ComponentWarehouseId", "", "Integral warehouse of an inventory element", "", "", false),
            OptimaDocBuilder.C("RealQuantity", "", "Real quantity.", "", "", false),
            OptimaDocBuilder.C("SystemQuantity", "", "Quantity from WMS system.", "", "", false),
            OptimaDocBuilder.C("TradeQuantity", "", "Trade quantity from ERP system.", "", "", false),
            OptimaDocBuilder.C("TradeWithoutWarehouseQuantity", "", "Quantity calculated for given lot based on ERP trade documents and ralated ERP warehouse documents. For single trade document it is equal to quantity from trade document minus quantity from related warehouse document - if related warehouse document does not exists than it is equal to quantity from trade document.", "", "", false),
            OptimaDocBuilder.C("WarehouseWithoutTradeQuantity", "", "Quantity calculated for given lot based on ERP warehouse documents and ralated ERP trade documents. For single warehouse document it is equal to quantity from warehouse document minus quantity from related trade document - if related trade document does not exists than it is equal to quantity from warehouse document.", "", "", false),
            OptimaDocBuilder.C("QuantityDifference", "", "Quantity that are used to generate ERP document.", "", "", false),
            OptimaDocBuilder.C("DocumentGenerationStatus", "", "Status of document generation for given element:\n0 - to generate,\n1 - in generation,\n2 - generated", "", "", false),
            OptimaDocBuilder.C("ErpDocumentId", "", "If ERP document has been generated for given element, column contains Id of this document.", "", "", false),
            OptimaDocBuilder.C("ErpDocumentType", "", "If ERP document has been generated for given element, column contains type of this document.", "", "", false),
            OptimaDocBuilder.C("WmsDocumentType", "", "Type of a WMS differential document generated after an inventory count. Possible values are: 4 - Receipt, 5 - Release", "", "", false),
            OptimaDocBuilder.C("ErpDocumentGenerationQueueId", "", "Identifier of the type of an ERP document containing an item", "", "", false),
            OptimaDocBuilder.C("ErpQuantityRefreshDate", "", "The date when the quanity of an item was calculated, updated on inventory summary generation", "", "", false),
            OptimaDocBuilder.C("ScheduleId", "", "It indicates a schedule ID. Null means that an inventory is not part of the schedule and has been generated on demand", "", "", false),
            OptimaDocBuilder.C("LotId", "", "Indicates the lot ID of an inventory item. References CDN.TwrPartie (Pa_Id) in XL and Storage.Lots (LotId) in Standard", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents the two columns of StocktakingLeafLocalizations, which pair a stocktaking sheet
    /// with leaf locations from StructureObjects. One sheet with many leaf locations has one row
    /// for each. The flag is on StocktakingSheetId as the first column.
    /// </summary>
    static XlTableDoc T_StocktakingLeafLocalizations() => OptimaDocBuilder.Table(
        "StocktakingLeafLocalizations", "",
        "Table that contains all location that are leafs and are added to stocktaking sheet.",
        "Table that contains all location that are leafs and are added to stocktaking sheet.",
        new[]
        {
            OptimaDocBuilder.C("StocktakingSheetId", "", "Link to StocktakingSheets table", "", "", true),
            OptimaDocBuilder.C("LocalizationId", "", "Link to StructureObjects table", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");

    /// <summary>
    /// Documents StocktakingLocalizations with the same two column names and texts as
    /// StocktakingLeafLocalizations above. Only the table name and the future-use descriptions
    /// differ, so an edit to one of these shared column texts is not copied to the other.
    /// </summary>
    static XlTableDoc T_StocktakingLocalizations() => OptimaDocBuilder.Table(
        "StocktakingLocalizations", "",
        "Will be used in future version.",
        "Will be used in future version.",
        new[]
        {
            OptimaDocBuilder.C("StocktakingSheetId", "", "Link to StocktakingSheets table", "", "", true),
            OptimaDocBuilder.C("LocalizationId", "", "Link to StructureObjects table", "", "", false)
        },
        new XlIndexDoc[] { },
        new (string, string, string, string)[] { },
        "WMS");
}
