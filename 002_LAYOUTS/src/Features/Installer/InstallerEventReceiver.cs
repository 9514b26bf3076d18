/*
 * On site feature activation, compares the stored activated version with ApplicationVersion. When
 * that version is missing or older, it deletes the logs, properties and tasks lists and re-creates
 * them from their templates. It then records the version, retitles the LinkTitle field, recreates
 * menu items and marks the state active. Next it creates or replaces each of the two timer jobs
 * whose version stamp is missing or older, appends this site's URL to each job, and stores the
 * installed product names. Deactivation marks the state inactive, deletes jobs only outside a
 * request context, and blanks the timer-started setting.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace NorraNo.Features.Installer
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>
    [Guid("f29517bd-4b18-4d68-8fcb-f35cf08428f4")]
    public class InstallerEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The parent is cast to SPSite, so the feature must be site-scoped; any other scope
            // throws InvalidCastException here. All lists and settings are kept on the root web.
            var spSite = (SPSite)properties.Feature.Parent;
            var spWeb = spSite.RootWeb;
            spWeb.AllowUnsafeUpdates = true;
            var spListItemProperty = Shared.GetPropertyItem(spWeb, Consts.ListProperties.mValueActivatedApplicationVersion);
            var activatedApplicationVersion = Shared.TryParseClass<Version>(Shared.ToString(spListItemProperty[Consts.ListProperties.mColumnValue]));

            if (activatedApplicationVersion == null || Consts.ApplicationVersion > activatedApplicationVersion)
            {
                // Pairs each title with the existing list of that title and each template name
                // with its template. Entries lacking either are dropped, so a list that does not
                // exist yet is not created here.
                var itemsMigration = new[]
                    {
                        new {mTitle = Consts.ListLogs.mTitle, mTemplateName = Consts.ListLogs.mTemplateName},
                        new {mTitle = Consts.ListProperties.mTitle, mTemplateName = Consts.ListProperties.mTemplateName},
                        new {mTitle = Consts.ListTasks.mTitle, mTemplateName = Consts.ListTasks.mTemplateName},
                    }
                    .Select(it => new { It = it, spList = spWeb.Lists.Cast<SPList>().FirstOrDefault(it2 => it2.Title == it.mTitle) })
                        .Select(e => new { e.It, e.spList, spListTemplate = spWeb.ListTemplates.Cast<SPListTemplate>().FirstOrDefault(it3 => it3.Name == e.It.mTemplateName) })
                    .Where(e => e.spList != null && e.spListTemplate != null)
                    .Select(e => new { e.It.mTitle, spList = e.spList, spListTemplate = e.spListTemplate })
                    .ToArray();

                // Each list is deleted and re-added from its template under the same title, which
                // discards all of its items, including every setting stored in the properties
                // list.
                foreach (var itemMigration in itemsMigration)
                {
                    spWeb.Lists.Delete(itemMigration.spList.ID);
                    spWeb.Update();

                    spWeb.Lists.Add(itemMigration.mTitle, "", itemMigration.spListTemplate);
                    spWeb.Update();
                }
            }

            // Fetched again because the item read above may belong to the properties list that was
            // just deleted and re-created.
            spListItemProperty = Shared.GetPropertyItem(spWeb, Consts.ListProperties.mValueActivatedApplicationVersion);
            // Stamping the current version makes the next activation of the same build skip the
            // rebuild.
            Threading.List.ItemUpdate(ref spListItemProperty, new[] { new ValuesGroup<string, object>{ mVal1 = Consts.ListProperties.mColumnValue, mVal2 = Consts.ApplicationVersion.ToString() } });

            var spListTasks = Shared.GetTasksList(spWeb);
            var spListFieldTaskNameNew = spListTasks.Fields.Cast<SPField>().Where(it => it.StaticName == "LinkTitle")
                .FirstOrDefault();
            if (spListFieldTaskNameNew != null)
            {
                spListFieldTaskNameNew.Title = "Task Name";
                spListFieldTaskNameNew.Update();
            }

            Shared.ListTasksMenuItemsRecreate(spSite, spWeb);

            var spListItemPropertyState = Shared.GetPropertyItem(spWeb, Consts.ListProperties.mValueActivatedApplicationState);
            // True while activated; FeatureDeactivating writes False to the same setting.
            Threading.List.ItemUpdate(ref spListItemPropertyState, new[] { new ValuesGroup<string, object> { mVal1 = Consts.ListProperties.mColumnValue, mVal2 = true.ToString() } });

            var spTimerService = SPFarm.Local.TimerService;

            Func<SPJobDefinition, bool> fncNeedToCreateOrMigrateJobDefinition = it =>
            {
                if (it == null || !it.Properties.Keys.Cast<object>().Contains(Consts.JobScheduler.mPropertyVersion))
                {
                    return true;
                }
                var vers = Shared.TryParseClass<Version>(Shared.ToString(it.Properties[Consts.JobScheduler.mPropertyVersion]));
                if (vers == null)
                {
                    return true;
                }
                return vers < Consts.ApplicationVersion;
            };

            var schedulerJobsPairDefinitionAndScheduler = new[]
                {
                    new
                    {
                        jobName = Consts.JobScheduler.mJobName,
                        funcCreate = (Func<SPJobDefinition>)(() => new SPJobNorraNo(Consts.JobScheduler.mJobName, spTimerService)),
                        schedule = (SPSchedule)new SPMinuteSchedule
                        {
                            // Interval 1 with a start window of seconds 0 to 1 makes the scheduler
                            // job due once every minute, near the start of the minute.
                            BeginSecond = 0,
                            EndSecond = 1,
                            Interval = 1
                        }
                    },
                    new
                    {
                        jobName = Consts.JobScheduler.mJobNameLogsClearing,
                        funcCreate = (Func<SPJobDefinition>)(() => new SPJobNorraNoLogsClearing(Consts.JobScheduler.mJobNameLogsClearing, spTimerService)),
                        schedule = (SPSchedule)new SPDailySchedule
                        {
                            // The log clearing job runs once a day, at some time between 03:00:00
                            // and 03:59:59.
                            BeginHour = 3,
                            EndHour = 3,
                            BeginMinute = 0,
                            EndMinute = 59,
                            BeginSecond = 0,
                            EndSecond = 59
                        }
                    }
                };
            // An exception from either job ends the loop and is discarded. A failure on the first
            // job therefore leaves the second unprocessed, while activation still goes on to
            // record product names.
            try
            {
                for (var index = 0; index < schedulerJobsPairDefinitionAndScheduler.Length; index++)
                {
                    var pair = schedulerJobsPairDefinitionAndScheduler[index];
                    var spJobDefinition = spTimerService.JobDefinitions.Cast<SPJobDefinition>().Where(it => it.Name == pair.jobName)
                    .FirstOrDefault();
                    if (fncNeedToCreateOrMigrateJobDefinition(spJobDefinition))
                    {
                        // Only this job's name is passed, so the other entry in the array is left
                        // for its own iteration.
                        Shared.DeleteJobs(spSite, spWeb, spTimerService, new[] { pair.jobName });
                        spJobDefinition = pair.funcCreate();
                        spJobDefinition.Properties[Consts.JobScheduler.mPropertyVersion] = Consts.ApplicationVersion.ToString();
                        spJobDefinition.Schedule = pair.schedule;
                        spTimerService.JobDefinitions.Add(spJobDefinition);
                        spTimerService.Update();
                        spJobDefinition.Update();
                    }
                    // A newly created job has no sitesUrls property, so the list starts empty.
                    // Either way this site's URL is appended and the whole list is written back.
                    var sites = spJobDefinition.Properties.Keys.Cast<object>().Contains(Consts.JobScheduler.mPropertySitesUrls) ? Shared.ConvertToSiteUrls(Shared.ToString(spJobDefinition.Properties[Consts.JobScheduler.mPropertySitesUrls])) : new string[0];
                    var listForWork = sites.ToList();
                    listForWork.Add(spSite.Url);
                    spJobDefinition.Properties[Consts.JobScheduler.mPropertySitesUrls] = Shared.ConvertFromSiteUrls(listForWork.ToArray());
                    spJobDefinition.Update();
                }
            }
            catch
            {
            }

            var spListItemPropertyInstalledProductsNames = Shared.GetPropertyItem(spWeb, Consts.ListProperties.mValueInstalledProductsNames);
            Threading.List.ItemUpdate(ref spListItemPropertyInstalledProductsNames, new[] { new ValuesGroup<string, object>
            {
                // A null result from GetSharepointProductsNames is stored as an empty list of
                // names.
                mVal1 = Consts.ListProperties.mColumnValue, mVal2 = Shared.ConvertInstalledProductNamesToStringValue(Shared.GetSharepointProductsNames(spSite.HostName)??new string[0])
            } });
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            var spSite = (SPSite)properties.Feature.Parent;
            var spWeb = spSite.RootWeb;
            spWeb.AllowUnsafeUpdates = true;
            var spListItemPropertyState = Shared.GetPropertyItem(spWeb, Consts.ListProperties.mValueActivatedApplicationState);
            Threading.List.ItemUpdate(ref spListItemPropertyState, new[] { new ValuesGroup<string, object>{mVal1 = Consts.ListProperties.mColumnValue, mVal2 = false.ToString()} });

            var spTimerService = SPFarm.Local.TimerService;
            // SPContext.Current is null outside an HTTP request, so jobs are deleted only when
            // deactivation runs without a request; errors from that deletion are discarded.
            if (SPContext.Current == null)
            {
                try
                {
                    Shared.DeleteJobs(spSite, spWeb, spTimerService, null);
                }
                catch
                {
                }
            }
            var spListItemPropertyTimerStarted = Shared.GetPropertyItem(spWeb, Consts.ListProperties.mValueTimerStartedApplicationVersion);
            Threading.List.ItemUpdate(ref spListItemPropertyTimerStarted, new[] { new ValuesGroup<string, object>{mVal1 = Consts.ListProperties.mColumnValue, mVal2 = ""} });
        }
    }
}
