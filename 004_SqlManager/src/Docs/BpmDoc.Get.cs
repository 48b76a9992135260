/*
 * Resolves a table name to its documentation object. The name is upper-cased, then matched exactly
 * against a fixed list of table names, and each listed name calls one parameterless static method
 * of this class whose result is returned. Matching ignores case but nothing else: there is no
 * trimming, prefix matching or partial matching. A name that is not listed gives null rather than
 * an exception, so callers must check the result. Get keeps no state between calls, so calls can
 * come in any order.
 */
using System;
namespace SqlManager.Docs;
internal static partial class BpmDoc
{
    /// <summary>
    /// Returns the doc built by the method tied to the name, or null when the name is unknown. For
    /// example, "Df_ApiKeys" becomes "DF_APIKEYS" and returns T_DF_ApiKeys(). A null name throws
    /// NullReferenceException at the ToUpperInvariant call before any matching happens. A name with
    /// leading or trailing spaces, such as " DF_CONF", keeps those spaces, matches no label and
    /// falls through to null.
    /// </summary>
    public static XlTableDoc? Get(string name)
    {
        // Upper-casing with the invariant culture makes the result independent of the current
        // thread culture, so "df_conf" becomes "DF_CONF" on any machine. Because the value
        // switched on never contains lowercase letters, every case label must be written fully in
        // upper case. A label holding any lowercase letter could never be reached.
        switch (name.ToUpperInvariant())
        {
            // Each case returns at once, so no break is needed and control never falls through to
            // another case. The labels are sorted alphabetically for reading only, and order has
            // no effect on which case runs, because a string switch compares whole values. C#
            // rejects duplicate case labels at compile time, so each name leads to exactly one
            // method. Adding a table means adding one upper-case label here and a matching static
            // method.
            case "DF_APIKEYS": return T_DF_ApiKeys();
            case "DF_APPLICATIONS": return T_DF_Applications();
            case "DF_CHANGEPASSWORDTMP": return T_DF_ChangePasswordTmp();
            case "DF_CONF": return T_DF_Conf();
            case "DF_CONFANONYMIZABLECONTROLS": return T_DF_ConfAnonymizableControls();
            case "DF_CONFAPACCESS": return T_DF_ConfAPAccess();
            case "DF_CONFAPATTRIBUTE": return T_DF_ConfAPAttribute();
            case "DF_CONFAPCONTROL": return T_DF_ConfAPControl();
            case "DF_CONFAPDICTIONARY": return T_DF_ConfAPDictionary();
            case "DF_CONFAPDOCUMENTFLOW": return T_DF_ConfAPDocumentFlow();
            case "DF_CONFAPFOLDERPATHS": return T_DF_ConfAPFolderPaths();
            case "DF_CONFAPTEMPLATES": return T_DF_ConfAPTemplates();
            // This label is a leading part of the next one, but matching is by the whole string.
            // "...DOCUMENTTYPESETTINGS" reaches only the Settings method and never the Mappings
            // method, and the reverse holds too.
            case "DF_CONFCFATTACHMENTARCHIVEDOCUMENTTYPESETTINGS": return T_DF_ConfCFAttachmentArchiveDocumentTypeSettings();
            case "DF_CONFCFATTACHMENTARCHIVEDOCUMENTTYPESETTINGSMAPPINGS": return T_DF_ConfCFAttachmentArchiveDocumentTypeSettingsMappings();
            case "DF_CONFCFCARDDOKFLOW": return T_DF_ConfCFCardDokFlow();
            case "DF_CONFCFCONTROLSECTIONS": return T_DF_ConfCFControlSections();
            // The label is the upper-case form of the method's table name even where the method
            // name uses different casing, such as Cf here against CF elsewhere. Callers supply the
            // label text in any casing, not the method name.
            case "DF_CONFCFCTRLANALITYCALDESCRIPTION": return T_DF_ConfCfCtrlAnalitycalDescription();
            case "DF_CONFCFCTRLDICTIONARY": return T_DF_ConfCFCtrlDictionary();
            case "DF_CONFCFCTRLTYPE": return T_DF_ConfCFCtrlType();
            case "DF_CONFCFCUSTOMLISTS": return T_DF_ConfCFCustomLists();
            case "DF_CONFCFMULTILINECTRLCOLUMNS": return T_DF_ConfCFMultiLineCtrlColumns();
            case "DF_CONFCFMULTILINECTRLLISTS": return T_DF_ConfCFMultiLineCtrlLists();
            case "DF_CONFCFRELATEDCONTROLS": return T_DF_ConfCFRelatedControls();
            case "DF_CONFCFRELATEDWORKFLOWTYPES": return T_DF_ConfCFRelatedWorkflowTypes();
            case "DF_CONFCFTABS": return T_DF_ConfCFTabs();
            case "DF_CONFCMDICTIONARY": return T_DF_ConfCMDictionary();
            case "DF_CONFCMSETTINGS": return T_DF_ConfCMSettings();
            case "DF_CONFDAYSOFF": return T_DF_ConfDaysOff();
            case "DF_CONFDSACCESS": return T_DF_ConfDSAccess();
            case "DF_CONFDSCONNECTION": return T_DF_ConfDSConnection();
            case "DF_CONFDSCTRLCONDITION": return T_DF_ConfDSCtrlCondition();
            case "DF_CONFDSDICTIONARY": return T_DF_ConfDSDictionary();
            case "DF_CONFDSHEAD": return T_DF_ConfDSHead();
            case "DF_CONFDSSCHEME": return T_DF_ConfDSScheme();
            case "DF_CONFDSSETTINGS": return T_DF_ConfDSSettings();
            case "DF_CONFDSSETTINGSACCESSCREATOR": return T_DF_ConfDSSettingsAccessCreator();
            case "DF_CONFDSSETTINGSADVANCEDSEARCHCONTROLS": return T_DF_ConfDSSettingsAdvancedSearchControls();
            case "DF_CONFDSSETTINGSOBSERVERS": return T_DF_ConfDSSettingsObservers();
            case "DF_CONFDSSETTINGSOUTBOXBOOKSTAGES": return T_DF_ConfDSSettingsOutboxBookStages();
            case "DF_CONFEMPLOYEEATTACHMENT": return T_DF_ConfEmployeeAttachment();
            case "DF_CONFMULTILINECOLUMNEDITRESTRICTIONS": return T_DF_ConfMultilineColumnEditRestrictions();
            case "DF_CONFNOTIFICATIONSFORWORKFLOW": return T_DF_ConfNotificationsForWorkflow();
            case "DF_CONFOSDICTIONARY": return T_DF_ConfOSDictionary();
            case "DF_CONFOSEMPLOYEEPOSITION": return T_DF_ConfOSEmployeePosition();
            case "DF_CONFOSEMPLOYEESQUEUE": return T_DF_ConfOSEmployeesQueue();
            case "DF_CONFOSFLOWACCESS": return T_DF_ConfOSFlowAccess();
            case "DF_CONFOSTREE": return T_DF_ConfOSTree();
            case "DF_CONFOSWORKFLOWSETTINGS": return T_DF_ConfOSWorkflowSettings();
            case "DF_CONFPRINT": return T_DF_ConfPrint();
            case "DF_CONFRBACCESS": return T_DF_ConfRBAccess();
            case "DF_CONFRBDICTIONARY": return T_DF_ConfRBDictionary();
            case "DF_CONFREMINDER": return T_DF_ConfReminder();
            case "DF_CONFSTAMPDICTIONARY": return T_DF_ConfStampDictionary();
            case "DF_CONFSYSTEMLOGGERSETTINGS": return T_DF_ConfSystemLoggerSettings();
            case "DF_CONFURDOKLISTCOLUMNSETTINGS": return T_DF_ConfURDokListColumnSettings();
            case "DF_CONFWORKFLOWDIRECTORY": return T_DF_ConfWorkflowDirectory();
            case "DF_CONFWORKFLOWPATTERNS": return T_DF_ConfWorkflowPatterns();
            case "DF_CONFXLLICENCES": return T_DF_ConfXlLicences();
            case "DF_DASHBOARDS": return T_DF_Dashboards();
            case "DF_DASHBOARDSACCESS": return T_DF_DashboardsAccess();
            case "DF_HEADDOKUMENTFLOW": return T_DF_HeadDokumentFlow();
            case "DF_NOTIFICATIONTOKENS": return T_DF_NotificationTokens();
            case "DF_ONETIMETOKENS": return T_DF_OneTimeTokens();
            case "DF_REFRESHTOKENS": return T_DF_RefreshTokens();
            case "DF_REPORTS": return T_DF_Reports();
            case "DF_REPORTSACCESS": return T_DF_ReportsAccess();
            case "DF_REPORTSWORKFLOWTYPESACCESS": return T_DF_ReportsWorkflowTypesAccess();
            case "DF_SESSIONHISTORY": return T_DF_SessionHistory();
            case "DF_SESSIONS": return T_DF_Sessions();
            // DF_WORK is a complete name of its own, separate from the longer DF_WORK... labels
            // that follow. An input such as "DF_WORKX" matches none of them and returns null.
            case "DF_WORK": return T_DF_Work();
            case "DF_WORKADDIMENSION": return T_DF_WorkADDimension();
            case "DF_WORKADHEADER": return T_DF_WorkADHeader();
            case "DF_WORKADHEADERHISTORY": return T_DF_WorkADHeaderHistory();
            case "DF_WORKADITEM": return T_DF_WorkADItem();
            case "DF_WORKADVALUE": return T_DF_WorkADValue();
            case "DF_WORKANONYMIZABLELOG": return T_DF_WorkAnonymizableLog();
            case "DF_WORKAPPROCESS": return T_DF_WorkAPProcess();
            case "DF_WORKCF": return T_DF_WorkCF();
            case "DF_WORKCFBIN": return T_DF_WorkCFBin();
            case "DF_WORKCFHISTORY": return T_DF_WorkCFHistory();
            case "DF_WORKCFMULTILINE": return T_DF_WorkCFMultiLine();
            case "DF_WORKCFMULTILINEHISTORY": return T_DF_WorkCFMultiLineHistory();
            case "DF_WORKCFWORKFLOWDOCUMENTS": return T_DF_WorkCFWorkflowDocuments();
            case "DF_WORKCOUNTER": return T_DF_WorkCounter();
            case "DF_WORKCUSTOMCONTENTDIAGNOSTICLOG": return T_DF_WorkCustomContentDiagnosticLog();
            case "DF_WORKCUSTOMCONTENTDIAGNOSTICSESSIONS": return T_DF_WorkCustomContentDiagnosticSessions();
            case "DF_WORKCUSTOMCONTENTTYPE": return T_DF_WorkCustomContentType();
            case "DF_WORKDS": return T_DF_WorkDS();
            case "DF_WORKDSACCESS": return T_DF_WorkDSAccess();
            case "DF_WORKDSACCESSLIMITED": return T_DF_WorkDSAccessLimited();
            case "DF_WORKDSCURRENTSTAGEACCESS": return T_DF_WorkDSCurrentStageAccess();
            case "DF_WORKDSCURRENTSTAGEACCESSLIMITED": return T_DF_WorkDSCurrentStageAccessLimited();
            case "DF_WORKDSPARALLELAPPROVAL": return T_DF_WorkDSParallelApproval();
            case "DF_WORKERPXLACCRUALNOTEITEM": return T_DF_WorkErpXLAccrualNoteItem();
            case "DF_WORKERPXLARTICLES": return T_DF_WorkErpXLArticles();
            case "DF_WORKERPXLARTICLESHISTORY": return T_DF_WorkErpXLArticlesHistory();
            case "DF_WORKERPXLDOCUMENT": return T_DF_WorkErpXLDocument();
            case "DF_WORKERPXLDOCUMENTHISTORY": return T_DF_WorkErpXLDocumentHistory();
            case "DF_WORKLOGENTRIES": return T_DF_WorkLogEntries();
            case "DF_WORKOSCLOSEDDOC": return T_DF_WorkOSClosedDoc();
            case "DF_WORKOSNOTIFICATIONS": return T_DF_WorkOSNotifications();
            case "DF_WORKOSWORKDOC": return T_DF_WorkOSWorkDoc();
            case "DF_WORKUSERLOGINHISTORY": return T_DF_WorkUserLoginHistory();
            // Prefixes before the underscore only group the list visually. Nothing here checks or
            // strips them, so a name must carry its full prefix to match.
            case "DM_ACCESS": return T_DM_Access();
            case "DM_DOCUMENTSBIN": return T_DM_DocumentsBin();
            case "DM_HEADTREE": return T_DM_HeadTree();
            case "ED_ERRORS": return T_ED_Errors();
            case "ED_MESSAGEATTACHMENTS": return T_ED_MessageAttachments();
            case "ED_MESSAGES": return T_ED_Messages();
            case "ED_WORKAPPROCESS": return T_ED_WorkAPProcess();
            case "ESG_DISCLOSUREREQUIREMENTS": return T_ESG_DisclosureRequirements();
            case "ESG_GENERAL": return T_ESG_General();
            case "ESG_INDICATORS": return T_ESG_Indicators();
            case "KA_ATTACHMENTDATABLOCK": return T_KA_AttachmentDataBlock();
            case "KA_DATABLOCKMETADATA": return T_KA_DataBlockMetaData();
            case "KA_DATABLOCKTABLE": return T_KA_DataBlockTable();
            case "KA_DATABLOCKTEXT": return T_KA_DataBlockText();
            case "KA_TABLECOLUMN": return T_KA_TableColumn();
            case "KA_TABLEMETADATA": return T_KA_TableMetaData();
            case "KA_TABLEROW": return T_KA_TableRow();
            case "KA_TABLEROWCELL": return T_KA_TableRowCell();
            case "KA_TABLESUM": return T_KA_TableSum();
            case "KS_ADDITIONALDESCRIPTIONS": return T_KS_AdditionalDescriptions();
            case "KS_ASIDOCUMENTS": return T_KS_ASIDocuments();
            case "KS_BANKACCOUNTS": return T_KS_BankAccounts();
            case "KS_CORRECTEDINVOICEBUYERS": return T_KS_CorrectedInvoiceBuyers();
            case "KS_CORRECTIVEINVOICES": return T_KS_CorrectiveInvoices();
            case "KS_DEDUCTIONSETTLEMENTS": return T_KS_DeductionSettlements();
            case "KS_DOCUMENTAGREEMENTS": return T_KS_DocumentAgreements();
            case "KS_DOCUMENTCONTRACTORS": return T_KS_DocumentContractors();
            case "KS_DOCUMENTFOOTERS": return T_KS_DocumentFooters();
            case "KS_DOCUMENTHEADERS": return T_KS_DocumentHeaders();
            case "KS_DOCUMENTITEMS": return T_KS_DocumentItems();
            case "KS_DOCUMENTLOTNUMBERS": return T_KS_DocumentLotNumbers();
            case "KS_DOCUMENTORDERITEMS": return T_KS_DocumentOrderItems();
            case "KS_DOCUMENTORDERS": return T_KS_DocumentOrders();
            case "KS_DOCUMENTS": return T_KS_Documents();
            case "KS_ERRORS": return T_KS_Errors();
            case "KS_FACTORBANKACCOUNTS": return T_KS_FactorBankAccounts();
            case "KS_LOADSETTLEMENTS": return T_KS_LoadSettlements();
            case "KS_PARTIALPAYMENTS": return T_KS_PartialPayments();
            case "KS_PAYMENTDATES": return T_KS_PaymentDates();
            case "KS_SHIPMENTADDRESSES": return T_KS_ShipmentAddresses();
            case "KS_SORDOCUMENTS": return T_KS_SORDocuments();
            case "KS_TRANSPORTMEANS": return T_KS_TransportMeans();
            case "KS_TRANSPORTS": return T_KS_Transports();
            case "KS_WORKAPPROCESS": return T_KS_WorkAPProcess();
            case "LE_ORDERSTAGES": return T_LE_OrderStages();
            case "LG_HEAD": return T_LG_Head();
            case "LG_LANGUAGES": return T_LG_Languages();
            case "LG_WORKUSER": return T_LG_WorkUser();
            case "MD_SESSIONS": return T_MD_Sessions();
            case "ML_ERRORS": return T_ML_Errors();
            // Underscores inside a name are part of the text to match. "ML_MAILATTACHMENTS"
            // without the inner underscore returns null, while the neighbouring "ML_MAILS" has no
            // inner underscore at all.
            case "ML_MAIL_ATTACHMENTS": return T_ML_Mail_Attachments();
            case "ML_MAILS": return T_ML_Mails();
            case "ML_WORKAPPROCESS": return T_ML_WorkAPProcess();
            // These OC_DOCUMENT_ labels share a long common start but differ after it, so the
            // whole input decides which method runs. "OC_DOCUMENT" alone matches none of them.
            case "OC_DOCUMENT_BARCODES": return T_OC_Document_Barcodes();
            case "OC_DOCUMENT_ITEMS": return T_OC_Document_Items();
            case "OC_DOCUMENT_JPKCODES": return T_OC_Document_JPKCodes();
            case "OC_DOCUMENT_VAT_REGISTRIES": return T_OC_Document_Vat_Registries();
            case "OC_DOCUMENTS": return T_OC_Documents();
            case "OC_ERRORS": return T_OC_Errors();
            case "OC_FILELOCKS": return T_OC_Filelocks();
            case "OC_WORKAPPROCESS": return T_OC_WorkAPProcess();
            case "PM_PROCESSMAILS": return T_PM_ProcessMails();
            // PMA_ and PM_ are different prefixes with separate labels.
            // "PM_PROCESSMAILSATTACHMENT" is not listed and returns null even though it differs
            // from this label only in the prefix.
            case "PMA_PROCESSMAILSATTACHMENT": return T_PMA_ProcessMailsAttachment();
            case "RO_CONTROLSVALUE": return T_RO_ControlsValue();
            case "RO_CONTROLSVALUEEXPAND": return T_RO_ControlsValueExpand();
            case "RO_CUSTOMCONTENTDIAGNOSTICLOGDETAILS": return T_RO_CustomContentDiagnosticLogDetails();
            case "RO_DOCACCESS": return T_RO_DocAccess();
            case "RO_DOCUMENTS": return T_RO_Documents();
            case "RO_EMPLOYEE": return T_RO_Employee();
            case "RO_EMPLOYEEPERMISSIONS": return T_RO_EmployeePermissions();
            case "RO_EXPIREDDOCS": return T_RO_ExpiredDocs();
            case "RO_OBJECTSTYPES": return T_RO_ObjectsTypes();
            case "RO_STAGEACTIVE": return T_RO_StageActive();
            case "RO_STAGEALL": return T_RO_StageAll();
            case "RS_GROUPS": return T_RS_Groups();
            case "RS_RESERVATIONS": return T_RS_Reservations();
            case "RS_RESOURCECOMPANIES": return T_RS_ResourceCompanies();
            case "RS_RESOURCES": return T_RS_Resources();
            case "SB_CUSTOMQUERIES": return T_SB_CustomQueries();
            case "SB_SESSIONS": return T_SB_Sessions();
            case "SB_SQLQUERIES": return T_SB_SQLQueries();
            case "SL_DOCUMENT_BANK_ACCOUNTS": return T_SL_Document_Bank_Accounts();
            case "SL_DOCUMENT_ITEMS": return T_SL_Document_Items();
            case "SL_DOCUMENT_VAT_REGISTRIES": return T_SL_Document_Vat_Registries();
            case "SL_DOCUMENTS": return T_SL_Documents();
            case "SL_ERRORS": return T_SL_Errors();
            case "SL_ITEMS": return T_SL_Items();
            case "SL_WORKAPPROCESS": return T_SL_WorkAPProcess();
            case "XF_ADDRESSES": return T_XF_Addresses();
            case "XF_BILLINGPERIODS": return T_XF_BillingPeriods();
            case "XF_DELIVERIES": return T_XF_Deliveries();
            case "XF_DOCUMENTALLOWANCES": return T_XF_DocumentAllowances();
            case "XF_DOCUMENTCHARGES": return T_XF_DocumentCharges();
            case "XF_DOCUMENTHEADERS": return T_XF_DocumentHeaders();
            case "XF_DOCUMENTITEMS": return T_XF_DocumentItems();
            case "XF_DOCUMENTNOTES": return T_XF_DocumentNotes();
            case "XF_DOCUMENTREFERENCES": return T_XF_DocumentReferences();
            case "XF_DOCUMENTSUMMARY": return T_XF_DocumentSummary();
            case "XF_ERRORS": return T_XF_Errors();
            case "XF_PARTIES": return T_XF_Parties();
            case "XF_PAYMENTCONDITIONS": return T_XF_PaymentConditions();
            case "XF_PAYMENTMEANS": return T_XF_PaymentMeans();
            case "XF_TRADETRANSACTIONS": return T_XF_TradeTransactions();
            case "XF_VATREGISTRIES": return T_XF_VATRegistries();
            case "XF_WORKAPPROCESS": return T_XF_WorkAPProcess();
            // Every name not listed above ends here, including misspelled names and names with
            // extra whitespace. The XlTableDoc? return type lets callers see that a missing table
            // is reported as null rather than as an exception, so the caller decides whether an
            // unknown name is an error.
            default: return null;
        }
    }
}
