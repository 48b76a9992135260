
/*
 * Builds documentation objects for a set of WMS-schema tables for the partial class WmsDoc,
 * covering multipicking, norms, numerators, object operations, online reservations, operator,
 * parameter, PIN and planning tables. Each private static expression-bodied method returns a new
 * XlTableDoc from a single OptimaDocBuilder.Table call. That call takes the table name, an empty
 * string, a short and a long description, an array of columns made with OptimaDocBuilder.C, two
 * empty collections and the schema name "WMS". The methods share no state with each other, and
 * being private they can be called only from code inside WmsDoc.
 */
namespace SqlManager.Docs;

internal static partial class WmsDoc
{
    /// <summary>
    /// Each C call passes the column name, an empty string, the description text, two more empty
    /// strings and a flag. Here the flag is true only for Id, the column the text calls the primary
    /// key. The multipicking methods that follow refer back to this table by its
    /// WMS.MultipickingGroupDocumentBarcodes name inside their own description strings. Renaming
    /// the table here therefore means editing those strings as well.
    /// </summary>
    private static XlTableDoc T_MultipickingGroupDocumentBarcodes() =>
        OptimaDocBuilder.Table("MultipickingGroupDocumentBarcodes", "",
            "The table contains barcodes used in the process of multipicking grouped documents.",
            "The table contains barcodes used in the process of multipicking grouped documents.", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("GroupDocumentId", "", "The column indicates which grouped document a multipicking package code refers to.", "", "", false),
            OptimaDocBuilder.C("Barcode", "", "It contains a multipicking package barcode.", "", "", false),
            OptimaDocBuilder.C("LogisticUnitTypeId", "", "It indicates which type of logistic units is used in an indicated multipicking package.", "", "", false),
            OptimaDocBuilder.C("GenerationDate", "", "It indicates the date of creation of a multipicking package.", "", "", false),
            OptimaDocBuilder.C("OperatorLogin", "", "Login of an operator who created a particular multipicking package.", "", "", false),
            OptimaDocBuilder.C("IsGenerated", "", "If true, a transport unit has been printed.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// Two of the five columns record links only as text. MultipickingBarcodeId names
    /// WMS.MultipickingGroupDocumentBarcodes and DocumentsAggregationId names
    /// WMS.MultipickingDocumentsAggregations. The Table call gets nothing else that ties these
    /// tables together, because both trailing collections are empty. Only Id sets the flag.
    /// </summary>
    private static XlTableDoc T_MultipickingGroupDocumentPackageNumber() =>
        OptimaDocBuilder.Table("MultipickingGroupDocumentPackageNumber", "",
            "The table contains packages used in the process of multipicking grouped documents.",
            "The table contains packages used in the process of multipicking grouped documents.", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("MultipickingBarcodeId", "", "The column indicates a relation to WMS.MultipickingGroupDocumentBarcodes.", "", "", false),
            OptimaDocBuilder.C("PackageNumber", "", "It indicates a multipicking package's number.", "", "", false),
            OptimaDocBuilder.C("DocumentsAggregationId", "", "Reference to WMS.MultipickingDocumentsAggregations", "", "", false),
            OptimaDocBuilder.C("IsCompleted", "", "Indicates if package is completed and cannot be used for packing more of the items", "", "", false)], [], [], "WMS");

    /// <summary>
    /// Eight columns describe one multipicking item. MultipickingBarcodeId again names
    /// WMS.MultipickingGroupDocumentBarcodes, and ItemsAggregationId names
    /// WMS.MultipickingItemsAggregations, the table built by the next method. Quantity and
    /// QuantityRealized are documented as the planned amount and the processed amount of the same
    /// item. Only Id is flagged.
    /// </summary>
    private static XlTableDoc T_MultipickingGroupItems() =>
        OptimaDocBuilder.Table("MultipickingGroupItems", "",
            "The table contains item references used in the process of multipicking grouped documents.",
            "The table contains item references used in the process of multipicking grouped documents.", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("MultipickingBarcodeId", "", "The column indicates a relation to WMS.MultipickingGroupDocumentBarcodes.", "", "", false),
            OptimaDocBuilder.C("Created", "", "Date of creation of a particular multipicking group.", "", "", false),
            OptimaDocBuilder.C("OperatorLogin", "", "Login of an operator who created a particular multipicking group.", "", "", false),
            OptimaDocBuilder.C("LogisticUnitId", "", "It indicates the ID of the target logistic unit of a related item.", "", "", false),
            OptimaDocBuilder.C("Quantity", "", "It indicates the quantity of a multipicking item.", "", "", false),
            OptimaDocBuilder.C("QuantityRealized", "", "It indicates the processed quantity of a multipicking item.", "", "", false),
            OptimaDocBuilder.C("ItemsAggregationId", "", "Reference to WMS.MultipickingItemsAggregations", "", "", false)], [], [], "WMS");

