/*
 * Holds the shared names the application uses: page file names, list titles and paths, list
 * template names, internal column names, query-string parameter names, message texts and fixed
 * identifiers. Names that differ per lists level are built by methods that append the ListsLevel
 * enum name, so one call yields the Site or Web variant. Nested static classes group the names for
 * each list, and each builds its template name from the private prefix, the short name and its
 * postfix. Static initializers read earlier fields, so the textual order of fields inside a class
 * matters.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using NorraNo.ControlTemplates.NorraNo;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace My
{
    public static partial class Consts
    {
        /// <summary>
        /// Start of every list template name; for ListTasks it gives "LD" + "HPS" + "Tasks" =
        /// "LDHPSTasks".
        /// </summary>
        private const string mListDefinitionNamePrefix = "LD";
        public const string mWorkflowParametersCstToday = "[today]";
        public const string mListItemColumnContentTypeId = "ContentTypeId";
        public const string mListFieldIdName = "ID";
        /// <summary>
        /// Appended to the application title in mApplicationTitleAndVersion, which in turn prefixes
        /// the job names in JobScheduler.
        /// </summary>
        public const int SharepointVersionYear = 2007;
        public const double SharepointVersionNumber = 12;
        public static readonly Version ApplicationVersion = new Version("1.8.4080.934");
        public const string mApplicationName = "NorraNo";
        /// <summary>
        /// Suffix of the installer key names built further down, such as mInstallerActionKeyName.
        /// </summary>
        public const string mInstallerApplicationIdName = "HWS";
        public const string mApplicationShortName = "HPS";
        public const string mApplicationTitle = "HarePoint Workflow Scheduler";
        public const string mSenderRibbon = "Ribbon";
        public const string mSenderPage = "__Page";
        /// <summary>
        /// These are the hidden form fields through which ASP.NET postbacks carry the control that
        /// raised the event and its argument.
        /// </summary>
        public const string mPostBackEventTarget = "__EVENTTARGET";
        public const string mPostBackEventArgument = "__EVENTARGUMENT";
        public const string mListColumnId = "ID";
        public const string mListColumnTitle = "Title";
        /// <summary>
        /// Internal SharePoint field names: LinkTitle is the title rendered as a link to the item,
        /// Author holds Created By and Editor holds Modified By.
        /// </summary>
        public const string mListColumnLinkTitle = "LinkTitle";
        public const string mListColumnItemCreated = "Created";
        public const string mListColumnItemModified = "Modified";
        public const string mListColumnItemCreatedBy = "Author";
        public const string mListColumnItemModifiedBy = "Editor";
        public const string mLogOSApplicationName = "Application";
        public static System.Version mListCompatibleVersion = new System.Version("1.5.1045.732");
        public static readonly Guid mFeatureSiteGuid = new Guid("df40a4c5-856e-494e-b30a-7e820390d42a");
        public static readonly Guid mFeatureWebGuid = new Guid("09a0ba16-0802-4ad8-aaf4-71ab8a0912b8");
        /// <summary>
        /// Must stay below the Guid fields it reads, since static initializers run in textual order
        /// and moved above them it would format the Guid before it is assigned; Guid.ToString()
        /// gives the lowercase hyphenated form.
        /// </summary>
        public static readonly string mListsTemplatesGuidStringSite = mFeatureSiteGuid.ToString();
        public static readonly string mListsTemplatesGuidStringWeb = mFeatureWebGuid.ToString();
        public static bool mDebug = false;
        /// <summary>
        /// Concatenates the title, a space and the version year, so the result is the title
        /// followed by " 2007".
        /// </summary>
        public static readonly string mApplicationTitleAndVersion =
             mApplicationTitle + " " + SharepointVersionYear;
        public static readonly Guid mApplicationSolutionId = new Guid("b2c7710a-8838-42fd-9e0b-ba73141087b3");
        /// <summary>
        /// Keyed by dialog type; indexing with a type not listed here throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<ListDialogType, string> mListDialogTitles = new Dictionary<ListDialogType, string>
        {
            {ListDialogType.New, "New"},
            {ListDialogType.Edit, "Edit"},
            {ListDialogType.Disp, "Display"},
            {ListDialogType.Error, "Error"}
        };
        public static string mListTasksMenuItemDescription(ListsLevel listsLevel)
        {
            return "NorraNoListTasksMenuItem" + listsLevel;
        }
        public static string mListTasksItemMenuItemDescription(ListsLevel listsLevel)
        {
            return "NorraNoListTasksItemMenuItem" + listsLevel;
        }
        /// <summary>
        /// Page names carry the level as a suffix, for example mPageMain(ListsLevel.Site) gives
        /// "PageMainSite.aspx"; UserControlWithCheckRightsAndAdditionalProperties.GetListsLevel
        /// recovers the level from that ending, so a new page name must keep it.
        /// </summary>
        public static string mPageMain(ListsLevel listsLevel)
        {
            return "PageMain" + listsLevel + ".aspx";
        }
        public static string mPageListItems(ListsLevel listsLevel)
        {
            return "PageListItems" + listsLevel + ".aspx";
        }
        public static string mPageWorkflowParameters(ListsLevel listsLevel)
        {
            return "PageWorkflowParameters" + listsLevel + ".aspx";
        }
        public static string mPageLogs(ListsLevel listsLevel)
        {
            return "PageLogs" + listsLevel + ".aspx";
        }
        public static readonly string mListsTemplatesGuidString = null;
        /// <summary>
        /// GetExecutingAssembly returns the assembly that contains this code, so the name is that
        /// of the assembly holding Consts, not of whoever calls it.
        /// </summary>
        public static string mAssemblyFullName
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                return assembly != null ? assembly.FullName : null;
            }
        }
        /// <summary>
        /// OR-combines every BindingFlags value once at type initialization, giving a mask that
        /// matches public and non-public, static and instance members alike in reflection lookups.
        /// </summary>
        public static readonly BindingFlags mBindingFlagsAll = Enum.GetValues(typeof(BindingFlags)).Cast<BindingFlags>().Aggregate((it1, it2) => it1 | it2);
        public static readonly byte[] mKey = new byte[32];
        public static readonly byte[] mVector = new byte[16];
        public static readonly string[] mWorkflowParamTypesExtended = new string[] { "UserMulti", "URL", "HybridUser" };
        /// <summary>
        /// Maps product identifiers to display names; Guid parsing ignores case, so these uppercase
        /// literals equal the lowercase forms of the same Guids.
        /// </summary>
        public static readonly Dictionary<Guid, string> mSharepointProductsNamesByCodes = new Dictionary<Guid, string>
{
{new Guid("BEED1F75-C398-4447-AEF1-E66E1F0DF91E"), "SharePoint Foundation 2010"},
{new Guid("1328E89E-7EC8-4F7E-809E-7E945796E511"), "Search Server Express 2010"},
{new Guid("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0"), "SharePoint Server 2010 Standard Trial"},
{new Guid("3FDFBCC8-B3E4-4482-91FA-122C6432805C"), "SharePoint Server 2010 Standard"},
{new Guid("88BED06D-8C6B-4E62-AB01-546D6005FE97"), "SharePoint Server 2010 Enterprise Trial"},
{new Guid("D5595F62-449B-4061-B0B2-0CBAD410BB51"), "SharePoint Server 2010 Enterprise"},
{new Guid("BC4C1C97-9013-4033-A0DD-9DC9E6D6C887"), "Search Server 2010 Trial"},
{new Guid("08460AA2-A176-442C-BDCA-26928704D80B"), "Search Server 2010"},
{new Guid("84902853-59F6-4B20-BC7C-DE4F419FEFAD"), "Project Server 2010 Trial"},
{new Guid("ED21638F-97FF-4A65-AD9B-6889B93065E2"), "Project Server 2010"},
{new Guid("926E4E17-087B-47D1-8BD7-91A394BC6196"), "Office Web Companions 2010"},
{new Guid("35466B1A-B17B-4DFB-A703-F74E2A1F5F5E"), "Project Server 2013"},
{new Guid("BC7BAF08-4D97-462C-8411-341052402E71"), "Project Server 2013 Preview"},
{new Guid("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C"), "SharePoint Server 2013"},
{new Guid("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE"), "SharePoint Server 2013 Preview"},
{new Guid("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9"), "SharePoint Server 2013 Enterprise"},
{new Guid("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0"), "SharePoint Server 2013 Enterprise Preview"},
{new Guid("D6B57A0D-AE69-4A3E-B031-1F993EE52EDC"), "Microsoft Office Web Apps Server 2013"},
{new Guid("9FF54EBC-8C12-47D7-854F-3865D4BE8118"), "SharePoint Foundation 2013"},
{new Guid("CCD2BE5B-DCB6-4FBE-8087-3E5C82244473"), "SharePoint Foundation 2013 Preview"},
};
        /// <summary>
        /// Each entry is also a value of mSharepointProductsNamesByCodes, so these names have to
        /// change together with that dictionary.
        /// </summary>
        public static readonly string[] mSharepointProductsNamesAdvancedWorkflowInitiationDataXml =
       new string[]
        {
            "SharePoint Server 2010 Enterprise",
            "SharePoint Server 2010 Enterprise Trial",
            "SharePoint Foundation 2013",
            "SharePoint Foundation 2013 Preview",
        };
        /// <summary>
        /// Each installer key name is a fixed prefix followed by mInstallerApplicationIdName.
        /// </summary>
        public static readonly string mInstallerFullRemovingKeyName = "harepoint_installer_removedata_" + mInstallerApplicationIdName;
        public static readonly string mInstallerFullRemovingKeyValue = "Remove";
        public static readonly string mInstallerActionKeyName = "harepoint_installer_action_" + mInstallerApplicationIdName;
        public static class JobScheduler
        {
            public const string mPropertyVersion = "version";
            /// <summary>
            /// Built from mApplicationTitleAndVersion, so changing the title or the year renames
            /// the job definitions.
            /// </summary>
            public static readonly string mJobName = mApplicationTitleAndVersion + " Job";
            public static readonly string mJobNameLogsClearing = mApplicationTitleAndVersion + " Job Logs Clearing";
        }
        public static class ListTasks
        {
            /// <summary>
            /// This postfix is a static field rather than a const, so it must stay above
            /// mTemplateName: moved below it, mTemplateName would call Replace on a null string
            /// during type initialization.
            /// </summary>
            private static string mPostFix = "Tasks";
            /// <summary>
            /// Titles end with a space and the level name, so the Tasks list at Web level ends in
            /// "Tasks Web"; mPath prefixes the title with "/Lists/" and leaves the spaces
            /// unencoded.
            /// </summary>
            public static string mTitle(ListsLevel listsLevel)
            {
                return "HarePoint Workflow Scheduler " + mPostFix + " " + listsLevel;
            }
            public static string mPath(ListsLevel listsLevel)
            {
                return "/Lists/" + mTitle(listsLevel);
            }

            /// <summary>
            /// Replace strips spaces from the postfix, which changes the result only for
            /// ListTaskInstances, where "Task Instances" yields "LDHPSTaskInstances".
            /// </summary>
            public static readonly string mTemplateName = mListDefinitionNamePrefix + mApplicationShortName + mPostFix.Replace(" ", "");
            /// <summary>
            /// Every list class here uses the site feature's Guid string, not the web one.
            /// </summary>
            public static readonly string mTemplateGuidString = mListsTemplatesGuidStringSite;

            public const string mColumnEnabled = "enabled";
            public const string mColumnWebGuid = "webGuid";
            public const string mColumnWebName = "webName";
            /// <summary>
            /// The task name is kept in the built-in Title field; mColumnDisplayNameTaskName is the
            /// label shown for it.
            /// </summary>
            public const string mColumnTaskName = "Title";
            public const string mColumnDisplayNameTaskName = "Task Name";
            public const string mColumnWorkflowGuid = "workFlowGuid";
            public const string mColumnWorkflowName = "workFlowName";
            public const string mColumnListName = "listName";
            public const string mColumnListGuid = "listGuid";
            public const string mColumnListItems = "listItems";
            public const string mColumnListViewGuid = "listViewGuid";
            public const string mColumnTriggersDescription = "triggersDescription";
            public const string mColumnTriggersType = "triggersType";
            public const string mColumnRecurs = "recurs";
            public const string mColumnTriggersList = "triggersList";
            public const string mColumnEventData = "eventData";
            public const string mColumnEventDataParamValues = "eventDataParamValues";
            public const string mColumnUserToRun = "userToRun";
            public const string mColumnCreatedTime = "createdTime";
            public const string mColumnLastRuns = "lastRuns";
            public const string mColumnRunStatusLinkToLog = "runStatusLinkToLog";
            public const string mColumnRunStatusesWithTimes = "runStatusesWithTimes";
            public const string mColumnAlwaysRunLastVersion = "alwaysRunLastVersion";
            public const string mColumnRunParallel = "runParallel";
            public const string mColumnRealTimeLogging = "realTimeLogging";

        }
        public static class ListLogs
        {
            private const string mPostFix = "Logs";
            public static string mTitle(ListsLevel listsLevel)
            {
                return "HarePoint Workflow Scheduler " + mPostFix + " " + listsLevel;
            }
            public static string mPath(ListsLevel listsLevel)
            {
                return "/Lists/" + mTitle(listsLevel);
            }

            public static readonly string mTemplateName = mListDefinitionNamePrefix + mApplicationShortName + mPostFix.Replace(" ", "");
            public static readonly string mTemplateGuidString = mListsTemplatesGuidStringSite;

            public static readonly string mColumnDateTime = "dateTime";
            public static readonly string mColumnDateTimeTicks = "dateTimeTicks";
            public static readonly string mColumnTaskName = "taskName";
            public static readonly string mColumnEvent = "event";
            public static readonly string mColumnDescription = "description";

        }
        public static class ListProperties
        {
            /// <summary>
            /// Internal names of the properties list's two columns.
            /// </summary>
            public const string mColumnKey = "key";
            public const string mColumnValue = "value";

            public const string mValueTimerStartedApplicationVersion = "timerStartedApplicationVersion";
            public const string mValueActivatedApplicationVersion = "activatedApplicationVersion";
            public const string mValueInstalledProductsNames = "installedProductsNames";
            public const string mValueLogsClearingParams = "logsClearingParams";
            public const string mValueLogLevel = "logLevel";
            public const string mValueWorkflowsCountInParallel = "workflowsCountInParallel";
            public const string mValueDelayBetweenRunningWorkflows = "delayBetweenRunningWorkflows";

            private const string mPostFix = "Properties";
            public static string mTitle(ListsLevel listsLevel)
            {
                return "HarePoint Workflow Scheduler " + mPostFix + " " + listsLevel;
            }
            public static string mPath(ListsLevel listsLevel)
            {
                return "/Lists/" + mTitle(listsLevel);
            }

            public static readonly string mTemplateName = mListDefinitionNamePrefix + mApplicationShortName + mPostFix.Replace(" ", "");
            public static readonly string mTemplateGuidString = mListsTemplatesGuidStringSite;
        }
        public static class ListTaskInstances
        {
            private const string mPostFix = "Task Instances";
            public static string mTitle(ListsLevel listsLevel)
            {
                return "HarePoint Workflow Scheduler " + mPostFix + " " + listsLevel;
            }
            public static string mPath(ListsLevel listsLevel)
            {
                return "/Lists/" + mTitle(listsLevel);
            }

            public static readonly string mTemplateName = mListDefinitionNamePrefix + mApplicationShortName + mPostFix.Replace(" ", "");
            public static readonly string mTemplateGuidString = mListsTemplatesGuidStringSite;

            /// <summary>
            /// The same built-in Title field that ListTasks uses for the task name.
            /// </summary>
            public static readonly string mColumnTaskName = "Title"; 
            public static readonly string mColumnStartTimeTicks = "startTimeTicks";
            public static readonly string mColumnStartTime = "startTime";
            public static readonly string mColumnStartType = "startType";
            public static readonly string mColumnStatus = "status";
            public static readonly string mColumnWorkflowGuids = "workflowGuids";
        }
        public static class Descriptions
        {
            public const string mTimerNotStarted = "The scheduling has not been started. You need to restart SharePoint Timer service.";
            public const string mJobsDisabled = "Scheduling disabled. Please turn on HarePoint Workflow Scheduler job definition in Central Administration.";
            public const string mWorkflowError = "Workflow error.";
            public const string mWorkflowManagerError = "Sharepoint Workflow Manager error.";
            public const string mWorkflowLastNotFound = "Last workflow not found.";
            public const string mEnteredValueNotEntered = "Enter value.";
            public const string mEnteredValueNotValid = "Enter valid number.";
        }
        public static class PageParametersNames
        {
            /// <summary>
            /// Names of query-string parameters; Source, IsDlg and ID are names SharePoint itself
            /// uses for the return URL, dialog mode and item id.
            /// </summary>
            public const string mPageListItemsRadioButtonId = "radioButtonId";
            public const string mMenuParamListItemsIds = "ItemsIds";
            public const string mStaticVariablesGuid = "StaticVariablesGuid";
            public const string mMenuParamAction = "HPSCustomAction";
            public const string mMenuParamListGuid = "ListId";
            public const string mMenuParamListItemId = "ItemId";
            public const string mMenuParamSourceUrl = "Source";
            public const string mListItemPopUpListItemId = "ID";
            public const string mListItemPopUpIsDialogMode = "IsDlg";
            public const string mListItemUrl = "URL";
        }
    }
}
