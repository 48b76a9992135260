
/*
 * Builds documentation records for three WMS warehouse tables and looks up any table's record by
 * name. Each T_ factory hands a table name, its description text and a column list to
 * OptimaDocBuilder.Table, builds every column entry with OptimaDocBuilder.C, passes empty index
 * and four-string tuple arrays, and ends with the "WMS" tag. Get is the entry point. It
 * upper-cases the requested name, matches it against fixed labels, and calls only the matching
 * factory, or returns null when nothing matches. No fields or shared state exist, so calls can
 * come in any order, and every lookup runs the builder again instead of reusing an earlier result.
 */
namespace SqlManager.Docs;

internal static partial class WmsDoc
{
    /// <summary>
    /// Describes the warehouse master table with 17 columns, passing the same sentence as both
    /// description arguments. The trailing boolean of C is true only for Id, the column described
    /// as primary key, and false for the other 16. Several column texts state nullability rules:
    /// Code and Name are NULL for migrated warehouses but filled for virtual ones, while
    /// ErpWarehouseId is NULL for virtual warehouses. Keeping those texts paired matters when
    /// editing. The entries go to the builder in array order, and no index or tuple entries are
    /// supplied.
    /// </summary>
    static XlTableDoc T_Warehouses() => OptimaDocBuilder.Table("Warehouses", "", "Contains transfered warehouses from ERP and virtual warehouses created in Dispatcher Desktop.",
        "Contains transfered warehouses from ERP and virtual warehouses created in Dispatcher Desktop.",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Id", "", "Primary key", "", "", true),
            OptimaDocBuilder.C("Code", "", "NULL for migrated warehouse, warehouse symbol for virtual warehouse.", "", "", false),
            OptimaDocBuilder.C("Name", "", "NULL for migrated warehouse, warehouse name for virtual warehouse.", "", "", false),
            OptimaDocBuilder.C("IsVirtual", "", "Determines whether warehouse is virtual.", "", "", false),
            OptimaDocBuilder.C("IsArchived", "", "Determines whether warehouse is archived. Warehouse can be archived when it is a part of virtual warehouse or it is virtual warehouse and all of its component warehouses were detached.", "", "", false),
            OptimaDocBuilder.C("CreationDate", "", "Date of warehouse creation or migration.", "", "", false),
            OptimaDocBuilder.C("ArchivingDate", "", "Date when warehouse has been merged to virtual warehouse. For virtual warehouse it is date when all of its component warehouse has been detached.", "", "", false),
            OptimaDocBuilder.C("ErpWarehouseId", "", "Id of related warehouse in ERP system. It is set to NULL for virtual warehouse.", "", "", false),
            OptimaDocBuilder.C("DefaultWarehouseId", "", "Default is NULL, Id of warehouse which was set to default for virtual warehouse (used in acceptances).", "", "", false),
            OptimaDocBuilder.C("IsWms", "", "Information whether warehouse has been marked as WMS (then all it's resources are moved to WMS and it's possible to create documents on that warehouse).", "", "", false),
            OptimaDocBuilder.C("UndefinedLocationId", "", "It points to a location ID representing an unspecified location for a warehouse. (WMS.StructureObjects)", "", "", false),
            OptimaDocBuilder.C("HasLocations", "", "It indicates whether a warehouse has locations. If the value is set to false, then the warehouse should only have an unspecified location.", "", "", false),
            OptimaDocBuilder.C("HasSharedLocations", "", "It indicates whether the integral warehouses of a given virtual warehouse can share locations.", "", "", false),
            OptimaDocBuilder.C("HasMultipleDefaultLocations", "", "It indicates whether a virtual warehouse has several default locations. Used for optimization.", "", "", false),
            OptimaDocBuilder.C("IsQuantitative", "", "If the value is equal to 1, it means that a warehouse is quantitative.", "", "", false),
            OptimaDocBuilder.C("MainObjectId", "", "It points to the main object of an integral warehouse. Needed when importing virtual warehouses.", "", "", false),
            OptimaDocBuilder.C("WmsWarehouseCheckDate", "", "It indicates when the check WMS Support was checked in the ERP system.", "", "", false),
        },
        Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");


