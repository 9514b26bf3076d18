/*
 * Maintains the per-site or per-web SharePoint lists that back scheduled tasks: the tasks, logs,
 * properties and task-instances lists. The properties list is a key/value store, read and written
 * through ListPropertiesGetPropertyItem, that records the activated application version and the
 * installed product names. ListsRecreateAndSetProperties runs on activation or deactivation; on
 * activation it writes the version that JobExecuteWebApplicationLevel later compares against
 * Consts.ApplicationVersion before calling its per-web callback. Each task item keeps its
 * per-schedule run status in a "runStatusesWithTimes" field, and GetRunStatusesWithTimes realigns
 * that field with the task's parsed "triggersList" schedule.
 */
namespace My
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Web;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;

    public static partial class Shared
    {
        /// <summary>
        /// Returns false only when the properties list itself is missing; a missing key is created
        /// first, so the first write for a name adds its item.
        /// </summary>
        public static bool ListPropertiesSetProperty(SPWeb spWeb, ListsLevel listsLevel, string propertyName, string propertyValue)
        {
            var spListItemProperty = ListPropertiesGetPropertyItem(spWeb, listsLevel, propertyName, isAddIfNoExists: true);
            if (spListItemProperty == null)
            {
                return false;
            }
            // Only the "value" field is written, so the key already stored on the item stays as it
            // is.
            Threading.List.ItemUpdate(ref spListItemProperty, new[] { new ValuesGroup<string, object> { mVal1 = "value", mVal2 = propertyValue } });
            return true;
        }

        private static SPListItem ListPropertiesGetPropertyItem(SPWeb spWeb, ListsLevel listsLevel, string propertyName, bool isAddIfNoExists)
        {
            // The list title depends on listsLevel, so Site and Web levels keep separate property
            // stores.
            var spListProperties = GetList(spWeb, Consts.ListProperties.mTitle(listsLevel));
            if (spListProperties == null)
            {
                return null;
            }
            // Matches on the "key" field as text, so a property is found by exact, case-sensitive
            // name.
            var spListItemProperty = GetListItem(spListProperties, it => ToString(it["key"]) == propertyName);
            if (spListItemProperty == null)
            {
                if (isAddIfNoExists)
                {
                    // The new item carries only its key; ListPropertiesSetProperty fills "value"
                    // right after.
                    spListItemProperty = Threading.List.ItemAdd(ref spListProperties, new[] { new ValuesGroup<string, object> { mVal1 = "key", mVal2 = propertyName } });
                }
            }
            return spListItemProperty;
        }

        public static string ListPropertiesGetProperty(SPWeb spWeb, ListsLevel listsLevel, string propertyName)
        {
            var spListItemProperty = ListPropertiesGetPropertyItem(spWeb, listsLevel, propertyName, isAddIfNoExists: false);
            // A missing property item is passed on as null, so callers get the same result as for
            // a stored null value.
            return ToString(spListItemProperty == null ? null : spListItemProperty["value"]);
        }

        public static void ListsRecreateAndSetProperties(SPSite spSite, SPWeb spWeb, ListsLevel listsLevel, bool isActivate)
        {
            // Site level uses the site-collection feature GUID and Web level the web feature GUID,
            // for all four lists.
            var featureGuid = (listsLevel == ListsLevel.Site) ? Consts.mFeatureSiteGuid : Consts.mFeatureWebGuid;
            // Each entry holds the list's constants type, its title for this level, its template
            // name and the feature GUID used to provision it.
            var listsTaskAndLogInfo = new[]
            {
                new ValuesGroup<Type, string, string, Guid>{ mVal1 = typeof(Consts.ListTasks), mVal2 = Consts.ListTasks.mTitle(listsLevel), mVal3 = Consts.ListTasks.mTemplateName, mVal4 = featureGuid},
                new ValuesGroup<Type, string, string, Guid>{ mVal1 = typeof(Consts.ListLogs), mVal2 = Consts.ListLogs.mTitle(listsLevel), mVal3 = Consts.ListLogs.mTemplateName, mVal4 = featureGuid},
                new ValuesGroup<Type, string, string, Guid>{ mVal1 = typeof(Consts.ListProperties), mVal2 = Consts.ListProperties.mTitle(listsLevel), mVal3 = Consts.ListProperties.mTemplateName, mVal4 = featureGuid},
                new ValuesGroup<Type, string, string, Guid>{ mVal1 = typeof(Consts.ListTaskInstances), mVal2 = Consts.ListTaskInstances.mTitle(listsLevel), mVal3 = Consts.ListTaskInstances.mTemplateName, mVal4 = featureGuid},
            };

            // Check corrupted error.
            try
            {
                // ToArray forces every list to be opened and read; any failure counts as
                // corruption and sends all four lists to deletion below.
                listsTaskAndLogInfo.Select(it => GetListItems(GetList(spWeb, it.mVal2))).ToArray();
            }
            catch (Exception ex)
            {
                // Log error.
                LogOSWriteError("Check lists corrupted.", spWeb, ex);
                // Delete corrupted lists.
                try
                {
                    // All four titles are deleted, not just the failing one, so the activation
                    // branch can rebuild a consistent set.
                    ListsDelete(spWeb, listsTaskAndLogInfo.Select(it => it.mVal2).ToArray());
                }
                catch (Exception ex2)
                {
                    // Log error.
                    LogOSWriteError("Delete corrupted lists.", spWeb, ex2);
                }
            }

            if (isActivate)
            {
                // When NorraNo feature activate.
                try
                {
                    // Read before the lists are recreated, because recreation uses it to decide
                    // whether existing lists can be kept.
                    var activatedApplicationVersion = ListPropertiesGetProperty(spWeb, listsLevel, "activatedApplicationVersion");
                    var activatedApplicationVersionP = TryParseClass<Version>(activatedApplicationVersion);
                    // A missing or unparseable version counts as incompatible; for example, a
                    // stored version below Consts.mListCompatibleVersion gives false.
                    var isVersionOfListsCompatible = ((activatedApplicationVersionP != null) && (activatedApplicationVersionP >= Consts.mListCompatibleVersion));
                    // Replaces spSite and spWeb with objects obtained from their IDs, so the
                    // following steps work on objects fetched after the deletion above.
                    GetSiteAndWeb(spSite.ID, spWeb.ID, out spSite, out spWeb);
                    ListsRecreate(spWeb, listsTaskAndLogInfo, isVersionOfListsCompatible);
                    // Initiate MenuItems (context menu) for task.
                    {
                        // Fetched again after ListsRecreate, so the tasks list is read as it
                        // stands after recreation.
                        GetSiteAndWeb(spSite.ID, spWeb.ID, out spSite, out spWeb);
                        var spListTask = GetTasksList(spWeb, listsLevel);
                        var spListTaskItems = GetListItems(spListTask);
                        // Context-menu entries are rebuilt for every existing task item.
                        Array.ForEach(spListTaskItems, it => ListTasksItemMenuItemsRecreate(spSite, spWeb, listsLevel, it));
                    }
                    // Update property - activatedApplicationVersion.
                    ListPropertiesSetProperty(spWeb, listsLevel, "activatedApplicationVersion", Consts.ApplicationVersion.ToString());
                }
                catch (Exception ex)
                {
                    // Log error.
                    LogOSWriteError("Recreate lists error.", spWeb, ex);
                }
                // Change fileds titles of list of tasks.
                try
                {
                    var siteGuid = spSite.ID;
                    var webGuid = spWeb.ID;
                    // TryUpdate hands back the exception instead of throwing; it is rethrown below
                    // so the catch logs it.
                    var exceptionInternal = Threading.TryUpdate(() =>
                    {
                        // The site and web are opened by GUID inside the update and disposed by
                        // the using blocks when it ends.
                        using (var spSiteUpdate = GetSite(siteGuid))
                        using (var spWebUpdate = GetWeb(spSiteUpdate, webGuid))
                        {
                            // Process task and instancies lists.
                            var listNames = new Func<ListsLevel, string>[] { Consts.ListTasks.mTitle, Consts.ListTaskInstances.mTitle }.Select(it => it(listsLevel)).ToArray();
                            foreach (var listName in listNames)
                            {
                                var spList = GetList(spWebUpdate, listName);
                                // Change LinkTitle field.
                                Array.ForEach(spList.Fields.Cast<SPField>().Where(it => it.StaticName == "LinkTitle" || it.StaticName == "Title").ToArray(), spFieldTitle =>
                                {
                                    spFieldTitle.Title = "Task Name";
                                    spFieldTitle.Update();
                                });
                            }
                        }
                    });
                    if (exceptionInternal != null)
                    {
                        throw exceptionInternal;
                    }
                }
                catch (Exception ex)
                {
                    LogOSWriteError("Failed to change list title field.", spWeb, ex);
                }
                // Update property - installedSpProducts.
                try
                {
                    var installedProductsNames = GetSharepointProductsNames();
                    // A null product list is stored as the value for an empty array;
                    // GetWorkflowAssociationPropertiesEventDataXmlFromValues reads this property
                    // back.
                    ListPropertiesSetProperty(spWeb, listsLevel, "installedProductsNames", ConvertInstalledProductNamesToStringValue(installedProductsNames ?? new string[] { }));
                }
                catch (Exception ex)
                {
                    // Log error.
                    LogOSWriteError("Can't update property 'installedProductsNames'.", spWeb, ex);
                }
            }
            else
            {
                // Update property - timerStartedApplicationVersion.
                try
                {
                    // Looked up only to log its absence; the write below still runs either way.
                    var spListProperties = GetList(spWeb, Consts.ListProperties.mTitle(listsLevel));
                    if (spListProperties == null)
                    {
                        LogOSWriteError("List of properties not exists.", spWeb, null);
                    }
                    // Creates the property item if it is missing, because
                    // ListPropertiesSetProperty adds unknown keys.
                    ListPropertiesSetProperty(spWeb, listsLevel, "timerStartedApplicationVersion", ""); // Set empty value.
                }
                catch (Exception ex)
                {
                    // Log error.
                    LogOSWriteError("Can't update property 'timerStartedApplicationVersion'.", spWeb, ex);
                }
                // Delete tasks and logs.
                if (InstallerIsFullRemove(spWeb.Properties))
                {
                    try
                    {
                        // Each entry is narrowed to title, template name and feature GUID; the
                        // constants type is not passed on.
                        ListsAddDelete(spWeb, listsTaskAndLogInfo.Select(it => new ValuesGroup<string, string, Guid> { mVal1 = it.mVal2, mVal2 = it.mVal3, mVal3 = it.mVal4 }).ToArray(), false);
                    }
                    catch (Exception ex)
                    {
                        // Log error.
                        LogOSWriteError("Can't delete lists in sites: " + ArrayToString(new[] { spWeb.Url }, ", ") + ".", spWeb, ex);
                    }
                }
            }
        }

        public static void JobExecuteWebApplicationLevel(SPJobDefinition thisJob, Action<SPSite, SPWeb, ListsLevel> funcExecuteWeb)
        {
            // The job must belong to a web application; the cast throws for any other parent.
            var spWebApplication = (SPWebApplication)thisJob.Parent;
            var spSites = GetSitesOfWebApplications(new[] { spWebApplication });
            // Only site collections with the site-level feature activated are visited.
            var spSitesFiltered = spSites.Where(spSite => IsFeatureActivated(spSite, Consts.mFeatureSiteGuid)).ToArray();

            var spWebsForDispose = new List<SPWeb>();
            Array.ForEach(spSitesFiltered, spSite =>
            {
                var s = "";
                try
                {
                    s += "spSite=" + spSite + Environment.NewLine;
                    // Execute active tasks.
                    var spWebsTaskLogsProperties = new[] { new ValuesGroup<SPWeb, ListsLevel> { mVal1 = spSite.RootWeb, mVal2 = ListsLevel.Site } }
                        .Concat((GetWebsOfSitesNoCheck(new[] { spSite }) ?? new SPWeb[0]).Select(it => new ValuesGroup<SPWeb, ListsLevel> { mVal1 = it, mVal2 = ListsLevel.Web }).ToArray())
                        .ToArray();
                    // Filter task lists with lists level.
                    var spWebsTaskLogsPropertiesFiltered =
                        spWebsTaskLogsProperties.Where(it => Int_CheckWebForExecuteTask(it.mVal1, it.mVal2)).ToArray();
                    // Process.
                    Array.ForEach(spWebsTaskLogsPropertiesFiltered, it =>
                    {
                        var spWebTaskLogsProperties = it.mVal1;
                        var listsLevel = it.mVal2;
                        // Compares the version stored at activation with the running one; a
                        // missing value parses to null and therefore never matches.
                        var activatedApplicationVersion = TryParseClass<Version>(ListPropertiesGetProperty(spWebTaskLogsProperties, listsLevel, "activatedApplicationVersion"));
                        // Version overloads != to compare values, so two equal versions from
                        // different parses still match.
                        if (activatedApplicationVersion != Consts.ApplicationVersion)
                        {
                            LogOSWriteError("Version dismatch." + Environment.NewLine
                                         + "listsLevel=" + listsLevel + Environment.NewLine
                                         + "activatedApplicationVersion=" + activatedApplicationVersion + Environment.NewLine
                                         + "Consts.ApplicationVersion=" + Consts.ApplicationVersion
                                , spWebTaskLogsProperties, null);
                            return;
                        }
                        // Reached only for webs whose lists were activated by this exact
                        // application version.
                        funcExecuteWeb(spSite, spWebTaskLogsProperties, listsLevel);
                    });
                    // Webs are queued for disposal only when the site's block completes; a web
                    // skipped by the filter is still disposed.
                    spWebsForDispose.AddRange(spWebsTaskLogsProperties.Select(it => it.mVal1).ToArray());
                }
                catch (Exception ex2)
                {
                    // Log error.
                    LogOSWriteError("Execute site.", ex2);
                }
            });
            // Disposal happens once, after all site collections have been processed.
            DisposeObjects(spWebsForDispose.ToArray());
        }

        // Integral check for execute task.
        private static bool Int_CheckWebForExecuteTask(SPWeb spWebTaskLogsProperties, ListsLevel listsLevel)
        {
            var s = "";
            try
            {
                // The text built here is added only to the error log, as context for the failing
                // web.
                s += "spWebTaskLogsProperties=" + TryGetValue(() => GetWebAbsoluteUrl(spWebTaskLogsProperties)) + Environment.NewLine
                  + "listsLevel=" + listsLevel + Environment.NewLine;

                var featureGuid = (listsLevel == ListsLevel.Site) ? Consts.mFeatureSiteGuid : Consts.mFeatureWebGuid;
                // Site level checks the feature on the web's site collection and Web level on the
                // web itself; both also need the tasks list to exist.
                var isFeatureActivated = ((listsLevel == ListsLevel.Site) ? IsFeatureActivated(spWebTaskLogsProperties.Site, featureGuid) : IsFeatureActivated(spWebTaskLogsProperties, featureGuid) ) && (GetTasksList(spWebTaskLogsProperties, listsLevel) != null);
                return isFeatureActivated;
            }
            catch (Exception ex2)
            {
                // Log error.
                LogOSWriteError("Check web for execute task." + Environment.NewLine + s, ex2);
            }
            return false;
        }

        public static void RedirectToListTasks(SPWeb spWeb, ListsLevel listsLevel, HttpContext httpContext)
        {
            // Redirect to task list.
            SPUtility.Redirect(GetWebRelativeUrl(spWeb) + Consts.ListTasks.mPath(listsLevel) + "/AllItems.aspx", SPRedirectFlags.Default, httpContext);
        }

        public static string GetWorkflowAssociationPropertiesEventDataXmlFromValues(SPWeb spWeb, ListsLevel listsLevel, WorkflowAssociationParameterInfo[] workflowParameterInfos, Dictionary<string, ValuesGroup<string, string>> workflowParamValues)
        {
            // Decodes the product names stored on activation by ListsRecreateAndSetProperties.
            var installedProductsNames = ConvertStringValueToInstalledProductNames(ToString(ListPropertiesGetProperty(spWeb, listsLevel, "installedProductsNames")));
            return GetWorkflowAssociationPropertiesEventDataXmlFromValues(installedProductsNames, workflowParameterInfos, workflowParamValues);
        }

        public static ValuesGroup<LogEvent?, DateTime?, int?> GetRunStatusWithTime(SPListItem spListItemTask, int scheduleTimeIndex)
        {
            var runStatusesWithTimes = GetRunStatusesWithTimes(spListItemTask);
            // The index is a schedule position; values outside the realigned array throw.
            return runStatusesWithTimes[scheduleTimeIndex];
        }

        public static LogEvent? GetRunStatusLast(SPListItem spListItemTask)
        {
            var runStatusesWithTimes = GetRunStatusesWithTimes(spListItemTask);
            // Descending order puts null times last, so the most recently run schedule wins; an
            // empty array gives null.
            return runStatusesWithTimes.OrderByDescending(it => it.mVal2).Select(it => it.mVal1).FirstOrDefault();
        }

        public static ValuesGroup<LogEvent?, DateTime?, int?>[] GetRunStatusesWithTimes(SPListItem spListItemTask)
        {
            // Level-1 delimiters separate schedule entries and level-2 delimiters separate status,
            // time and step inside an entry.
            var runStatusesWithTimesString = ToString(spListItemTask["runStatusesWithTimes"]).Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
            var runStatusesWithTimes = runStatusesWithTimesString.Select(it =>
            {
                var itSplit = it.Split(new[] { GetDelimiter(2) }, StringSplitOptions.None);
                if (itSplit.Length != 3)
                {
                    // A malformed entry becomes three nulls, so it parses to an all-null group
                    // instead of throwing.
                    itSplit = new string[3];
                }
                return new ValuesGroup<LogEvent?, DateTime?, int?>
                {
                    mVal1 = TryParse<LogEvent>(itSplit[0]),
                    mVal2 = TryParse<DateTime>(itSplit[1]),
                    mVal3 = TryParse<int>(itSplit[2]),
                };
            }).ToArray();
            var scheduleTimes = GetScheduleTimes(spListItemTask);
            // Stored statuses are kept only if their count matches the parsed schedule; for
            // example, 3 triggers and 2 stored entries give 3 empty groups.
            if (runStatusesWithTimes.Length != scheduleTimes.Length)
            {
                // Realignment discards every old status, not just the extra or missing ones.
                return scheduleTimes.Select(it => new ValuesGroup<LogEvent?, DateTime?, int?>()).ToArray();
            }
            return runStatusesWithTimes;
        }

        public static void SetRunStatusWithTime(Guid siteGuid, Guid webTaskLogsPropertiesGuid, ListsLevel listsLevel, int spListItemTaskId, int? scheduleTimeIndex, int? inProgressStepIndex, LogEvent? taskAction, string eventDescription, string pageLogsUrl)
        {
            Threading.List.ItemUpdate(siteGuid, webTaskLogsPropertiesGuid, Consts.ListTasks.mTitle(listsLevel), spListItemTaskId, (SPListItem spListItem) =>
            {
                var runStatusesWithTimes = GetRunStatusesWithTimes(spListItem);
                if (scheduleTimeIndex != null)
                {
                    // An update keeps the previous status and step when the new ones are null, but
                    // always sets the time to now.
                    runStatusesWithTimes[scheduleTimeIndex.Value] = new ValuesGroup<LogEvent?, DateTime?, int?>
                    {
                        mVal1 = taskAction ?? runStatusesWithTimes[scheduleTimeIndex.Value].mVal1,
                        mVal2 = DateTime.Now,
                        mVal3 = inProgressStepIndex ?? runStatusesWithTimes[scheduleTimeIndex.Value].mVal3
                    };
                }
                // Times are written as tick counts, and null fields are written through ToString,
                // keeping each entry in three parts.
                spListItem["runStatusesWithTimes"] = ArrayToString(runStatusesWithTimes.Select(it => ToString(it.mVal1) + GetDelimiter(2) + (it.mVal2 == null ? ToString(it.mVal2) : ToString(it.mVal2.Value.Ticks)) + GetDelimiter(2) + ToString(it.mVal3)).ToArray(), GetDelimiter(1));
                // The log link is changed only when a description is given; otherwise the previous
                // link stays.
                if (eventDescription != null)
                {
                    spListItem["runStatusLinkToLog"] = new SPFieldUrlValue { Url = pageLogsUrl, Description = eventDescription };
                }
            });
        }

        public static KeyValuePair<DateTime, bool>[] GetScheduleTimes(SPListItem spListItemTask)
        {
            var scheduleTimesStrings = ConvertFromScheduleDateTimes(ToString(spListItemTask["triggersList"]));
            if (scheduleTimesStrings.Length == 0)
            {
                // No trigger strings gives an empty schedule, which GetRunStatusesWithTimes uses
                // as its target count.
                return new KeyValuePair<DateTime, bool>[0];
            }
            var scheduleTimes = scheduleTimesStrings
                .Select(it => new
                {
                    s = it,
                    pair = new Func<KeyValuePair<DateTime, bool>?>(() =>
                    {
                        DateTime? scheduleTime;
                        bool? isLastDay;
                        ConvertFromDateScheduleString(it, out scheduleTime, out isLastDay);
                        if (scheduleTime == null || isLastDay == null)
                        {
                            return null;
                        }
                        return new KeyValuePair<DateTime, bool>(scheduleTime.Value, isLastDay.Value);
                    })(),
                })
                .Where(a => a.pair != null)
                .Select(a => a.pair.Value)
                .ToArray();
            return scheduleTimes;
        }

        public static string GetLogUrl(SPWeb spWebTaskLogsProperties, ListsLevel listsLevel)
        {
            // Builds an absolute URL from the web's URL, the layouts folder and the log page name
            // for this level.
            return spWebTaskLogsProperties.Url + "/" + GetLayoutsFolderRealtivePath() + "/NorraNo/" + Consts.mPageLogs(listsLevel);
        }
    }
}
