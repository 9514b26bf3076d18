/*
 * Fixed names and values shared across the code: the titles, paths, templates and column names of
 * the tasks, logs and properties lists, the timer job names and job property keys, the setting
 * names kept in the properties list, and client postback identifiers. The installer compares
 * ApplicationVersion with versions stored in the properties list and in timer job properties to
 * decide whether lists and jobs are rebuilt.
 */
using System;
using System.Collections.Generic;

// ReSharper disable CheckNamespace
namespace NorraNo
// ReSharper restore CheckNamespace
{
    public static class Consts
    {
        public const string mApplicationName = "NorraNo";
        public const string mApplicationTitle = "HarePoint Workflow Scheduler";

        public static readonly Version ApplicationVersion = new Version("1.1.304.956");

        /// <summary>
        /// The mColumn constants are internal field names; mColumnDisplayNameTaskName matches the
        /// title the installer assigns to the LinkTitle field.
        /// </summary>
        public static class ListTasks
        {
            public const string mTemplateName = "ListDefinitionNorraNoTasks";

            public const string mPath = "/Lists/HarePoint Workflow Scheduler Tasks";
            public const string mTitle = "HarePoint Workflow Scheduler Tasks";

            public const string mColumnTaskName = "Title";
            public const string mColumnDisplayNameTaskName = "Task Name";

            public const string mColumnEnabled = "enabled";

            public const string mColumnWfGuid = "workFlowGuid";
            public const string mColumnWfName = "workFlowName";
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

            public const string mColumnRunStatus = "runStatus";

            public const string mColumnWorkflowInProgressInfo = "workflowInProgressInfo";
        }


        /// <summary>
        /// The column names here are static readonly rather than const, so they are read at run
        /// time and cannot be used where a constant expression is required, such as a switch case
        /// label or an attribute argument.
        /// </summary>
        public static class ListLogs
        {
            public static readonly string mColumnDateTime = "dateTime";
            public static readonly string mColumnDateTimeTicks = "dateTimeTicks";

            public static readonly string mColumnTaskName = "taskName";

            public static readonly string mColumnEvent = "event";

            public static readonly string mColumnDescription = "description";


            public const string mTemplateName = "ListDefinitionSchedulerLogs";

            public const string mPath = "/Lists/HarePoint Workflow Scheduler Logs";
            public const string mTitle = "HarePoint Workflow Scheduler Logs";
        }


        /// <summary>
        /// Key-value settings list. The mValue constants are setting names passed to
        /// Shared.GetPropertyItem, and the installer reads and writes each setting through the
        /// mColumnValue column of the item it gets back.
        /// </summary>
        public static class ListProperties
        {
            public const string mTemplateName = "ListDefinitionSchedulerProperties";

            public const string mPath = "/Lists/HarePoint Workflow Scheduler Properties";
            public const string mTitle = "HarePoint Workflow Scheduler Properties";

            public const string mColumnName = "settingName";
            public const string mColumnValue = "settingValue";


            public const string mValueTimerStartedApplicationVersion = "timerStartedApplicationVersion";
            public const string mValueActivatedApplicationVersion = "activatedApplicationVersion";
            public const string mValueActivatedApplicationState = "activatedApplicationState";
            public const string mValueInstalledProductsNames = "installedProductsNames";
            public const string mValueLogsClearingParams = "logsClearingParams";
            public const string mValueLogLevel = "logLevel";
        }

        /// <summary>
        /// The two job names are matched against SPJobDefinition.Name to find existing timer jobs.
        /// mPropertyVersion and mPropertySitesUrls are keys in each job's Properties bag; they hold
        /// the version string and the encoded list of site URLs that each activation appends to.
        /// </summary>
        public static class JobScheduler
        {
            public const string mJobName = "HarePoint Workflow Scheduler Job";
            public const string mPropertySitesUrls = "sitesUrls";
            public const string mPropertyVersion = "version";

            public const string mJobNameLogsClearing = "HarePoint Workflow Scheduler Job Logs Clearing";
        }


        public static class Descriptions
        {
            public const string mTimerNotStarted = "The scheduling has not been started. To speed up the restart Sharepoint services manually.";
            public const string mJobsDisabled = "Scheduling disabled. Please turn on HarePoint Workflow Scheduler job definition in Central Administration.";
            public const string mWorkflowError = "Workflow error.";
        }

        
        public static class PageParametersNames
        {
            public const string mStaticVariablesGuid = "StaticVariablesGuid";

            public const string mListTasksMenuParamAction = "CustomAction";
            public const string mListTasksMenuParamListId = "ListId";
            public const string mListTasksMenuParamListItemId = "ListItemId";
        }

        public const string mListTasksMenuItemDescription = "NorraNoListTasksMenuItem";
        public const string mListTasksItemMenuItemDescription = "NorraNoListTasksItemMenuItem";

        /// <summary>
        /// mSenderPage is the event target of every postback JavaScriptBuilder emits; mSenderRibbon
        /// is passed as the sender part of ribbon button event arguments.
        /// </summary>
        public const string mSenderRibbon = "Ribbon";
        public const string mSenderPage = "__Page";

        /// <summary>
        /// Names of the hidden form fields ASP.NET fills when __doPostBack runs, so server code can
        /// read the postback target and argument from the request form.
        /// </summary>
        public const string mPostBackEventTarget = "__EVENTTARGET";
        public const string mPostBackEventArgument = "__EVENTARGUMENT";

        public const string mListItemColumnContentTypeId = "ContentTypeId";
        public const string mListFieldIdName = "ID";

        /// <summary>
        /// No separator occurs inside another: "&lt;;&gt;" is not a substring of "&lt;;;&gt;" or
        /// "&lt;;;;&gt;", and "&lt;;;&gt;" is not a substring of "&lt;;;;&gt;". Splitting on one
        /// level therefore leaves the separators of the other levels intact.
        /// </summary>
        public const string mDelimiterL1 = "<;>";
        public const string mDelimiterL2 = "<;;>";
        public const string mDelimiterL3 = "<;;;>";

        public static readonly string[] mWorkflowParamTypesExtended =
            {
                "UserMulti",
                "URL",
                "HybridUser"
            };

        public const string mWorkflowParametersCstToday = "[today]";


        /// <summary>
        /// Both entries are spelled exactly as values in mSharepointProductsNamesByCodes, so names
        /// taken from that dictionary compare equal to them under ordinal string equality.
        /// </summary>
        public static readonly string[] mSharepointProductsNamesAdvancedWorkflowInitiationDataXml =
            {
                "SharePoint Server 2010 Enterprise",
                "SharePoint Server 2010 Enterprise Trial"
            };
        
        /// <summary>
        /// Keys are upper-case GUID strings, and the dictionary uses the default case-sensitive
        /// comparer, so a lookup with a lower-case or brace-wrapped GUID finds nothing. TryGetValue
        /// avoids the KeyNotFoundException the indexer throws on a miss.
        /// </summary>
        public static readonly Dictionary<string, string> mSharepointProductsNamesByCodes =
            new Dictionary<string, string>
            {
                {"BEED1F75-C398-4447-AEF1-E66E1F0DF91E", "SharePoint Foundation 2010"},
                {"1328E89E-7EC8-4F7E-809E-7E945796E511", "Search Server Express 2010"},
                {"B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0", "SharePoint Server 2010 Standard Trial"},
                {"3FDFBCC8-B3E4-4482-91FA-122C6432805C", "SharePoint Server 2010 Standard"},
                {"88BED06D-8C6B-4E62-AB01-546D6005FE97", "SharePoint Server 2010 Enterprise Trial"},
                {"D5595F62-449B-4061-B0B2-0CBAD410BB51", "SharePoint Server 2010 Enterprise"},
                {"BC4C1C97-9013-4033-A0DD-9DC9E6D6C887", "Search Server 2010 Trial"},
                {"08460AA2-A176-442C-BDCA-26928704D80B", "Search Server 2010"},
                {"84902853-59F6-4B20-BC7C-DE4F419FEFAD", "Project Server 2010 Trial"},
                {"ED21638F-97FF-4A65-AD9B-6889B93065E2", "Project Server 2010"},
                {"926E4E17-087B-47D1-8BD7-91A394BC6196", "Office Web Companions 2010"}
            };
    }
}
