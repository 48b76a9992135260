/*
 * Builds the documentation records for a set of WMS-module tables: document items, document
 * groups, GS1 symbols, lots and logistic units. Each private static member is an expression-bodied
 * factory. It passes literal table names, description strings and column lists to
 * OptimaDocBuilder.Table and OptimaDocBuilder.C, so each call returns a new XlTableDoc and the
 * factories share no state. They can be called in any order. Every table here passes empty arrays
 * for its index list and for its list of four-string tuples, so the relations between tables
 * appear only in the column description text.
 */
using System;

namespace SqlManager.Docs;

/// <summary>Structured documentation content — tables of the WMS module.</summary>
internal static partial class WmsDoc
{
    // ==========================================================================
    //  Tables
    // ==========================================================================

    private static XlTableDoc T_GroupedItems() =>
        OptimaDocBuilder.Table("GroupedItems", "", "Relational table between created documents group and their items.",
            "Relational table between created documents group and their items.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("ItemGroupDocumentId", "", "Part of primary key. Reference to WMS.Items table. It indicates the item of a grouped document.", "", "", primaryKey: true),
                OptimaDocBuilder.C("ItemId", "", "Link to Items table"),
                OptimaDocBuilder.C("Quantity", "", "It indicates the quantity of a source item used for a created grouped item."),
                OptimaDocBuilder.C("RealizedQuantity", "", "It indicates an already processed quantity."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes GroupsHeaders with four columns and passes the same sentence as both the short and
    /// the long description. Id is the only column given primaryKey: true, and it is the target
    /// that GroupsItems.HeaderGroupId names in its text. RealizationPercent, Date and Operator pass
    /// only a name, an empty string and a description. Every other OptimaDocBuilder.C argument is
    /// left at its default value, which is how a column is kept unmarked as a key.
    /// </summary>
    private static XlTableDoc T_GroupsHeaders() =>
        OptimaDocBuilder.Table("GroupsHeaders", "", "Heders of document's groups.", "Heders of document's groups.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("RealizationPercent", "", "Percent of realization."),
                OptimaDocBuilder.C("Date", "", "Group creation date."),
                OptimaDocBuilder.C("Operator", "", "Name of operator which created group."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes GroupsItems with only two columns: its own key and HeaderGroupId. The description
    /// text of HeaderGroupId ties each row to a GroupsHeaders row. That link is not recorded
    /// anywhere else in the call, because the tuple array after the index array is empty. A reader
    /// of the generated documentation learns of the relation only through this sentence, so
    /// renaming GroupsHeaders means editing this string as well.
    /// </summary>
    private static XlTableDoc T_GroupsItems() =>
        OptimaDocBuilder.Table("GroupsItems", "", "Grouped items of grouped documents", "Grouped items of grouped documents",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("HeaderGroupId", "", "Link to GroupsHeaders table"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes the Gs1Symbols lookup used to configure the GS1 converter. The Type column's
    /// description holds an enum-to-number mapping, StartingSymbol = 0 and SeparatorSymbol = 1,
    /// written as lines joined by \n inside one literal. Any output that renders this text
    /// therefore shows three lines. Nothing in this code reads an enum, so a new symbol type must
    /// be added to the string by hand.
    /// </summary>
    private static XlTableDoc T_Gs1Symbols() =>
        OptimaDocBuilder.Table("Gs1Symbols", "", "Symbols used to configure GS1 converter.", "Symbols used to configure GS1 converter.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("Symbol", "", "String to use in configuration."),
                OptimaDocBuilder.C("Type", "", "WMS GS1 Symbols object types\nStartingSymbol = 0,\nSeparatorSymbol = 1"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes Gs1SymbolsInUse, which the column texts present as pairs of a
    /// ConverterConfiguration reference and a Gs1Symbols reference, plus a surrogate Id. The short
    /// and the long description are two separate copies of the same literal. Editing one without
    /// the other makes the two texts differ in the generated output, and nothing here checks that
    /// they match.
    /// </summary>
    private static XlTableDoc T_Gs1SymbolsInUse() =>
        OptimaDocBuilder.Table("Gs1SymbolsInUse", "", "The table contains list of already used GS1 codes", "The table contains list of already used GS1 codes",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("ConverterConfigurationId", "", "Reference to ConverterConfiguration"),
                OptimaDocBuilder.C("Gs1SymbolId", "", "Reference to Gs1Symbols"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes ItemFeatureValues, whose rows attach feature values to document items through
    /// ItemId and ArticleFeatureID. The texts give two places for a value: ValueId for a value
    /// taken from a dictionary and ValueString for the value itself. FeatureType lists its codes, 0
    /// for None and 10 to 17 for String through Time, as "- code - name" lines. The same list text
    /// is repeated in ItemTargetFeatureValues, so the two copies have to be changed together.
    /// </summary>
    private static XlTableDoc T_ItemFeatureValues() =>
        OptimaDocBuilder.Table("ItemFeatureValues", "", "Contains feature values from items of documents", "Contains feature values from items of documents",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("ItemId", "", "Link to Items table"),
                OptimaDocBuilder.C("ArticleFeatureID", "", "Feature assigned to item's article"),
                OptimaDocBuilder.C("ValueId", "", "Feature value taken from dictionary"),
                OptimaDocBuilder.C("ValueString", "", "Feature value"),
                OptimaDocBuilder.C("FeatureType", "", "The value type of a feature:\n- 0 - None\n- 10 - String\n- 11 - Decimal\n- 12 - Integer\n- 13 - Bool\n- 14 - Byte\n- 15 - Date\n- 16 - DateTime\n- 17 - Time"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes Items, which has by far the longest column list in this file. Several columns
    /// carry code lists written as \n-separated lines: State, ReservationType, LotChangeMode,
    /// ItemTypeId, ItemKind, ErpItemKind and LogisticUnitSourceType. ItemKind and ErpItemKind use
    /// the same three codes. The weight and volume texts say they are per single quantity, so a
    /// position with NetWeight 2.5 and Quantity 4 weighs 10 in total. The texts also say
    /// RealizationDate stays NULL until the whole quantity is realized and keeps only the last
    /// realization time.
    /// </summary>
    private static XlTableDoc T_Items() =>
        OptimaDocBuilder.Table("Items", "", "Elements of document (header)", "Elements of document (header)",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("DocumentId", "", "Link to Documents table"),
                OptimaDocBuilder.C("ArticleId", "", "Link to Dic_Articles table"),
                OptimaDocBuilder.C("LotId", "", "Link to Lots table, current position lot id"),
                OptimaDocBuilder.C("InitialLotId", "", "Lot which was set when creating position"),
                OptimaDocBuilder.C("OperatorLogin", "", "Link to Users table"),
                OptimaDocBuilder.C("InitialQuantity", "", "Start quantity which was set when creating position"),
                OptimaDocBuilder.C("Quantity", "", "Position quantity"),
                OptimaDocBuilder.C("RealizedQuantity", "", "Position realized quantity"),
                OptimaDocBuilder.C("RealizationPercent", "", "Describes how many percent of position has been realized."),
                OptimaDocBuilder.C("Description", "", "Desciption of position"),
                OptimaDocBuilder.C("UnitId", "", "Basic unit Id."),
                OptimaDocBuilder.C("SecondaryUnitId", "", "Secondary unit Id."),
                OptimaDocBuilder.C("NetWeight", "", "Position net weight for single quantity."),
                OptimaDocBuilder.C("GrossWeight", "", "Position gross weight for single quantity."),
                OptimaDocBuilder.C("Volume", "", "Position volume for single quantity."),
                OptimaDocBuilder.C("LogisticUnitId", "", "Link to LogisticUnitObjects table"),
                OptimaDocBuilder.C("LocalizationId", "", "Link to StructureObjects table"),
                OptimaDocBuilder.C("TargetLocalizationId", "", "Link to StructureObjects table"),
                OptimaDocBuilder.C("ExcessLocalizationId", "", "Link to StructureObjects table"),
                OptimaDocBuilder.C("Timestamp", "", "Timestamp of item (changes on row update)."),
                OptimaDocBuilder.C("RealizationDate", "", "Date when position was realized, position is considered realized when whole quantity had been realized, otherwise it contains NULL. If position was saved multiple times only last realiztion time is stored."),
                OptimaDocBuilder.C("TargetLogisticUnitId", "", "Link to LogisticUnitObjects table"),
                OptimaDocBuilder.C("IsMobilePosition", "", "Contains information whether position was created directly from device scanner or from ERP document. If document is not mobile and position is mobile it means it's excess position"),
                OptimaDocBuilder.C("SourceItemId", "", "Default is NULL, if not, it means position has been created from other position (which had been splitted)"),
                OptimaDocBuilder.C("CreationDate", "", "Position creation date"),
                OptimaDocBuilder.C("IsLack", "", "Describes whether position was saved and there was lack of resources for specified resource criteria"),
                OptimaDocBuilder.C("ForceTargetLogisticUnit", "", "If value equals 1 operator must set target logistic unit and cannot skip process task"),
                OptimaDocBuilder.C("BundleId", "", "Link to ItemsBundles table"),
                OptimaDocBuilder.C("WarehouseId", "", "Position warehouse"),
                OptimaDocBuilder.C("ComponentWarehouseId", "", "Position component warehouse"),
                OptimaDocBuilder.C("IsDeficient", "", "Describes whether position is equal to total logistic unit (if one of secondary units is related to logistic unit type)"),
                OptimaDocBuilder.C("ExcessComponentWarehouseId", "", "If position is excess specifies component warehouse for it"),
                OptimaDocBuilder.C("State", "", "Decribes state of position, 0 - To realize, 1 - In realization, 2 - Confirmed"),
                OptimaDocBuilder.C("CanChangeResources", "", "Describes whether it's possible to change resource on position. It not connected with"),
                OptimaDocBuilder.C("ExcessDocumentId", "", "It indicates the ID of a source document that has been chosen in case of an overage of a particular item."),
                OptimaDocBuilder.C("ReservationType", "", "Item reservation type:\n- 0 - None\n- 1 - Full\n- 2 - Article\n- 3 - Lot\n- 4 - Location\n- 50 - Fake (Temporary)"),
                OptimaDocBuilder.C("LackSourceId", "", "It indicates a shortage that has been created from an indicated item."),
                OptimaDocBuilder.C("FilterKey", "", "It indicates the substage of a particular item."),
                OptimaDocBuilder.C("CanChangeLotInErp", "", "If true, it is possible to change an indicated item's lot in the ERP system."),
                OptimaDocBuilder.C("IsOnlineReservationsActive", "", "If true, reservations online are turned on for a particular item."),
                OptimaDocBuilder.C("LotChangeMode", "", "Lot ChangeMode:\n- 0 - Default\n- 1 - OnlyTradeResources"),
                OptimaDocBuilder.C("ItemTypeId", "", "Item type:\n- 0 - NotSet\n- 1 - Acceptance\n- 2 - Release\n- 3 - Movement\n- 4 - Inventory (The stocktaking)\n- 5 - ItemQuantityCalculation\n- 6 - InternalOrder\n- 7 - Shipment\n- 8 - GroupedDocuments"),
                OptimaDocBuilder.C("ItemKind", "", "Item kind:\n- 0 - Default\n- 1 - LogisticUnitSingleUse\n- 2 - LogisticUnitDeposit"),
                OptimaDocBuilder.C("SourceLogisticUnitItemId", "", "It indicates the ID of an item that is related to a source logistic unit."),
                OptimaDocBuilder.C("TargetLogisticUnitItemId", "", "It indicates the ID of an item that is related to a target logistic unit."),
                OptimaDocBuilder.C("UsedLogisticUnitId", "", "It indicates which logistic unit is used for this item."),
                OptimaDocBuilder.C("IsCancellationComplement", "", "If true, an indicated item has been used to correct received/released deposit units in comparison to a canceled document."),
                OptimaDocBuilder.C("ErpItemKind", "", "Erp Item kind:\n- 0 - Default\n- 1 - LogisticUnitSingleUse\n- 2 - LogisticUnitDeposit"),
                OptimaDocBuilder.C("LogisticUnitSourceType", "", "Logistic Unit Source Type:\n- 0 - Unknown (Not yet known)\n- 1 - Internal (Logistic unit is from warehouse or is going back to warehouse resources)\n- 2 - External (Logistic unit is from outside of warehouse or is being release outside warehouse)"),
                OptimaDocBuilder.C("IsAutomaticRealization", "", "Indicates whether the item is automatically realized"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes ItemsBundles, which the Items.BundleId text names as its link target. Its own
    /// BundleId column is described as pointing to Dic_Articles. RealizationType writes its two
    /// codes as "0 - " and "1 - " lines without the leading dash that the other code lists use. By
    /// that text, code 0 realizes single elements of a set and code 1 realizes the whole set as one
    /// position.
    /// </summary>
    private static XlTableDoc T_ItemsBundles() =>
        OptimaDocBuilder.Table("ItemsBundles", "", "Sets positions of document.", "Sets positions of document.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("BundleId", "", "Link to Dic_Articles table"),
                OptimaDocBuilder.C("Quantity", "", "Set position quantity."),
                OptimaDocBuilder.C("RealizedQuantity", "", "Set position realized quantity."),
                OptimaDocBuilder.C("RealizationType", "", "Set position realization type.\nAvilable realization types:\n0 - realize single elements of set\n1 - realize whole set as single position"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes ItemSuggestedLocalizations. The short and long descriptions are the same sentence,
    /// passed as two identical literals, so the call splits over an extra line. By the column
    /// texts, each row pairs an Items row with a StructureObjects location. Its Quantity is the
    /// amount of the item that should be placed there to fill that location completely.
    /// </summary>
    private static XlTableDoc T_ItemSuggestedLocalizations() =>
        OptimaDocBuilder.Table("ItemSuggestedLocalizations", "", "Table contains information about location, that should be chosen on position, to fully filled places on warehouses.",
            "Table contains information about location, that should be chosen on position, to fully filled places on warehouses.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("ItemId", "", "Link to Items table"),
                OptimaDocBuilder.C("LocalizationId", "", "Link to StructureObjects table"),
                OptimaDocBuilder.C("Quantity", "", "Quantity of item, that should be set to fully fill location."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes ItemTargetFeatureValues, the target-value counterpart of ItemFeatureValues. It
    /// refers to the feature through FeatureId instead of ArticleFeatureID, and it has no ValueId
    /// column. By these columns, a target value is kept only as ValueString, with FeatureType
    /// giving the type code. The FeatureType code list text matches the one in ItemFeatureValues
    /// character for character.
    /// </summary>
    private static XlTableDoc T_ItemTargetFeatureValues() =>
        OptimaDocBuilder.Table("ItemTargetFeatureValues", "", "The table contains the values of item target features.", "The table contains the values of item target features.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key.", "", "", primaryKey: true),
                OptimaDocBuilder.C("ItemId", "", "Refrence key to WMS.Items table."),
                OptimaDocBuilder.C("FeatureId", "", "It indicates a feature to which a value is assigned."),
                OptimaDocBuilder.C("ValueString", "", "Target feature value."),
                OptimaDocBuilder.C("FeatureType", "", "The value type of a feature:\n- 0 - None\n- 10 - String\n- 11 - Decimal\n- 12 - Integer\n- 13 - Bool\n- 14 - Byte\n- 15 - Date\n- 16 - DateTime\n- 17 - Time"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LogisticUnitBarcodeTypes, a name lookup with an Id key and a Name column.
    /// LogisticUnitObjects.BarcodeTypeId and LogisticUnitTypes.BarcodeTypeId both name this table
    /// in their description text. Those are the links a reader follows here, and renaming this
    /// table means editing both strings.
    /// </summary>
    private static XlTableDoc T_LogisticUnitBarcodeTypes() =>
        OptimaDocBuilder.Table("LogisticUnitBarcodeTypes", "", "Contains logistic unit barcode types", "Contains logistic unit barcode types",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("Name", "", "Barcode type name"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LogisticUnitHierarchyFlat. Unlike most factories in this file, its long
    /// description adds a sentence to the short one: the table is updated automatically when
    /// LogisticUnitHierarchy changes. Its columns describe an ancestor unit and a descendant unit,
    /// each with a level. LogisticUnitOperations.Level allows levels 1 (root), 2 and 3, which
    /// bounds the level values expected in these columns.
    /// </summary>
    private static XlTableDoc T_LogisticUnitHierarchyFlat() =>
        OptimaDocBuilder.Table("LogisticUnitHierarchyFlat", "", "Table contains flatten hierarchy between LogisticUnits.",
            "Table contains flatten hierarchy between LogisticUnits. This table is automatically updated when LogisticUnitHierarchy is updated.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key.", "", "", primaryKey: true),
                OptimaDocBuilder.C("AncestorId", "", "Id of ancestor logistic unit"),
                OptimaDocBuilder.C("DescendantId", "", "Id of descendant logistic unit"),
                OptimaDocBuilder.C("AncestorLevel", "", "Level of ancestor logistic unit"),
                OptimaDocBuilder.C("DescendantLevel", "", "Level of descendant logistic unit"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LogisticUnitObjects, the table that Items.LogisticUnitId and the
    /// LogisticUnitOperations parent columns name. The column texts carry several rules. A new unit
    /// is always empty, and it returns to empty once all its resources are released. ReleaseDate
    /// lets a second unit reuse the same barcode. A Height of 0 means every location is available.
    /// Level is an optimization value that should only be read.
    /// </summary>
    private static XlTableDoc T_LogisticUnitObjects() =>
        OptimaDocBuilder.Table("LogisticUnitObjects", "", "Contains definied logistic unit objects.", "Contains definied logistic unit objects.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("LogisticsUnitTypeId", "", "Link to LogisticUnitTypes table"),
                OptimaDocBuilder.C("BarcodeTypeId", "", "Link to LogisticUnitBarcodeTypes table"),
                OptimaDocBuilder.C("Barcode", "", "Barcode of logistic unit."),
                OptimaDocBuilder.C("CreationDate", "", "Creation date of logistic unit."),
                OptimaDocBuilder.C("StructureObjectId", "", "Link to StructureObjects table"),
                OptimaDocBuilder.C("IsEmpty", "", "Describes whether logistic unit is empty. New logistic unit is always empty. It's always set to empty when all resources from logistic unit had been released."),
                OptimaDocBuilder.C("IsPackage", "", "Describes whether logistic unit is transport unit or not."),
                OptimaDocBuilder.C("ReleaseDate", "", "Date when transport unit has been released from WMS. It allows creating the second one with same barcode."),
                OptimaDocBuilder.C("PhysicalObjectId", "", "It indicates a physical object associated with a logistic unit."),
                OptimaDocBuilder.C("TargetLocalizationId", "", "Identifier of localization to where logistic unit is been moving"),
                OptimaDocBuilder.C("Height", "", "Column contain height of logistic unit (0 means all locations are available)."),
                OptimaDocBuilder.C("Level", "", "Current level in logistic units hierarchy. This is optimization value and should only be read."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LogisticUnitOperations, where each row records a change of parent for one unit,
    /// moving from SourceParentId to DestinationParentId. Its long description adds that operations
    /// relate to a document, and to a deposit item when the change causes a deposit operation. Per
    /// the column texts, AggregateOperationId points to another row with OperationType 2.
    /// SourceOperationId points to the row a record was copied from, and State 1 marks a
    /// transferred row.
    /// </summary>
    private static XlTableDoc T_LogisticUnitOperations() =>
        OptimaDocBuilder.Table("LogisticUnitOperations", "", "Table contains changes in hierarchy between LogisticUnits.",
            "Table contains changes in hierarchy between LogisticUnits. Operations have relation to Document. Also if hierarchy change causes deposit operation, relation to Items (deposit item) is set.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key.", "", "", primaryKey: true),
                OptimaDocBuilder.C("LogisticUnitId", "", "Reference to LogisticUnit in WMS.LogisticUnitObjects. Defines which LogisticUnit is affected by change."),
                OptimaDocBuilder.C("SourceParentId", "", "Reference to LogisticUnit in WMS.LogisticUnitObjects. Defines previous Parent for current LogisticUnit."),
                OptimaDocBuilder.C("DestinationParentId", "", "Reference to LogisticUnit in WMS.LogisticUnitObjects. Defines present Parent for current LogisticUnit."),
                OptimaDocBuilder.C("LogisticUnitItemId", "", "Reference to Item in WMS.Items. Column is used only for relation between Deposit Positions."),
                OptimaDocBuilder.C("DocumentId", "", "Reference to Document in WMS.Documents."),
                OptimaDocBuilder.C("ReservationType", "", "Cached informations about reservation type related to Logistic Unit."),
                OptimaDocBuilder.C("Level", "", "Level of Nesting the Logistic Unit. Allowed values: 1 - root, 2, 3."),
                OptimaDocBuilder.C("TaskStage", "", "Current stage of realization for serial processes"),
                OptimaDocBuilder.C("IsCompleted", "", "Flag indicating whether the logistic unit operation has been completed"),
                OptimaDocBuilder.C("RowVersion", "", "Column defines row version."),
                OptimaDocBuilder.C("SourceLocationId", "", "Source location of the logistic unit operation."),
                OptimaDocBuilder.C("DestinationLocationId", "", "Destination location of the logistic unit operation."),
                OptimaDocBuilder.C("IsUnitReleased", "", "Indicates whether the logistic unit has been released from warehouse"),
                OptimaDocBuilder.C("SourceOperationId", "", "ID of the original operation from which this record was copied/transferred (Audit trail)"),
                OptimaDocBuilder.C("State", "", "Current state of the operation (0 - Active, 1 - Transferred)"),
                OptimaDocBuilder.C("OperationType", "", "Type of the operation (0 - Default, 1 - Emptying, 2 - Location Move Aggregate)"),
                OptimaDocBuilder.C("AggregateOperationId", "", "Reference to the parent aggregate operation (OperationType = 2) that groups this task."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LogisticUnitPhysicalObjects. Four of its columns, PreviousCustomerId,
    /// PreviousState, PreviousLocationId and PreviousLastItemId, hold the earlier values of
    /// CustomerId, State, LocationId and LastItemId. The rule that Code must be unique across the
    /// logistic and physical unit tables exists only in the description text. By the column texts,
    /// a NULL LocationId means the object is in no location, and a non-NULL LogisticUnitId means it
    /// was received on a logistic unit.
    /// </summary>
    private static XlTableDoc T_LogisticUnitPhysicalObjects() =>
        OptimaDocBuilder.Table("LogisticUnitPhysicalObjects", "", "The table contains the list of physical object codes.", "The table contains the list of physical object codes.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key.", "", "", primaryKey: true),
                OptimaDocBuilder.C("Code", "", "Physical unit code. The code must be unique within the logistic and physical unit tables."),
                OptimaDocBuilder.C("CustomerId", "", "It indicates the customer of an item entered when releasing a physical object."),
                OptimaDocBuilder.C("State", "", "Physical object status:\n- 0 - InResources\n- 1 - Used\n- 2 - Released"),
                OptimaDocBuilder.C("LogisticUnitTypeId", "", "It indicates the type of a logistic unit associated with a physical object."),
                OptimaDocBuilder.C("LocationId", "", "It indicates the location of a physical object. If it is null, it means that the physical object is not in any location."),
                OptimaDocBuilder.C("ComponentWarehouseId", "", "It indicates a warehouse where a physical object is located."),
                OptimaDocBuilder.C("LogisticUnitId", "", "If the column is not null, it means that a physical object has been received on a logistic unit."),
                OptimaDocBuilder.C("LastItemId", "", "It indicates the last item where a physical unit code was scanned."),
                OptimaDocBuilder.C("PreviousCustomerId", "", "Previous (historical) value of CustomerId column"),
                OptimaDocBuilder.C("PreviousState", "", "Previous (historical) value of State column"),
                OptimaDocBuilder.C("PreviousLocationId", "", "Previous (historical) value of LocationId column"),
                OptimaDocBuilder.C("PreviousLastItemId", "", "Previous (historical) value of LastItemId column"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LogisticUnitsLimits, where each row sets a maximum number of units of one
    /// LogisticUnitTypes type for a warehouse location. The columns name only a Parameters link as
    /// the place the limit belongs to. Value holds the maximum count itself. Like every factory in
    /// this file, it declares no indexes.
    /// </summary>
    private static XlTableDoc T_LogisticUnitsLimits() =>
        OptimaDocBuilder.Table("LogisticUnitsLimits", "", "Contains maximum number of logistic units of given type, that can be stored on given warehouse location.",
            "Contains maximum number of logistic units of given type, that can be stored on given warehouse location.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("ParameterId", "", "Link to Parameters table"),
                OptimaDocBuilder.C("LogisticUnitTypeId", "", "Link to LogisticUnitTypes table"),
                OptimaDocBuilder.C("Value", "", "Maximum number of logistic unit."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LogisticUnitTypes, including the SSCC generation rules that are stated only in the
    /// text. The serial reference length must be 6 to 9, and together with the company prefix it
    /// must total 16. A serial reference length of 7 therefore needs a 9-digit company prefix. The
    /// serial reference prefix length must lie between 0 and that serial reference length, and its
    /// expression must evaluate to exactly that many characters. The text also allows only one
    /// default type at a time.
    /// </summary>
    private static XlTableDoc T_LogisticUnitTypes() =>
        OptimaDocBuilder.Table("LogisticUnitTypes", "", "Contains logistic unit types", "Contains logistic unit types",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Primary key", "", "", primaryKey: true),
                OptimaDocBuilder.C("Name", "", "Logistic unit type name"),
                OptimaDocBuilder.C("Width", "", "Logistic unit type width"),
                OptimaDocBuilder.C("Length", "", "Logistic unit type length"),
                OptimaDocBuilder.C("Height", "", "Logistic unit type height"),
                OptimaDocBuilder.C("OwnWeight", "", "Logisitc unit weight definition for type."),
                OptimaDocBuilder.C("IsActive", "", "If set to 1 it means logistic unit type is active and can be used in creating new logistic unit."),
                OptimaDocBuilder.C("IsHomogeneous", "", "If set to 1 on logistic unit can be stored only one lot of article at the same time."),
                OptimaDocBuilder.C("MaxHeight", "", "Max height of logistic unit."),
                OptimaDocBuilder.C("MaxWeight", "", "Max resources weight which logistic unit can accept."),
                OptimaDocBuilder.C("InternalName", "", "Column value identifies predefined logistic unit type."),
                OptimaDocBuilder.C("BarcodeTypeId", "", "Link to LogisticUnitBarcodeTypes table"),
                OptimaDocBuilder.C("IsDefault", "", "Determines whether logistic unit type is default, that means it can be automatically set on document position. Only one logistic unit type can be default at the same time."),
                OptimaDocBuilder.C("BarcodeRangeMinimum", "", "Column used for generating barcodes. Contains lower range of barcodes that will be generated. It should be valid barcode value according to barcode type."),
                OptimaDocBuilder.C("BarcodeRangeMaximum", "", "Column used for generating barcodes. Contains upper range of barcodes that will be generated. It should be valid barcode value according to barcode type."),
                OptimaDocBuilder.C("DefaultNumberOfGeneratedBarcodes", "", "Value from this column is used to display initial number of barcodes to generate in text box, while generating barcodes sequence in WMS Warehouseman."),
                OptimaDocBuilder.C("ErpUnitId", "", "Id of measure unit from ERP system. One unit measure can be related only with one logistic unit type. It is used to calculate quantity of article that can be stored on logistic unit if this article is linked with this measure unit."),
                OptimaDocBuilder.C("SSCC_ExtensionDigitExpression", "", "Value of this column is used to evaluate extension digit while generating SSCC codes. It could be constant value or sql expression that returns digit."),
                OptimaDocBuilder.C("SSCC_CompanyPrefix", "", "Contains company prefix that is used while generating SSCC codes. Length of company prefix depends on value in SSCC_SerialReferenceLength."),
                OptimaDocBuilder.C("SSCC_SerialReferenceLength", "", "Contains length of SSCC serial reference number. Value of this column could be between 6 and 9. This value has influence on length of company prefix number, that means sum of length of serial reference number and company prefix should be equals to 16."),
                OptimaDocBuilder.C("SSCC_SerialReferencePrefixLength", "", "Contains length of SSCC serial reference prefix. It should be between 0 and value stored in SSCC_SerialReferenceLength column."),
                OptimaDocBuilder.C("SSCC_SerialReferencePrefixExpression", "", "Value of this column is used to evaluate SSCC serial reference prefix. It could be constant value or sql expression. Length of evaluated value should be equals to value stored in SSCC_SerialReferencePrefixLength."),
                OptimaDocBuilder.C("RelatedWithArticleType", "", "Type of association of an item with the type of a logistic unit:\n- 0 - NotSet\n- 1 - NotRelated\n- 2 - RelatedWithType\n- 3 - RelatedWithPhysicalType"),
                OptimaDocBuilder.C("ArticleId", "", "It indicates an item associated with a logistic unit type."),
                OptimaDocBuilder.C("IsPhysical", "", "It indicates whether a logistic unit type is associated with a physical object."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LotFeaturesWithValues, keyed by LotId alone, so the documented shape is one row
    /// per lot. FeaturesString holds all of that lot's features as a single serialized JSON array
    /// of class-value pair objects. The features are not stored as separate rows per feature.
    /// </summary>
    private static XlTableDoc T_LotFeaturesWithValues() =>
        OptimaDocBuilder.Table("LotFeaturesWithValues", "", "Table contains features and their values for each lot serialized as JSON array of class-value pair objects.", "Table contains features and their values for each lot serialized as JSON array of class-value pair objects.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("LotId", "", "Id of lot.", "", "", primaryKey: true),
                OptimaDocBuilder.C("FeaturesString", "", "Serialized JSON array of values."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LotsMappings, whose key column is MappingId instead of the Id used by most tables
    /// here. The texts distinguish two lot roles. BaseLotId is the lot that WMS document items use.
    /// TargetLotId is the lot used for resources and ERP items, which is mapped onto the base lot.
    /// </summary>
    private static XlTableDoc T_LotsMappings() =>
        OptimaDocBuilder.Table("LotsMappings", "", "The table contains mappings between base lots used for items in WMS and target lots used for resources and ERP items.",
            "The table contains mappings between base lots used for items in WMS and target lots used for resources and ERP items.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("MappingId", "", "Primary key.", "", "", primaryKey: true),
                OptimaDocBuilder.C("BaseLotId", "", "Lot ID that will be used as an item lot ID in documents in WMS."),
                OptimaDocBuilder.C("TargetLotId", "", "Lot ID that will be mapped to BaseLotId in document items in WMS."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes LotsOnStocktaking. Its long description gives the purpose and the maintenance
    /// rules: rows block a lot in a warehouse for one stocktaking, so that overlapping stocktakings
    /// cannot select it. The rows also drive the OnStocktaking status in the UI. Stocktaking
    /// processes create and remove them during sheet item generation and confirmation.
    /// StocktakingSheetId identifies the sheet that holds the block.
    /// </summary>
    private static XlTableDoc T_LotsOnStocktaking() =>
        OptimaDocBuilder.Table("LotsOnStocktaking", "", "Table contains information about lots currently reserved for stocktaking in a given warehouse.",
            "Table contains information about lots currently reserved for stocktaking in a given warehouse. Used to prevent selecting the same lot for multiple overlapping stocktakings and to expose & filter OnStocktaking status in UI. Entries are maintained automatically by stocktaking processes (sheet items generation / confirmation).",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("ArticleId", "", "Identifier of the article to which the lot belongs. Part of the composite primary key.", "", "", primaryKey: true),
                OptimaDocBuilder.C("LotId", "", "Identifier of the lot reserved for stocktaking. Part of the composite primary key."),
                OptimaDocBuilder.C("WarehouseId", "", "Identifier of the warehouse in which the lot is on stocktaking. Part of the composite primary key."),
                OptimaDocBuilder.C("StocktakingSheetId", "", "Identifier of the stocktaking sheet that blocked this lot."),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");

    /// <summary>
    /// Describes MultipickingDocumentsAggregations. Each row pairs a grouped document with one of
    /// its source documents. DocumentsAggregationId groups several such pairs together. Rows that
    /// share an aggregation id are documented as realized in one multipicking package loop. For
    /// example, two source documents of the same grouped document that share one aggregation id are
    /// handled in the same loop.
    /// </summary>
    private static XlTableDoc T_MultipickingDocumentsAggregations() =>
        OptimaDocBuilder.Table("MultipickingDocumentsAggregations", "", "Table holds rows of aggregation of one or more source document from grouped document that will be realized in one multipicking package loop.",
            "Table holds rows of aggregation of one or more source document from grouped document that will be realized in one multipicking package loop.",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("Id", "", "Identity column", "", "", primaryKey: true),
                OptimaDocBuilder.C("GroupDocumentId", "", "Id of grouped document"),
                OptimaDocBuilder.C("DocumentId", "", "Id of source document"),
                OptimaDocBuilder.C("DocumentsAggregationId", "", "Id used for grouping multiple pairs of (GroupDocumentId, DocumentId)"),
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");
}
