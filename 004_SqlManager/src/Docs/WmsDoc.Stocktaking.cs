/*
 * Produces documentation records for the WMS stocktaking tables. Each private static method
 * returns one XlTableDoc by passing OptimaDocBuilder.Table a table name, a short and a long
 * description, and an array of column entries built with OptimaDocBuilder.C. No method reads a
 * field of this class or keeps state here, so nothing in this class ties one call to another.
 * Every table gets an empty prefix, owner "WMS", and empty index and four-string tuple arrays
 * through Array.Empty, which is the only use of System. The column texts link the tables: sheets
 * own readings, readings own elements, schedules lead to sheets, and report headers own report
 * detail rows.
 */
using System;

namespace SqlManager.Docs
{
    internal static partial class WmsDoc
    {
        /// <summary>
        /// Describes the per-sheet differences found when a stocktaking is confirmed; these rows
        /// feed warehouse-document items and may be cleared once stocktaking closes. HeaderId
        /// points at the sheet's document, while StocktakingSheetId may be null except for
        /// schedule-driven sheets. Each row locates one article, lot, location and logistic unit,
        /// and ElementsIds lists the reading elements grouped into that position. As in every table
        /// here, the sixth argument of C is true only on the first column. The index and tuple
        /// arrays follow named arguments positionally, so those named arguments must stay in
        /// parameter order or the call will not compile.
        /// </summary>
        private static XlTableDoc T_StocktakingLotDifferences()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingLotDifferences",
                prefix: "",
                description: "Table containg list of differences after confirming stoctaking.",
                longDescription: "Table containg list of differences after confirming stoctaking. This data is used in creating items for warehouse documents. Data can be cleared after successfully closing stocktaking. .",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("HeaderId", "", "Reference to a DocumentId in WMS.StocktakingSheet.", "", "", false),
                    OptimaDocBuilder.C("StocktakingSheetId", "", "Refrence to Stocktaking sheet in WMS.StocktakingSheet. Can be null. Cant be null for stocktaking schedules.", "", "", false),
                    OptimaDocBuilder.C("ArticleId", "", "ArticleId.", "", "", false),
                    OptimaDocBuilder.C("LotId", "", "LotId.", "", "", false),
                    OptimaDocBuilder.C("LocalizationId", "", "LocalizaionId.", "", "", false),
                    OptimaDocBuilder.C("LogisticUnitId", "", "LogisticUnitIt.", "", "", false),
                    OptimaDocBuilder.C("Difference", "", "Difference between system and read quantity.", "", "", false),
                    OptimaDocBuilder.C("ComponentWarehouseId", "", "Id of component, normal or default warehouse.", "", "", false),
                    OptimaDocBuilder.C("IsLupo", "", "Determines if element is a logisit unit physical object.", "", "", false),
                    OptimaDocBuilder.C("ElementsIds", "", "List of element that are grouped for position.", "", "", false),
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the lots chosen for counting on each sheet, one row per lot, linked to a sheet
        /// through StocktakingSheetId. GroupId points at a parent grouping element, so lots can be
        /// nested under a group rather than listed flat. ArticleId and LotId hold identifiers from
        /// the ERP-side article and lot tables, and the table they point at depends on which ERP
        /// the system runs against. This column array ends without a trailing comma, unlike some
        /// others; C# accepts both forms, so a new column can be appended either way.
        /// </summary>
        private static XlTableDoc T_StocktakingLots()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingLots",
                prefix: "",
                description: "The table lists lots subject to the inventory of each sheet",
                longDescription: "The table lists lots subject to the inventory of each sheet",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("StocktakingSheetId", "", "Reference to the WMS.StocktakingSheet table", "", "", false),
                    OptimaDocBuilder.C("GroupId", "", "Identifier of a parent grouping element", "", "", false),
                    OptimaDocBuilder.C("ArticleId", "", "It indicates the item ID of a lot being inventoried. References CDN.TwrKarty (TPa_Id) in XL and dbo.Dic_Articles (Id) in Standard", "", "", false),
                    OptimaDocBuilder.C("LotId", "", "It indicates the lot ID of a lot being inventoried. References CDN.TwrPartie (Pa_Id) in XL and Storage.Lots (LotId) in Standard", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents readings, the counting sessions recorded against a sheet through
        /// StocktakingId. StateId is 0 while a reading is in progress and 1 once it is finished.
        /// IsRepeated marks readings made for positions sent back for a repeat count, and
        /// IsImported marks readings created to import positions from a file. LocalizationId
        /// decides the count type: a reading with LocalizationId null is a lot-type count, while
        /// one with a location Id set is a location count. StocktakingTeamId names the team
        /// responsible, which ties readings to the team link tables further down.
        /// </summary>
        private static XlTableDoc T_StocktakingReadings()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingReadings",
                prefix: "",
                description: "Table contains stocktaking readings.",
                longDescription: "Table contains stocktaking readings.",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
                    OptimaDocBuilder.C("StocktakingId", "", "Id from WMS.StocktakingSheets.", "", "", false),
                    OptimaDocBuilder.C("ReadingName", "", "Name of reading.", "", "", false),
                    OptimaDocBuilder.C("ReadingCreationDate", "", "Creation date of reading.", "", "", false),
                    OptimaDocBuilder.C("ReadingAcceptanceDate", "", "Acceptance date of reading.", "", "", false),
                    OptimaDocBuilder.C("Description", "", "Description of reading.", "", "", false),
                    OptimaDocBuilder.C("StateId", "", "State of stocktaking reading:\n0 - in progres,\n1 - finished", "", "", false),
                    OptimaDocBuilder.C("OperatorLogin", "", "Login of operator, who created reading.", "", "", false),
                    OptimaDocBuilder.C("IsRepeated", "", "Determines whether reading is created for position that was transferred to repeated reading.", "", "", false),
                    OptimaDocBuilder.C("IsImported", "", "Determines whether reading was created for imoprting positions from file.", "", "", false),
                    OptimaDocBuilder.C("LocalizationId", "", "Inventory location. Used only for location inventory counts. If null, an inventory count is of the lot type", "", "", false),
                    OptimaDocBuilder.C("StocktakingTeamId", "", "Stocktaking team responsible for a readout", "", "", false),
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the lines of a reading: each element belongs to one reading through ReadingId
        /// and records an article, lot, location, logistic unit, unit and the counted RealQuantity.
        /// IsRead and IsImported tell whether the line was actually read or came from an import.
        /// Unrecognised articles follow a rule worth keeping in mind when changing this table: with
        /// IsUnrecognisedArticle = 1, ArticleId and LotId are null and the article is known only by
        /// ArticleCode and ArticleName, which can later be replaced with a real article. With it 0,
        /// the two Id columns carry the article instead.
        /// </summary>
        private static XlTableDoc T_StocktakingReadingsElements()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingReadingsElements",
                prefix: "",
                description: "Contains elements of reading.",
                longDescription: "Contains elements of reading.",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
                    OptimaDocBuilder.C("ReadingId", "", "Id from WMS.StocktakingReadings", "", "", false),
                    OptimaDocBuilder.C("ArticleId", "", "Id of article.", "", "", false),
                    OptimaDocBuilder.C("LotId", "", "Id of lot.", "", "", false),
                    OptimaDocBuilder.C("LocalizationId", "", "Link to StructureObjects table", "", "", false),
                    OptimaDocBuilder.C("LogisticUnitId", "", "Link to LogisticUnitObjects table", "", "", false),
                    OptimaDocBuilder.C("RealQuantity", "", "Real quantity.", "", "", false),
                    OptimaDocBuilder.C("IsRead", "", "Determines whether position is read.", "", "", false),
                    OptimaDocBuilder.C("IsImported", "", "Determines wheter position is imported.", "", "", false),
                    OptimaDocBuilder.C("UnitId", "", "Link to Dic_Units table", "", "", false),
                    OptimaDocBuilder.C("ArticleCode", "", "Column used for stocktaking of unrecognised articles. Contains code of article that does not exist in database, but can be replaced later with existing article.", "", "", false),
                    OptimaDocBuilder.C("ArticleName", "", "Column used for stocktaking of unrecognised articles. Contains name of article that does not exist in database, but can be replaced later with existing article.", "", "", false),
                    OptimaDocBuilder.C("IsUnrecognisedArticle", "", "If set to 1 article on this element is unrecognised, that means ArticleId and LotId is set to null, and ArticleCode and ArticleName columns contain information about article that does not exist in database, but can be replaced later with existing article.", "", "", false),
                    OptimaDocBuilder.C("ComponentWarehouseId", "", "Inventory warehouse or integral warehouse", "", "", false),
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the document rows of a report on documents blocking inventory: trade documents
        /// lacking warehouse documents and warehouse documents lacking trade documents, which match
        /// ReportType 1 and 2 in the report header table. ReportId ties each row to its header.
        /// DocumentType holds an ERP document type, and the text points to a view for mapping ERP
        /// types to WMS types. DocumentId is read as an identifier in the ERP header table of
        /// whichever ERP is in use, so the same number means a different record in each ERP.
        /// </summary>
        private static XlTableDoc T_StocktakingReportDocuments()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingReportDocuments",
                prefix: "",
                description: "The table contains the list of trade documents without generated warehouse documents and warehouse documents without generated trade documents in the report of documents blocking inventory.",
                longDescription: "The table contains the list of trade documents without generated warehouse documents and warehouse documents without generated trade documents in the report of documents blocking inventory.",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("ReportId", "", "Refrence to the WMS.StocktakingReportHeaders table", "", "", false),
                    OptimaDocBuilder.C("DocumentType", "", "ERP document type. See WMS.vErpAndWmsDocumentTypes for conversion between ERP and WMS types", "", "", false),
                    OptimaDocBuilder.C("DocumentId", "", "Document Id from CDN.TraNag(TrN_GIDNumer) for XL and SecSales.Headers (Id) for Altum", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the headers of inventory-blocking reports, which the document, queue-message,
        /// status and unconfirmed-document tables reference through ReportId. ReportType takes four
        /// codes: 1 and 2 for the two kinds of missing-document report, 3 for unconfirmed WMS
        /// documents, 4 for queue errors. QueueMessageId is set only for types 1 and 2, so a type 3
        /// or type 4 header has it null. CreationStartDate marks when generation began, and a null
        /// CreationEndDate means the report is still being built; a header with both dates set has
        /// finished processing.
        /// </summary>
        private static XlTableDoc T_StocktakingReportHeaders()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingReportHeaders",
                prefix: "",
                description: "The table contains the headers of inventory reports.",
                longDescription: "The table contains the headers of inventory reports.",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("StocktakingSheetId", "", "Reference to the WMS.StocktakingSheet table", "", "", false),
                    OptimaDocBuilder.C("QueueMessageId", "", "Sync queue message ID from WMS.Queue. Only used for ReportType 1 and 2. NULL for ReportType 3 and 4", "", "", false),
                    OptimaDocBuilder.C("ReportType", "", "Report types:\n- 1 - Warehouse documents without genereted trade documents\n- 2 - Trade documents without genereted warehouse documents\n- 3 - Unconfirmed Wms documents\n- 4 - Queue errors", "", "", false),
                    OptimaDocBuilder.C("CreationStartDate", "", "Report generation start date", "", "", false),
                    OptimaDocBuilder.C("CreationEndDate", "", "Report generation end date. NULL means that a report is still being processed", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the synchronization queue messages that block an inventory, one row per
        /// message, each tied to a report header through ReportId. MessageId holds the Id of a
        /// message in WMS.Queue, so these rows point into the queue rather than copying it. The
        /// column texts pair this table with the queue-errors report type, code 4 in the header
        /// table, whose header keeps QueueMessageId null while its messages are listed here
        /// instead.
        /// </summary>
        private static XlTableDoc T_StocktakingReportQueueMessages()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingReportQueueMessages",
                prefix: "",
                description: "The table contains synchronization queue messages blocking inventory.",
                longDescription: "The table contains synchronization queue messages blocking inventory.",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("ReportId", "", "Reference to the WMS.StocktakingReportHeaders table", "", "", false),
                    OptimaDocBuilder.C("MessageId", "", "ID of a message blocking inventory from WMS.Queue", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents per-article status rows for reports blocking inventory. Unlike most tables
        /// here, the first column passed with the true flag is ReportId, described as a reference
        /// to the report headers rather than an own primary key, followed by the article concerned.
        /// ArticleId holds the item Id from the ERP-side article table. State has two codes: 1 once
        /// the report header has been created and 2 once the report has been generated, so a row
        /// still at 1 belongs to a report whose content is not yet produced.
        /// </summary>
        private static XlTableDoc T_StocktakingReportStatuses()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingReportStatuses",
                prefix: "",
                description: "The table contains the status of reports blocking inventory for individual items",
                longDescription: "The table contains the status of reports blocking inventory for individual items",
                columns: new[]
                {
                    OptimaDocBuilder.C("ReportId", "", "Reference to the WMS.StocktakingReportHeaders table", "", "", true),
                    OptimaDocBuilder.C("ArticleId", "", "ID of an item contained in documents blocking an inventory. References CDN.TwrKarty (TPa_Id) in XL and dbo.Dic_Articles (Id) in Standard", "", "", false),
                    OptimaDocBuilder.C("State", "", "Report status:\n- 1 - Report header created\n- 2 - Report generated", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the unconfirmed documents that block acceptance of a stocktaking, one row per
        /// document under a report header through ReportId. The meaning of DocumentId depends on
        /// SourceType: with SourceType 1 it is a WMS document, and with SourceType 2 it is an ERP
        /// warehouse document. Two rows with the same DocumentId but different SourceType therefore
        /// name two different documents, so any lookup must use both columns. The column texts
        /// match ReportType 3, unconfirmed WMS documents, in the header table.
        /// </summary>
        private static XlTableDoc T_StocktakingReportUnconfirmedDocuments()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingReportUnconfirmedDocuments",
                prefix: "",
                description: "The table contains list of unconfirmed document blocking acceptance of stocktaking",
                longDescription: "The table contains list of unconfirmed document blocking acceptance of stocktaking",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("ReportId", "", "Reference to the WMS.StocktakingReportHeaders table", "", "", false),
                    OptimaDocBuilder.C("DocumentId", "", "Reference to a document identifier in the WMS. Documents blocking an inventory", "", "", false),
                    OptimaDocBuilder.C("SourceType", "", "Source type of DocumentId column.\n1 - WMS document.\n2 - ERP warehouse document.", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the articles picked for lot-type inventory schedules, one row per article
        /// under a schedule through StocktakingScheduleId. GroupId points at a parent grouping
        /// item, mirroring GroupId in the per-sheet lots table, so schedules and sheets describe
        /// their article sets the same way. ArticleId holds an item Id from the ERP-side article
        /// table of whichever ERP is in use. The lot-type schedule itself is marked by
        /// StocktakingKind 2 in the schedule header table.
        /// </summary>
        private static XlTableDoc T_StocktakingScheduleArticles()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingScheduleArticles",
                prefix: "",
                description: "The table lists items subject to lot inventory schedules.",
                longDescription: "The table lists items subject to lot inventory schedules.",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("StocktakingScheduleId", "", "Reference to the WMS.StocktakingSchedules table", "", "", false),
                    OptimaDocBuilder.C("GroupId", "", "Identifier of a parent grouping item", "", "", false),
                    OptimaDocBuilder.C("ArticleId", "", "It ndicates the ID of an item that is being inventoried. References CDN.TwrKarty (TPa_Id) in XL and dbo.Dic_Articles (Id) in Standard", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the locations picked for a schedule, a two-column link with the true flag on
        /// StocktakingScheduleId. LocalizationId holds the Id of a location being counted and
        /// refers to WMS.StructureObjects, the same table reading elements point at for their
        /// location. This link serves schedules with StocktakingKind 1, the location type, while
        /// lot-type schedules list their articles in the schedule articles table instead.
        /// </summary>
        private static XlTableDoc T_StocktakingScheduleLocalizations()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingScheduleLocalizations",
                prefix: "",
                description: "The table lists the items subject to item inventory schedules.",
                longDescription: "The table lists the items subject to item inventory schedules.",
                columns: new[]
                {
                    OptimaDocBuilder.C("StocktakingScheduleId", "", "Reference to the WMS.StocktakingSchedules table", "", "", true),
                    OptimaDocBuilder.C("LocalizationId", "", "It indicates the ID of a localization that is being inventoried. References WMS.StructureObjects table", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents schedule headers, which plan inventory and lead to sheets through their
        /// ScheduleId column. ScheduleNumber is the per-year counter embedded in NumberString,
        /// whose format puts it after "HI-" and before a slash and creation date. State uses the
        /// same seven codes as sheets, from 1 NotRealized to 7 Cancelled. ReadingType is 0
        /// comparative or 1 incremental, StocktakingKind is 0 unknown, 1 location or 2 lot, and
        /// ReadingsSource is 0 for WMS or 1 for another system. ErpDocumentGenerationMode 1
        /// generates ERP documents on sheet confirmation and 2 on schedule confirmation;
        /// RequiredNumberOfStocktakingTeams is 1 or 2, and the division mode runs 0 to 2.
        /// </summary>
        private static XlTableDoc T_StocktakingSchedules()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingSchedules",
                prefix: "",
                description: "The table contains the headers of inventory schedules.",
                longDescription: "The table contains the headers of inventory schedules.",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("NumberString", "", "Inventory schedule numerator in format \"HI-schedule number in the current year/creation date\"", "", "", false),
                    OptimaDocBuilder.C("ScheduleNumber", "", "Inventory schedule number for the current year", "", "", false),
                    OptimaDocBuilder.C("CreationDate", "", "Date of creation of an inventory schedule", "", "", false),
                    OptimaDocBuilder.C("WarehouseId", "", "Inventory warehouse or virtual warehouse for the inventory of an integral warehouse", "", "", false),
                    OptimaDocBuilder.C("ComponentWarehouseId", "", "Inventory warehouse or component warehouse", "", "", false),
                    OptimaDocBuilder.C("State", "", "Schedule status:\n- 1 - NotRealized\n- 2 - InRealization\n- 3 - Accepted\n- 4 - Initialized\n- 5 - UnderPreparation\n- 6 - Closed\n- 7 - Cancelled", "", "", false),
                    OptimaDocBuilder.C("ReadingType", "", "Readout type:\n- 0 - Comparative\n- 1 - Incremental", "", "", false),
                    OptimaDocBuilder.C("StocktakingKind", "", "Inventory type:\n- 0 - Unknown\n- 1 - Localization\n- 2 - Lot", "", "", false),
                    OptimaDocBuilder.C("OnlyWithResources", "", "It indicates whether only items that have resources on the WMS or XL side will be subject to inventory", "", "", false),
                    OptimaDocBuilder.C("ReadingsSource", "", "Readout source:\n- 0 - Wms\n- 1 - OtherSystem", "", "", false),
                    OptimaDocBuilder.C("StartDate", "", "The date on which a schedule starts", "", "", false),
                    OptimaDocBuilder.C("EndDate", "", "The date a schedule ends on", "", "", false),
                    OptimaDocBuilder.C("DaysType", "", "Days included in a schedule. Bitwise:\n- 1 - Working days\n- 2 - Saturdays\n- 3 - Sundays", "", "", false),
                    OptimaDocBuilder.C("WholeWarehouse", "", "It determines whether the entire warehouse is subject to inventory", "", "", false),
                    OptimaDocBuilder.C("AutomaticallyTransferToRealization", "", "Automatic transfer of a sheet to be processed on the inventory day", "", "", false),
                    OptimaDocBuilder.C("MultiEdit", "", "Possibility to edit a readout by many operators", "", "", false),
                    OptimaDocBuilder.C("CancelledByOperator", "", "It indicates which operator canceled a schedule", "", "", false),
                    OptimaDocBuilder.C("CancellationDate", "", "Date of schedule cancellation", "", "", false),
                    OptimaDocBuilder.C("CancellationReasonId", "", "The reason why a schedule has been canceled. See WMS.StocktakingCancellationReasons", "", "", false),
                    OptimaDocBuilder.C("ErpDocumentGenerationMode", "", "It determines when ERP documents will be generated. 1 - on sheet confirmation, 2 - on schedule confirmation", "", "", false),
                    OptimaDocBuilder.C("AcceptanceDate", "", "Date of schedule approval", "", "", false),
                    OptimaDocBuilder.C("CloseDate", "", "Schedule closing date", "", "", false),
                    OptimaDocBuilder.C("DocumentId", "", "Schedule header reference key in WMS.Documents", "", "", false),
                    OptimaDocBuilder.C("RequiredNumberOfStocktakingTeams", "", "Number of stocktaking teams required. Choice of 1 or 2", "", "", false),
                    OptimaDocBuilder.C("InventorySheetReadingsDivisionMode", "", "Type of division of the stocktaking schedule readings.\n0 - Off.\n1 - AccordingToTeamReadings.\n2 - AccordingToSelectedOperators.", "", "", false),
                    OptimaDocBuilder.C("IsUsingAI", "", "True if stocktaking schedule is using Artificial Intelligence.", "", "", false),
                    OptimaDocBuilder.C("MaximumItemCountWithAI", "", "Describes maximum number of items (lots or localizations) to be generated by Machine Learning.", "", "", false),
                    OptimaDocBuilder.C("AccessToAllLocationsByOperators", "", "Applies to the division of locations on the sheet. When true then assigned operator can inventory all locations. When false operator can inventory only locations that have been assigned by algorithm.", "", "", false),
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents which operators share out locations on a schedule, a link of
        /// StocktakingScheduleId to OperatorLogin with the true flag on the schedule column.
        /// OperatorLogin refers to the ERP-side operator table. The column text fits
        /// InventorySheetReadingsDivisionMode 2, AccordingToSelectedOperators, in the schedule
        /// header, where readings are divided among chosen operators rather than by team. The
        /// per-sheet counterpart, listing which locations each operator got, is documented in the
        /// sheet operator-location table below.
        /// </summary>
        private static XlTableDoc T_StocktakingSchedulesOperators()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingSchedulesOperators",
                prefix: "",
                description: "Table contains information about which operators are assigned to distribute locations on the stocktaking schedule.",
                longDescription: "Table contains information about which operators are assigned to distribute locations on the stocktaking schedule.",
                columns: new[]
                {
                    OptimaDocBuilder.C("StocktakingScheduleId", "", "Id of stocktaking schedule, link to StocktakingSchedules table.", "", "", true),
                    OptimaDocBuilder.C("OperatorLogin", "", "Link to CDN.OpeKarty table, operators that are selected to distribute locations on the stocktaking schedule.", "", "", false),
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the stocktaking teams assigned to a schedule, a plain link of
        /// StocktakingScheduleId to StocktakingTeamId, both pointing at their own tables. The
        /// schedule header's RequiredNumberOfStocktakingTeams allows 1 or 2, and
        /// InventorySheetReadingsDivisionMode 1 divides readings according to team readings, so
        /// this link supplies the teams those settings refer to. The sheet-level equivalent adds a
        /// team ordinal number, which this table does not carry.
        /// </summary>
        private static XlTableDoc T_StocktakingScheduleTeams()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingScheduleTeams",
                prefix: "",
                description: "The table lists stocktaking teams assigned to inventory schedules.",
                longDescription: "The table lists stocktaking teams assigned to inventory schedules.",
                columns: new[]
                {
                    OptimaDocBuilder.C("StocktakingScheduleId", "", "Reference key to WMS.StocktakingSchedules", "", "", true),
                    OptimaDocBuilder.C("StocktakingTeamId", "", "Reference key to WMS.StocktakingTeams", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the articles assigned to each sheet, with ArticleId taken from the ERP-side
        /// article table. Order copies the item order from an ERP stocktaking table and is used
        /// only with one ERP variant, so it may stay unset otherwise. ReloadInErpSheetStatus tracks
        /// reloading an item from the ERP system in three steps: 0 means waiting to be reloaded, 1
        /// means being processed and 2 means finished. An article at 1 is mid-reload, which relates
        /// to the ERP-reload locking codes 5 and 6 on the sheet table.
        /// </summary>
        private static XlTableDoc T_StocktakingSheetArticles()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingSheetArticles",
                prefix: "",
                description: "The table lists items assigned to inventory sheets",
                longDescription: "The table lists items assigned to inventory sheets",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("StocktakingSheetId", "", "Reference key to WMS.StocktakingSheets", "", "", false),
                    OptimaDocBuilder.C("ArticleId", "", "It indicates the ID of an item that is being inventoried. References CDN.TwrKarty (TPa_Id) in XL and dbo.Dic_Articles (Id) in Standard", "", "", false),
                    OptimaDocBuilder.C("Order", "", "Item order as in CDN.InwArkTwr IAT_InALp. Only used in XL", "", "", false),
                    OptimaDocBuilder.C("ReloadInErpSheetStatus", "", "It indicates whether an item has been reloaded from the ERP system. 0 - to be reloaded, 1 - is being processed, 2 - finished reloading", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents sheet headers, the centre of the stocktaking tables, each tied to a WMS
        /// document with DocumentTypeId 4. Internal and ERP-created sheets differ: an ERP-created
        /// one has IsInternal 0, StocktakingKind 0, SourceStocktakingId and Name set, and State
        /// only 1, 2 or 3, while an internal one has IsInternal 1, StocktakingKind 1 for location
        /// or 2 for lot, and a NumberString generated from SheetNumber. ReadingsSource 1 allows
        /// only imported readings and 0 allows both. LockingStatus runs 1 to 6, ConfirmationStatus
        /// is 1 unconfirmed or 2 confirmed, and DepositUnitsAccountingMethod is 0 absolute or 1
        /// difference.
        /// </summary>
        private static XlTableDoc T_StocktakingSheets()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingSheets",
                prefix: "",
                description: "Contains stocktaking sheets.",
                longDescription: "Contains stocktaking sheets.",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
                    OptimaDocBuilder.C("SourceStocktakingId", "", "Id of source stocktaking sheet from ERP system. It is set to NULL for internal stocktaking.", "", "", false),
                    OptimaDocBuilder.C("DocumentId", "", "Id from WMS.Documents. All stocktaking sheets are related with document header with DocumentTypeId=4.", "", "", false),
                    OptimaDocBuilder.C("WarehouseId", "", "Inventory warehouse or virtual warehouse for the inventory of an integral warehouse", "", "", false),
                    OptimaDocBuilder.C("Name", "", "Column contains sheet name from ERP system. Is set only for stocktaking created in ERP system.", "", "", false),
                    OptimaDocBuilder.C("StocktakingCreationDate", "", "Contains creation date of stocktaking sheet. For stocktaking created in ERP system its value is equal to creation date of stocktaking sheet in ERP.", "", "", false),
                    OptimaDocBuilder.C("Description", "", "Description of an inventory sheet", "", "", false),
                    OptimaDocBuilder.C("Timestamp", "", "Timestamp of the last time row was updated", "", "", false),
                    OptimaDocBuilder.C("ReadingType", "", "Type of readings:\n0 - comparative,\n1 - incremental", "", "", false),
                    OptimaDocBuilder.C("State", "", "Type of stocktaking sheet:\n1 - not realized,\n2 - in realization,\n3 - accepted,\n4 - initialized,\n5 - under preparation,\n6 - closed,\n7 - cancelled.\nFor stocktaking initialized from ERP system this column could be only of value 1, 2 or 3.", "", "", false),
                    OptimaDocBuilder.C("ComponentWarehouseId", "", "Inventory warehouse or integral warehouse", "", "", false),
                    OptimaDocBuilder.C("NumberString", "", "Column contains number string generated for sheet. It is set only for internal stocktaking.", "", "", false),
                    OptimaDocBuilder.C("SheetNumber", "", "Column used to generate number string.", "", "", false),
                    OptimaDocBuilder.C("StocktakingKind", "", "For internal stocktaking (created in WMS) column defines whether it is stocktaking by lot (2) or by location (1). For stocktaking created in ERP system value is set to 0.", "", "", false),
                    OptimaDocBuilder.C("IsInternal", "", "Determines whether stocktaking was created in WMS or ERP:\n0 - stocktaking created in ERP system,\n1 - stocktaking created in WMS system.", "", "", false),
                    OptimaDocBuilder.C("MultiEdit", "", "Determines whether two or more operators can edit the same reading at the same time. Column is used only for internal stocktaking. For Altum editing readings by many operators is disabled. For XL value indicating whether it's disabled or not is taken directly from table CDN.InwArk.", "", "", false),
                    OptimaDocBuilder.C("WholeWarehouse", "", "Determines whether the entire warehouse is subject to inventory", "", "", false),
                    OptimaDocBuilder.C("IsAfterGeneration", "", "Indicates whether items have been generated for a sheet", "", "", false),
                    OptimaDocBuilder.C("ReadingsSource", "", "Stocktaking readings can be realized either in WMS Warehouseman or in other system and then be imported from file. If column is set to 1 readings can only be realized in other system (imported from file). If set to 0 readings can be realized in WMS Warehouseman or imported from file.", "", "", false),
                    OptimaDocBuilder.C("StocktakingAcceptanceDate", "", "Acceptance date of stocktaking sheet.", "", "", false),
                    OptimaDocBuilder.C("PrintoutFirstDate", "", "First print date", "", "", false),
                    OptimaDocBuilder.C("LotsMerging", "", "It determines lot merging by UPC based on configuration key StocktakingDefaultLotsMerging in WMS.Configuration", "", "", false),
                    OptimaDocBuilder.C("CancelledByOperator", "", "It indicates which operator canceled a sheet", "", "", false),
                    OptimaDocBuilder.C("StocktakingCancellationDate", "", "Date of sheet cancellation", "", "", false),
                    OptimaDocBuilder.C("CancellationReasonId", "", "It indicates a reason for schedule cancelation. See WMS.StocktakingCancellationReasons", "", "", false),
                    OptimaDocBuilder.C("LockingStatus", "", "Sheet locking status:\n- 1 - Locked\n- 2 - IsUnlocking\n- 3 - Unlocked\n- 4 - IsLocking\n- 5 - IsLockingAndErpSheetReloaded\n- 6 - IsLockingAndWmsSheetReloaded", "", "", false),
                    OptimaDocBuilder.C("StocktakingScheduledDate", "", "Planned date of sheet processing from a schedule", "", "", false),
                    OptimaDocBuilder.C("ScheduleId", "", "Reference key to WMS.StocktakingSchedules", "", "", false),
                    OptimaDocBuilder.C("RequiredNumberOfStocktakingTeams", "", "Number of stocktaking teams required. Choice of 1 or 2", "", "", false),
                    OptimaDocBuilder.C("HasValidationErrors", "", "It indicates whether a sheet has validation errors that are blocking acceptance", "", "", false),
                    OptimaDocBuilder.C("ConfirmationStatus", "", "Sheet confirmation status:\n- 1 - Unconfirmed\n- 2 - Confirmed", "", "", false),
                    OptimaDocBuilder.C("DefaultStocktakingReadingComponentWarehouseId", "", "Default component warehouse for new stocktaking reading positions for warehouse with variable locations", "", "", false),
                    OptimaDocBuilder.C("MergeComponentWarehouses", "", "Determines whether elements with different component warehouses can be merged into one position", "", "", false),
                    OptimaDocBuilder.C("BlockReadings", "", "Determines whether new readings can be added to sheet", "", "", false),
                    OptimaDocBuilder.C("ForDepositUnits", "", "Indicates whether stocktaking sheet is for deposit units.", "", "", false),
                    OptimaDocBuilder.C("DepositUnitsAccountingMethod", "", "Indicates method of accounting deposit units. 0 - Absolut. 1 - Difference.", "", "", false),
                    OptimaDocBuilder.C("InventorySheetReadingsDivisionMode", "", "Type of division of the stocktaking sheet readings.\n0 - Off.\n1 - AccordingToTeamReadings.\n2 - AccordingToSelectedOperators.", "", "", false),
                    OptimaDocBuilder.C("IsUsingAI", "", "True if stocktaking sheet was created with Artificial Intelligence.", "", "", false),
                    OptimaDocBuilder.C("MaximumItemCountWithAI", "", "Describes maximum number of items (lots or localizations) to be generated by Machine Learning.", "", "", false),
                    OptimaDocBuilder.C("AccessToAllLocationsByOperators", "", "Applies to the division of locations on the sheet. When true then assigned operator can inventory all locations. When false operator can inventory only locations that have been assigned by algorithm.", "", "", false),
                    OptimaDocBuilder.C("CompanyUnitId", "", "Company unit identifier for the stocktaking sheet. Used in header documnet generation.", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents which operators have access to a sheet, a link of StocktakingSheetId to
        /// OperatorLogin with the true flag on the sheet column. Unlike most tables here, the long
        /// description says more than the short one: it notes that rows here take effect only after
        /// further procedure changes, so a maintainer should not expect access to change merely
        /// because this table is filled.
        /// </summary>
        private static XlTableDoc T_StocktakingSheetsOperators()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingSheetsOperators",
                prefix: "",
                description: "Contains informations about operators that have access to given stocktaking sheets.",
                longDescription: "Contains informations about operators that have access to given stocktaking sheets. Currently changes made in this table have no effects, but it was created for custome usage - additional changes in some procedures are needed in order to assign operators to stocktaking sheet.",
                columns: new[]
                {
                    OptimaDocBuilder.C("StocktakingSheetId", "", "Link to StocktakingSheets table", "", "", true),
                    OptimaDocBuilder.C("OperatorLogin", "", "Link to Users table", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the locations handed to each operator on a sheet, a three-part link of sheet,
        /// operator login and location, with the true flag on StocktakingSheetId. It works with
        /// AccessToAllLocationsByOperators on the sheet: when that is true an assigned operator may
        /// count every location, and when false the operator may count only the locations the
        /// algorithm assigned, which are the ones listed here. OperatorLogin refers to the ERP-side
        /// operator table, matching the schedule operator link.
        /// </summary>
        private static XlTableDoc T_StocktakingSheetsOperatorsLocalizations()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingSheetsOperatorsLocalizations",
                prefix: "",
                description: "Contains information about locations that are assigned to operators for stocktaking sheet.",
                longDescription: "Contains information about locations that are assigned to operators for stocktaking sheet.",
                columns: new[]
                {
                    OptimaDocBuilder.C("StocktakingSheetId", "", "Id of stocktaking sheet, link to StocktakingSheets table.", "", "", true),
                    OptimaDocBuilder.C("OperatorLogin", "", "Link to CDN.OpeKarty table, operators that are assigned to locations for stocktaking.", "", "", false),
                    OptimaDocBuilder.C("LocalizationId", "", "Locations that are assigned to operator for stocktaking", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the lookup of sheet statuses, pairing each Id with an InternalName. Its Ids
        /// correspond to the State codes documented on sheets and schedules, 1 not realized through
        /// 7 cancelled, so adding a new state code to those columns would need a matching row here.
        /// </summary>
        private static XlTableDoc T_StocktakingSheetStates()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingSheetStates",
                prefix: "",
                description: "The table lists all posisible statuses of inventory sheets",
                longDescription: "The table lists all posisible statuses of inventory sheets",
                columns: new[]
                {
                    OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
                    OptimaDocBuilder.C("InternalName", "", "Status internal name", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );

        /// <summary>
        /// Documents the stocktaking teams assigned to sheets, linking StocktakingSheetId to
        /// StocktakingTeamId and adding StocktakingTeamNumber as each team's ordinal on the sheet.
        /// The sheet's RequiredNumberOfStocktakingTeams allows 1 or 2 teams, and readings name
        /// their team through StocktakingTeamId, so this table ties a reading's team back to the
        /// sheet and its position among the assigned teams.
        /// </summary>
        private static XlTableDoc T_StocktakingSheetTeams()
            => OptimaDocBuilder.Table
            (
                name: "StocktakingSheetTeams",
                prefix: "",
                description: "The table contains stocktaking teams assigned to inventory sheets",
                longDescription: "The table contains stocktaking teams assigned to inventory sheets",
                columns: new[]
                {
                    OptimaDocBuilder.C("StocktakingSheetId", "", "Reference key to WMS.StocktakingSheets", "", "", true),
                    OptimaDocBuilder.C("StocktakingTeamId", "", "Reference key to WMS.StocktakingTeams", "", "", false),
                    OptimaDocBuilder.C("StocktakingTeamNumber", "", "Stocktaking team ordinal number", "", "", false)
                },
                Array.Empty<XlIndexDoc>(),
                Array.Empty<(string, string, string, string)>(),
                owner: "WMS"
            );
    }
}
