/*
 * Builds documentation descriptors for a run of WMS schema tables: stocktaking subelements and
 * teams, the warehouse location structure, subitems, translations, used barcodes and warehouse
 * reports. Each private static method is an expression-bodied factory that makes one
 * OptimaDocBuilder.Table call. That call gets the table name, a short and a long description, a
 * collection expression of column descriptors built with OptimaDocBuilder.C, two empty collections
 * and the schema name "WMS". The methods share no state and need no call order, and every call
 * invokes the builder again from literals. Because WmsDoc is partial, these factories sit beside
 * WmsDoc members declared in other files.
 */
namespace SqlManager.Docs;
internal static partial class WmsDoc
{
    /// <summary>
    /// Describes the table that splits each lot row of WMS.StocktakingElements by location and by
    /// logistic unit. The long description is a raw string literal, so indentation up to the
    /// closing quotes is stripped and its inner line break stays in the text. The sixth argument of
    /// C is true only for Id, the column the text calls the primary key. The other columns pass
    /// false. Many columns are 0/1 flags. For a subelement read as 12 and then sent to repeated
    /// reading, RepeatReading becomes 1 and PreviousReadingQuantity keeps 12. Table names inside
    /// the texts are plain words, so renaming a referenced table means editing these strings by
    /// hand.
    /// </summary>
    private static XlTableDoc T_StocktakingSubElements() => OptimaDocBuilder.Table("StocktakingSubElements", "", "Subelements to sheet's elements.",
        """
        Subelements to sheet's elements. Each article lot row from WMS.StocktakingElements table is divided by location and
        logistic unit in this table.
        """, [
        OptimaDocBuilder.C("Id", "", "Primary key","", "", true),
        OptimaDocBuilder.C("ElementId", "", "Id from WMS.StocktakingElements.","", "", false),
        OptimaDocBuilder.C("LocalizationId", "", "Id from StructureObjects.","", "", false),
        OptimaDocBuilder.C("LogisticUnitId", "", "Id from LogisticUnitObjects.","", "", false),
        OptimaDocBuilder.C("RealQuantity", "", "Real quantity.","", "", false),
        OptimaDocBuilder.C("SystemQuantity", "", "Quantity of resource from WMS system.","", "", false),
        OptimaDocBuilder.C("IsMobile", "", "Value of column is set to 1 when subelement did not exists on stocktaking sheet and was added in WMS Warehouseman or was imported. Otherwise is set to 0.", "", "", false),
        OptimaDocBuilder.C("IsRead", "", "Is set to 1 if position is read by operator.","", "", false),
        OptimaDocBuilder.C("PreviousReadingQuantity", "", "Contains recent value of RealQuantity column aftre subelement is transferred to repeated reading.","", "", false),
        OptimaDocBuilder.C("RepeatReading", "", "Column is set to 1 when subelement is transferred to repeated reading.","", "", false),
        OptimaDocBuilder.C("IsImported", "", "It indicates wheter an item has been imported from an external source, such as an Excel file", "", "", false),
        OptimaDocBuilder.C("IsAutomatic", "", "Determines whether subelement was added automatically.","", "", false),
        OptimaDocBuilder.C("IsAdditional", "", "Column value is set to 1 only for internal stockatking by lot when subelement was added manually in WMS Management. Otherwise is set to 0.","", "", false),
        OptimaDocBuilder.C("ComponentWarehouseId", "", "Integral warehouse of an inventory element", "", "", false),
        OptimaDocBuilder.C("IsGrouped", "", "It indicates whether an item is grouped", "", "", false),
        OptimaDocBuilder.C("GroupSubelementId", "", "Identifier of a parent grouping item", "", "", false),
        OptimaDocBuilder.C("InitialSystemQuantity", "", "Initial resource quantity in stock as of the time of generating inventory items", "", "", false),
        OptimaDocBuilder.C("IsCorrectQuantitySet", "", "It indicates whether a correct item quantity is set. Used when there are multiple readouts by stocktaking teams", "", "", false),
        OptimaDocBuilder.C("IsLotGrouped", "", "It indicates whether a lot is grouped", "", "", false),
        OptimaDocBuilder.C("GroupLotSubelementId", "", "It points to a lot parent grouping subitem", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents per-team readings of a subelement. Each row pairs a subelement with a stocktaking
    /// team and the RealQuantity that team read. These are the multiple readouts that
    /// IsCorrectQuantitySet in StocktakingSubElements refers to. For example, two teams reading 10
    /// and 11 for one subelement give two rows with the same SubelementId. As in every table here
    /// that sets the flag, true falls on the first column. The short and long descriptions are the
    /// same string passed twice.
    /// </summary>
    private static XlTableDoc T_StocktakingSubelementTeams() => OptimaDocBuilder.Table("StocktakingSubelementTeams", "", "The table contains subitem quantities read by stocktaking teams", "The table contains subitem quantities read by stocktaking teams", [
        OptimaDocBuilder.C("SubelementId", "", "Reference key to WMS.StocktakingSubElements", "", "", true),
        OptimaDocBuilder.C("StocktakingTeamId", "", "Reference key to WMS.StocktakingTeams", "", "", false),
        OptimaDocBuilder.C("RealQuantity", "", "Quantity a team has read", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents team members recorded by name only, tied to a team through StocktakingTeamId.
    /// Together with StocktakingTeamMembers, where OperatorLogin is null for an external member,
    /// this gives the two ways a member can be recorded. A team of two operators and one outside
    /// helper would therefore have two rows there and one row here.
    /// </summary>
    private static XlTableDoc T_StocktakingTeamExtraMembers() => OptimaDocBuilder.Table("StocktakingTeamExtraMembers", "", "The table contains the external members of stocktaking teams", "The table contains the external members of stocktaking teams", [
        OptimaDocBuilder.C("Id", "", "Identity column", "", "", true),
        OptimaDocBuilder.C("StocktakingTeamId", "", "Reference key to WMS.StocktakingTeams", "", "", false),
        OptimaDocBuilder.C("MemberName", "", "External team member name", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents login-based membership of stocktaking teams. A team of three operators gives three
    /// rows that share one StocktakingTeamId, each with its own Id and OperatorLogin. The column
    /// text says OperatorLogin is null when the member is external. That member's name is described
    /// by StocktakingTeamExtraMembers above.
    /// </summary>
    private static XlTableDoc T_StocktakingTeamMembers() => OptimaDocBuilder.Table("StocktakingTeamMembers", "", "The table contains the members of stocktaking teams with their operator logins", "The table contains the members of stocktaking teams with their operator logins", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("StocktakingTeamId", "", "Reference key to WMS.StocktakingTeams", "", "", false),
        OptimaDocBuilder.C("OperatorLogin", "", "Operator login. Null if the team member is external", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents team definitions. A team's name and description are held as two keys into
    /// WMS.Translations, not as text. The per-language strings are described by T_TranslationValues
    /// below. A team shown in two languages therefore needs two Translations rows (name and
    /// description) and four TranslationValues rows, one per field and language. IsActive is the
    /// only flag column.
    /// </summary>
    private static XlTableDoc T_StocktakingTeams() => OptimaDocBuilder.Table("StocktakingTeams", "", "The table contains the definitions of stocktaking teams", "The table contains the definitions of stocktaking teams", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("NameTranslationId", "", "Reference key to WMS.Translations", "", "", false),
        OptimaDocBuilder.C("DescriptionTranslationId", "", "Reference key to WMS.Translations", "", "", false),
        OptimaDocBuilder.C("IsActive", "", "It indicates whether a team is active", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents which warehouses an inventory sheet covers. Only two columns exist: the sheet
    /// header from WMS.Documents and a warehouse or component warehouse. A sheet that spans three
    /// warehouses gives three rows with the same StocktakingHeaderId. The true flag sits on
    /// StocktakingHeaderId, the first column.
    /// </summary>
    private static XlTableDoc T_StocktakingWarehouses() => OptimaDocBuilder.Table("StocktakingWarehouses", "", "The table contains warehouses related to inventory sheets", "The table contains warehouses related to inventory sheets", [
        OptimaDocBuilder.C("StocktakingHeaderId", "", "Inventory header from WMS.Documents", "", "", true),
        OptimaDocBuilder.C("ComponentWarehouseId", "", "Inventory warehouse or component warehouse", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents the location tree. ParentObjectId links each node to its parent, and
    /// LeftValue/RightValue give a nested-set numbering of the same tree. In a depth-first walk, a
    /// node takes LeftValue on entry and RightValue on exit. For a root A with leaf children B and
    /// C, that numbers A as 1..6, B as 2..3 and C as 4..5, so a node is under A when its values
    /// fall between 1 and 6. ChildCount, LeafCount and Level for A would be 2, 2 and 0.
    /// SharingLocationMode lists codes 0 to 3 in a raw string, with the line layout kept as
    /// written.
    /// </summary>
    private static XlTableDoc T_StructureObjects() => OptimaDocBuilder.Table("StructureObjects", "", "Contains informations of locations", "Contains informations of locations", [
        OptimaDocBuilder.C("Id", "", "Primary key","", "", true),
        OptimaDocBuilder.C("ParentObjectId", "", "Link to StructureObjects table","", "", false),
        OptimaDocBuilder.C("ObjectName", "", "Name of location.","", "", false),
        OptimaDocBuilder.C("Code", "", "Code of location.","", "", false),
        OptimaDocBuilder.C("FullCode", "", "Full code of location. It is build from codes of all ancestor.","", "", false),
        OptimaDocBuilder.C("DefinitionId", "", "Link to StructureObjectsDefinitions table","", "", false),
        OptimaDocBuilder.C("LeftValue", "", "Value use to treat hierarhicla structure of locations as nested set. Left value is first number in tree raversal.","", "", false),
        OptimaDocBuilder.C("RightValue", "", "Value use to treat hierarchical structure of locations as nested set. Right value is second number in tree traversal.","", "", false),
        OptimaDocBuilder.C("ParametersId", "", "Link to Parameters table","", "", false),
        OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table","", "", false),
        OptimaDocBuilder.C("IsArchived", "", "True, if location is archived. It can't be used any more.","", "", false),
        OptimaDocBuilder.C("SourceObjectId", "", "Identifier of source location. It can be pointed to location on source warehouse before creating virtual warehouse or location on virtual warehouse after disconnecting component warehouse.", "", "", false),
        OptimaDocBuilder.C("ComponentWarehouseId", "", "Link to Warehouses table","", "", false),
        OptimaDocBuilder.C("Description", "", "Additional information","", "", false),
        OptimaDocBuilder.C("SharingLocationMode", "", """
            Type of shared location. Value can be same as DispatcherDesktop.Types.Models.ObjectsStructure.SharingLocationMode:
            0 = Fixed
            1 = Shared
            2 = Mixed
            3 = All
            """, "", "", false),
        OptimaDocBuilder.C("IsUndefined", "", "It indicates whether a location is an undefined location. There should be exactly one such location for each warehouse.","", "", false),
        OptimaDocBuilder.C("PickingPath", "", "The user can define a picking path during a warehouse import operation or in the shortcut menu of Warehouseman application after clicking the 'Define Picking Path' button. It only accepts positive integer values. The value is used to sort items.","", "", false),
        OptimaDocBuilder.C("ChildCount", "", "Number of this node children", "", "", false),
        OptimaDocBuilder.C("LeafCount", "", "Number of leaf nodes under this node", "", "", false),
        OptimaDocBuilder.C("Level", "", "Depth of this node starting at 0", "", "", false),
        OptimaDocBuilder.C("MinLastStocktakingDate", "", "For leafs: date of last stocktaking, same as MaxLastStocktakingDate For branches: date of lastest stocktaking on child locations", "", "", false),
        OptimaDocBuilder.C("MaxLastStocktakingDate", "", "For leafs: date of last stocktaking, same as MinLastStocktakingDate. For branchses: date of oldest stocktaking on child locations", "", "", false),
        OptimaDocBuilder.C("HasChildrenWithoutStocktaking", "", "Indicates whether any child locations have not been stocktaked yet (0 - all children have stocktaking dates, 1 - at least one child has no stocktaking date).", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents the template tree that locations are generated from. It has its own
    /// ParentDefinitionId and the same LeftValue/RightValue nested-set pair as StructureObjects.
    /// StructureObjects.DefinitionId links each generated location back to a node here.
    /// HasGeneratedObjects marks nodes that locations have already been generated from.
    /// HasCodeInfluence says whether a node adds a code part during generation. The short
    /// description is a prefix of the long one, which adds the generation purpose.
    /// </summary>
    private static XlTableDoc T_StructureObjectsDefinitions() => OptimaDocBuilder.Table("StructureObjectsDefinitions", "", "Contains informations about warehouse structure.","Contains informations about warehouse structure. It is used to generate instance of locations.", [
        OptimaDocBuilder.C("Id", "", "Primary key","", "", true),
        OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table","", "", false),
        OptimaDocBuilder.C("ParentDefinitionId", "", "Link to StructureObjectsDefinitions table","", "", false),
        OptimaDocBuilder.C("StructureObjectTypeId", "", "Link to StructureObjectsTypes table","", "", false),
        OptimaDocBuilder.C("Description", "", "Additional informations","", "", false),
        OptimaDocBuilder.C("LeftValue", "", "Value use to treat hierarhicla structure of locations as nested set. Left value is first number in tree raversal.","", "", false),
        OptimaDocBuilder.C("RightValue", "", "Value use to treat hierarchical structure of locations as nested set. Right value is second number in tree traversal.","", "", false),
        OptimaDocBuilder.C("ParametersId", "", "Link to Parameters table","", "", false),
        OptimaDocBuilder.C("HasGeneratedObjects", "", "True if there was generated some instance of locations from current node","", "", false),
        OptimaDocBuilder.C("IsArchived", "", "True, if object is archived. It can't be used any more.","", "", false),
        OptimaDocBuilder.C("HasCodeInfluence", "", "It determines if a given object adds a code part during structure object generation.","", "", false),
        OptimaDocBuilder.C("SourceObjectId", "", "Identifier of object. It can be pointed to object on source warehouse before creating virtual warehouse or object on virtual warehouse after disconnecting component warehouse.", "", "", false),
        OptimaDocBuilder.C("ComponentWarehouseId", "", "Link to Warehouses table","", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents stock held at locations. A row ties a lot and an article to a warehouse and a
    /// StructureObjects location, with a quantity, and optionally to a logistic unit. Two columns
    /// use NULL as a marker: a NULL LogisticUnitObjectId means the stock is not on any logistic
    /// unit, and a NULL ExpirationDate means it does not expire. InitialDocumentId names the
    /// document the resource was received with, the same idea as Subitems.InitialDocumentId.
    /// </summary>
    private static XlTableDoc T_StructureObjectsResources() => OptimaDocBuilder.Table("StructureObjectsResources", "", "Contains article resources accepted with acceptance documents", "Contains article resources accepted with acceptance documents", [
        OptimaDocBuilder.C("Id", "", "Primary key","", "", true),
        OptimaDocBuilder.C("LotId", "", "Link to Lots table","", "", false),
        OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table","", "", false),
        OptimaDocBuilder.C("StructureObjectId", "", "Link to StructureObjects table","", "", false),
        OptimaDocBuilder.C("Quantity", "", "Resource quantity","", "", false),
        OptimaDocBuilder.C("LogisticUnitObjectId", "", "If NULL, resource is not connected with logistic unit, otherwise it points to logistic unit","", "", false),
        OptimaDocBuilder.C("StoreDate", "", "Date of accepting resouce","", "", false),
        OptimaDocBuilder.C("ExpirationDate", "", "If NULL resource is not expiring, otherwise it's resource expiration date","", "", false),
        OptimaDocBuilder.C("ComponentWarehouseId", "", "Link to Warehouses table","", "", false),
        OptimaDocBuilder.C("ArticleId", "", "Link to Dic_Articles table","", "", false),
        OptimaDocBuilder.C("InitialDocumentId", "", "It indicates a document with which a resource has been received into a warehouse.","", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents a history twin of StructureObjectsResources. Its column list matches the resource
    /// table in the same order, apart from ResId inserted after Id and ProgramName, Hostname, Date,
    /// SPID and Operation inserted before InitialDocumentId. All seventeen column texts, the short
    /// description and the long description are one repeated string. A column added to the resource
    /// table has no twin here unless it is added by hand.
    /// </summary>
    private static XlTableDoc T_StructureObjectsResourcesHistory() => OptimaDocBuilder.Table("StructureObjectsResourcesHistory", "", "Debug table. Not used in production", "Debug table. Not used in production", [
        OptimaDocBuilder.C("Id", "", "Debug table. Not used in production","", "", true),
        OptimaDocBuilder.C("ResId", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("LotId", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("WarehouseId", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("StructureObjectId", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("Quantity", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("LogisticUnitObjectId", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("StoreDate", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("ExpirationDate", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("ComponentWarehouseId", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("ArticleId", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("ProgramName", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("Hostname", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("Date", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("SPID", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("Operation", "", "Debug table. Not used in production","", "", false),
        OptimaDocBuilder.C("InitialDocumentId", "", "Debug table. Not used in production", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents the types that StructureObjectsDefinitions rows point to through
    /// StructureObjectTypeId. Name is display text, while InternalName is the value used to
    /// recognise predefined types, the undefined location among them. This connects to
    /// StructureObjects.IsUndefined, whose text allows exactly one undefined location per
    /// warehouse.
    /// </summary>
    private static XlTableDoc T_StructureObjectsTypes() => OptimaDocBuilder.Table("StructureObjectsTypes", "", "Contains definitions for structure object types which describe the pattern for object instances", "Contains definitions for structure object types which describe the pattern for object instances", [
        OptimaDocBuilder.C("Id", "", "Primary key","", "", true),
        OptimaDocBuilder.C("Name", "", "Displayed name","", "", false),
        OptimaDocBuilder.C("InternalName", "", "Value of this column is used to identify predefined structure object types. Especially it is used to identify undefined location.","", "", false),
        OptimaDocBuilder.C("ParametersId", "", "Link to Parameters table","", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents which locations are allowed at which process stages. Each row pairs a
    /// StructureObjects Id with a ProcessStages Id, so a location allowed at two stages appears in
    /// two rows. The third column, IsWarehouse, is documented as not used.
    /// </summary>
    private static XlTableDoc T_StructureObjectToProcessStage() => OptimaDocBuilder.Table("StructureObjectToProcessStage", "", "The table contains locations allowed at selected process stages.", "The table contains locations allowed at selected process stages.", [
        OptimaDocBuilder.C("StructureObjectId", "", "Reference key to WMS.StructureObjects.", "", "", true),
        OptimaDocBuilder.C("ProcessStageId", "", "Reference key to WMS.ProcessStages.", "", "", false),
        OptimaDocBuilder.C("IsWarehouse", "", "Not used.", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents subitems of release and movement document items. State is a code: 0 to 11 mark
    /// confirmed, holding, reservation or lock states, and 50 marks a row that holds nothing. The
    /// combined codes add 50 to a base state, so 59 is 50 + 9 (Fake with LockedForNotRealized) and
    /// 60 is 50 + 10 (Fake with LockedForNextStage). Values above 100 are listed as internal.
    /// SourceType decides what SourceId refers to; for example, SourceType 2 makes SourceId a
    /// position. Both code lists are raw strings whose lines keep their layout.
    /// </summary>
    private static XlTableDoc T_Subitems() => OptimaDocBuilder.Table("Subitems", "", "Subitems to document's items, exist only for release and movement documents.","Subitems to document's items, exist only for release and movement documents. For mobile documents or when reservations are off, values are exchanged when position resource is changed, otherwise they're stored and exchanged later, after document confirmation.", [
        OptimaDocBuilder.C("Id", "", "Primary key","", "", true),
        OptimaDocBuilder.C("ItemId", "", "Link to Items table","", "", false),
        OptimaDocBuilder.C("LotId", "", "Link to Lots table","", "", false),
        OptimaDocBuilder.C("Quantity", "", "Resource quantity","", "", false),
        OptimaDocBuilder.C("StoreDate", "", "Resource store date","", "", false),
        OptimaDocBuilder.C("ExpirationDate", "", "NULL if article doesnt have expiration date, otherwise it's resource expiration date.","", "", false),
        OptimaDocBuilder.C("LogisticUnitObjectId", "", "Link to LogisticUnitObjects table","", "", false),
        OptimaDocBuilder.C("LocalizationId", "", "Link to StructureObjects table","", "", false),
        OptimaDocBuilder.C("ComponentWarehouseId", "", "Link to Warehouses table","", "", false),
        OptimaDocBuilder.C("ArticleId", "", "Link to Dic_Articles table","", "", false),
        OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table","", "", false),
        OptimaDocBuilder.C("QuantityRealized", "", "For mobile positions it's equal to resource quantity, otherwise it's computed after document confirmations and equals part of RealizedQuantity from WMS.Items if the resource was taken or 0 if was released back to stocks","", "", false),
        OptimaDocBuilder.C("State", "", """
            Subitem status:
            - 0 - Confirmed - subitem is confirmed, historical
            - 1 - OnRelease - subitem is in an unconfirmed release (is holding resources)
            - 2 - OnMovement - subitem is in an unconfirmed movement (is holding resources)
            - 3 - OnMovementFromRelease - subitem is in an unconfirmed release but a resource is in a movement
            - 4 - OnMovementFromMovement - subitem is in an unconfirmed movement but a resource is in a different movement
            - 5 - FromDocumentOnMovement - subitem is in a movement from another document (is holding resources)
            - 6 - Reservation - subitem is a reservation
            - 7 - LockedReservation - subitem is a reservation that is locked (by movement)
            - 8 - OnGroupedDocument - subitem is in a document that is grouped
            - 9 - LockedForNotRealized - subitem is holding resources for a document in unprocessed items
            - 10 - LockedForNextStage - subitem is holding resources for a next-stage document
            - 11 - ReservationsForSourceDocument - subitem keeps resources for source documents
            - 50 - Fake - subitem doesn't hold any resources or reservation (used with logistic unit positions)
            - 59 - FakeForNotRealized = Fake + LockedForNotRealized,
            - 60 - FakeForNextStage = Fake + LockedForNextStage
            - >100 - States > 100 are for internal procedures only
            """, "", "", false),
        OptimaDocBuilder.C("SourceId", "", "Reference to another object based on SourceType.","", "", false),
        OptimaDocBuilder.C("SourceType", "", """
            Subitem source type:
            - 0 - AnotherSubitem
            - 1 - Reservation
            - 2 - Position
            - 3 - ReservationForExternalDocument
            - 4 - OnlineReservation
            """, "", "", false),
        OptimaDocBuilder.C("DocumentId", "", "Reference to a document holding a given subitem.","", "", false),
        OptimaDocBuilder.C("InitialDocumentId", "", "Reference to an acceptance document that has accepted a given resource.","", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Mirrors the Subitems column list in the same order. It inserts SubitemId after Id, and
    /// ProgramName, Hostname, Date, SPID and Operation before InitialDocumentId, for 23 columns
    /// against 17. Every column text is the same repeated string, so the State and SourceType code
    /// lists appear only in T_Subitems.
    /// </summary>
    private static XlTableDoc T_SubitemsHistory() => OptimaDocBuilder.Table("SubitemsHistory", "", "Debug table. Not used in production", "Debug table. Not used in production", [
        OptimaDocBuilder.C("Id", "", "Debug column. Not used in production","", "", true),
        OptimaDocBuilder.C("SubitemId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("ItemId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("LotId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("Quantity", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("StoreDate", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("ExpirationDate", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("LogisticUnitObjectId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("LocalizationId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("ComponentWarehouseId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("ArticleId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("WarehouseId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("QuantityRealized", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("State", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("SourceId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("SourceType", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("DocumentId", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("ProgramName", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("Hostname", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("Date", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("SPID", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("Operation", "", "Debug column. Not used in production","", "", false),
        OptimaDocBuilder.C("InitialDocumentId", "", "Debug column. Not used in production", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents links between orders in the ERP system and reservations in WMS. Five columns are
    /// listed: Id, DocumentId, SourceDocumentType, CreationDate and CreatedByOperator, the last
    /// holding the login of the operator who created the reservation. The true flag sits on Id.
    /// </summary>
    private static XlTableDoc T_SubitemsSourceDocumentsReservations() => OptimaDocBuilder.Table("SubitemsSourceDocumentsReservations", "", "The table contains relations between orders in ERP and resource reservations in WMS.", "The table contains relations between orders in ERP and resource reservations in WMS.", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("DocumentId", "", "Id of document", "", "", false),
        OptimaDocBuilder.C("SourceDocumentType", "", "Id of the document with which the reservation is related.", "", "", false),
        OptimaDocBuilder.C("CreationDate", "", "Type of the document with which the reservation is related.", "", "", false),
        OptimaDocBuilder.C("CreatedByOperator", "", "Operator login that created this reservation.", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents how machine-learning operator suggestions compare with saved assignments. Each row
    /// keeps both the suggested and the assigned login for a document, so a row whose two logins
    /// differ records an overridden suggestion. It also keeps who confirmed or changed the
    /// assignment, when it was saved, and the predicted execution time in whole seconds, such as 90
    /// for a minute and a half.
    /// </summary>
    private static XlTableDoc T_SuggestionAssignmentsDifference() => OptimaDocBuilder.Table("SuggestionAssignmentsDifference", "", "The table contains machine learning suggestions and saved assignments.", "The table contains machine learning suggestions and saved assignments.", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("DocumentId", "", "Reference to the WMS.Documents table. Determines the document identifier.", "", "", false),
        OptimaDocBuilder.C("SuggestedOperatorLogin", "", "Operator login suggested by machine learning.", "", "", false),
        OptimaDocBuilder.C("AssignedOperatorLogin", "", "Operator login actually assigned. Can be different from SuggestedOperatorLogin.", "", "", false),
        OptimaDocBuilder.C("Date", "", "Actual date and time when assignment was saved.", "", "", false),
        OptimaDocBuilder.C("PerformerOperatorLogin", "", "Specifies the login of the operator that confirms or changes the assigment of operators.", "", "", false),
        OptimaDocBuilder.C("PredictedSeconds", "", "Determines the time of disposition execution predicted by machine learning in seconds.", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents the key table of the translation scheme. There is one TranslationId per
    /// translatable name, identified by InternalName. NameTranslationId and
    /// DescriptionTranslationId in StocktakingTeams point here, and the actual strings live in
    /// TranslationValues.
    /// </summary>
    private static XlTableDoc T_Translations() => OptimaDocBuilder.Table("Translations", "", "The table contains translation names", "The table contains translation names", [
        OptimaDocBuilder.C("TranslationId", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("InternalName", "", "The name that represents a translation.", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents the per-language strings. TranslationId and LanguageId together place each value,
    /// so a name offered in three languages has one Translations row and three rows here. The
    /// available language ids are in the WMS.vLanguages view, as the column text states.
    /// </summary>
    private static XlTableDoc T_TranslationValues() => OptimaDocBuilder.Table("TranslationValues", "", "The table contains the translations into different languages of names listed in the Translations table.", "The table contains the translations into different languages of names listed in the Translations table.", [
        OptimaDocBuilder.C("TranslationValueId", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("TranslationId", "", "Indicates a translation that a value applies to.", "", "", false),
        OptimaDocBuilder.C("LanguageId", "", "It indicates a language into which a value has been translated. The available languages can be seen in the WMS.vLanguages view.", "", "", false),
        OptimaDocBuilder.C("Value", "", "Translation value.", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents the record of logistic unit barcodes already issued, which is read when new unique
    /// barcodes are generated. It is the only table in this file where no column gets the true flag
    /// in C. Its long description extends the short one.
    /// </summary>
    private static XlTableDoc T_UsedBarcodes() => OptimaDocBuilder.Table("UsedBarcodes", "", "Contains barcodes of logistic unit which were used.","Contains barcodes of logistic unit which were used. Those values are used for generating unique barcodes.", [
        OptimaDocBuilder.C("Barcode", "", "Barcode which was used","", "", false),
        OptimaDocBuilder.C("BarcodeTypeId", "", "Link to LogisticUnitBarcodeTypes table","", "", false),
        OptimaDocBuilder.C("LogisticUnitTypeId", "", "Link to LogisticUnitTypes table","", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents trade documents with no warehouse document and warehouse documents with no trade
    /// document, as found by one report. Rows belong to a header through ReportId, so a report with
    /// four unmatched documents has four rows sharing that ReportId. DocumentId points into a
    /// different ERP table depending on the ERP system, as the text lists. DocumentType is an ERP
    /// type mapped through WMS.vErpAndWmsDocumentTypes.
    /// </summary>
    private static XlTableDoc T_WarehouseReportDocuments() => OptimaDocBuilder.Table("WarehouseReportDocuments", "", "The table contains the list of trade documents without generated warehouse documents and warehouse documents without generated trade documents in the warehouse report.", "The table contains the list of trade documents without generated warehouse documents and warehouse documents without generated trade documents in the warehouse report.", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("ReportId", "", "Refrence to the WMS.WarehouseReportHeaders table.", "", "", false),
        OptimaDocBuilder.C("DocumentType", "", "ERP document type. See WMS.vErpAndWmsDocumentTypes for conversion between ERP and WMS types.", "", "", false),
        OptimaDocBuilder.C("DocumentId", "", "Document Id from CDN.TraNag(TrN_GIDNumer) for XL and SecSales.Headers (Id) for Altum.", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents report headers, which WarehouseReportDocuments, WarehouseReportQueueMessages,
    /// WarehouseReportStatuses and WarehouseReportUnconfirmedDocuments reference through ReportId.
    /// ReportType decides whether QueueMessageId is filled: types 1 and 2 carry it and types 3 and
    /// 4 leave it NULL. A header with CreationStartDate set and CreationEndDate NULL is still being
    /// processed, and one with both set is finished.
    /// </summary>
    private static XlTableDoc T_WarehouseReportHeaders() => OptimaDocBuilder.Table("WarehouseReportHeaders", "", "The table contains the headers of warehouse reports.", "The table contains the headers of warehouse reports.", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("WarehouseId", "", "Reference to the WMS.Warehouses table", "", "", false),
        OptimaDocBuilder.C("QueueMessageId", "", "Sync queue message ID from WMS.Queue. Only used for ReportType 1 and 2. NULL for ReportType 3 and 4", "", "", false),
        OptimaDocBuilder.C("ReportType", "", """
            Report types:
            - 1 - Warehouse documents without genereted trade documents
            - 2 - Trade documents without genereted warehouse documents
            - 3 - Unconfirmed Wms documents
            - 4 - Queue errors
            """, "", "", false),
        OptimaDocBuilder.C("CreationStartDate", "", "Report generation start date", "", "", false),
        OptimaDocBuilder.C("CreationEndDate", "", "Report generation end date. NULL means that a report is still being processed", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents queue messages of problem documents gathered by a report. Each row is a MessageId
    /// from WMS.Queue tied to a header by ReportId, so one report can list many messages.
    /// </summary>
    private static XlTableDoc T_WarehouseReportQueueMessages() => OptimaDocBuilder.Table("WarehouseReportQueueMessages", "", "The table contains synchronization queue messages of problematic documents on warehouse.", "The table contains synchronization queue messages of problematic documents on warehouse.", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("ReportId", "", "Reference to the WMS.WarehouseReportHeaders table", "", "", false),
        OptimaDocBuilder.C("MessageId", "", "ID of a message problematic document from WMS.Queue.", "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents report progress per warehouse. The State text lists 1 for a created header and 2
    /// for a generated report. The true flag sits on ReportId, the first column.
    /// </summary>
    private static XlTableDoc T_WarehouseReportStatuses() => OptimaDocBuilder.Table("WarehouseReportStatuses", "", "The table contains the status of warehouse reports for individual items.", "The table contains the status of warehouse reports for individual items.", [
        OptimaDocBuilder.C("ReportId", "", "Reference to the WMS.WarehouseReportHeaders table.", "", "", true),
        OptimaDocBuilder.C("WarehouseId", "", "Reference to WMS.Warehouses table.", "", "", false),
        OptimaDocBuilder.C("State", "", """
            Report status:
            - 1 - Report header created
            - 2 - Report generated
            """, "", "", false),
    ], [], [], "WMS");

    /// <summary>
    /// Documents unconfirmed documents found by a report. SourceType says which id space DocumentId
    /// uses: 1 for a WMS document and 2 for an ERP warehouse document. The same number can
    /// therefore name two different documents, and DocumentId must be read together with
    /// SourceType.
    /// </summary>
    private static XlTableDoc T_WarehouseReportUnconfirmedDocuments() => OptimaDocBuilder.Table("WarehouseReportUnconfirmedDocuments", "", "The table contains list of unconfirmed document on warehouse.", "The table contains list of unconfirmed document on warehouse.", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("ReportId", "", "Reference to the WMS.WarehouseReportHeaders table", "", "", false),
        OptimaDocBuilder.C("DocumentId", "", "Reference to a document identifier in the WMS.Documents on warehouse", "", "", false),
        OptimaDocBuilder.C("SourceType", "", """
            Source type of DocumentId column.
            1 - WMS document.
            2 - ERP warehouse document.
            """, "", "", false),
    ], [], [], "WMS");
}