    /// <summary>
    /// Describes the per-warehouse settings table with 20 columns, keyed by WarehouseId, which is
    /// the only column whose trailing flag is true. Four permission flags for component warehouses
    /// come in pairs: acceptance and release documents, then movement target and movement source.
    /// The IsLocationsHandlingFixed text holds "\n" escapes, so the string passed to C contains
    /// real line breaks between the 0 (Variable) and 1 (Fixed) meanings, and how they are shown
    /// depends on the consumer of the record. ExcessWarehouseId names WMS.Warehouses as its target
    /// table in text only, because the tuple array is left empty.
    /// </summary>
    static XlTableDoc T_WarehousesParameters() => OptimaDocBuilder.Table("WarehousesParameters", "", "Contains parameters for warehouse",
        "Contains parameters for warehouse",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("WarehouseId", "", "Link to Warehouses table", "", "", true),
            OptimaDocBuilder.C("HasMovedResources", "", "Describes whether resources has been migrated to WMS (migration process went well).", "", "", false),
            OptimaDocBuilder.C("IsStructureMigrated", "", "Describes whether warehouse structure (locations) has beed migrated.", "", "", false),
            OptimaDocBuilder.C("IsAcceptanceAllowed", "", "Used for component warehouses for virtual warehouse, specify whether it's possible to create acceptance document for component warehouse", "", "", false),
            OptimaDocBuilder.C("IsReleaseAllowed", "", "Used for component warehouses for virtual warehouse, specify whether it's possible to create release document for component warehouse", "", "", false),
            OptimaDocBuilder.C("IsMovementAcceptanceAllowed", "", "Used for component warehouses for virtual warehouse, specify whether it's possible to create movement document for component warehouse and select that warehouse positions as target", "", "", false),
            OptimaDocBuilder.C("IsMovementReleaseAllowed", "", "Used for component warehouses for virtual warehouse, specify whether it's possible to create movement document for component warehouse and select that warehouse positions as source", "", "", false),
            OptimaDocBuilder.C("AcceptanceOnlyOnDefaultLocation", "", "True if articles could be stored only on default locations", "", "", false),
            OptimaDocBuilder.C("LocationsOperationType", "", "Type of a warehouse location", "", "", false),
            OptimaDocBuilder.C("AllowMultipleWarehousesResources", "", "It indicates if resources from multiple warehouses are allowed in a location", "", "", false),
            OptimaDocBuilder.C("AllowSharingLocations", "", "It indicates whether sharing locations between integral warehouses is allowed", "", "", false),
            OptimaDocBuilder.C("IsMovementAcceptanceComponentChangeAllowed", "", "It indicates whether resources can change an integral warehouse in warehouse receipt documents", "", "", false),
            OptimaDocBuilder.C("IsMovementReleaseComponentChangeAllowed", "", "It indicates whether resources can change an integral warehouse in release documents", "", "", false),
            OptimaDocBuilder.C("IsLocationsHandlingFixed", "", "Indicates type of locations handling for virtual warehouses.\n0 - Variable.\n1 - Fixed. Standard handling.", "", "", false),
            OptimaDocBuilder.C("DefaultStocktakingReadingComponentWarehouseId", "", "Default component warehouse for new stocktaking reading positions for warehouse with variable locations", "", "", false),
            OptimaDocBuilder.C("ComponentWarehousePriority", "", "Component warehouse priority for stocktaking lots merging from different component warehouses", "", "", false),
            OptimaDocBuilder.C("ExcessWarehouseId", "", "It indicates an excess warehouse. A reference to the WMS.Warehouses table.", "", "", false),
            OptimaDocBuilder.C("IsStocktakingWithMachineLearningOn", "", "It describes whether stocktaking with machine learning component is turned on.", "", "", false),
            OptimaDocBuilder.C("AutomaticallyRealizeCancelledDocumentInSynchro", "", "Indicates whether cancelled documents are automatically realized in synchronization", "", "", false),
            OptimaDocBuilder.C("LocationIdForCancelledDocuments", "", "Indicates the location ID for cancelled documents", "", "", false),
        },
        Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");


