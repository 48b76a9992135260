/*
 * Builds descriptive metadata for the WMS tables that cover printers, printouts, priorities,
 * processes, profile settings and the synchronization queue, with one parameterless factory method
 * per table. Each method passes OptimaDocBuilder.Table the table name, an empty string, the same
 * description text twice, an array of OptimaDocBuilder.C column entries, two empty collection
 * expressions and the schema name "WMS". The methods read no shared state and build their results
 * from literals only, so they can be called in any order and any number of times. Because WmsDoc
 * is a static partial class, other declarations of WmsDoc can reach these private builders.
 */
namespace SqlManager.Docs;

/// <summary>
/// Documentation for WMS tables.
/// </summary>
internal static partial class WmsDoc
{
    // ── Tables ──────────────────────────────────────────────

    private static XlTableDoc T_Printers() => OptimaDocBuilder.Table("Printers", "", "Contains printers available in WMS", "Contains printers available in WMS", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("Name", "", "Printer name"),
        OptimaDocBuilder.C("UncName", "", "Printer UNC (Universal Naming Convention) name"),
        OptimaDocBuilder.C("PrinterClassId", "", "Printer class, 1 - standard printer, 2 - label printer")], [], [], "WMS");

    /// <summary>
    /// Pairs a printer with a warehouse. The trailing true argument sits on PrinterId, as on the
    /// first column of every table in this file, where the other columns use the three-argument
    /// form of C. Together with PrintoutsPrinters and PrintoutsWarehouses, this table ties printers
    /// and printouts to warehouses.
    /// </summary>
    private static XlTableDoc T_PrintersWarehouses() => OptimaDocBuilder.Table("PrintersWarehouses", "", "Contains constraints with warehouse to determine availability of printer on particular warehouse", "Contains constraints with warehouse to determine availability of printer on particular warehouse", [
        OptimaDocBuilder.C("PrinterId", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table")], [], [], "WMS");

    /// <summary>
    /// Documents the central printout table. It has sixteen columns, and DefinitionId, Type and
    /// PlaceId point to PrintoutsDefinitions, PrintoutsTypes and PrintoutsPlaces. The Forbidden,
    /// ForAll, AllowedToAll and RequireAll flags are described alongside the constraint tables
    /// below (articles, operators, customers, logistic unit types, warehouses), which link back
    /// through PrintoutId. PrintoutClass repeats the 1/2/1000 list used by DefinitionClass and
    /// PrintoutsTypes.ClassId, with "\n" putting each value on its own line, so a new class has to
    /// be added to all three strings to keep the text consistent.
    /// </summary>
    private static XlTableDoc T_Printouts() => OptimaDocBuilder.Table("Printouts", "", "Contains created printouts in dispatcher desktop", "Contains created printouts in dispatcher desktop", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("Name", "", "Printout name"),
        OptimaDocBuilder.C("NumberOfCopies", "", "Standard copy count"),
        OptimaDocBuilder.C("DefinitionId", "", "Link to PrintoutsDefinitions table"),
        OptimaDocBuilder.C("Type", "", "Link to PrintoutsTypes table"),
        OptimaDocBuilder.C("ArticlesAreForbidden", "", "Indicates whether printout is allowed or forbidden for given articles"),
        OptimaDocBuilder.C("OperatorsAreForbidden", "", "Indicates whether printout is allowed or forbidden for operators"),
        OptimaDocBuilder.C("ForAllOperators", "", "Indicates whether printout is allowed or forbidden for all operatos"),
        OptimaDocBuilder.C("CustomersAreForbidden", "", "Indicates whether printout is allowed or forbidden for given customers"),
        OptimaDocBuilder.C("ForAllCustomers", "", "Indicates whether printout is allowed or forbidden for all customers"),
        OptimaDocBuilder.C("AllowedToAllLogisticUnitTypes", "", "Indicates whether printout is allowed to all logistic unit types"),
        OptimaDocBuilder.C("AllowedToAllWarehouses", "", "Indicates whether printout is allowed on all warehouses"),
        OptimaDocBuilder.C("PlaceId", "", "Link to PrintoutsPlaces table"),
        OptimaDocBuilder.C("PrintoutClass", "", "Printout = 1,\nLabel = 2,\nPdf = 1000"),
        OptimaDocBuilder.C("RequireAllLogisticUnits", "", "Indicates whether printout requires all logistic units"),
        OptimaDocBuilder.C("RequireAllArticles", "", "Indicates whether printout requires all given articles")], [], [], "WMS");

    /// <summary>
    /// Describes the arguments each printout type needs, keyed by TypeId and linked to
    /// PrintoutsTypes and PrintoutsPlaces. Its ClassId text uses the printer-class list (1
    /// standard, 2 label) from Printers.PrinterClassId. It does not use the 1/2/1000 printout-class
    /// list, so a value of 2 here means a label printer, not a label printout.
    /// </summary>
    private static XlTableDoc T_PrintoutsArguments() => OptimaDocBuilder.Table("PrintoutsArguments", "", "Contains required arguments for printout type", "Contains required arguments for printout type", [
        OptimaDocBuilder.C("TypeId", "", "Link to PrintoutsTypes table", "", "", true),
        OptimaDocBuilder.C("PlaceId", "", "Link to PrintoutsPlaces table"),
        OptimaDocBuilder.C("Arguments", "", "Arguments required for printout type"),
        OptimaDocBuilder.C("ClassId", "", "Printer class, 1 - standard printer, 2 - label printer")], [], [], "WMS");

    /// <summary>
    /// Unlike the other printout constraint tables, this one has its own Id key. Each row names
    /// either an article or an article group for a printout. Its meaning depends on the Printouts
    /// flags ArticlesAreForbidden and RequireAllArticles, which decide whether the listed articles
    /// allow or block the printout.
    /// </summary>
    private static XlTableDoc T_PrintoutsArticles() => OptimaDocBuilder.Table("PrintoutsArticles", "", "Contains constraints with articleId or article group id to determine availability of printout", "Contains constraints with articleId or article group id to determine availability of printout", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("PrintoutId", "", "Link to Printouts table"),
        OptimaDocBuilder.C("ArticleId", "", "Identifier of article"),
        OptimaDocBuilder.C("ArticleGroupId", "", "Identifier of article group")], [], [], "WMS");

    /// <summary>
    /// Lists customers per printout. It is read together with Printouts.CustomersAreForbidden and
    /// Printouts.ForAllCustomers. The trailing true argument is on PrintoutId, while the
    /// description text calls CustomerId the primary key.
    /// </summary>
    private static XlTableDoc T_PrintoutsCustomers() => OptimaDocBuilder.Table("PrintoutsCustomers", "", "Contains constraints with customers to determine availability of printout", "Contains constraints with customers to determine availability of printout", [
        OptimaDocBuilder.C("PrintoutId", "", "Link to Printouts table", "", "", true),
        OptimaDocBuilder.C("CustomerId", "", "Primary key")], [], [], "WMS");

    /// <summary>
    /// Documents the named data sets a printout definition returns, with many rows possible per
    /// PrintoutsDefinitions row through DefinitionId. SourceType names two kinds, StoredProcedure
    /// and Text, and SourceQuery holds the query text. The Arguments columns of PrintoutsLogs and
    /// PrintoutsQueue describe values sent to such a query.
    /// </summary>
    private static XlTableDoc T_PrintoutsDatasources() => OptimaDocBuilder.Table("PrintoutsDatasources", "", "Contains data sources returned from definitions", "Contains data sources returned from definitions", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("DefinitionId", "", "Link to PrintoutsDefinitions table"),
        OptimaDocBuilder.C("SourceName", "", "Named source data set"),
        OptimaDocBuilder.C("SourceType", "", "Source type: StoredProcedure, Text"),
        OptimaDocBuilder.C("SourceQuery", "", "Query wired with data set")], [], [], "WMS");

    /// <summary>
    /// Describes the definitions themselves across nine columns. DefinitionClass reuses the
    /// 1/2/1000 list, and Layout and Styles are documented as NULL for labels, so only standard
    /// printouts carry them. DefinitionHash is documented as SHA1; a SHA-1 digest is 20 bytes,
    /// which is 40 characters when written as hexadecimal.
    /// </summary>
    private static XlTableDoc T_PrintoutsDefinitions() => OptimaDocBuilder.Table("PrintoutsDefinitions", "", "Table contains all printouts that are available on synchronization server.", "Table contains all printouts that are available on synchronization server.", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("DefinitionName", "", "Definition name"),
        OptimaDocBuilder.C("CreateDate", "", "Date when it's beem added"),
        OptimaDocBuilder.C("LastChange", "", "Date when it was changed"),
        OptimaDocBuilder.C("IsCorrect", "", "Determines whether definition is correct"),
        OptimaDocBuilder.C("DefinitionClass", "", "Printout = 1,\nLabel = 2,\nPdf = 1000"),
        OptimaDocBuilder.C("Layout", "", "NULL for label, printout layout for standard printout"),
        OptimaDocBuilder.C("DefinitionHash", "", "Hash from definition computed as SHA1"),
        OptimaDocBuilder.C("Styles", "", "NULL for label, printout styles for standard printout")], [], [], "WMS");

    /// <summary>
    /// Restricts a printout to logistic unit types through LogisticUnitTypeId. It is read together
    /// with Printouts.AllowedToAllLogisticUnitTypes and Printouts.RequireAllLogisticUnits.
    /// </summary>
    private static XlTableDoc T_PrintoutsLogisticUnitsTypes() => OptimaDocBuilder.Table("PrintoutsLogisticUnitsTypes", "", "Contains constraints to with logistic units to determine availability of printout", "Contains constraints to with logistic units to determine availability of printout", [
        OptimaDocBuilder.C("PrintoutId", "", "Link to Printouts table", "", "", true),
        OptimaDocBuilder.C("LogisticUnitTypeId", "", "Link to LogisticUnitTypes table")], [], [], "WMS");

    /// <summary>
    /// Documents the history of created printouts across eleven columns. Its PrintoutMode list
    /// (Immediate = 0, Delayed = 1) matches the one in PrintoutsQueue, so the two texts should
    /// change together. ClassId and TypeId are described only as identifiers, not as links to
    /// another table. The printer appears by name rather than by Printers.Id.
    /// </summary>
    private static XlTableDoc T_PrintoutsLogs() => OptimaDocBuilder.Table("PrintoutsLogs", "", "Contains logs of created printouts", "Contains logs of created printouts", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("ClassId", "", "Printout class identifier"),
        OptimaDocBuilder.C("TypeId", "", "Printout type identifier"),
        OptimaDocBuilder.C("RequestDate", "", "The date when a printout was requested"),
        OptimaDocBuilder.C("Operator", "", "Operator which created the printout"),
        OptimaDocBuilder.C("PrintoutName", "", "Printout name"),
        OptimaDocBuilder.C("PrintoutMode", "", "Printout Mode: Immediate = 0, Delayed = 1"),
        OptimaDocBuilder.C("Filename", "", "Printout copy filename"),
        OptimaDocBuilder.C("NumberOfCopies", "", "Copy count"),
        OptimaDocBuilder.C("Arguments", "", "Arguments send to SQL query written in printout definition"),
        OptimaDocBuilder.C("PrinterName", "", "Printer name")], [], [], "WMS");

    /// <summary>
    /// Links a printout type to object types, keyed by PrintoutTypeId. The same ObjectTypes table
    /// is named by the FirstFeatureObjectType and SecondFeatureObjectType columns of
    /// PrintoutsTypes.
    /// </summary>
    private static XlTableDoc T_PrintoutsObjects() => OptimaDocBuilder.Table("PrintoutsObjects", "", "Table contains information about what kind of object can be available on printout.", "Table contains information about what kind of object can be available on printout.", [
        OptimaDocBuilder.C("PrintoutTypeId", "", "Link to PrintoutsTypes table", "", "", true),
        OptimaDocBuilder.C("ObjectTypeId", "", "Link to ObjectTypes table")], [], [], "WMS");

    /// <summary>
    /// Grants printouts to operators. It identifies the operator by the OperatorLogin string rather
    /// than a numeric id, like OperatorLogin in ProfilesSettings. Its rows are read together with
    /// Printouts.OperatorsAreForbidden and Printouts.ForAllOperators.
    /// </summary>
    private static XlTableDoc T_PrintoutsOperators() => OptimaDocBuilder.Table("PrintoutsOperators", "", "Relations between printout and operator; specify which printout can be selected by particular operator", "Relations between printout and operator; specify which printout can be selected by particular operator", [
        OptimaDocBuilder.C("PrintoutId", "", "Link to Printouts table", "", "", true),
        OptimaDocBuilder.C("OperatorLogin", "", "Primary key")], [], [], "WMS");

    /// <summary>
    /// Holds the places a printout can start from. Its Id is named by Printouts.PlaceId,
    /// PrintoutsArguments.PlaceId and PrintoutsTypes.DefaultPlaceId, so all three descriptions
    /// refer to this table.
    /// </summary>
    private static XlTableDoc T_PrintoutsPlaces() => OptimaDocBuilder.Table("PrintoutsPlaces", "", "Contains places where printout can be done from", "Contains places where printout can be done from", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("InternalName", "", "Place internal name")], [], [], "WMS");

    /// <summary>
    /// Connects printouts to printers. This is the many-to-many link between the Printouts and
    /// Printers tables documented at the top of this file.
    /// </summary>
    private static XlTableDoc T_PrintoutsPrinters() => OptimaDocBuilder.Table("PrintoutsPrinters", "", "Relations between printout and printer; specify which printout is connected with particular printer", "Relations between printout and printer; specify which printout is connected with particular printer", [
        OptimaDocBuilder.C("PrintoutId", "", "Link to Printouts table", "", "", true),
        OptimaDocBuilder.C("PrinterId", "", "Link to Printers table")], [], [], "WMS");

    /// <summary>
    /// Documents the print queue across eighteen columns. The target printer is stored as
    /// PrinterUncName, which matches Printers.UncName text rather than Printers.Id. The Job columns
    /// hold values reported back by the printer. JobData is documented as cleared once printing
    /// finishes, while JobLastInfo keeps the last state. RawData is Base64, which grows data by a
    /// third: 300 raw bytes become 400 characters.
    /// </summary>
    private static XlTableDoc T_PrintoutsQueue() => OptimaDocBuilder.Table("PrintoutsQueue", "", "Contains printouts sent to queue", "Contains printouts sent to queue", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("PrinterUncName", "", "Printer where printout will be printed"),
        OptimaDocBuilder.C("PrintoutId", "", "Link to Printouts table"),
        OptimaDocBuilder.C("PrintoutMode", "", "Immediate = 0, Delayed = 1"),
        OptimaDocBuilder.C("NumberOfCopies", "", "Number of copies"),
        OptimaDocBuilder.C("CreatedDate", "", "Date when printout was added to queue"),
        OptimaDocBuilder.C("JobName", "", "Value generated from printer, job name"),
        OptimaDocBuilder.C("JobId", "", "Value generated from printer, job identifier"),
        OptimaDocBuilder.C("JobAddDate", "", "Date when printout was added to printout"),
        OptimaDocBuilder.C("JobLastUpdate", "", "Last date when job was updated"),
        OptimaDocBuilder.C("JobStatus", "", "Internal system value"),
        OptimaDocBuilder.C("JobData", "", "Serialized data of a print job. This column is cleared after a printout is finished."),
        OptimaDocBuilder.C("JobLastInfo", "", "Last known info about a print job in serialized form."),
        OptimaDocBuilder.C("Operator", "", "Operator which created printout"),
        OptimaDocBuilder.C("Arguments", "", "Arguments send to SQL query definied in printout definition"),
        OptimaDocBuilder.C("RawData", "", "Base64 encoded raw bytes of a printout."),
        OptimaDocBuilder.C("RawDataType", "", "Type of data:\n-1 - Standard printout\n-2 - Label printout"),
        OptimaDocBuilder.C("RawDataName", "", "File name.")], [], [], "WMS");

    /// <summary>
    /// Lists printout types keyed by TypeId. That key is referenced by Printouts.Type,
    /// PrintoutsArguments.TypeId and PrintoutsObjects.PrintoutTypeId. ClassId repeats the 1/2/1000
    /// list. The two feature columns and DefaultPlaceId describe how Management displays and
    /// pre-fills a new printout.
    /// </summary>
    private static XlTableDoc T_PrintoutsTypes() => OptimaDocBuilder.Table("PrintoutsTypes", "", "Contains available printout types", "Contains available printout types", [
        OptimaDocBuilder.C("TypeId", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("InternalName", "", "Printout type internal name"),
        OptimaDocBuilder.C("ClassId", "", "Printout = 1,\nLabel = 2,\nPdf = 1000"),
        OptimaDocBuilder.C("TranslationId", "", "Displayed translation name from WMS.Translations"),
        OptimaDocBuilder.C("FirstFeatureObjectType", "", "Reference to WMS.ObjectTypes. It determines an object that will be displayed first in Management on the printout."),
        OptimaDocBuilder.C("SecondFeatureObjectType", "", "Reference to WMS.ObjectTypes. It determines an object that will be displayed second in Management on the printout."),
        OptimaDocBuilder.C("DefaultPlaceId", "", "Reference to WMS.PrintoutsPlaces. It determines a default printout place when adding a new printout in Management.")], [], [], "WMS");

    /// <summary>
    /// Restricts printouts to warehouses. It is read together with
    /// Printouts.AllowedToAllWarehouses, which the Printouts description says allows a printout on
    /// all warehouses.
    /// </summary>
    private static XlTableDoc T_PrintoutsWarehouses() => OptimaDocBuilder.Table("PrintoutsWarehouses", "", "Relations between printout and warehouse; specify which printout is available in particular warehouse", "Relations between printout and warehouse; specify which printout is available in particular warehouse", [
        OptimaDocBuilder.C("PrintoutId", "", "Link to Printouts table", "", "", true),
        OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table")], [], [], "WMS");

    /// <summary>
    /// Documents document priorities. Color is AARRGGBB: "FF00FF00" gives alpha FF (opaque), red
    /// 00, green FF and blue 00, which is opaque green. IsDefault and IsActive are separate flags,
    /// and ErpPriorityId maps a row to a priority on the ERP side.
    /// </summary>
    private static XlTableDoc T_Priorities() => OptimaDocBuilder.Table("Priorities", "", "Containst priorities for documents", "Containst priorities for documents", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("Name", "", "Priority name"),
        OptimaDocBuilder.C("Value", "", "Priority value"),
        OptimaDocBuilder.C("IsDefault", "", "Indicates whether priority is default"),
        OptimaDocBuilder.C("IsActive", "", "Indicates whether priority is active"),
        OptimaDocBuilder.C("Color", "", "Hexadecimal representation of color in AARRGGBB format"),
        OptimaDocBuilder.C("ErpPriorityId", "", "Relation to erp priority")], [], [], "WMS");

    /// <summary>
    /// Defines realization processes. Each belongs to a ProcessGroups row and owns the
    /// ProcessStages rows that point back through ProcessId. InternalName is documented to equal
    /// the translation name referenced by NameTranslationId, and AvailabilityId shares
    /// WMS.AvailabilitySettings with ProcessStages.
    /// </summary>
    private static XlTableDoc T_Processes() => OptimaDocBuilder.Table("Processes", "", "Contains definitons of document realization processes.", "Contains definitons of document realization processes.", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("ProcessGroupId", "", "Link to ProcessGroups table"),
        OptimaDocBuilder.C("Image", "", "It points to an image representing a process. The value comes from the process definition in xml."),
        OptimaDocBuilder.C("NameTranslationId", "", "It indicates the translation of a process name. Reference to WMS.Translations table."),
        OptimaDocBuilder.C("InternalName", "", "The name that represents a process. It is the same as the name of a translation."),
        OptimaDocBuilder.C("AvailabilityId", "", "Reference to WMS.AvailabilitySettings table."),
        OptimaDocBuilder.C("Version", "", "Process version.")], [], [], "WMS");

    /// <summary>
    /// Documents process groups through eighteen columns, mostly Is flags that classify a group by
    /// document kind and scope. PositionProcessType lists thirty values, 0 to 29, each on its own
    /// "\n"-separated line in the form "- n - Name". A new value therefore has to be appended with
    /// the next number, 30, in that same format.
    /// </summary>
    private static XlTableDoc T_ProcessGroups() => OptimaDocBuilder.Table("ProcessGroups", "", "Contains informations about available process types.", "Contains informations about available process types.", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("Name", "", "Process type internal name."),
        OptimaDocBuilder.C("IsDocument", "", "Indicates whether process is document process."),
        OptimaDocBuilder.C("IsPosition", "", "Indicates whether process is document position process."),
        OptimaDocBuilder.C("IsList", "", "Indicates whether process is documents list process."),
        OptimaDocBuilder.C("IsMobile", "", "Indicates whether process is for documents created directly from scanner device or related to ERP documents."),
        OptimaDocBuilder.C("IsAcceptance", "", "Indicates whether process is acceptance document process."),
        OptimaDocBuilder.C("IsRelease", "", "Indicates whether process is release document process."),
        OptimaDocBuilder.C("IsMovement", "", "Indicates whether process is movement document process."),
        OptimaDocBuilder.C("IsOrder", "", "Indicates whether process is order document process."),
        OptimaDocBuilder.C("DocumentSpecies", "", "Link to DocumentTypes table"),
        OptimaDocBuilder.C("IsCancellingDocument", "", "It indicates whether the processes in the group are related to the cancellation of documents."),
        OptimaDocBuilder.C("PositionProcessType", "", "The column indicates the type of an item process:\n- 0 - NotSet\n- 1 - NewAcceptanceDocument\n- 2 - NewAcceptanceDocumentPosition\n- 3 - AcceptanceDocument\n- 4 - AcceptanceDocumentPosition\n- 5 - NewReleaseDocument\n- 6 - NewReleaseDocumentPosition\n- 7 - ReleaseDocument\n- 8 - ReleaseDocumentPosition\n- 9 - NewMovementDocument\n- 10 - NewMovementDocumentPosition\n- 11 - MovementDocument\n- 12 - MovementDocumentPosition\n- 13 - AutomaticMovementDocument\n- 14 - AutomaticMovementDocumentPosition\n- 15 - NewInternalOrderDocument\n- 16 - NewInternalOrderDocumentPosition\n- 17 - DocumentsList\n- 18 - NewInterWarehouseMovementDocument\n- 19 - NewInterWarehouseMovementDocumentPosition\n- 20 - GroupedDocuments\n- 21 - AcceptanceDocumentGroup\n- 22 - ReleaseDocumentGroup\n- 23 - MovementDocumentGroup\n- 24 - LogisticUnits\n- 25 - CancellingMovementDocument\n- 26 - CancellingMovementDocumentPosition\n- 27 - ManyAcceptancePositions\n- 28 - ManyReleasePositions\n- 29 - ManyMovementPositions"),
        OptimaDocBuilder.C("IsErp", "", "It indicates whether a process group applies to documents from the ERP system."),
        OptimaDocBuilder.C("IsMultiposition", "", "It indicates whether a process group is used for multi-item processes."),
        OptimaDocBuilder.C("IsGrouping", "", "It indicates whether a process group applies to grouping processes."),
        OptimaDocBuilder.C("IsLogisticUnitOperation", "", "Indicates whether process refers to logistic unit nesting."),
        OptimaDocBuilder.C("IsLogisticUnitContent", "", "Indicates whether process refers to logistic unit content.")], [], [], "WMS");

    /// <summary>
    /// Describes rows that are written only when process logging is enabled. Each row records the
    /// operator, the date, the document and position ids, and a TypeName that the description calls
    /// the process task type name, the same kind of name stored in ProcessTasks.TypeName.
    /// </summary>
    private static XlTableDoc T_ProcessLogs() => OptimaDocBuilder.Table("ProcessLogs", "", "Contains logs if process logging is enabled", "Contains logs if process logging is enabled", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("Action", "", "Process specified action"),
        OptimaDocBuilder.C("PID", "", "Application PID"),
        OptimaDocBuilder.C("Operator", "", "Operator who realized process"),
        OptimaDocBuilder.C("Date", "", "Date of log"),
        OptimaDocBuilder.C("DocumentId", "", "Id of document processed in process"),
        OptimaDocBuilder.C("PositionId", "", "Id of possition processed in process"),
        OptimaDocBuilder.C("Value", "", "Log details value"),
        OptimaDocBuilder.C("TypeName", "", "Process task type name")], [], [], "WMS");

    /// <summary>
    /// Registers process loops by InternalName. Each loop is located through an AssemblyName plus a
    /// full TypeName, the same assembly-and-type pairing used by ProcessTasks,
    /// ProcessStagesDefinitions and the synchronization columns of ProcessStages.
    /// </summary>
    private static XlTableDoc T_ProcessLoops() => OptimaDocBuilder.Table("ProcessLoops", "", "Contains informations about definitons of process loops.", "Contains informations about definitons of process loops.", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("InternalName", "", "Name of process loop."),
        OptimaDocBuilder.C("AssemblyName", "", "Assembly name that include process loop definition."),
        OptimaDocBuilder.C("TypeName", "", "Full type name (namespace and type name) of class.")], [], [], "WMS");

    /// <summary>
    /// Defines the stages of a process across ten columns. Order sets their sequence within one
    /// ProcessId. The SynchronizationAssemblyName and SynchronizationTypeName pair names the type
    /// used to synchronize documents for that stage, and translation and availability columns
    /// mirror those of Processes.
    /// </summary>
    private static XlTableDoc T_ProcessStages() => OptimaDocBuilder.Table("ProcessStages", "", "Contains definitons of document realization process stages.", "Contains definitons of document realization process stages.", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("ProcessId", "", "Link to Processes table"),
        OptimaDocBuilder.C("Order", "", "Order of stages in process."),
        OptimaDocBuilder.C("DocumentType", "", "Document process type for current process stage."),
        OptimaDocBuilder.C("SynchronizationAssemblyName", "", "Assembly name that include type used to documents synchronization for that stage."),
        OptimaDocBuilder.C("SynchronizationTypeName", "", "Full name (namespace and type name) of type used to documents synchronization for that stage."),
        OptimaDocBuilder.C("Image", "", "It indicates an image representing a process stage. The value comes from the process definition in xml."),
        OptimaDocBuilder.C("NameTranslationId", "", "It indicates the translation of a process stage name. Reference to WMS.Translations table."),
        OptimaDocBuilder.C("InternalName", "", "The name that represents a process stage. It is the same as the name of a translation."),
        OptimaDocBuilder.C("AvailabilityId", "", "Reference to WMS.AvailabilitySettings table.")], [], [], "WMS");

    /// <summary>
    /// Maps a stage to a definition type for each ProcessType value from 0 to 3. The descriptions
    /// mark both ProcessStageId and ProcessType as parts of the primary key, so one stage can have
    /// up to four rows, one per value. The trailing true argument appears only on ProcessStageId,
    /// as on every first column here.
    /// </summary>
    private static XlTableDoc T_ProcessStagesDefinitions() => OptimaDocBuilder.Table("ProcessStagesDefinitions", "", "Contains indication of definision related process stages seperated to diffrent process type.", "Contains indication of definision related process stages seperated to diffrent process type.", [
        OptimaDocBuilder.C("ProcessStageId", "", "Part of primary key.", "", "", true),
        OptimaDocBuilder.C("ProcessType", "", "Part of primary key.\nTakes values such as:\n0 - Undefined\n1 - Document Header\n2 - Realization Position\n3 - Logistic Unit Nesting"),
        OptimaDocBuilder.C("AssemblyName", "", "Assembly name of process stage definition."),
        OptimaDocBuilder.C("TypeName", "", "Type name of process stage definition.")], [], [], "WMS");

    private static XlTableDoc T_ProcessTasks() => OptimaDocBuilder.Table("ProcessTasks", "", "Contains informations about definitons of process tasks.", "Contains informations about definitons of process tasks.", [
        OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("AssemblyName", "", "Assembly name that include process task definition."),
        OptimaDocBuilder.C("TypeName", "", "Full type name (namespace and type name) of class"),
        OptimaDocBuilder.C("ViewStyle", "", "Name of process task ViewStyle."),
        OptimaDocBuilder.C("Arguments", "", "List of arguments for process tasks. Argument should be in format @Name=Value. Following arguments must be separated by semicolon.\nExampe:\n@ShowList=True;@LocationId=1"),
        OptimaDocBuilder.C("ProcessGroupId", "", "Link to ProcessGroups table"),
        OptimaDocBuilder.C("NameTranslationId", "", "It indicates the translation of a process task name. Reference to WMS.Translations table."),
        OptimaDocBuilder.C("DescriptionTranslationId", "", "It indicates the translations of a process task description. Reference to WMS.Translations table."),
        OptimaDocBuilder.C("IsDictionary", "", "When the column has the value of 1, it means that it is a task template that can be added to a process in the process configurator in Management."),
        OptimaDocBuilder.C("BinaryImageId", "", "References to WMS.BinaryData table."),
        OptimaDocBuilder.C("IsInternal", "", "When the column has the value of 1, it means that a process task is a standard (not user-defined) task and cannot be edited.")], [], [], "WMS");

    /// <summary>
    /// Describes profile settings with a documented fallback order. A profile's own row is used
    /// first, then a row with IsDefault set. Failing both, new settings are created from the
    /// standard ones at warehouseman login and the logged-in operator is recorded in OperatorLogin.
    /// Both configuration columns hold XML.
    /// </summary>
    private static XlTableDoc T_ProfilesSettings() => OptimaDocBuilder.Table("ProfilesSettings", "", "The table contains information about the profile settings.", "The table contains information about the profile settings.", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("IsDefault", "", "It indicates default profile settings. If the profile settings are set as default, they will be loaded in a situation where there are no defined settings for a profile."),
        OptimaDocBuilder.C("IsInternal", "", "It indicates whether the profile settings are standard settings that cannot be changed from the user interface."),
        OptimaDocBuilder.C("ProfileId", "", "Reference to WMS.ConfigurationProfiles table."),
        OptimaDocBuilder.C("OperatorLogin", "", "When there are no profile settings or default settings for a given profile, new settings will be created on the basis of standard ones when logging in to the warehouseman, with an indication of the operator who logged in."),
        OptimaDocBuilder.C("ToastConfiguration", "", "Configuration of messages in xml format."),
        OptimaDocBuilder.C("ApplicationConfiguration", "", "Application configuration in xml format.")], [], [], "WMS");

    /// <summary>
    /// Stores view styles per ProfileSettingId, with the same login-time creation rule as
    /// ProfilesSettings, here recorded in Operator. Version drives updates during installation: if
    /// the XML version is 3 and the column holds 2, ViewStyle is replaced, while an equal or higher
    /// column value keeps it.
    /// </summary>
    private static XlTableDoc T_ProfilesSettingsViewsStyles() => OptimaDocBuilder.Table("ProfilesSettingsViewsStyles", "", "The table contains information about view styles for the profile settings.", "The table contains information about view styles for the profile settings.", [
        OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true),
        OptimaDocBuilder.C("ProfileSettingId", "", "Reference to WMS.ProfilesSettings table."),
        OptimaDocBuilder.C("ViewStyleId", "", "The name that represents a view style."),
        OptimaDocBuilder.C("ViewStyleName", "", "The name of a view style saved by the user."),
        OptimaDocBuilder.C("ViewStyle", "", "ViewStyle in xml format."),
        OptimaDocBuilder.C("ModificationDate", "", "Date when a view style was last modified."),
        OptimaDocBuilder.C("Operator", "", "When there are no profile settings or default settings for a given profile, new viewStyles will be created on the basis of standard ones when logging in to the warehouseman, with an indication of the operator who logged in."),
        OptimaDocBuilder.C("Version", "", "The latest version of a view style. If the xml version is higher than this column, ViewStyle will be updated during installation.")], [], [], "WMS");

    /// <summary>
    /// Documents the synchronization service's work queue. The key column is spelled "ID", unlike
    /// "Id" elsewhere in this file. Status runs from 0 (done) to 9 (discarded), with 3 and 4
    /// unused. Task names the synchronization task, and the meaning of TableName is set by that
    /// task. RetryCount counts processing attempts, and Error and Result carry their outcome text.
    /// </summary>
    private static XlTableDoc T_Queue() => OptimaDocBuilder.Table("Queue", "", "Contains informations about items to process by synchronization service.", "Contains informations about items to process by synchronization service.", [
        OptimaDocBuilder.C("ID", "", "Primary key", "", "", true),
        OptimaDocBuilder.C("ObjectId", "", "Id of item to process."),
        OptimaDocBuilder.C("TableName", "", "Subcategorization of messages inside a given Task. The exact meaning of this column is determined by the Task. Usually this column refers to the table of an object that has initiated this message."),
        OptimaDocBuilder.C("Message", "", "Additional informations about item to process."),
        OptimaDocBuilder.C("Status", "", "Message processing status. Available statuses:\n0 - Done\n1 - New message\n2 - Message received by synchronization service\n3, 4 - Not used\n5 - Internal error during message processing\n6 - Error during message processing\n7 - Waiting for conditions that allow message processing\n8 - Message only partially done due to errors\n9 - Message discarded"),
        OptimaDocBuilder.C("Created", "", "Creation date."),
        OptimaDocBuilder.C("Changed", "", "Last modification date."),
        OptimaDocBuilder.C("Error", "", "Informations about errors that occurred during message process."),
        OptimaDocBuilder.C("RetryCount", "", "Number of message process attempts."),
        OptimaDocBuilder.C("Task", "", "Name of synchronization task."),
        OptimaDocBuilder.C("Result", "", "Additional result of message processing.")], [], [], "WMS");
}
