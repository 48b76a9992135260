/*
 * Builds schema documentation for tables under the "WMS" schema string as pure data: each private
 * static method returns one XlTableDoc by passing literal text to Table, and each column entry
 * inside it comes from C, both called unqualified through the using static directive. The methods
 * share no state and need no call order, since each depends only on its own literals. Table gets
 * the table name, an empty string, a short description, a long description, the column array, two
 * empty arrays and "WMS". C gets a column name, an empty string, a description, two empty strings
 * and a boolean flag.
 */
using static SqlManager.Docs.OptimaDocBuilder;

namespace SqlManager.Docs;

internal static partial class WmsDoc
{
    /// <summary>
    /// Being const, the value is copied into any assembly that reads it when that assembly
    /// compiles, so a changed string reaches callers only after they are rebuilt; none of the
    /// methods here read it.
    /// </summary>
    public const string Version = "2026.0.0";

    /// <summary>
    /// The long description starts with the short one and adds a second paragraph after the "\n"
    /// escape, which puts a line break into the text. None of the three columns gets a true flag
    /// and there is no Id column. By the Value description, two categories with equal weights count
    /// as identical, so the weight alone decides which category is "closest". AlgorithmId ties each
    /// row to an Algorithms entry, the table built by T_Algorithms.
    /// </summary>
    static XlTableDoc T_AbcXyzMatrix() => Table(
        "AbcXyzMatrix",
        "",
        "The table is used to configure the algorithm of the ABC XYZ analysis.",
        "The table is used to configure the algorithm of the ABC XYZ analysis.\nThe main idea of the ABC XYZ analysis is to combine the ABC and XYZ categories across two dimensions. By using different weights for categories, it is possible to determine which ones are the most similar.",
        [
            C("Category",
            "",
            "A category that comes from the combination of the ABC and XYZ categories across two dimensions; undefined values have also been taken into account. One of sixteen values is possible. For example, category AX means: high sales volumes, stable.",
            "",
            "",
            false),
            C("Value",
            "",
            "A value representing the weight of a category. It is used to find the closest similar category. If a category has the same value, the system considers it identical.",
            "",
            "",
            false),
            C("AlgorithmId",
            "",
            "Reference to WMS.Algorithms.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// The short and long descriptions are the same string. The rows form the middle of a chain
    /// stated only in description text: AdditionalColumns.ColumnNameId points here, and
    /// ConfigurationId points on to AdditionalColumnsConfiguration. Only Id gets a true flag.
    /// </summary>
    static XlTableDoc T_AdditionalColumnNames() => Table(
        "AdditionalColumnNames",
        "",
        "The table contains defined names of custom columns",
        "The table contains defined names of custom columns",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("ConfigurationId",
            "",
            "Reference to WMS.AdditionalColumnsConfiguration",
            "",
            "",
            false),
            C("ColumnName",
            "",
            "Display name of a custom column",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Holds one computed value per custom column and object. ObjectType together with ObjectId
    /// picks the object. By its description, ObjectType takes only 3 for warehouse documents, so a
    /// row with ObjectId 10 and ObjectType 3 is read as a value for warehouse document 10.
    /// ColumnNameId leads back through AdditionalColumnNames to the configuration row.
    /// </summary>
    static XlTableDoc T_AdditionalColumns() => Table(
        "AdditionalColumns",
        "",
        "The table contains calculated values of custom columns",
        "The table contains calculated values of custom columns",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("ObjectId",
            "",
            "Document ID of a custom column value",
            "",
            "",
            false),
            C("ObjectType",
            "",
            "Object type for a custom column. Currently only Warehouse documents (type = 3) are supported; it may be expanded with other types in the future",
            "",
            "",
            false),
            C("Value",
            "",
            "Column value",
            "",
            "",
            false),
            C("ColumnNameId",
            "",
            "Reference to WMS.AdditionalColumnNames",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Several columns carry coded values in their description text. IsInline maps 0 to Static and
    /// 1 to Dynamic, with a "\n" between the two codes. DocumentType maps 0 to updating, 1 to
    /// documents and 2 to logistic units, written on one line. Definition holds SQL text that
    /// yields the column value. IsVisible set to false is described as not forcing inline columns
    /// to be processed, so it interacts with IsInline = 1.
    /// </summary>
    static XlTableDoc T_AdditionalColumnsConfiguration() => Table(
        "AdditionalColumnsConfiguration",
        "",
        "The table contains configuration values for custom user-defined column for Managemenet views",
        "The table contains configuration values for custom user-defined column for Managemenet views",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("IsInline",
            "",
            "0 - Static\n1 - Dynamic",
            "",
            "",
            false),
            C("Name",
            "",
            "Internal name of a custom column. Not displayed in the interface",
            "",
            "",
            false),
            C("Description",
            "",
            "Description of a custom column",
            "",
            "",
            false),
            C("Definition",
            "",
            "SQL query for a column value",
            "",
            "",
            false),
            C("IsVisible",
            "",
            "It defines if a column should be visible in Management. False will not force inline columns to be processed",
            "",
            "",
            false),
            C("DocumentType",
            "",
            "It defines to which warehouse order list a column will belong. 0 - used for updating, 1 - documents, 2 - logistic units",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// The descriptions call AggregationId and DocumentId both parts of the primary key, so one
    /// aggregation can list many documents but not the same document twice. AggregationId is noted
    /// as a reference to Aggregations that is not a foreign key. The flag passed is true for
    /// AggregationId and false for DocumentId.
    /// </summary>
    static XlTableDoc T_AggregatedDocuments() => Table(
        "AggregatedDocuments",
        "",
        "The table contains information about what documents are used in a particular aggregation.",
        "The table contains information about what documents are used in a particular aggregation.",
        [
            C("AggregationId",
            "",
            "Part of primary key. Reference to WMS.Aggregations. (Not foreign key)",
            "",
            "",
            true),
            C("DocumentId",
            "",
            "Part of primary key. Reference to WMS.Documents.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Has the same shape as the AggregatedDocuments entry, with ItemId in place of DocumentId.
    /// This lets one Aggregations Id gather both a document list and an item list. The key and flag
    /// pattern match that entry: both columns are key parts by description, and only AggregationId
    /// gets true.
    /// </summary>
    static XlTableDoc T_AggregatedItems() => Table(
        "AggregatedItems",
        "",
        "The table contains information about what items are used in a particular aggregation.",
        "The table contains information about what items are used in a particular aggregation.",
        [
            C("AggregationId",
            "",
            "Part of primary key. Reference to WMS.Aggregations. (Not foreign key)",
            "",
            "",
            true),
            C("ItemId",
            "",
            "Part of primary key. Reference to WMS.Items",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Parent of the two Aggregated* tables, whose AggregationId columns point here by description.
    /// Each row records only when the aggregation was created and by which operator login; the
    /// member documents and items live in the child tables.
    /// </summary>
    static XlTableDoc T_Aggregations() => Table(
        "Aggregations",
        "",
        "The table contains information about created aggregations.",
        "The table contains information about created aggregations.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("CreationDate",
            "",
            "Date of creation of a particular aggregation.",
            "",
            "",
            false),
            C("OperatorLogin",
            "",
            "Login of an operator who created a particular aggregation.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Type is coded in the description as 1 Acceptance, 2 Release and 3 Movement, each on its own
    /// line via "\n". IsDefault marks the default algorithm of a warehouse named by WarehouseId. By
    /// their descriptions, AlgorithmsParameters, AlgorithmsProcesses and AbcXyzMatrix all point to
    /// Id here.
    /// </summary>
    static XlTableDoc T_Algorithms() => Table(
        "Algorithms",
        "",
        "The table contains algorithms for warehouses.",
        "The table contains algorithms for warehouses.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("WarehouseId",
            "",
            "Reference to the WMS.Wareouses table.",
            "",
            "",
            false),
            C("Name",
            "",
            "Name of algorithm.",
            "",
            "",
            false),
            C("IsDefault",
            "",
            "Flag infoming if algorithm is default for warehouse.",
            "",
            "",
            false),
            C("Type",
            "",
            "Type of algorithm.\n1 - Acceptance.\n2 - Release.\n3 - Movement.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Stores an algorithm's settings as Key/Value pairs, one row per parameter, so adding a
    /// setting adds a row rather than a column. Priority is listed beside each pair. AlgorithmId
    /// links each pair to its Algorithms row.
    /// </summary>
    static XlTableDoc T_AlgorithmsParameters() => Table(
        "AlgorithmsParameters",
        "",
        "The table contains prarametes for algorithms.",
        "The table contains prarametes for algorithms.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("AlgorithmId",
            "",
            "Reference to the WMS.Algorithms table.",
            "",
            "",
            false),
            C("Key",
            "",
            "Name of parameter.",
            "",
            "",
            false),
            C("Value",
            "",
            "Value of parameter.",
            "",
            "",
            false),
            C("Priority",
            "",
            "Priority of parameter.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// This is one of the tables whose long description extends the short one, here adding that the
    /// table resolves a many-to-many link. Each row pairs one AlgorithmId with one ProcessId. It
    /// also has its own Id, which is the only column with a true flag.
    /// </summary>
    static XlTableDoc T_AlgorithmsProcesses() => Table(
        "AlgorithmsProcesses",
        "",
        "The table connects WMS.Algorithms and WMS.Processes.",
        "The table connects WMS.Algorithms and WMS.Processes. It breaks down many-to-many relationship.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("AlgorithmId",
            "",
            "Reference to the WMS.Algorithms table.",
            "",
            "",
            false),
            C("ProcessId",
            "",
            "Reference to the WMS.Processes table.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Each row allows one logistic unit type for one Parameters entry. The descriptions say "Link
    /// to" rather than naming the "WMS." prefix used elsewhere.
    /// </summary>
    static XlTableDoc T_AllowedLogisticUnits() => Table(
        "AllowedLogisticUnits",
        "",
        "Table contains informations about logistic unit types that are allowed on location.",
        "Table contains informations about logistic unit types that are allowed on location.",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("LogisticUnitTypeId",
            "",
            "Link to LogisticUnitTypes table",
            "",
            "",
            false),
            C("ParametersId",
            "",
            "Link to Parameters table",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Ten columns describe GS1-128 application identifiers. MinLength and MaxLength bound the data
    /// length, IsNumeric limits the data to digits, and Fnc1 tells whether an FNC1 character
    /// follows the identifier. IsHidden marks rarely used identifiers. TranslationId points to
    /// Translations, the same link pattern the Buttons entry uses.
    /// </summary>
    static XlTableDoc T_ApplicationIdentifiers() => Table(
        "ApplicationIdentifiers",
        "",
        "Application Identifiers used in GS1-128 converters",
        "Application Identifiers used in GS1-128 converters",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("Code",
            "",
            "Value to be used in barcode generators.",
            "",
            "",
            false),
            C("Type",
            "",
            "Type of the AI.",
            "",
            "",
            false),
            C("MinLength",
            "",
            "Minimal length of the data.",
            "",
            "",
            false),
            C("MaxLength",
            "",
            "Maximal data length of the data.",
            "",
            "",
            false),
            C("IsNumeric",
            "",
            "True if data can only contain digits.",
            "",
            "",
            false),
            C("Fnc1",
            "",
            "True if FNC1 is generated at the of the AI.",
            "",
            "",
            false),
            C("CodeStructure",
            "",
            "Code structure.",
            "",
            "",
            false),
            C("IsHidden",
            "",
            "True if AI is rarely used.",
            "",
            "",
            false),
            C("TranslationId",
            "",
            "Reference key to WMS.Translations",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// The long description adds the rule that an article can have only one default location in the
    /// component warehouse. So at most one StructureObjectId is expected per ArticleId within such
    /// a warehouse. Only Id gets a true flag.
    /// </summary>
    static XlTableDoc T_ArticlesDefaultLocations() => Table(
        "ArticlesDefaultLocations",
        "",
        "The table contains information about the default location of articles.",
        "The table contains information about the default location of articles. The article can have only one default location in the component warehouse.",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("ArticleId",
            "",
            "Identifier of article",
            "",
            "",
            false),
            C("StructureObjectId",
            "",
            "Link to StructureObjects table",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Whether a row allows or forbids depends on ArticlesAreForbidden in the Parameters table,
    /// reached through ParametersId. A row may name an article, an article group, or both, since
    /// both link columns are present. IsFromParent marks rows inherited from a parent node. By its
    /// description, IsForbidden is filled for those inherited rows: true forbids the article or
    /// group on the locations and false allows it.
    /// </summary>
    static XlTableDoc T_ArticlesObjectParameters() => Table(
        "ArticlesObjectParameters",
        "",
        "Contains information about artciles or/and article groups that are (or not) allowed on location, depending on ArticlesAreForbidden column in WMS.Parameters table.",
        "Contains information about artciles or/and article groups that are (or not) allowed on location, depending on ArticlesAreForbidden column in WMS.Parameters table.",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("ArticleId",
            "",
            "Link to Dic_Articles table",
            "",
            "",
            false),
            C("ArticleGroupId",
            "",
            "Link to Dic_ArticleGroups table",
            "",
            "",
            false),
            C("ParametersId",
            "",
            "Link to Parameters table",
            "",
            "",
            false),
            C("IsForbidden",
            "",
            "Column is filled to records coming from parents nodes. If it set to true, then article/group is forbidden on locations otherwise it is allowed.",
            "",
            "",
            false),
            C("IsFromParent",
            "",
            "True if article/group is come from parent node, otherwise parameter is defined specifically for current node.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// ObjectTypeId lists its codes one per line through "\n". They run from DocumentAcceptance = 2
    /// to DocumentShipmentPosition = 11, with no code 1 listed. Even codes 2 to 10 are document
    /// kinds and odd codes 5 to 11 their positions, except 8, which is DocumentInternalOrder.
    /// ObjectId is limited by description to rows of Items or Documents. HasOtherValues records
    /// that the grouped source documents held differing values before grouping.
    /// </summary>
    static XlTableDoc T_Attributes() => Table(
        "Attributes",
        "",
        "Contains values of attributes for WMS objects.",
        "Contains values of attributes for WMS objects.",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("AttributeClassId",
            "",
            "Attribute class identifier",
            "",
            "",
            false),
            C("ObjectTypeId",
            "",
            "WMS attributes object types\nDocumentAcceptance = 2,\nDocumentRelease = 3,\nDocumentMovement = 4,\nDocumentAcceptancePosition = 5,\nDocumentReleasePosition = 6,\nDocumentMovementPosition = 7,\nDocumentInternalOrder = 8,\nDocumentInternalOrderPosition = 9,\nDocumentShipment = 10,\nDocumentShipmentPosition = 11",
            "",
            "",
            false),
            C("ObjectId",
            "",
            "Identifier of object (only objects from WMS.Items or WMS.Documents could be here)",
            "",
            "",
            false),
            C("Value",
            "",
            "Value of attribute.",
            "",
            "",
            false),
            C("CreationDate",
            "",
            "Creation date.",
            "",
            "",
            false),
            C("ModificationDate",
            "",
            "Last modification date.",
            "",
            "",
            false),
            C("DisplayOrder",
            "",
            "Specifies order of displayed attribute.",
            "",
            "",
            false),
            C("HasOtherValues",
            "",
            "True means that there had been different attribute values in source documents before the documents were grouped.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Holds two separate address and port pairs per forklift: one to reach the forklift itself and
    /// one where the WMS Service is hosted. IsDeleted records that the forklift was deleted from
    /// WMS Management as a column value, so such a row still exists for the sessions table that
    /// points to it.
    /// </summary>
    static XlTableDoc T_AutomaticForklifts() => Table(
        "AutomaticForklifts",
        "",
        "Table contains data about defined automatic forklifts, connection addresses to forklifts and addresses where WMS Service will be hosted.",
        "Table contains data about defined automatic forklifts, connection addresses to forklifts and addresses where WMS Service will be hosted.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("ForkliftName",
            "",
            "Name of Automatic Forklift.",
            "",
            "",
            false),
            C("ForkliftConnectionAddress",
            "",
            "Column contain address indicating connection to the Automatic Forklift.",
            "",
            "",
            false),
            C("ForkliftConnectionPort",
            "",
            "Column contain port indicating connection to the Automatic Forklift.",
            "",
            "",
            false),
            C("WmsServerConnectionAddress",
            "",
            "Column contain address indicating on which WmsServer will be hosted.",
            "",
            "",
            false),
            C("WmsServerConnectionPort",
            "",
            "Column contain port indicating on which WmsServer will be hosted.",
            "",
            "",
            false),
            C("IsDeleted",
            "",
            "Column defines if forklift was deleted from WMS Management.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// A link table whose rows each pair one AutomaticForklifts Id with one ConfigurationProfiles
    /// Id. It has its own Id as the only column with a true flag.
    /// </summary>
    static XlTableDoc T_AutomaticForkliftsConfigurationProfiles() => Table(
        "AutomaticForkliftsConfigurationProfiles",
        "",
        "Table contains references with Configuration Profiles and Automatic Forklifts.",
        "Table contains references with Configuration Profiles and Automatic Forklifts.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("AutomaticForkliftId",
            "",
            "Reference to WMS.AutomaticForklifts.",
            "",
            "",
            false),
            C("ConfigurationProfileId",
            "",
            "Reference to WMS.ConfigurationProfiles.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Open and historic sessions share this table. Created holds the start time and Closed the end
    /// time of each session. ForkliftId and WarehouseId point to their tables by description.
    /// OperatorName holds the operator's name as text rather than a reference.
    /// </summary>
    static XlTableDoc T_AutomaticForkliftsSessions() => Table(
        "AutomaticForkliftsSessions",
        "",
        "Table contains currently open Automatic Forklifts sessions and also historic data about Automatic Forklifts usage.",
        "Table contains currently open Automatic Forklifts sessions and also historic data about Automatic Forklifts usage.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("ForkliftId",
            "",
            "Reference to WMS.AutomaticForklifts.",
            "",
            "",
            false),
            C("OperatorName",
            "",
            "Column contains Operator Name which was logged into Automated Forklifts.",
            "",
            "",
            false),
            C("WarehouseId",
            "",
            "Reference to WMS.Warehouses.",
            "",
            "",
            false),
            C("Created",
            "",
            "Contains information about datetime when session was started.",
            "",
            "",
            false),
            C("Closed",
            "",
            "Contains information about datetime when session was ended.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// The long description gives the empty-case rule: if no rows exist for an availability
    /// setting, every delivery method is available. This matches AllowedToAllDeliveryMethods in
    /// AvailabilitySettings, which expects this table to stay empty for that setting. Only
    /// AvailabilityId gets a true flag.
    /// </summary>
    static XlTableDoc T_AvailabilityDeliveryMethods() => Table(
        "AvailabilityDeliveryMethods",
        "",
        "The table contains selected delivery methods for specific availability settings.",
        "The table contains selected delivery methods for specific availability settings. If there are no entries for specific availability settings, it means that all delivery methods are available.",
        [
            C("AvailabilityId",
            "",
            "Reference to WMS.AvailabilitySettings table.",
            "",
            "",
            true),
            C("DeliveryMethodId",
            "",
            "Reference to WMS.DeliveryMethods table.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Operators are named by LoginName text rather than a numeric id. If no rows exist for a
    /// setting, all operators are available. OperatorsAreForbidden in AvailabilitySettings inverts
    /// what the rows mean. For example, with rows for two logins and that flag true, those two
    /// logins lose access and every other operator keeps it.
    /// </summary>
    static XlTableDoc T_AvailabilityOperators() => Table(
        "AvailabilityOperators",
        "",
        "The table contains selected operators for specific availability settings.",
        "The table contains selected operators for specific availability settings. If there are no entries for specific availability settings, it means that all operators are available.",
        [
            C("AvailabilityId",
            "",
            "Reference to WMS.AvailabilitySettings table.",
            "",
            "",
            true),
            C("LoginName",
            "",
            "Reference to Users table.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Each of the three AllowedToAll* flags pairs with a child table, AvailabilityOperators,
    /// AvailabilityWarehouses or AvailabilityDeliveryMethods, which is described as holding no rows
    /// for the setting when the flag is true. OperatorsAreForbidden turns the operator rows into an
    /// exclusion list. AdditionalExpression holds SQL whose true or false result decides whether
    /// the object is available. IsActive tells whether the setting applies at all. ButtonLayers
    /// points here through AvailabilityId.
    /// </summary>
    static XlTableDoc T_AvailabilitySettings() => Table(
        "AvailabilitySettings",
        "",
        "The table contains availability setting for objects",
        "The table contains availability setting for objects",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("IsActive",
            "",
            "It indicates whether availability settings are active.",
            "",
            "",
            false),
            C("AdditionalExpression",
            "",
            "Additional SQL query. If the query returns true, then the object is available; if it returns false, then the object is not available.",
            "",
            "",
            false),
            C("AllowedToAllOperators",
            "",
            "If true, all operators have access to the object and there should be no entries in the WMS.AvailabilityOperators table for these settings.",
            "",
            "",
            false),
            C("OperatorsAreForbidden",
            "",
            "If true, then the entries in the WMS.AvailabilityOperators table indicate operators who do not have access to the object.",
            "",
            "",
            false),
            C("AllowedToAllWarehouses",
            "",
            "If true, the object is available to all warehouses and there should be no entries in WMS.AvailabilityWarehouses for these settings.",
            "",
            "",
            false),
            C("AllowedToAllDeliveryMethods",
            "",
            "If true, the object is available for all delivery methods and there should be no entries in the WMS.AvailabilityDeliveryMethods table for these settings.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Follows the same rule as the other Availability* child tables: no rows for a setting means
    /// every warehouse is available, and AllowedToAllWarehouses expects the table to stay empty for
    /// that setting.
    /// </summary>
    static XlTableDoc T_AvailabilityWarehouses() => Table(
        "AvailabilityWarehouses",
        "",
        "The table contains selected warehouses for specific availability settings.",
        "The table contains selected warehouses for specific availability settings. If there are no entries for specific availability settings, it means that all warehouses are available.",
        [
            C("AvailabilityId",
            "",
            "Reference to WMS.AvailabilitySettings table.",
            "",
            "",
            true),
            C("WarehouseId",
            "",
            "Reference to WMS.Warehouses table.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// WarehouseDocumentId points to CDN.MagNag, a table outside the "WMS" schema string. The
    /// source document is found by DocumentId together with DocumentType. The long description
    /// lists orders, trade and commission documents as possible sources.
    /// </summary>
    static XlTableDoc T_AvailableDocumentsRelations() => Table(
        "AvailableDocumentsRelations",
        "",
        "The table contains relations between epr warehouse documents and the erp source documents from which they were generated.",
        "The table contains relations between epr warehouse documents and the erp source documents from which they were generated. Source documents may be: orders, trade, commission.",
        [
            C("WarehouseDocumentId",
            "",
            "Reference to CDN.MagNag table.",
            "",
            "",
            true),
            C("DocumentId",
            "",
            "Identifier of source document.",
            "",
            "",
            false),
            C("DocumentType",
            "",
            "Source document type.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// One of the two tables here in which every column gets a false flag, and it has no Id column.
    /// PrinterUncName holds a printer name in Universal Naming Convention form. LastPrinterInfo
    /// carries extra printer information.
    /// </summary>
    static XlTableDoc T_AvailablePrinters() => Table(
        "AvailablePrinters",
        "",
        "Contains printers available in system where synchronization service is running",
        "Contains printers available in system where synchronization service is running",
        [
            C("PrinterUncName",
            "",
            "Printer name in Universal Naming Convention",
            "",
            "",
            false),
            C("LastPrinterInfo",
            "",
            "Additional printer information",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Every column gets a false flag and there is no Id. A document is named by the DocumentType
    /// and DocumentId pair. GenerateState is described as always 0 and not used, so readers of
    /// these rows get no meaning from it.
    /// </summary>
    static XlTableDoc T_AvailableTradeDocuments() => Table(
        "AvailableTradeDocuments",
        "",
        "Contains trade, order, production documents to be displayed in WMS",
        "Contains trade, order, production documents to be displayed in WMS",
        [
            C("DocumentType",
            "",
            "XL DocumentType",
            "",
            "",
            false),
            C("DocumentId",
            "",
            "XL DocumentId",
            "",
            "",
            false),
            C("GenerateState",
            "",
            "Always 0, not used",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Holds metadata only: name, MIME type, compression type and two 0/1 flags. The bytes
    /// themselves live in BinaryDataRepository, joined per language through BinaryDataTranslations.
    /// IsInvariant = 1 offers an image in the Warehouseman main menu configurator. IsInternal = 1
    /// marks an image added as standard and used by the application itself.
    /// </summary>
    static XlTableDoc T_BinaryData() => Table(
        "BinaryData",
        "",
        "The table contains information about binary data.",
        "The table contains information about binary data.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("Name",
            "",
            "Image name",
            "",
            "",
            false),
            C("MimeType",
            "",
            "A media type. A two-part identifier for file formats and format content transmitted on the Internet.",
            "",
            "",
            false),
            C("CompressionType",
            "",
            "Binary data compression type.",
            "",
            "",
            false),
            C("IsInvariant",
            "",
            "If the value is equal to 1, it means that the image will be available for selection in the Warehouseman main menu configurator.",
            "",
            "",
            false),
            C("IsInternal",
            "",
            "If the value is equal to 1, it means that the image is added as standard and is used for the application operation.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Holds the raw bytes in Data, keyed by Id. Rows here carry no name or type; those come from
    /// BinaryData through BinaryDataTranslations.
    /// </summary>
    static XlTableDoc T_BinaryDataRepository() => Table(
        "BinaryDataRepository",
        "",
        "The table contains binary data.",
        "The table contains binary data.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("Data",
            "",
            "Binary data value.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// The join between metadata and bytes. Each row pairs a DataId with a RepositoryId for one
    /// LanguageId, so one image may have different bytes per language. Valid language ids are those
    /// shown in the WMS.vLanguages view. RepositoryId, which comes first, is the only column with a
    /// true flag.
    /// </summary>
    static XlTableDoc T_BinaryDataTranslations() => Table(
        "BinaryDataTranslations",
        "",
        "The table combines entries from the WMS.Binary Data and WMS.BinaryDataRepository tables and divides them according to language.",
        "The table combines entries from the WMS.Binary Data and WMS.BinaryDataRepository tables and divides them according to language.",
        [
            C("RepositoryId",
            "",
            "Reference to WMS.BinaryDataRepository.",
            "",
            "",
            true),
            C("DataId",
            "",
            "Reference to WMS.BinaryData table.",
            "",
            "",
            false),
            C("LanguageId",
            "",
            "It indicates a language into which a value has been translated. The available languages can be seen in the WMS.vLanguages view.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// ExpressionType decides how ParameterValue is read. With 1 it is a static value, with 2 it is
    /// evaluated, and with 3 evaluation waits until a process is selected. By its description, 3
    /// applies only to process actions. Each parameter row belongs to one ButtonActions row through
    /// ButtonActionId.
    /// </summary>
    static XlTableDoc T_ButtonActionParameters() => Table(
        "ButtonActionParameters",
        "",
        "Parameters passed to action which will run after button click",
        "Parameters passed to action which will run after button click",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("ExpressionType",
            "",
            "Could be value of 1 - static value, 2 - evaluated, 3 - delayed evalutation (only for process action, evaluation is delayed until process is selected).",
            "",
            "",
            false),
            C("ParameterName",
            "",
            "Parameter name passed to action",
            "",
            "",
            false),
            C("ParameterValue",
            "",
            "Parameter value passed to action",
            "",
            "",
            false),
            C("ButtonActionId",
            "",
            "Link to ButtonActions table",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// IsAvaiableExpression defaults to visible: NULL or 1 makes the action available, 0 hides it,
    /// and SQL text may be given if it returns 0 or 1. ButtonAction accepts RunProcess, a
    /// predefined action name or a WMS API execution string. ActionName is shown untranslated when
    /// several actions share one button.
    /// </summary>
    static XlTableDoc T_ButtonActions() => Table(
        "ButtonActions",
        "",
        "Action which will be run after button click",
        "Action which will be run after button click",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("ButtonId",
            "",
            "Link to Buttons table",
            "",
            "",
            false),
            C("ActionName",
            "",
            "Action name which will be displayed if there is more than two action assigned to one button, it's not translated.",
            "",
            "",
            false),
            C("ButtonAction",
            "",
            "Action to run, available values are:RunProcess, predefinied action name or WMS API execution string.",
            "",
            "",
            false),
            C("IsAvaiableExpression",
            "",
            "Specifies if action is available and visible in application. If set to NULL or 1 it's available, if set to 0 it will be hidden. Also SQL expression can be provided, but have to return 0 or 1 value.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// ImageName names predefined images, and added ones are allowed by description. BinaryDataId
    /// points to the stored bytes in BinaryData, and from there through BinaryDataTranslations to
    /// the repository.
    /// </summary>
    static XlTableDoc T_ButtonImages() => Table(
        "ButtonImages",
        "",
        "Table contians predefinied images which could be used on buttons, also it's avaialbe to add own ones",
        "Table contians predefinied images which could be used on buttons, also it's avaialbe to add own ones",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("ImageName",
            "",
            "Predefinied image name",
            "",
            "",
            false),
            C("BinaryDataId",
            "",
            "Id from WMS.BinaryData which contais image saved as array of bytes",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Layers reuse AvailabilitySettings through AvailabilityId, so one setting row can control who
    /// sees a whole layer. Buttons.LayerId places each button on a layer.
    /// </summary>
    static XlTableDoc T_ButtonLayers() => Table(
        "ButtonLayers",
        "",
        "The table contains information about button layers created in the collector interface configurator.",
        "The table contains information about button layers created in the collector interface configurator.",
        [
            C("Id",
            "",
            "Primary key.",
            "",
            "",
            true),
            C("Name",
            "",
            "Layer name",
            "",
            "",
            false),
            C("AvailabilityId",
            "",
            "Reference to WMS.AvailabilitySettings table.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// Fourteen columns, with several NULL defaults: no ButtonImageId means no image, NULL
    /// ViewStyle overrides nothing, NULL ButtonOrder sorts alphabetically, NULL ButtonColor is Gray
    /// and NULL TextAlign is MiddleLeft (16). ButtonPosition uses a 4 x 5 grid: one cell makes a
    /// small button, two a medium one, and three, as in "1,2,3", a full-width one if no single
    /// button is defined in that row. TextAlign codes are powers of two (1, 2, 4, 16 up to 1024).
    /// Label falls back to the stored text when ResourceManager finds no entry.
    /// </summary>
    static XlTableDoc T_Buttons() => Table(
        "Buttons",
        "",
        "Contains definitons of buttons assigned to main view form",
        "Contains definitons of buttons assigned to main view form",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("Label",
            "",
            "Text written on the button, values are taken directly from ResourceManager, however if text has not been found then column value is set as button text.",
            "",
            "",
            false),
            C("InternalName",
            "",
            "Button Internal Name used in WMS application to restrict button availability. Must not been changed for standard buttons, values should be unique for new ones.",
            "",
            "",
            false),
            C("ButtonType",
            "",
            "Id value from table WMS.ButtonTypes, it could be 1 for QuickAction menu item or 2 for MenuButton.",
            "",
            "",
            false),
            C("ButtonImageId",
            "",
            "Id value from WMS.ButtonImages, provides image on button, if set to NULL button will be without image",
            "",
            "",
            false),
            C("ViewStyle",
            "",
            "Allows to override the ViewStyle for Views opened in button actions. If set to NULL nothing will be done.",
            "",
            "",
            false),
            C("ButtonOrder",
            "",
            "Order of button for QuickAction buttons, if set to NULL buttons will be sorted alphabetically.",
            "",
            "",
            false),
            C("ButtonPosition",
            "",
            "Position of button on main view form represented by grid 4 x 5 (colums x rows). Single value gives the small button represented by it's image, two values give medium button, three values gives full width button if there is not definied any single button for that row. Example values 1,2,3.",
            "",
            "",
            false),
            C("ButtonColor",
            "",
            "Button color representation, if set to NULL, default value is taken (Gray), available values from System.Drawing.Color struct (like Black, Green etc.)",
            "",
            "",
            false),
            C("TextAlign",
            "",
            "Specifies alignment of content on the drawing surface.Values are taken from enum ContentAlignment from System.Drawing. Possible values (int): TopLeft = 1, TopCenter = 2, TopRight = 4, MiddleLeft = 16, MiddleCenter = 32, MiddleRight = 64, BottomLeft = 256, BottomCenter = 512, BottomRight = 1024,\nIf set to NULL the MiddleLeft setting is taken.",
            "",
            "",
            false),
            C("ShortcutType",
            "",
            "Specifies availability of button after press keyboard button which is configurable in application settings. Values are taken from MobileWarehouseOnline.Frame.Types.Enums.ShortcutType",
            "",
            "",
            false),
            C("FontSize",
            "",
            "The size of button font.",
            "",
            "",
            false),
            C("LayerId",
            "",
            "It indicates a layer where a button is located.",
            "",
            "",
            false),
            C("TranslationId",
            "",
            "Reference to WMS.Translations.",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );

    /// <summary>
    /// An enumeration table with just Id and InternalName, whose description names MainMenuButton
    /// and QuickActionButton. Buttons.ButtonType stores these Ids and describes them as 1 for a
    /// QuickAction menu item and 2 for MenuButton.
    /// </summary>
    static XlTableDoc T_ButtonTypes() => Table(
        "ButtonTypes",
        "",
        "Enumeration table - contains information about available button types",
        "Enumeration table - contains information about available button types",
        [
            C("Id",
            "",
            "Primary key",
            "",
            "",
            true),
            C("InternalName",
            "",
            "Available values: MainMenuButton - button set on main form view, QuickActionButton - button set in quick actions in main form view",
            "",
            "",
            false)
        ],
        [],
        [],
        "WMS"
    );
}
