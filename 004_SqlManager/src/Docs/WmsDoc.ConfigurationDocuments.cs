/*
 * Builds documentation records for a set of database tables, one factory method per table, each
 * returning the XlTableDoc produced by a single OptimaDocBuilder.Table call with the trailing
 * "WMS" argument. Every column comes from OptimaDocBuilder.C with a column name, an English
 * description and a boolean flag; the remaining text slots are passed as empty strings. The
 * table-level description is passed twice with identical text. No method reads or writes shared
 * state, so they can be called in any order and any number of times, and each call allocates a new
 * column array. Relations between tables appear only as prose such as "Link to Documents table",
 * because every table passes empty arrays for indexes and for the four-string tuple list.
 */
using System.Collections.Generic;

namespace SqlManager.Docs;

internal static partial class WmsDoc
{
    /// <summary>
    /// Configuration is described as a key/value store. A row can belong to a profile through
    /// ProfileId, can be marked global through IsGlobal, and can be tied to a process stage. The
    /// IsMultiValue text sends multi-valued keys to ConfigurationValues, which is described in
    /// T_ConfigurationValues, so the two descriptions should be changed together. Only Id gets the
    /// true flag, and of the seven columns it is the first, as in most tables below.
    /// </summary>
    static XlTableDoc T_Configuration() => OptimaDocBuilder.Table(
        "Configuration", "", "Configuration of application, dictionary table with key and value", "Configuration of application, dictionary table with key and value", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true), OptimaDocBuilder.C("Key", "", "Dictionary key", "", "", false), OptimaDocBuilder.C("Value", "", "Dictionary value", "", "", false), OptimaDocBuilder.C("ProfileId", "", "Link to ConfigurationProfiles table", "", "", false), OptimaDocBuilder.C("IsGlobal", "", "Describes if parameter is global or not", "", "", false), OptimaDocBuilder.C("ProcessStageId", "", "If different than NULL, it means the setting is connected with specified process stage and affects when process is started.", "", "", false), OptimaDocBuilder.C("IsMultiValue", "", "Indicates wheter configuration key is mutlivalued, if so values are stored in WMS.ConfigurationValues", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// Every column of ConfigurationDefaultValues gets false for the flag, even though Key,
    /// ConfigurationType and ConfigurationObjectId are each described as "Primary key". The boolean
    /// therefore does not follow the description wording: the flag and the text are separate
    /// arguments and must be edited separately. DefaultValue is the only column not described as
    /// part of the key.
    /// </summary>
    static XlTableDoc T_ConfigurationDefaultValues() => OptimaDocBuilder.Table(
        "ConfigurationDefaultValues", "", "Contains default values for configuration", "Contains default values for configuration", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Key", "", "Primary key", "", "", false), OptimaDocBuilder.C("DefaultValue", "", "Default value", "", "", false), OptimaDocBuilder.C("ConfigurationType", "", "Primary key", "", "", false), OptimaDocBuilder.C("ConfigurationObjectId", "", "Primary key", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ConfigurationProfiles has three columns. The InternalName description uses escaped double
    /// quotes, so the output shows "WarehouseManager", "Warehouseman" and "Foreman" in quotes. If
    /// another predefined profile is added, this string literal is the only place in the method
    /// that lists the names. Name is described as the displayed name and InternalName as the fixed
    /// identifier, so only Name is expected to vary.
    /// </summary>
    static XlTableDoc T_ConfigurationProfiles() => OptimaDocBuilder.Table(
        "ConfigurationProfiles", "", "Contains available profiles in application", "Contains available profiles in application", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true), OptimaDocBuilder.C("Name", "", "Displayed profile name", "", "", false), OptimaDocBuilder.C("InternalName", "", "Column used to identify predefined profiles created by WMS system. Possible values: \"WarehouseManager\", \"Warehouseman\", \"Foreman\"", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ConfigurationProfilesOperators links operator logins to profiles through two columns, and
    /// both get false for the flag. As in ConfigurationDefaultValues, OperatorLogin is called
    /// "Primary key" only in the text. The ProfileId description is word for word the one used in
    /// T_Configuration, so both tables describe the same link to ConfigurationProfiles.
    /// </summary>
    static XlTableDoc T_ConfigurationProfilesOperators() => OptimaDocBuilder.Table(
        "ConfigurationProfilesOperators", "", "Relational table between operators and profiles", "Relational table between operators and profiles", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("OperatorLogin", "", "Primary key", "", "", false), OptimaDocBuilder.C("ProfileId", "", "Link to ConfigurationProfiles table", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ConfigurationValues holds the separate values of a multi-valued Configuration key, and
    /// ConfigurationId points back to Configuration. For example, one key with the values A, B and
    /// C would be described as three rows here that share one ConfigurationId, each with its own Id
    /// and Value.
    /// </summary>
    static XlTableDoc T_ConfigurationValues() => OptimaDocBuilder.Table(
        "ConfigurationValues", "", "Contains values for multivalued configuration key", "Contains values for multivalued configuration key", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true), OptimaDocBuilder.C("ConfigurationId", "", "Link to Configuration table", "", "", false), OptimaDocBuilder.C("Value", "", "Configuration value", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ConversionHistory documents one row per conversion run. Each row pairs version and QuickFix
    /// values from before and after the run. The Phase text separates its three states with "\n": 0
    /// for successful, 1 for stopped in data scripts, 2 for stopped in object scripts. That puts
    /// each state on its own line in the output. If a phase is added, append it in the same "name =
    /// value" form so the list stays uniform.
    /// </summary>
    static XlTableDoc T_ConversionHistory() => OptimaDocBuilder.Table(
        "ConversionHistory", "", "Contains historical data about conversion", "Contains historical data about conversion", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Conversion id", "", "", true), OptimaDocBuilder.C("ConversionDate", "", "Date of conversion", "", "", false), OptimaDocBuilder.C("Phase", "", "Conversion successful = 0,\nStopped during data conversion scripts = 1,\nStopped during objects conversion scripts = 2", "", "", false), OptimaDocBuilder.C("VersionBefore", "", "Version before conversion", "", "", false), OptimaDocBuilder.C("VersionAfter", "", "Version after conversion", "", "", false), OptimaDocBuilder.C("Error", "", "If error occurs during conversion, it will be stored here", "", "", false), OptimaDocBuilder.C("QuickFixBefore", "", "QuickFix version before conversion", "", "", false), OptimaDocBuilder.C("QuickFixAfter", "", "QuickFix version after conversion", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ConverterConfigurationElements ties an application identifier to a converter configuration
    /// and names the field it fills. The EanConverterField text lists ten consecutive enum members,
    /// NotSet = 0 through FullEan = 9, one per line. A new member would be listed as 10 after
    /// FullEan. FeatureId is described as an id from WMS.vFeaturesWithTranslations, a view name
    /// kept exactly as written.
    /// </summary>
    static XlTableDoc T_ConverterConfigurationElements() => OptimaDocBuilder.Table(
        "ConverterConfigurationElements", "", "Elements of GS1-128 converter configuration.", "Elements of GS1-128 converter configuration.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true), OptimaDocBuilder.C("ConverterConfigurationId", "", "Reference key to ConverterConfiguration.", "", "", false), OptimaDocBuilder.C("ApplicationIdentifierId", "", "Reference key to ApplicationIdentifier.", "", "", false), OptimaDocBuilder.C("EanConverterField", "", "EanConverterField object types\nNotSet = 0,\nEan = 1,\nArticle = 2,\nExpirationDate = 3,\nLocation = 4,\nQuantity = 5,\nFeature = 6,\nLogisticUnit = 7,\nTargetLogisticUnit = 8,\nFullEan = 9", "", "", false), OptimaDocBuilder.C("FeatureId", "", "Id of feature from WMS.vFeaturesWithTranslations", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ConverterConfigurationProcesses is a three-column join in which each row pairs one ProcessId
    /// with one ConverterConfigurationId. A configuration allowed in two processes would therefore
    /// be described as two rows. ConvertersConfiguration separately describes AllProcessesChecked
    /// as allowing a configuration in any process.
    /// </summary>
    static XlTableDoc T_ConverterConfigurationProcesses() => OptimaDocBuilder.Table(
        "ConverterConfigurationProcesses", "", "Processes used for ConverterConfiguration.", "Processes used for ConverterConfiguration.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key,", "", "", true), OptimaDocBuilder.C("ProcessId", "", "Reference key to Process.", "", "", false), OptimaDocBuilder.C("ConverterConfigurationId", "", "Reference key to ConverterConfiguration.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ConvertersConfiguration describes GS1-128 converter profiles with seven columns: Name,
    /// Priority, IsActive and three booleans. AllProcessesChecked and AllStartingSymbolsChecked are
    /// both documented as true by default. UseInStocktaking separately controls use in stocktaking.
    /// Only Id is flagged. The elements and processes of a profile are documented in the two
    /// preceding methods.
    /// </summary>
    static XlTableDoc T_ConvertersConfiguration() => OptimaDocBuilder.Table(
        "ConvertersConfiguration", "", "Configuration profiles for GS1-128 converters.", "Configuration profiles for GS1-128 converters.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true), OptimaDocBuilder.C("Name", "", "Configuration name.", "", "", false), OptimaDocBuilder.C("Priority", "", "Priority of configuration.", "", "", false), OptimaDocBuilder.C("IsActive", "", "True if configuration is active.", "", "", false), OptimaDocBuilder.C("AllProcessesChecked", "", "True if the configuration can be used in any process. True by default.", "", "", false), OptimaDocBuilder.C("AllStartingSymbolsChecked", "", "True if configuration uses all starting symbols in database. True by default.", "", "", false), OptimaDocBuilder.C("UseInStocktaking", "", "Indicates whether configuration can be used in stocktaking.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DeliveryMethods is a three-column list: Id, IsActive and Name. The DeliveryMethodId
    /// description in T_Documents names a FieldValues table, not this one. Descriptions are free
    /// text, and nothing in these methods links one table's text to another.
    /// </summary>
    static XlTableDoc T_DeliveryMethods() => OptimaDocBuilder.Table(
        "DeliveryMethods", "", "Contains available delivery methods", "Contains available delivery methods", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true), OptimaDocBuilder.C("IsActive", "", "Indicates whether delivery is active", "", "", false), OptimaDocBuilder.C("Name", "", "Delivery name", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// Documents is the largest definition here, and several descriptions encode values readers of
    /// the output depend on. OperatorAssignedType is bitwise, with 1 for an operator on a position
    /// and 2 for one on the document, so a document with both holds 3. Properties uses bit 1 for
    /// system-internal documents. GenerateNotRealizedTime takes 0, 1 or 2, ElementsRelationType 0
    /// to 2, BusinessProcessType 0 or 1, and IsSigned NULL, 1 or 0. Each value sits on its own line
    /// via "\n", and the flag is true only for Id.
    /// </summary>
    static XlTableDoc T_Documents() => OptimaDocBuilder.Table(
        "Documents", "", "Contains WMS documents", "Contains WMS documents", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true), OptimaDocBuilder.C("NumberString", "", "Document numerator", "", "", false), OptimaDocBuilder.C("DocumentCreationDate", "", "Date of document creation", "", "", false), OptimaDocBuilder.C("Timestamp", "", "Timestamp of document's table", "", "", false), OptimaDocBuilder.C("DocumentAceptanceDate", "", "Date of document confirmation.", "", "", false), OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table", "", "", false), OptimaDocBuilder.C("CustomerId", "", "Link to Dic_Customers table", "", "", false), OptimaDocBuilder.C("CustomerDataId", "", "Link to Dic_CustomerData table", "", "", false), OptimaDocBuilder.C("IsMobile", "", "Indicates if document was created in WMS (value 1) or ERP (value 0)", "", "", false), OptimaDocBuilder.C("DocumentStateId", "", "Link to DocumentStates table", "", "", false), OptimaDocBuilder.C("DocumentTypeId", "", "Link to DocumentTypes table", "", "", false), OptimaDocBuilder.C("Description", "", "Description of document.", "", "", false), OptimaDocBuilder.C("SourceDocumentId", "", "Link to Headers table", "", "", false), OptimaDocBuilder.C("RealizationPercent", "", "Document realization percent calculated from realized items", "", "", false), OptimaDocBuilder.C("CompanyUnitId", "", "Link to CompanyUnits table", "", "", false), OptimaDocBuilder.C("IsAutomatic", "", "For releases and acceptances indicate whether document was confirmed in ERP or generated in stocktaking. For movements it's document created for definied norms.", "", "", false), OptimaDocBuilder.C("SourceDocumentType", "", "Specifies document type of source document.", "", "", false), OptimaDocBuilder.C("ProcessStageId", "", "Link to ProcessStages table.", "", "", false), OptimaDocBuilder.C("ProcessStageNumber", "", "Current number of stage document process.", "", "", false), OptimaDocBuilder.C("ProcessStageCount", "", "Number indicating stages count in document process.", "", "", false), OptimaDocBuilder.C("GenerateNotRealized", "", "Obsolete, not used.", "", "", false), OptimaDocBuilder.C("PriorityValue", "", "Document realization priority.", "", "", false), OptimaDocBuilder.C("DeliveryMethodId", "", "Link to FieldValues table", "", "", false), OptimaDocBuilder.C("TargetWarehouseId", "", "Target warehouse on document. Used in interwarehouse movements and internal orders.", "", "", false), OptimaDocBuilder.C("SourceWarehouseId", "", "Source warehouse on document. Used in interwarehouse movements and internal orders.", "", "", false), OptimaDocBuilder.C("ConfirmedByOperator", "", "Link to Users table, operator login name who confirmed document", "", "", false), OptimaDocBuilder.C("ComponentWarehouseId", "", "Document component warehouse, set to NULL for movements.", "", "", false), OptimaDocBuilder.C("OperatorAssignedType", "", "Bitwise column that means: 1- any operator is assigned to position 2- any operator is assigned to document", "", "", false), OptimaDocBuilder.C("ProcessDocumentTypeId", "", "Link to DocumentTypes table", "", "", false), OptimaDocBuilder.C("GenerateNotRealizedTime", "", "Time of generation document with not realized positions. Possible values:\n0 - document will not be created\n1 - document will be created after current stage\n2 - document will be created after last stage", "", "", false), OptimaDocBuilder.C("IsOnlyFullLogisticUnits", "", "Indicates whether document has positions to move whole logistic unit", "", "", false), OptimaDocBuilder.C("IsGrouped", "", "It indicates whether a document has been grouped with other documents and thus whether the group should be now processed as a whole.", "", "", false), OptimaDocBuilder.C("DocumentCancellationDate", "", "Document cancelation date.", "", "", false), OptimaDocBuilder.C("IsCancellingDocument", "", "True if a document has been created as a result of canceling another document. The document is used to move items back to the location from which they have been picked.", "", "", false), OptimaDocBuilder.C("Properties", "", "The column is used to store various additional properties of documents. It has a bitwise value:\n1-system internal document, it won't be presented on documents lists.", "", "", false), OptimaDocBuilder.C("ElementsRelationType", "", "The values in the column are equivalents of enum: MobileWarehouseOnline.Core.Types.Enums.SourceElementsRelationType. Possible values are:\n0 - Legacy relation that links subitems in WMS with subitems in ERP with SourceSubitemRelations table. Relations are accurate only with respect to an item.\n1 - Relation between WMS items with ERP subitems with quantity information with SourceElementsRelations. Relations are accurate only before the first synchronization\n2 - Relation between WMS items with ERP subitems with quantity information with SourceElementsRelations. Relations should always be accurate. Some relations can be disconnected from the ERP system after synchronization because a subitem that they are pointing to doesn't exist or the relation would point to multiple subitems.", "", "", false), OptimaDocBuilder.C("WmsSourceDocumentId", "", "Indicates the ID of a source document from which a given document has been created.", "", "", false), OptimaDocBuilder.C("IsMobileProcess", "", "It indicates whether a document's process is built from a task dedicated to documents created directly on a scanner device or related to ERP documents. Refer to column IsMobile from WMS.ProcessGroups.", "", "", false), OptimaDocBuilder.C("IsOnlineReservationsActive", "", "It indicates whether online reservations are enabled in a document. The default value is taken from the warehouse configuration but can be overridden for the document.", "", "", false), OptimaDocBuilder.C("IsSynchronizedToErp", "", "The value true is set in the column after a document is successfully synchronized to the ERP system.", "", "", false), OptimaDocBuilder.C("IsAutomaticRealization", "", "The column is used to mark documents confirmed in the ERP system. A similar column IsAutomatic is only used to mark automatic movement documents from thresholds.", "", "", false), OptimaDocBuilder.C("IsFromErpCancellation", "", "If true, then a particular document has been created after a cancelation document in ERP.", "", "", false), OptimaDocBuilder.C("TargetLogisticUnitObjectPositionId", "", "It indicates the ID of an item related to a target logistic unit", "", "", false), OptimaDocBuilder.C("ForcedTargetLogisticUnitTypeId", "", "The type of a target logistic unit. It is used when there is only one logistic unit for the whole document.", "", "", false), OptimaDocBuilder.C("LoadingPriority", "", "It indicates the synchronized value of LoadingPriority recived from XL ERP. For grouped documents, it's the maximum value of source LoadingPriorities.", "", "", false), OptimaDocBuilder.C("DocumentPlannedRealizationDate", "", "Date of planned document realization", "", "", false), OptimaDocBuilder.C("ReservationOnDemandOperator", "", "It indicates which operator is currently processing a reservation on demand. After the process is completed, the value returns to NULL.", "", "", false), OptimaDocBuilder.C("AnySuccessfulReservationOnDemand", "", "If true, then at least a part of a process has resulted in the successful creation of reservations on demand.", "", "", false), OptimaDocBuilder.C("BusinessProcessType", "", "The column indicates the business type of a process:\n0 - DefaultOrUnknown\n1 - InterWarehouseMovement", "", "", false), OptimaDocBuilder.C("ResourcesLockedForNotRealized", "", "If the value of the column is set to true, it means that resources in a document are blocked due to unprocessed items.", "", "", false), OptimaDocBuilder.C("IsSigned", "", "Possible values are:\nNULL - default setting in case the document header step is not executed on a given process (the step has not been Confirmation of receipt realized). The printout should look as before.\n1 - set when the operator selects the value Yes (when the @ConfirmSignature argument = 1) or when the operator selects the right arrow on the Receipt Confirmation step (when the @ConfirmSignature argument = 0 or not defined).\n0 - setting when signature process was confirmed without signing document", "", "", false), OptimaDocBuilder.C("AutomaticRealizePositionsOperator", "", "It describes which operator triggered the action of automatic realization of all items on the document. Its NULL when no operator did.", "", "", false), OptimaDocBuilder.C("AutomaticRealizePositionsAlreadyInvoked", "", "If true, then automatic realization of positions was already invoke for this document.", "", "", false), OptimaDocBuilder.C("DisallowRealizationWithoutGrouping", "", "Indicates if document can be realized only after is grouped", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentsEans has four columns, none with a true flag, and unlike most tables here it has no
    /// Id column. The table text limits it to ERP trade documents in XL. DocumentType and
    /// DocumentId together name the ERP document, Number is its numerator, and EAN is the code.
    /// </summary>
    static XlTableDoc T_DocumentsEans() => OptimaDocBuilder.Table(
        "DocumentsEans", "", "Contains documents eans for ERP trade documents (used only for XL)", "Contains documents eans for ERP trade documents (used only for XL)", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DocumentType", "", "ERP document type", "", "", false), OptimaDocBuilder.C("DocumentId", "", "Document identifier", "", "", false), OptimaDocBuilder.C("Number", "", "Document numerator", "", "", false), OptimaDocBuilder.C("EAN", "", "Document EAN", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentsExtendedProperties is a per-document name/value list. Name is described as unique
    /// within one document, so a single DocumentId can have many rows, each with a different Name.
    /// Yet the flag is true on DocumentId alone. PropertyClass lists 0 for shipping and 1 for
    /// Comarch Shipping properties and names the C# enum DocumentExtendedPropertiesClass. A new
    /// class would need this text updated alongside that enum.
    /// </summary>
    static XlTableDoc T_DocumentsExtendedProperties() => OptimaDocBuilder.Table(
        "DocumentsExtendedProperties", "", "Additional properties for document that may vary between documents.", "Additional properties for document that may vary between documents.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DocumentId", "", "Id of document", "", "", true), OptimaDocBuilder.C("Name", "", "Property key uniqe for document", "", "", false), OptimaDocBuilder.C("Value", "", "Value of property", "", "", false), OptimaDocBuilder.C("PropertyClass", "", "Indicates property group for given property.\n0 - shipping properties\n1 - Comarch Shipping properties\nC# Enum for this: DocumentExtendedPropertiesClass", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentsHashes describes one binary snapshot of an ERP document per row. DocumentHash is
    /// the SHA-1 sum of the DocumentInfo column beside it, so the two are meant to change together.
    /// DocumentId is the flagged column and is described as a link to the Headers table rather than
    /// Documents.
    /// </summary>
    static XlTableDoc T_DocumentsHashes() => OptimaDocBuilder.Table(
        "DocumentsHashes", "", "Contains infofmations about ERP documents in binary format that have influence to create WMS document.", "Contains infofmations about ERP documents in binary format that have influence to create WMS document.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DocumentId", "", "Link to Headers table", "", "", true), OptimaDocBuilder.C("DocumentHash", "", "SHA1 sum of DocumentInfo data.", "", "", false), OptimaDocBuilder.C("DocumentInfo", "", "Informations of ERP document in binary format.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentsOperators records operator assignments, one row each: a document with two assigned
    /// operators would be described as two rows sharing DocumentId, each with its own Id and
    /// OperatorLogin. OperatorLogin is described as a link to the Users table, the same wording as
    /// ConfirmedByOperator in T_Documents.
    /// </summary>
    static XlTableDoc T_DocumentsOperators() => OptimaDocBuilder.Table(
        "DocumentsOperators", "", "Contains operators assigned to documents", "Contains operators assigned to documents", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true), OptimaDocBuilder.C("DocumentId", "", "Link to Documents table", "", "", false), OptimaDocBuilder.C("OperatorLogin", "", "Link to Users table", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentsRelations describes all four columns as "Primary key", but only DocumentId gets the
    /// true flag. The RelationType text lists five kinds, one per line. For example, a WMS document
    /// related to its ERP document is type 2, and a WMS stocktaking header linked to warehouse
    /// documents is type 4. RelatedDocumentType distinguishes what kind of document
    /// RelatedDocumentId points at.
    /// </summary>
    static XlTableDoc T_DocumentsRelations() => OptimaDocBuilder.Table(
        "DocumentsRelations", "", "Table contains relations beteen documents.", "Table contains relations beteen documents.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DocumentId", "", "Primary key", "", "", true), OptimaDocBuilder.C("RelatedDocumentId", "", "Primary key", "", "", false), OptimaDocBuilder.C("RelatedDocumentType", "", "Primary key", "", "", false), OptimaDocBuilder.C("RelationType", "", "Primary key\nAvailable relation types:\n1 - relation of generated document with not realized positions and document on which positions was not realized.\n2 - relation of WMS document and ERP document.\n3 - relation of ERP document and ERP document.\n4 - relation of WMS stocktaking header document and warehouse documents\n5 - relation to first stage document", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentsSearchData is a per-document copy of searchable text, with DocumentId flagged. In
    /// TradeNumberString, the C# escape "\\" yields one backslash, so the output reads
    /// "trade\order". SourceDocumentDateFrom and SourceDocumentDateTo hold the minimum and maximum
    /// warehouse document dates. For a group with documents dated on two different days, they would
    /// hold the earlier and the later day. GroupedNumberString gathers the numerators of grouped
    /// documents.
    /// </summary>
    static XlTableDoc T_DocumentsSearchData() => OptimaDocBuilder.Table(
        "DocumentsSearchData", "", "Table contains information used to searching documents.", "Table contains information used to searching documents.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DocumentId", "", "Link to Documents table", "", "", true), OptimaDocBuilder.C("NumberString", "", "Number of WMS warehouse document. The same as WMS.Documents.NumberString.", "", "", false), OptimaDocBuilder.C("SourceNumberString", "", "Number of ERP warehouse document related with WMS document.", "", "", false), OptimaDocBuilder.C("TradeNumberString", "", "Number of ERP trade\\order document related with WMS document.", "", "", false), OptimaDocBuilder.C("CustomerCode", "", "Code of customer.", "", "", false), OptimaDocBuilder.C("CustomerName", "", "Name of customer.", "", "", false), OptimaDocBuilder.C("WarehouseCode", "", "Symbol of warehouse on which document is created.", "", "", false), OptimaDocBuilder.C("SourceWarehouseCode", "", "Symbol of source warehouse on document. Used in interwarehouse movements and internal orders.", "", "", false), OptimaDocBuilder.C("TargetWarehouseCode", "", "Symbol of target warehouse on document. Used in interwarehouse movements and internal orders.", "", "", false), OptimaDocBuilder.C("SourceDocumentDateFrom", "", "The column is set for both documents and groups of documents, with a minimum document date from a warehouse document.", "", "", false), OptimaDocBuilder.C("SourceDocumentDateTo", "", "The column is set for both documents and groups of documents, with a maximum document date from a warehouse document.", "", "", false), OptimaDocBuilder.C("ExtraData", "", "An additional column that can be used in custom modifications, for example, in the document searching mechanism.", "", "", false), OptimaDocBuilder.C("AllData", "", "The column includes combined data from other columns. It was used, for example, in the full text search mechanism in previous versions.", "", "", false), OptimaDocBuilder.C("TradeDocumentType", "", "It indicates the type of a document from which a warehouse document has been generated; for example, it could be a trade document, order or production commission.", "", "", false), OptimaDocBuilder.C("GroupedNumberString", "", "It contains all the numerators of grouped documents.", "", "", false), OptimaDocBuilder.C("SourceDocumentPlannedRealizationDate", "", "Date of planned document realization", "", "", false), OptimaDocBuilder.C("ShipmentNumberString", "", "Shipment numbers related with document.", "", "", false), OptimaDocBuilder.C("CarRegistrationNumber", "", "Registration of cars from shipments related with document.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentsSignatures stores a signature image as JPG data with a link to its document. It has
    /// three columns, and only Id is flagged. The DocumentId text says "Document's table" while
    /// other methods say "Documents table"; both are plain descriptions.
    /// </summary>
    static XlTableDoc T_DocumentsSignatures() => OptimaDocBuilder.Table(
        "DocumentsSignatures", "", "Signature to document", "Signature to document", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true), OptimaDocBuilder.C("Image", "", "Signature jpg image", "", "", false), OptimaDocBuilder.C("DocumentId", "", "Link to Document's table", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentStates has two columns, Id and a translated Name. Documents.DocumentStateId is
    /// described as a link here.
    /// </summary>
    static XlTableDoc T_DocumentStates() => OptimaDocBuilder.Table(
        "DocumentStates", "", "Contains available document states", "Contains available document states", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true), OptimaDocBuilder.C("Name", "", "Translated state name", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// DocumentTypes lists the fixed identifiers in the Id description itself: 1 Acceptance, 2
    /// Release, 3 Movement, 4 Inventory, 5 Item Quantity Calculation, 6 Internal Order, 7 Shipment.
    /// A Documents row with DocumentTypeId 3 is therefore a movement. Name and Code are described
    /// as depending on the database language, while Id does not.
    /// </summary>
    static XlTableDoc T_DocumentTypes() => OptimaDocBuilder.Table(
        "DocumentTypes", "", "Definitions of available document types", "Definitions of available document types", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key, 1 - Acceptance, 2 - Release, 3 - Movement, 4 - Inventory, 5 - Item Quantity Calculation, 6 - Internal Order, 7 - Shipment", "", "", true), OptimaDocBuilder.C("Name", "", "Translated document name (dependent of database language)", "", "", false), OptimaDocBuilder.C("Code", "", "Translated document code (dependent on database language)", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ErpDocumentsLockingHistory logs ERP document operations. DocumentType, AktywnyValue,
    /// StanValue and StatusValue copy named fields of CDN.MagNag, and WmsSessionId copies SessionId
    /// from WMS.vCurrentSession. Date, Host and Program record when and from where each row was
    /// written. The quoted ERP field names are kept exactly as they appear in ERP.
    /// </summary>
    static XlTableDoc T_ErpDocumentsLockingHistory() => OptimaDocBuilder.Table(
        "ErpDocumentsLockingHistory", "", "The table contains the list of operations performed in ERP documents.", "The table contains the list of operations performed in ERP documents.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true), OptimaDocBuilder.C("DocumentId", "", "It indicates the value of document id", "", "", false), OptimaDocBuilder.C("DocumentType", "", "It indicates value of 'MaN_GIDTyp' from CDN.MagNag.", "", "", false), OptimaDocBuilder.C("Date", "", "It indicates value of stored date.", "", "", false), OptimaDocBuilder.C("AktywnyValue", "", "It indicates value of 'MaN_Aktywny' from CDN.MagNag.", "", "", false), OptimaDocBuilder.C("Host", "", "It indicates value of source host name.", "", "", false), OptimaDocBuilder.C("Program", "", "It indicates value of source program name.", "", "", false), OptimaDocBuilder.C("WmsSessionId", "", "It indicates value of SessionId from WMS.vCurrentSession.", "", "", false), OptimaDocBuilder.C("StanValue", "", "It indicates value of 'MaN_Stan' from CDN.MagNag.", "", "", false), OptimaDocBuilder.C("StatusValue", "", "It indicates value of 'MaN_Status' from CDN.MagNag.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ErpSessionsHistory has thirteen columns. The nine Session columns each copy one field of
    /// CDN.Sesje, such as SessionStart from SES_Start and SessionStop from SES_Stop. Date, Host and
    /// Program describe the recording of the row, as in T_ErpDocumentsLockingHistory. Only Id is
    /// flagged.
    /// </summary>
    static XlTableDoc T_ErpSessionsHistory() => OptimaDocBuilder.Table(
        "ErpSessionsHistory", "", "The table contains information about the history of existing sessions.", "The table contains information about the history of existing sessions.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true), OptimaDocBuilder.C("SessionActive", "", "It indicates value of 'SES_Aktywna' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("SessionId", "", "It indicates value of 'SES_SesjaID' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("SessionUser", "", "It indicates value of 'SES_OpeIdent' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("SessionModule", "", "It indicates value of 'SES_Modul' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("SessionComputer", "", "It indicates value of 'SES_Komputer' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("SessionStart", "", "It indicates value of 'SES_Start' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("SessionStop", "", "It indicates value of 'SES_Stop' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("SessionClarionSpid", "", "It indicates value of 'SES_ClarionSPID' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("SessionAdoSpid", "", "It indicates value of 'SES_ADOSPID' from CDN.Sesje.", "", "", false), OptimaDocBuilder.C("Date", "", "It indicates value of stored date.", "", "", false), OptimaDocBuilder.C("Host", "", "It indicates value of source host name.", "", "", false), OptimaDocBuilder.C("Program", "", "It indicates value of source program name.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// ErpSubElementsIds gives one Id to an ERP subitem that the ERP identifies by three numbers.
    /// MaS_GIDNumer, MaS_GIDLp and MaS_SubGIDLP from CDN.MagSElem are stored as DocumentId,
    /// ElementNumber and SubElementNumber. For example, the second subitem of the first item of
    /// document 10 would be one row holding 10, 1 and 2.
    /// </summary>
    static XlTableDoc T_ErpSubElementsIds() => OptimaDocBuilder.Table(
        "ErpSubElementsIds", "", "The table contains information about ERP subitems.", "The table contains information about ERP subitems.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true), OptimaDocBuilder.C("DocumentId", "", "It indicates value of 'MaS_GIDNumer' from CDN.MagSElem.", "", "", false), OptimaDocBuilder.C("ElementNumber", "", "It indicates value of 'MaS_GIDLp' from CDN.MagSElem.", "", "", false), OptimaDocBuilder.C("SubElementNumber", "", "It indicates value of 'MaS_SubGIDLP' from CDN.MagSElem.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// FeaturesConfiguration flags AttributeGroupId rather than an Id column. Order is described as
    /// zero-based with a step of 1, so a group of three features gets 0, 1 and 2. Inserting a
    /// feature in the middle shifts every later Order by one. Both ids refer to ERP columns named
    /// in the text.
    /// </summary>
    static XlTableDoc T_FeaturesConfiguration() => OptimaDocBuilder.Table(
        "FeaturesConfiguration", "", "The table contains configuration settings for features.", "The table contains configuration settings for features.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("AttributeGroupId", "", "It indicates the group of attribute classes. It refers to the AKp_id column from CDN.AttributesCompletes.", "", "", true), OptimaDocBuilder.C("AttributeClassId", "", "It indicates a feature. It refers to the AtK_ID column from CDN.ClassAttributes.", "", "", false), OptimaDocBuilder.C("Order", "", "The order of features is written from 0, incremented by 1.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// FeaturesValues stores feature values per lot and article, with FeatureType naming how Value
    /// is to be read. The codes are 0 for None and 10 to 17 for String, Decimal, Integer, Bool,
    /// Byte, Date, DateTime and Time, so 1 to 9 are not listed. For example, a date feature carries
    /// FeatureType 15. Each code line starts with "- " after a "\n".
    /// </summary>
    static XlTableDoc T_FeaturesValues() => OptimaDocBuilder.Table(
        "FeaturesValues", "", "The table contains feature values.", "The table contains feature values.", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key.", "", "", true), OptimaDocBuilder.C("LotId", "", "It indicates a lot to which a feature value applies.", "", "", false), OptimaDocBuilder.C("ArticleId", "", "It indicates an article a feature value applies to.", "", "", false), OptimaDocBuilder.C("FeatureId", "", "It indicates a feature to which a value is assigned.", "", "", false), OptimaDocBuilder.C("FeatureType", "", "The value type of a feature:\n- 0 - None\n- 10 - String\n- 11 - Decimal\n- 12 - Integer\n- 13 - Bool\n- 14 - Byte\n- 15 - Date\n- 16 - DateTime\n- 17 - Time", "", "", false), OptimaDocBuilder.C("Value", "", "Feature value.", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
    /// <summary>
    /// GroupedDocuments maps a group to its member documents: a group of three documents is
    /// described as three rows sharing GroupDocumentId, which is the flagged column. The same
    /// grouping is described elsewhere by Documents.IsGrouped and
    /// DocumentsSearchData.GroupedNumberString, so changes to the grouping should be reflected in
    /// all three descriptions.
    /// </summary>
    static XlTableDoc T_GroupedDocuments() => OptimaDocBuilder.Table(
        "GroupedDocuments", "", "Relational table between created groups and documents inserted into group", "Relational table between created groups and documents inserted into group", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("GroupDocumentId", "", "Identifier of grouped document", "", "", true), OptimaDocBuilder.C("DocumentId", "", "Link to Documents table", "", "", false) }, System.Array.Empty<XlIndexDoc>(), System.Array.Empty<(string, string, string, string)>(), "WMS");
}