    /// <summary>
    /// Describes the parent-child link table for virtual warehouses, with only two columns. Here
    /// the two description arguments differ: the second adds that each component warehouse also has
    /// a row linking it to itself. For example, component 5 inside virtual warehouse 9 gives rows
    /// (9, 5) and (5, 5), and a standalone warehouse 7 still gives (7, 7). The trailing flag is
    /// true on ParentWarehouseId alone. Both columns are described only as links to Warehouses, and
    /// no tuple entries record those links.
    /// </summary>
    static XlTableDoc T_WarehousesRelations() => OptimaDocBuilder.Table("WarehousesRelations", "", "For virtual warehouses table contains relation between virtual warehouse and its component warehouses, where column ParentWarehouseId identifies virtual warehouse and ChildWarehouseId identifies component warehouse.",
        "For virtual warehouses table contains relation between virtual warehouse and its component warehouses, where column ParentWarehouseId identifies virtual warehouse and ChildWarehouseId identifies component warehouse. Additionally for each component warehouse (regardless of whether it is part of virtual warehouse) table contains relation between this component warehouse and itself.",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("ParentWarehouseId", "", "Link to Warehouses table", "", "", true),
            OptimaDocBuilder.C("ChildWarehouseId", "", "Link to Warehouses table", "", "", false),
        },
        Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "WMS");


    /// <summary>
    /// Resolves a table name to its documentation record. It upper-cases the name with the
    /// invariant culture and compares it against upper-case literal labels. For example,
    /// "warehousesRelations" becomes "WAREHOUSESRELATIONS" and runs T_WarehousesRelations. Only the
    /// matching arm's factory is called. Any name that differs in more than case, such as one with
    /// surrounding spaces or a "WMS." prefix, falls to the discard and yields null, so callers must
    /// handle null. A null name throws NullReferenceException on the ToUpperInvariant call. A new
    /// arm needs an upper-case label, because a label with any lower-case letter could never match.
    /// </summary>
    public static XlTableDoc? Get(string name) => name.ToUpperInvariant() switch
    {
        "ABCXYZMATRIX"                                => T_AbcXyzMatrix(),
        "ADDITIONALCOLUMNNAMES"                       => T_AdditionalColumnNames(),
        "ADDITIONALCOLUMNS"                           => T_AdditionalColumns(),
        "ADDITIONALCOLUMNSCONFIGURATION"              => T_AdditionalColumnsConfiguration(),
        "AGGREGATEDDOCUMENTS"                         => T_AggregatedDocuments(),
        "AGGREGATEDITEMS"                             => T_AggregatedItems(),
        "AGGREGATIONS"                                => T_Aggregations(),
        "ALGORITHMS"                                  => T_Algorithms(),
        "ALGORITHMSPARAMETERS"                        => T_AlgorithmsParameters(),
        "ALGORITHMSPROCESSES"                         => T_AlgorithmsProcesses(),
        "ALLOWEDLOGISTICUNITS"                        => T_AllowedLogisticUnits(),
        "APPLICATIONIDENTIFIERS"                      => T_ApplicationIdentifiers(),
        "ARTICLESDEFAULTLOCATIONS"                    => T_ArticlesDefaultLocations(),
        "ARTICLESOBJECTPARAMETERS"                    => T_ArticlesObjectParameters(),
        "ATTRIBUTES"                                  => T_Attributes(),
        "AUTOMATICFORKLIFTS"                          => T_AutomaticForklifts(),
        "AUTOMATICFORKLIFTSCONFIGURATIONPROFILES"     => T_AutomaticForkliftsConfigurationProfiles(),
        "AUTOMATICFORKLIFTSSESSIONS"                  => T_AutomaticForkliftsSessions(),
        "AVAILABILITYDELIVERYMETHODS"                 => T_AvailabilityDeliveryMethods(),
        "AVAILABILITYOPERATORS"                       => T_AvailabilityOperators(),
        "AVAILABILITYSETTINGS"                        => T_AvailabilitySettings(),
        "AVAILABILITYWAREHOUSES"                      => T_AvailabilityWarehouses(),
        "AVAILABLEDOCUMENTSRELATIONS"                 => T_AvailableDocumentsRelations(),
        "AVAILABLEPRINTERS"                           => T_AvailablePrinters(),
        "AVAILABLETRADEDOCUMENTS"                     => T_AvailableTradeDocuments(),
        "BINARYDATA"                                  => T_BinaryData(),
        "BINARYDATAREPOSITORY"                        => T_BinaryDataRepository(),
        "BINARYDATATRANSLATIONS"                      => T_BinaryDataTranslations(),
        "BUTTONACTIONPARAMETERS"                      => T_ButtonActionParameters(),
        "BUTTONACTIONS"                               => T_ButtonActions(),
        "BUTTONIMAGES"                                => T_ButtonImages(),
        "BUTTONLAYERS"                                => T_ButtonLayers(),
        "BUTTONS"                                     => T_Buttons(),
        "BUTTONTYPES"                                 => T_ButtonTypes(),
        "CONFIGURATION"                               => T_Configuration(),
        "CONFIGURATIONDEFAULTVALUES"                  => T_ConfigurationDefaultValues(),
        "CONFIGURATIONPROFILES"                       => T_ConfigurationProfiles(),
        "CONFIGURATIONPROFILESOPERATORS"              => T_ConfigurationProfilesOperators(),
        "CONFIGURATIONVALUES"                         => T_ConfigurationValues(),
        "CONVERSIONHISTORY"                           => T_ConversionHistory(),
        "CONVERTERCONFIGURATIONELEMENTS"              => T_ConverterConfigurationElements(),
        "CONVERTERCONFIGURATIONPROCESSES"             => T_ConverterConfigurationProcesses(),
        "CONVERTERSCONFIGURATION"                     => T_ConvertersConfiguration(),
        "DELIVERYMETHODS"                             => T_DeliveryMethods(),
        "DOCUMENTS"                                   => T_Documents(),
        "DOCUMENTSEANS"                               => T_DocumentsEans(),
        "DOCUMENTSEXTENDEDPROPERTIES"                 => T_DocumentsExtendedProperties(),
        "DOCUMENTSHASHES"                             => T_DocumentsHashes(),
        "DOCUMENTSOPERATORS"                          => T_DocumentsOperators(),
        "DOCUMENTSRELATIONS"                          => T_DocumentsRelations(),
        "DOCUMENTSSEARCHDATA"                         => T_DocumentsSearchData(),
        "DOCUMENTSSIGNATURES"                         => T_DocumentsSignatures(),
        "DOCUMENTSTATES"                              => T_DocumentStates(),
        "DOCUMENTTYPES"                               => T_DocumentTypes(),
        "ERPDOCUMENTSLOCKINGHISTORY"                  => T_ErpDocumentsLockingHistory(),
        "ERPSESSIONSHISTORY"                          => T_ErpSessionsHistory(),
        "ERPSUBELEMENTSIDS"                           => T_ErpSubElementsIds(),
        "FEATURESCONFIGURATION"                       => T_FeaturesConfiguration(),
        "FEATURESVALUES"                              => T_FeaturesValues(),
        "GROUPEDDOCUMENTS"                            => T_GroupedDocuments(),
        "GROUPEDITEMS"                                => T_GroupedItems(),
        "GROUPSHEADERS"                               => T_GroupsHeaders(),
        "GROUPSITEMS"                                 => T_GroupsItems(),
        "GS1SYMBOLS"                                  => T_Gs1Symbols(),
        "GS1SYMBOLSINUSE"                             => T_Gs1SymbolsInUse(),
        "ITEMFEATUREVALUES"                           => T_ItemFeatureValues(),
        "ITEMS"                                       => T_Items(),
        "ITEMSBUNDLES"                                => T_ItemsBundles(),
        "ITEMSUGGESTEDLOCALIZATIONS"                  => T_ItemSuggestedLocalizations(),
        "ITEMTARGETFEATUREVALUES"                     => T_ItemTargetFeatureValues(),
        "LOGISTICUNITBARCODETYPES"                    => T_LogisticUnitBarcodeTypes(),
        "LOGISTICUNITHIERARCHYFLAT"                   => T_LogisticUnitHierarchyFlat(),
        "LOGISTICUNITOBJECTS"                         => T_LogisticUnitObjects(),
        "LOGISTICUNITOPERATIONS"                      => T_LogisticUnitOperations(),
        "LOGISTICUNITPHYSICALOBJECTS"                 => T_LogisticUnitPhysicalObjects(),
        "LOGISTICUNITSLIMITS"                         => T_LogisticUnitsLimits(),
        "LOGISTICUNITTYPES"                           => T_LogisticUnitTypes(),
        "LOTFEATURESWITHVALUES"                       => T_LotFeaturesWithValues(),
        "LOTSMAPPINGS"                                => T_LotsMappings(),
        "LOTSONSTOCKTAKING"                           => T_LotsOnStocktaking(),
        "MULTIPICKINGDOCUMENTSAGGREGATIONS"           => T_MultipickingDocumentsAggregations(),
        "MULTIPICKINGGROUPDOCUMENTBARCODES"           => T_MultipickingGroupDocumentBarcodes(),
        "MULTIPICKINGGROUPDOCUMENTPACKAGENUMBER"      => T_MultipickingGroupDocumentPackageNumber(),
        "MULTIPICKINGGROUPITEMS"                      => T_MultipickingGroupItems(),
        "MULTIPICKINGITEMSAGGREGATIONS"               => T_MultipickingItemsAggregations(),
        "MULTIPICKINGPACKAGES"                        => T_MultipickingPackages(),
        "NORMS"                                       => T_Norms(),
        "NORMSTOFULFILLED"                            => T_NormsToFulfilled(),
        "NUMBERS"                                     => T_Numbers(),
        "NUMERATORS"                                  => T_Numerators(),
        "OBJECTOPERATIONS"                            => T_ObjectOperations(),
        "OBJECTTYPES"                                 => T_ObjectTypes(),
        "ONLINERESERVATIONS"                          => T_OnlineReservations(),
        "ONLINERESERVATIONSITEMSRELATIONS"            => T_OnlineReservationsItemsRelations(),
        "ONLINERESERVATIONSSTOCKTAKINGELEMENTSRELATIONS" => T_OnlineReservationsStocktakingElementsRelations(),
        "OPERATORSDOCUMENTSBARCODES"                  => T_OperatorsDocumentsBarcodes(),
        "OPERATORSOBJECTPARAMETERS"                   => T_OperatorsObjectParameters(),
        "OPERATORSPINS"                               => T_OperatorsPins(),
        "OPERATORSPREFERENCES"                        => T_OperatorsPreferences(),
        "OPERATORSPROFILESOBJECTPARAMETERS"           => T_OperatorsProfilesObjectParameters(),
        "OPERATORSSSOTOKENS"                          => T_OperatorsSSOTokens(),
        "PARAMETERCLASSES"                            => T_ParameterClasses(),
        "PARAMETERCLASSESOBJECTTYPES"                 => T_ParameterClassesObjectTypes(),
        "PARAMETERCLASSVALUES"                        => T_ParameterClassValues(),
        "PARAMETERS"                                  => T_Parameters(),
        "PARAMETERTYPE"                               => T_ParameterType(),
        "PARAMETERVALUES"                             => T_ParameterValues(),
        "PINAUTHENTICATIONRESULTS"                    => T_PinAuthenticationResults(),
        "PLANNEDRESOURCES"                            => T_PlannedResources(),
        "POSTCONVERSIONDATAUPDATE"                    => T_PostConversionDataUpdate(),
        "PRINTERS"                                    => T_Printers(),
        "PRINTERSWAREHOUSES"                          => T_PrintersWarehouses(),
        "PRINTOUTS"                                   => T_Printouts(),
        "PRINTOUTSARGUMENTS"                          => T_PrintoutsArguments(),
        "PRINTOUTSARTICLES"                           => T_PrintoutsArticles(),
        "PRINTOUTSCUSTOMERS"                          => T_PrintoutsCustomers(),
        "PRINTOUTSDATASOURCES"                        => T_PrintoutsDatasources(),
        "PRINTOUTSDEFINITIONS"                        => T_PrintoutsDefinitions(),
        "PRINTOUTSLOGISTICUNITSTYPES"                 => T_PrintoutsLogisticUnitsTypes(),
        "PRINTOUTSLOGS"                               => T_PrintoutsLogs(),
        "PRINTOUTSOBJECTS"                            => T_PrintoutsObjects(),
        "PRINTOUTSOPERATORS"                          => T_PrintoutsOperators(),
        "PRINTOUTSPLACES"                             => T_PrintoutsPlaces(),
        "PRINTOUTSPRINTERS"                           => T_PrintoutsPrinters(),
        "PRINTOUTSQUEUE"                              => T_PrintoutsQueue(),
        "PRINTOUTSTYPES"                              => T_PrintoutsTypes(),
        "PRINTOUTSWAREHOUSES"                         => T_PrintoutsWarehouses(),
        "PRIORITIES"                                  => T_Priorities(),
        "PROCESSES"                                   => T_Processes(),
        "PROCESSGROUPS"                               => T_ProcessGroups(),
        "PROCESSLOGS"                                 => T_ProcessLogs(),
        "PROCESSLOOPS"                                => T_ProcessLoops(),
        "PROCESSSTAGES"                               => T_ProcessStages(),
        "PROCESSSTAGESDEFINITIONS"                    => T_ProcessStagesDefinitions(),
        "PROCESSTASKS"                                => T_ProcessTasks(),
        "PROFILESSETTINGS"                            => T_ProfilesSettings(),
        "PROFILESSETTINGSVIEWSSTYLES"                 => T_ProfilesSettingsViewsStyles(),
        "QUEUE"                                       => T_Queue(),
        "QUEUEHISTORY"                                => T_QueueHistory(),
        "REFRESHTOKENS"                               => T_RefreshTokens(),
        "REPORTS"                                     => T_Reports(),
        "RESOURCECHANGES"                             => T_ResourceChanges(),
        "RESOURCESAVAILABLEFORCHANGES"                => T_ResourcesAvailableForChanges(),
        "SCANNEDQUANTITYCODES"                        => T_ScannedQuantityCodes(),
        "SESSIONCONFIGURATION"                        => T_SessionConfiguration(),
        "SESSIONS"                                    => T_Sessions(),
        "SHAREDLOCATIONS"                             => T_SharedLocations(),
        "SHIFTS"                                      => T_Shifts(),
        "SHIPMENTPACKAGES"                            => T_ShipmentPackages(),
        "SHIPMENTPACKAGESPROPERTIES"                  => T_ShipmentPackagesProperties(),
        "SHIPMENTPACKAGESRELATIONS"                   => T_ShipmentPackagesRelations(),
        "SHIPPERS"                                    => T_Shippers(),
        "SHIPPERSPRINTERS"                            => T_ShippersPrinters(),
        "SHIPPINGATTRIBUTESCLASSES"                   => T_ShippingAttributesClasses(),
        "SHIPPINGATTRIBUTESVALUES"                    => T_ShippingAttributesValues(),
        "SHIPPINGCONFIGURATION"                       => T_ShippingConfiguration(),
        "SHIPPINGORDERTEMPLATES"                      => T_ShippingOrderTemplates(),
        "SOURCEELEMENTSRELATIONS"                     => T_SourceElementsRelations(),
        "SOURCEITEMS"                                 => T_SourceItems(),
        "STAGEPROCESSTASKS"                           => T_StageProcessTasks(),
        "STOCKTAKINGCANCELLATIONREASONS"              => T_StocktakingCancellationReasons(),
        "STOCKTAKINGELEMENTS"                         => T_StocktakingElements(),
        "STOCKTAKINGELEMENTSPHYSICALLOGISTICUNITCODES" => T_StocktakingElementsPhysicalLogisticUnitCodes(),
        "STOCKTAKINGELEMENTSSUMMARY"                  => T_StocktakingElementsSummary(),
        "STOCKTAKINGLEAFLOCALIZATIONS"                => T_StocktakingLeafLocalizations(),
        "STOCKTAKINGLOCALIZATIONS"                    => T_StocktakingLocalizations(),
        "STOCKTAKINGLOTDIFFERENCES"                   => T_StocktakingLotDifferences(),
        "STOCKTAKINGLOTS"                             => T_StocktakingLots(),
        "STOCKTAKINGREADINGS"                         => T_StocktakingReadings(),
        "STOCKTAKINGREADINGSELEMENTS"                 => T_StocktakingReadingsElements(),
        "STOCKTAKINGREPORTDOCUMENTS"                  => T_StocktakingReportDocuments(),
        "STOCKTAKINGREPORTHEADERS"                    => T_StocktakingReportHeaders(),
        "STOCKTAKINGREPORTQUEUEMESSAGES"              => T_StocktakingReportQueueMessages(),
        "STOCKTAKINGREPORTSTATUSES"                   => T_StocktakingReportStatuses(),
        "STOCKTAKINGREPORTUNCONFIRMEDDOCUMENTS"       => T_StocktakingReportUnconfirmedDocuments(),
        "STOCKTAKINGSCHEDULEARTICLES"                 => T_StocktakingScheduleArticles(),
        "STOCKTAKINGSCHEDULELOCALIZATIONS"            => T_StocktakingScheduleLocalizations(),
        "STOCKTAKINGSCHEDULES"                        => T_StocktakingSchedules(),
        "STOCKTAKINGSCHEDULESOPERATORS"               => T_StocktakingSchedulesOperators(),
        "STOCKTAKINGSCHEDULETEAMS"                    => T_StocktakingScheduleTeams(),
        "STOCKTAKINGSHEETARTICLES"                    => T_StocktakingSheetArticles(),
        "STOCKTAKINGSHEETS"                           => T_StocktakingSheets(),
        "STOCKTAKINGSHEETSOPERATORS"                  => T_StocktakingSheetsOperators(),
        "STOCKTAKINGSHEETSOPERATORSLOCALIZATIONS"     => T_StocktakingSheetsOperatorsLocalizations(),
        "STOCKTAKINGSHEETSTATES"                      => T_StocktakingSheetStates(),
        "STOCKTAKINGSHEETTEAMS"                       => T_StocktakingSheetTeams(),
        "STOCKTAKINGSUBELEMENTS"                      => T_StocktakingSubElements(),
        "STOCKTAKINGSUBELEMENTTEAMS"                  => T_StocktakingSubelementTeams(),
        "STOCKTAKINGTEAMEXTRAMEMBERS"                 => T_StocktakingTeamExtraMembers(),
        "STOCKTAKINGTEAMMEMBERS"                      => T_StocktakingTeamMembers(),
        "STOCKTAKINGTEAMS"                            => T_StocktakingTeams(),
        "STOCKTAKINGWAREHOUSES"                       => T_StocktakingWarehouses(),
        "STRUCTUREOBJECTS"                            => T_StructureObjects(),
        "STRUCTUREOBJECTSDEFINITIONS"                 => T_StructureObjectsDefinitions(),
        "STRUCTUREOBJECTSRESOURCES"                   => T_StructureObjectsResources(),
        "STRUCTUREOBJECTSRESOURCESHISTORY"            => T_StructureObjectsResourcesHistory(),
        "STRUCTUREOBJECTSTYPES"                       => T_StructureObjectsTypes(),
        "STRUCTUREOBJECTTOPROCESSSTAGE"               => T_StructureObjectToProcessStage(),
        "SUBITEMS"                                    => T_Subitems(),
        "SUBITEMSHISTORY"                             => T_SubitemsHistory(),
        "SUBITEMSSOURCEDOCUMENTSRESERVATIONS"         => T_SubitemsSourceDocumentsReservations(),
        "SUGGESTIONASSIGNMENTSDIFFERENCE"             => T_SuggestionAssignmentsDifference(),
        "TRANSLATIONS"                                => T_Translations(),
        "TRANSLATIONVALUES"                           => T_TranslationValues(),
        "USEDBARCODES"                                => T_UsedBarcodes(),
        "WAREHOUSEREPORTDOCUMENTS"                    => T_WarehouseReportDocuments(),
        "WAREHOUSEREPORTHEADERS"                      => T_WarehouseReportHeaders(),
        "WAREHOUSEREPORTQUEUEMESSAGES"                => T_WarehouseReportQueueMessages(),
        "WAREHOUSEREPORTSTATUSES"                     => T_WarehouseReportStatuses(),
        "WAREHOUSEREPORTUNCONFIRMEDDOCUMENTS"         => T_WarehouseReportUnconfirmedDocuments(),
        "WAREHOUSES"                                  => T_Warehouses(),
        "WAREHOUSESPARAMETERS"                        => T_WarehousesParameters(),
        "WAREHOUSESRELATIONS"                         => T_WarehousesRelations(),
        _ => null,
    };
}