    /// <summary>
    /// ItemsAggregationId is the value shared by several rows, and each row pairs a GroupItemId
    /// with an ItemId and its DocumentId. For example, two rows that both carry ItemsAggregationId
    /// 5 form one aggregation of two source items, realized together in one package loop. The short
    /// and long descriptions passed here are the same string.
    /// </summary>
    private static XlTableDoc T_MultipickingItemsAggregations() =>
        OptimaDocBuilder.Table("MultipickingItemsAggregations", "",
            "Table holds rows of aggregation of one or more source item from grouped document that will be realized in one multipicking package loop.",
            "Table holds rows of aggregation of one or more source item from grouped document that will be realized in one multipicking package loop.", [
            OptimaDocBuilder.C("Id", "", "Identity column", "", "", true),
            OptimaDocBuilder.C("GroupItemId", "", "Id of position on grouped document", "", "", false),
            OptimaDocBuilder.C("ItemId", "", "Id of position on source document", "", "", false),
            OptimaDocBuilder.C("DocumentId", "", "Id of source document", "", "", false),
            OptimaDocBuilder.C("ItemsAggregationId", "", "Id used for grouping multiple pairs of (GroupItemId, ItemId)", "", "", false)], [], [], "WMS");

    /// <summary>
    /// Twelve columns are listed, with Quantity and RealizedQuantity forming the same
    /// planned-versus-processed pair seen in MultipickingGroupItems. The table text and every
    /// column text passed here are empty strings. The call therefore carries only the names and the
    /// flag, which is true for Id alone.
    /// </summary>
    private static XlTableDoc T_MultipickingPackages() =>
        OptimaDocBuilder.Table("MultipickingPackages", "", "", "", [
            OptimaDocBuilder.C("Id", "", "", "", "", true),
            OptimaDocBuilder.C("GroupDocumentId", "", "", "", "", false),
            OptimaDocBuilder.C("ItemId", "", "", "", "", false),
            OptimaDocBuilder.C("SourceDocumentId", "", "", "", "", false),
            OptimaDocBuilder.C("SourcePositionId", "", "", "", "", false),
            OptimaDocBuilder.C("Quantity", "", "", "", "", false),
            OptimaDocBuilder.C("RealizedQuantity", "", "", "", "", false),
            OptimaDocBuilder.C("LogisticUnitId", "", "", "", "", false),
            OptimaDocBuilder.C("Created", "", "", "", "", false),
            OptimaDocBuilder.C("LastUsed", "", "", "", "", false),
            OptimaDocBuilder.C("IsSkipped", "", "", "", "", false),
            OptimaDocBuilder.C("IsPrinted", "", "", "", "", false)], [], [], "WMS");

    /// <summary>
    /// TotalLogisticUnitRealization sets the unit of MinQuantity and MaxQuantity. According to its
    /// text, 0 means per unit of measure and 1 means per logistic unit of the type in
    /// LogisticUnitTypeId. For example, MinQuantity 2 with the value 1 reads as two logistic units,
    /// while with 0 it reads as two units of measure. IsActive marks whether the norm applies.
    /// </summary>
    private static XlTableDoc T_Norms() =>
        OptimaDocBuilder.Table("Norms", "", "Norms for given article on warehouse", "Norms for given article on warehouse", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("ArticleId", "", "Id of article", "", "", false),
            OptimaDocBuilder.C("StructureObjectId", "", "Id of localization", "", "", false),
            OptimaDocBuilder.C("WarehouseId", "", "Id of warehouse", "", "", false),
            OptimaDocBuilder.C("MinQuantity", "", "Minimum quantity of article on localization", "", "", false),
            OptimaDocBuilder.C("MaxQuantity", "", "Maximum quantity of article on localization", "", "", false),
            OptimaDocBuilder.C("IsActive", "", "Indicates if norm is active", "", "", false),
            OptimaDocBuilder.C("TotalLogisticUnitRealization", "", "If the value is equal to 0, planned stock is calculated relative to a unit of measure. If the value is equal to 1, it is relative to logistic units.", "", "", false),
            OptimaDocBuilder.C("LogisticUnitTypeId", "", "The type of a logistic unit for which thresholds for a given item are to be monitored.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// This table has no Id column. Of its two columns, StructureObjectId carries the flag and
    /// ArticleId does not. The text explains why a location and article pair lands here: the
    /// location's limits, or a lack of the article on other locations, keep the norm from being
    /// fulfilled.
    /// </summary>
    private static XlTableDoc T_NormsToFulfilled() =>
        OptimaDocBuilder.Table("NormsToFulfilled", "", "Table contains link to localization and article with norms that cannot be fulfilled because of limitation of localization or lack of article resources on different localizations.", "Table contains link to localization and article with norms that cannot be fulfilled because of limitation of localization or lack of article resources on different localizations.", [
            OptimaDocBuilder.C("StructureObjectId", "", "Id of localization", "", "", true),
            OptimaDocBuilder.C("ArticleId", "", "Id of article", "", "", false)], [], [], "WMS");

    /// <summary>
    /// The single column, Value, is passed with the flag false, so no column of this table is
    /// flagged. The text documents it as a helper sequence of numbers used by scripts.
    /// </summary>
    private static XlTableDoc T_Numbers() =>
        OptimaDocBuilder.Table("Numbers", "", "An auxiliary table containing a sequence of numbers for script execution.", "An auxiliary table containing a sequence of numbers for script execution.", [
            OptimaDocBuilder.C("Value", "", "Number in sequence.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// A numerator is identified by Id and described by Symbol, Year and Month. Number holds the
    /// numerator's current value. The five columns are listed with only Id flagged.
    /// </summary>
    private static XlTableDoc T_Numerators() =>
        OptimaDocBuilder.Table("Numerators", "", "Contains document numerators values", "Contains document numerators values", [
            OptimaDocBuilder.C("Id", "", "Identifier of the numerator.", "", "", true),
            OptimaDocBuilder.C("Symbol", "", "Symbol of the numerator.", "", "", false),
            OptimaDocBuilder.C("Year", "", "Year of numerator.", "", "", false),
            OptimaDocBuilder.C("Month", "", "Month of numerator.", "", "", false),
            OptimaDocBuilder.C("Number", "", "Number of the numerator.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// ObjectTypeId links to the table built by T_ObjectTypes, and SessionId to WMS.Sessions.
    /// StartTime and EndTime bound one opening of an object by an operator. ExclusiveAccess tells
    /// whether that opening locks the object or lets other operators open it too. SessionAppName
    /// records the application the object was opened in.
    /// </summary>
    private static XlTableDoc T_ObjectOperations() =>
        OptimaDocBuilder.Table("ObjectOperations", "", "Contains informations about objects used by operators.", "Contains informations about objects used by operators.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("OperatorLogin", "", "Name of operator login which used object.", "", "", false),
            OptimaDocBuilder.C("ObjectTypeId", "", "Link to ObjectTypes table", "", "", false),
            OptimaDocBuilder.C("ObjectId", "", "Identifier of object which is opened.", "", "", false),
            OptimaDocBuilder.C("ExclusiveAccess", "", "Indicates whether object is opened in exclusive mode (is locked) or can be opened by other operators.", "", "", false),
            OptimaDocBuilder.C("StartTime", "", "Opening time.", "", "", false),
            OptimaDocBuilder.C("EndTime", "", "Closing time.", "", "", false),
            OptimaDocBuilder.C("SessionAppName", "", "Name of application in which object was opened.", "", "", false),
            OptimaDocBuilder.C("SessionId", "", "Reference to WMS.Sessions table.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// This is documented as an enumeration table. InternalName, Name and Code give three forms of
    /// each object type: Name holds its translations and Code its shortcuts. The ObjectTypeId
    /// columns in ObjectOperations, ParameterClassesObjectTypes and ParameterValues refer here by
    /// name.
    /// </summary>
    private static XlTableDoc T_ObjectTypes() =>
        OptimaDocBuilder.Table("ObjectTypes", "", "WMS object types (enumeration table)", "WMS object types (enumeration table)", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("InternalName", "", "Internal name", "", "", false),
            OptimaDocBuilder.C("Name", "", "It contains translations of particular Object Types.", "", "", false),
            OptimaDocBuilder.C("Code", "", "It contains code/shortcuts of particular Object Types.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// ComponentWarehouseId and ErpWarehouseId name the same warehouse on the WMS side and the ERP
    /// side. SourceErpElementId is filled only for reservations created in the ERP system.
    /// SourceErpDocumentId points to the ERP document and is used when that document is cancelled.
    /// Only Id is flagged.
    /// </summary>
    private static XlTableDoc T_OnlineReservations() =>
        OptimaDocBuilder.Table("OnlineReservations", "", "The table contains list of all online reservation.", "The table contains list of all online reservation.", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("GUID", "", "Unique identifier of a reservation.", "", "", false),
            OptimaDocBuilder.C("LotId", "", "The ID of a lot for which a reservation has been created.", "", "", false),
            OptimaDocBuilder.C("ComponentWarehouseId", "", "The ID of a warehouse relevant to a reservation.", "", "", false),
            OptimaDocBuilder.C("ErpWarehouseId", "", "Warehouse ID in the ERP system that corresponds to ComponentWarehouseId.", "", "", false),
            OptimaDocBuilder.C("Quantity", "", "Reservation quantity.", "", "", false),
            OptimaDocBuilder.C("SourceErpElementId", "", "It points to WMS.ErpSubitemsIds. This column is used only for reservations created in the ERP system.", "", "", false),
            OptimaDocBuilder.C("SourceErpDocumentId", "", "It points to an ERP warehouse document. Used for ERP document cancellation.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// The State text embeds "\n- " before each code, so codes 0 to 3 (Archived, Reservation,
    /// LockedForNotRealized, LockedForNextStage) sit on separate lines in the stored description.
    /// ReservationId links to OnlineReservations and ItemId to WMS.Items. SourceItemId is
    /// documented for grouped documents, where it points to the source item behind a grouped item.
    /// </summary>
    private static XlTableDoc T_OnlineReservationsItemsRelations() =>
        OptimaDocBuilder.Table("OnlineReservationsItemsRelations", "", "The table contains relations between online reservations and items from the WMS.Items table.", "The table contains relations between online reservations and items from the WMS.Items table.", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("ReservationId", "", "Reference to a reservation in WMS.OnlineReservations.", "", "", false),
            OptimaDocBuilder.C("ItemId", "", "Refrence key to WMS.Items", "", "", false),
            OptimaDocBuilder.C("Quantity", "", "Reserved quantity", "", "", false),
            OptimaDocBuilder.C("State", "", "Item reservation state:\n- 0 - Archived\n- 1 - Reservation\n- 2 - LockedForNotRealized\n- 3 - LockedForNextStage", "", "", false),
            OptimaDocBuilder.C("RowVersion", "", "Column defines row version.", "", "", false),
            OptimaDocBuilder.C("SourceItemId", "", "Reference to WMS.Items to source item of grouped item for grouped document.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// This has the same shape as the previous method, but ElementId points to
    /// WMS.StocktakingElements instead of WMS.Items. It lists five columns, with no RowVersion or
    /// SourceItemId column. Only Id is flagged.
    /// </summary>
    private static XlTableDoc T_OnlineReservationsStocktakingElementsRelations() =>
        OptimaDocBuilder.Table("OnlineReservationsStocktakingElementsRelations", "", "The table contains relations between online reservations and stocktaking elements from the WMS.StocktakingElements table.", "The table contains relations between online reservations and stocktaking elements from the WMS.StocktakingElements table.", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("ReservationId", "", "Reference to a reservation in WMS.OnlineReservations.", "", "", false),
            OptimaDocBuilder.C("ElementId", "", "Refrence key to WMS.StocktakingElements.", "", "", false),
            OptimaDocBuilder.C("Quantity", "", "Reserved quantity.", "", "", false),
            OptimaDocBuilder.C("State", "", "Element reservation state:\n- 0 - TODO\n- 1 - TODO", "", "", false)], [], [], "WMS");

    /// <summary>
    /// No column is flagged, and the table has no Id column. A row ties a barcode to the document,
    /// the operator and the logistic unit type it was recently used with.
    /// </summary>
    private static XlTableDoc T_OperatorsDocumentsBarcodes() =>
        OptimaDocBuilder.Table("OperatorsDocumentsBarcodes", "", "Contains barcodes of logistic units recently used by given operator on given document.", "Contains barcodes of logistic units recently used by given operator on given document.", [
            OptimaDocBuilder.C("Barcode", "", "The barcode value.", "", "", false),
            OptimaDocBuilder.C("DocumentId", "", "Id of document for which barcode was used.", "", "", false),
            OptimaDocBuilder.C("OperatorLogin", "", "Login of operator who used given barcode.", "", "", false),
            OptimaDocBuilder.C("LogisticUnitTypeId", "", "Id of logistic unit type for which barcode was used.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// The meaning of a row depends on the OperatorsAreForbidden column documented in T_Parameters,
    /// which decides whether the listed operators are allowed or forbidden on the location.
    /// IsForbidden is filled for rows inherited from parent nodes, and IsFromParent tells inherited
    /// rows from ones defined on the current node. HasParentAll records that every operator is
    /// available on the parent node. OperatorGroupId is documented as not used.
    /// </summary>
    private static XlTableDoc T_OperatorsObjectParameters() =>
        OptimaDocBuilder.Table("OperatorsObjectParameters", "", "Contains information about operators that are (or not) allowed on location, depending on OperatorsAreForbidden column in WMS.Parameter table.", "Contains information about operators that are (or not) allowed on location, depending on OperatorsAreForbidden column in WMS.Parameter table.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("OperatorLogin", "", "Login of operator.", "", "", false),
            OptimaDocBuilder.C("OperatorGroupId", "", "Column not used.", "", "", false),
            OptimaDocBuilder.C("ParametersId", "", "Link to Parameters table", "", "", false),
            OptimaDocBuilder.C("IsForbidden", "", "Column is filled to records coming from parents nodes. If it set to true, then operator is forbidden on locations otherwise it is allowed.", "", "", false),
            OptimaDocBuilder.C("IsFromParent", "", "True if operator is come from parent node, otherwise parameter is defined specifically for current node.", "", "", false),
            OptimaDocBuilder.C("HasParentAll", "", "True if all operators are available on parent node.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// Salt and Hash are documented so that Hash stores the hash of the PIN combined with the
    /// operator's salt, not the PIN itself. IsArchived marks PINs no longer current, and CreatedAt
    /// dates each PIN. Only Id is flagged.
    /// </summary>
    private static XlTableDoc T_OperatorsPins() =>
        OptimaDocBuilder.Table("OperatorsPins", "", "The table contains hashed operator pins", "The table contains hashed operator pins", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("OperatorLogin", "", "Operator login.", "", "", false),
            OptimaDocBuilder.C("Salt", "", "Operator salt.", "", "", false),
            OptimaDocBuilder.C("Hash", "", "Operator hashed pin + salt.", "", "", false),
            OptimaDocBuilder.C("CreatedAt", "", "Creation date of the pin.", "", "", false),
            OptimaDocBuilder.C("IsArchived", "", "If is true pin is archived.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// No column is flagged. The descriptions of OperatorLogin and Name both say primary key,
    /// documenting the pair as the key of each row, while Value holds the setting's value.
    /// </summary>
    private static XlTableDoc T_OperatorsPreferences() =>
        OptimaDocBuilder.Table("OperatorsPreferences", "", "Table contains settings used to parametrise interface of WMS Managment for users.", "Table contains settings used to parametrise interface of WMS Managment for users.", [
            OptimaDocBuilder.C("OperatorLogin", "", "Primary key. Login of operator.", "", "", false),
            OptimaDocBuilder.C("Name", "", "Primary key. Parameter's name.", "", "", false),
            OptimaDocBuilder.C("Value", "", "Value of parameter.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// This is the profile counterpart of OperatorsObjectParameters. ProfileId links to
    /// WMS.ConfigurationProfiles and ParametersId to WMS.Parameters. The OperatorsRestrictionsType
    /// column in T_Parameters chooses between operator restrictions (0) and profile restrictions
    /// (1).
    /// </summary>
    private static XlTableDoc T_OperatorsProfilesObjectParameters() =>
        OptimaDocBuilder.Table("OperatorsProfilesObjectParameters", "", "Contains information about operator profiles allowed on location.", "Contains information about operator profiles allowed on location.", [
            OptimaDocBuilder.C("Id", "", "Id of relation.", "", "", true),
            OptimaDocBuilder.C("ProfileId", "", "Link to WMS.ConfigurationProfiles table.", "", "", false),
            OptimaDocBuilder.C("ParametersId", "", "Link to WMS.Parameters table.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// Three columns are listed, with only Id flagged. Each row pairs an operator login with an SSO
    /// token.
    /// </summary>
    private static XlTableDoc T_OperatorsSSOTokens() =>
        OptimaDocBuilder.Table("OperatorsSSOTokens", "", "The table containt SSO tokens assigned to operators", "The table containt SSO tokens assigned to operators", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("OperatorLogin", "", "Operator login.", "", "", false),
            OptimaDocBuilder.C("OperatorSSOToken", "", "Operator SSO token.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// Here the long description is not a copy of the short one: it repeats it and adds a sentence
    /// comparing these parameters to ERP attributes. TypeId links to the table built by
    /// T_ParameterType. AlwaysRequired set to 0 limits the required check to the warehouseman
    /// application. IsRequired decides whether the value may stay empty.
    /// </summary>
    private static XlTableDoc T_ParameterClasses() =>
        OptimaDocBuilder.Table("ParameterClasses", "", "Table contains definitions of parameter classes.", "Table contains definitions of parameter classes. This parameters are similar to ERP attributes.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("Name", "", "Name of parameter class.", "", "", false),
            OptimaDocBuilder.C("TypeId", "", "Link to ParameterType table", "", "", false),
            OptimaDocBuilder.C("IsActive", "", "True if parameter is active, otherwise parameter is disabled", "", "", false),
            OptimaDocBuilder.C("IsRequired", "", "True if value of parameter must set, otherwise parameter's value could be empty", "", "", false),
            OptimaDocBuilder.C("DefaultValue", "", "Value that will be set by default", "", "", false),
            OptimaDocBuilder.C("AlwaysRequired", "", "If set to 0 parameter class is only required in WMS Warehouseman application", "", "", false)], [], [], "WMS");

    /// <summary>
    /// The same four settings as ParameterClasses are listed again: IsActive, IsRequired,
    /// DefaultValue and AlwaysRequired. Here they belong to one parameter class for one object type
    /// and its optional ObjectSubtypeId, so a class can have different settings per type.
    /// </summary>
    private static XlTableDoc T_ParameterClassesObjectTypes() =>
        OptimaDocBuilder.Table("ParameterClassesObjectTypes", "", "Relational table between parameter class and object type.", "Relational table between parameter class and object type.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("ParameterClassId", "", "Id from WMS.ParameterClasses.", "", "", false),
            OptimaDocBuilder.C("ObjectTypeId", "", "Id from WMS.ObjectTypes which contains predefined object types.", "", "", false),
            OptimaDocBuilder.C("ObjectSubtypeId", "", "Subtype of type defined in ObjectTypeId column.", "", "", false),
            OptimaDocBuilder.C("IsActive", "", "True if the parameter is active; otherwise, the parameter is disabled.", "", "", false),
            OptimaDocBuilder.C("IsRequired", "", "True if the value of the parameter must be set; otherwise, the parameter's value could be empty.", "", "", false),
            OptimaDocBuilder.C("DefaultValue", "", "Value that will be set by default.", "", "", false),
            OptimaDocBuilder.C("AlwaysRequired", "", "If set to 0, a parameter class is only required in WMS Warehouseman application.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// The long description extends the short one. Rows hold the predefined list entries for a
    /// list-type parameter class, and several rows that share one ParameterClassId make up that
    /// class's list.
    /// </summary>
    private static XlTableDoc T_ParameterClassValues() =>
        OptimaDocBuilder.Table("ParameterClassValues", "", "Table is used for parameter class of type list.", "Table is used for parameter class of type list. This parameter class has predefined list of values that can be attached to parameter of this class.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("ParameterClassId", "", "Id from WMS.ParameterClasses.", "", "", false),
            OptimaDocBuilder.C("Value", "", "Value of list item.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// With 31 columns, this is the largest table here, and only Id is flagged. RangeFrom, RangeTo,
    /// RangeType, RangeListItems and RangeCodeLength together describe how location codes are
    /// generated. RangeListItems applies only when RangeType is the list type (4 - ValuesList), and
    /// RangeType's codes 0 to 6 are embedded with "\n" separators. SynchronizationStack must be 0
    /// before the location can be used. ArticlesAreForbidden and OperatorsAreForbidden decide how
    /// the related allow or forbid tables are read.
    /// </summary>
    private static XlTableDoc T_Parameters() =>
        OptimaDocBuilder.Table("Parameters", "", "This table can be related to WMS.StructureObjects, WMS.StructureObjectsDefinitions or WMS.StructureObjectsTypes table.", "This table can be related to WMS.StructureObjects, WMS.StructureObjectsDefinitions or WMS.StructureObjectsTypes table. Contains information about parameters of warehouse location.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("CollectingPriority", "", "Priority of spending resources. Resources will be spent firstly from location which has higher value of this parameter.", "", "", false),
            OptimaDocBuilder.C("StoragePriority", "", "Priority of receiving resources. Location with higher value of this parameter will be prompted firstly during receipt process.", "", "", false),
            OptimaDocBuilder.C("StatusIsActive", "", "True if location is active, otherwise new resources couldn't be stored on it.", "", "", false),
            OptimaDocBuilder.C("StatusLockingTime", "", "Not used.", "", "", false),
            OptimaDocBuilder.C("StatusPartialLocked", "", "Not used.", "", "", false),
            OptimaDocBuilder.C("DimensionDepth", "", "Depth of location dimension.", "", "", false),
            OptimaDocBuilder.C("DimensionWidth", "", "Width of location dimension.", "", "", false),
            OptimaDocBuilder.C("DimensionHeight", "", "Height of location dimension.", "", "", false),
            OptimaDocBuilder.C("DimensionVolume", "", "Volume of location dimension.", "", "", false),
            OptimaDocBuilder.C("DimensionMaxWeight", "", "The maximum weight of goods that can be stored on object.", "", "", false),
            OptimaDocBuilder.C("DimensionSpan", "", "Span of location. It is used only as an additional parameter of description. It doesn't have influence on algorithms.", "", "", false),
            OptimaDocBuilder.C("IsLocationManaged", "", "True if weight, volume etc. control are enabled, otherwise articles could be stored without any limits.", "", "", false),
            OptimaDocBuilder.C("IsUpperObject", "", "True if object is located highly, and approach to it can be handicapped.", "", "", false),
            OptimaDocBuilder.C("RangeFrom", "", "The beginning of the range in which location codes will be generated.", "", "", false),
            OptimaDocBuilder.C("RangeTo", "", "The ending of the range in which location codes will be generated.", "", "", false),
            OptimaDocBuilder.C("RangeType", "", "Type of signs that can be used in codes. Possible values are the same as in enum DispatcherDesktop.Types.Models.ObjectsStructure.RangeType\n0 - Unknow\n1 - Integer\n2 - LargeLetter\n3 - RomanLetter\n4 - ValuesList\n5 - SmallLetter\n6 - None", "", "", false),
            OptimaDocBuilder.C("RangeListItems", "", "If RangeType is set to list, locations codes are limited to this collections. Column contains values separated by Enter key.", "", "", false),
            OptimaDocBuilder.C("ArticlesAreForbidden", "", "Depending on value of this column related table WMS.ArticlesObjectParameters contains article that are allowed or forbidden on location.", "", "", false),
            OptimaDocBuilder.C("OperatorsAreForbidden", "", "Depending on value of this column related table WMS.OperatorsObjectParameters contains operator that are allowed or forbidden on", "", "", false),
            OptimaDocBuilder.C("AllowedToAllOperators", "", "True if location is allowed to all operators.", "", "", false),
            OptimaDocBuilder.C("LogisticUnitsStoredTogether", "", "True if different type of logistic units can be stored together, otherwise it can be stored only separately (one logistic unit type per location)", "", "", false),
            OptimaDocBuilder.C("SynchronizationStack", "", "Column contains information about state of synchronization. Location can't be used unless column have 0 value..", "", "", false),
            OptimaDocBuilder.C("MinimumStateControlType", "", "True, if standard stocks for locations should be controlled.", "", "", false),
            OptimaDocBuilder.C("RangeCodeLength", "", "Is used to specify the number of characters in codes.", "", "", false),
            OptimaDocBuilder.C("Category", "", "Location category. If the value is empty, it means that there is no category assigned to the location. Possible categories: 'A', 'AX', 'AY', 'AZ', 'B', 'BX', 'BY', 'BZ', 'C', 'CX', 'CY', 'CZ' , 'X', 'Y', 'Z'.", "", "", false),
            OptimaDocBuilder.C("AllLogisticUnitTypesAllowed", "", "True if there are entries for each but a virtual logistic unit type in the WMS.AllowedLogisticUnits table for a given parameter.", "", "", false),
            OptimaDocBuilder.C("IsHomogeneous", "", "If the value is equal to true, it means that only one type of a given item lot can be placed in a location associated with a given parameter.", "", "", false),
            OptimaDocBuilder.C("Zone", "", "If the value is set to true, it indicates that an item's zone is set for picking. If the value is false, the location zone is set to storage.", "", "", false),
            OptimaDocBuilder.C("AllArticlesAllowed", "", "If true then all articles are allowed on location.", "", "", false),
            OptimaDocBuilder.C("OperatorsRestrictionsType", "", "Type of restrictions:\n0 - operators\n1 - profiles", "", "", false)], [], [], "WMS");

    /// <summary>
    /// Two columns are listed. The long text adds that the type determines the kind of value a
    /// parameter holds, and ParameterClasses.TypeId links here.
    /// </summary>
    private static XlTableDoc T_ParameterType() =>
        OptimaDocBuilder.Table("ParameterType", "", "Definitions of available parameter types.", "Definitions of available parameter types. It determines type of value of parameter.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("Name", "", "Name of type.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// One row stores the Value of a ParameterClassId for a single object. The object is identified
    /// by ObjectTypeId, ObjectSubtypeId and ObjectId taken together, so the same class can carry
    /// different values on different objects.
    /// </summary>
    private static XlTableDoc T_ParameterValues() =>
        OptimaDocBuilder.Table("ParameterValues", "", "Relational table between object, parameter classes and its value.", "Relational table between object, parameter classes and its value.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("ParameterClassId", "", "Id from WMS.ParameterClasses", "", "", false),
            OptimaDocBuilder.C("ObjectTypeId", "", "Id from WMS.ObjectTypes.", "", "", false),
            OptimaDocBuilder.C("ObjectSubtypeId", "", "Subtype of type defined in ObjectTypeId column.", "", "", false),
            OptimaDocBuilder.C("ObjectId", "", "Id of object.", "", "", false),
            OptimaDocBuilder.C("Value", "", "Value of parameter.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// The AuthenticationResult text lists its codes as Success = 0, NoPins = 1, OutdatedPin = 2
    /// and WrongPin = 3, each on its own line. PinId records which PIN was tried, and
    /// AuthenticationDate records when. Only Id is flagged.
    /// </summary>
    private static XlTableDoc T_PinAuthenticationResults() =>
        OptimaDocBuilder.Table("PinAuthenticationResults", "", "The table logs authentication attempts", "The table logs authentication attempts", [
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
            OptimaDocBuilder.C("OperatorLogin", "", "The login of operator who attempted to authenticate.", "", "", false),
            OptimaDocBuilder.C("PinId", "", "Id of pin used to authenticate operator.", "", "", false),
            OptimaDocBuilder.C("AuthenticationResult", "", "Stores value of authentication result.\nSuccess = 0,\nNoPins = 1,\nOutdatedPin = 2,\nWrongPin = 3", "", "", false),
            OptimaDocBuilder.C("AuthenticationDate", "", "Date of pin authentication attempt.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// PlannedQuantity holds the quantity of an article still to be received on, or released from,
    /// a location. PlannedLogisticUnitsCount is documented as calculated from existing movement
    /// documents. ArticleId links to Dic_Articles and StructureObjectId to StructureObjects.
    /// </summary>
    private static XlTableDoc T_PlannedResources() =>
        OptimaDocBuilder.Table("PlannedResources", "", "Table contains informations about quantity of articles that should be receive/release from location.", "Table contains informations about quantity of articles that should be receive/release from location.", [
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("ArticleId", "", "Link to Dic_Articles table", "", "", false),
            OptimaDocBuilder.C("StructureObjectId", "", "Link to StructureObjects table", "", "", false),
            OptimaDocBuilder.C("PlannedQuantity", "", "Quantity to receive/release.", "", "", false),
            OptimaDocBuilder.C("PlannedLogisticUnitsCount", "", "Calculated count of a logistic unit with regard to existing movement documents.", "", "", false)], [], [], "WMS");

    /// <summary>
    /// Neither column is flagged. InternalName identifies one data update, and ExecutedVersion
    /// records the last version of that update's script that ran during database conversion.
    /// </summary>
    private static XlTableDoc T_PostConversionDataUpdate() =>
        OptimaDocBuilder.Table("PostConversionDataUpdate", "", "Technical table used during database conversion process.", "Technical table used during database conversion process.", [
            OptimaDocBuilder.C("InternalName", "", "Unique name that identifies given data update.", "", "", false),
            OptimaDocBuilder.C("ExecutedVersion", "", "Last vesion of this data update script that was executed.", "", "", false)], [], [], "WMS");
}
