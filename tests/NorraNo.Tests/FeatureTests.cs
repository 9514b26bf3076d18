/*
 * Loads a farm from a fixed description and checks what activating, reactivating and deactivating
 * the features leaves behind. The description has one site collection whose root web holds a list
 * with one item and a sub web carrying its own feature. The checks look at lists, fields, content
 * types, list properties, timer jobs and web.config modifications. Each test loads its own farm,
 * so no test depends on another's changes.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace NorraNo.Tests
{
    // The three features activated and deactivated by the stand-in as SharePoint does, through the project's definitions.
    public class FeatureTests
    {
        private const string mSite =
            "<Site Url=\"/\"><User Login=\"T\\admin\" Name=\"Admin\" SiteAdmin=\"TRUE\" /><Feature Id=\"df40a4c5-856e-494e-b30a-7e820390d42a\" />" +
            "<Web Url=\"\" Title=\"Root\"><List Title=\"HarePoint Workflow Scheduler Tasks\"><Item Title=\"old task\" /></List>" +
            "<Web Url=\"sub\" Title=\"Sub\"><Feature Id=\"09a0ba16-0802-4ad8-aaf4-71ab8a0912b8\" /></Web></Web></Site>";

        private static SPWeb Web(SPWebApplication webApplication, int index)
        {
            // The index follows the description's order: 0 is the root web and 1 the sub web.
            return webApplication.Sites[0].AllWebs.Cast<SPWeb>().ElementAt(index);
        }

        [Fact]
        public void ActivationCreatesListsPropertiesJobsAndModifications()
        {
            var webApplication = Farm.WebApplication(Farm.Load(mSite));
            var root = Web(webApplication, 0);
            var sub = Web(webApplication, 1);

            var tasks = My.Shared.GetTasksList(root, My.ListsLevel.Site);
            Assert.NotNull(tasks);
            // The tasks list must exist with all seven fields, enabled must be Boolean, and the
            // content types must be exactly Enable then Disable, in that order.
            Assert.True(new[] { "enabled", "workFlowGuid", "listItems", "triggersList", "userToRun", "runStatusLinkToLog", "runParallel" }.All(it => tasks.Fields.ContainsField(it)));
            Assert.Equal("Boolean", tasks.Fields["enabled"].TypeAsString);
            Assert.Equal(new[] { "Enable", "Disable" }, tasks.ContentTypes.Cast<SPContentType>().Select(it => it.Name).ToArray());
            // The site-level logs list stores times in the Number field dateTimeTicks.
            Assert.Equal("Number", My.Shared.GetList(root, My.Consts.ListLogs.mTitle(My.ListsLevel.Site)).Fields["dateTimeTicks"].TypeAsString);
            // The sub web gets its own web-level instances list but no site-level tasks list. On
            // the root web, no list is found under NorraNo.Consts' tasks title.
            Assert.NotNull(My.Shared.GetList(sub, My.Consts.ListTaskInstances.mTitle(My.ListsLevel.Web)));
            Assert.Null(My.Shared.GetList(sub, My.Consts.ListTasks.mTitle(My.ListsLevel.Site)));
            Assert.Null(My.Shared.GetList(root, NorraNo.Consts.ListTasks.mTitle));

            // The sub web records the application version it was activated with.
            // installedProductsNames reads as empty, yet it must exist as exactly one item in the
            // properties list.
            Assert.Equal(My.Consts.ApplicationVersion.ToString(), My.Shared.ListPropertiesGetProperty(sub, My.ListsLevel.Web, "activatedApplicationVersion"));
            Assert.Equal("", My.Shared.ListPropertiesGetProperty(root, My.ListsLevel.Site, "installedProductsNames"));
            Assert.NotNull(My.Shared.GetList(root, My.Consts.ListProperties.mTitle(My.ListsLevel.Site)).Items.Cast<SPListItem>().SingleOrDefault(it => (string)it["key"] == "installedProductsNames"));

            // The scheduler job runs every minute, and the logs-clearing job runs daily at 03:00.
            var minute = (SPMinuteSchedule)webApplication.JobDefinitions[My.Consts.JobScheduler.mJobName].Schedule;
            Assert.Equal(1, minute.Interval);
            var daily = (SPDailySchedule)webApplication.JobDefinitions[My.Consts.JobScheduler.mJobNameLogsClearing].Schedule;
            Assert.Equal(3, daily.BeginHour);
            Assert.Equal(0, daily.BeginMinute);
            // The web application feature adds one SafeControls entry for the web part and one
            // httpModules entry for the module.
            Assert.Contains(webApplication.WebConfigModifications, it => it.Path == "configuration/SharePoint/SafeControls" && it.Value.Contains("NorraNo.WebParts.NorraNoWebPart"));
            Assert.Contains(webApplication.WebConfigModifications, it => it.Path == "configuration/system.web/httpModules" && it.Value.Contains("NorraNo.HttpModules.NorraNoHttpModule"));
        }

        [Fact]
        public void ReactivationKeepsTasksAndRemovesOldVersionJobs()
        {
            var webApplication = Farm.WebApplication(Farm.Load(mSite));
            var site = webApplication.Sites[0];
            var tasks = My.Shared.GetTasksList(site.RootWeb, My.ListsLevel.Site);
            // A task and a job under the NorraNo.Consts scheduler name are created before the
            // features are removed and added again.
            var task = tasks.Items.Add();
            task["Title"] = "task1";
            task["enabled"] = true;
            task["triggersType"] = "Day";
            task.Update();
            new SPJobDefinition(NorraNo.Consts.JobScheduler.mJobName, webApplication, null, SPJobLockType.Job).Update();

            // Each feature is removed with force and then added again: the site feature first,
            // then the web application feature.
            site.Features.Remove(My.Consts.mFeatureSiteGuid, true);
            site.Features.Add(My.Consts.mFeatureSiteGuid);
            webApplication.Features.Remove(new Guid(Farm.mWebApplicationFeature), true);
            webApplication.Features.Add(new Guid(Farm.mWebApplicationFeature));

            // Exactly one task survives with its fields unchanged, and its content type reads
            // Disable while enabled is true.
            var kept = My.Shared.GetTasksList(site.RootWeb, My.ListsLevel.Site).Items.Cast<SPListItem>().Single();
            Assert.Equal("task1", kept["Title"]);
            Assert.Equal(true, kept["enabled"]);
            Assert.Equal("Day", kept["triggersType"]);
            Assert.Equal("Disable", kept.ContentType.Name);
            // Only the two current jobs remain, so the NorraNo.Consts job is gone. Ordering by
            // name length gives a fixed order, and the expected array puts the scheduler job first
            // because its name is the shorter.
            Assert.Equal(new[] { My.Consts.JobScheduler.mJobName, My.Consts.JobScheduler.mJobNameLogsClearing },
                         webApplication.JobDefinitions.Select(it => it.Name).OrderBy(it => it.Length).ToArray());
        }

        [Fact]
        public void DeactivationClearsTimerVersionJobsAndModificationsAndFullRemoveDeletesLists()
        {
            var webApplication = Farm.WebApplication(Farm.Load(mSite));
            var site = webApplication.Sites[0];
            var sub = Web(webApplication, 1);
            // A timer version is set beforehand so that deactivation can be seen clearing it.
            My.Shared.ListPropertiesSetProperty(site.RootWeb, My.ListsLevel.Site, "timerStartedApplicationVersion", "1.8.4080.934");

            site.Features.Remove(My.Consts.mFeatureSiteGuid, true);
            // Removing the site feature empties that property but keeps the tasks list.
            Assert.Equal("", My.Shared.ListPropertiesGetProperty(site.RootWeb, My.ListsLevel.Site, "timerStartedApplicationVersion"));
            Assert.NotNull(My.Shared.GetTasksList(site.RootWeb, My.ListsLevel.Site));

            // With the full-removing key set in the sub web's properties, removing the web feature
            // deletes the web-level tasks and logs lists.
            sub.Properties[My.Consts.mInstallerFullRemovingKeyName] = My.Consts.mInstallerFullRemovingKeyValue;
            sub.Features.Remove(My.Consts.mFeatureWebGuid, true);
            Assert.Null(My.Shared.GetTasksList(sub, My.ListsLevel.Web));
            Assert.Null(My.Shared.GetList(sub, My.Consts.ListLogs.mTitle(My.ListsLevel.Web)));

            webApplication.Features.Remove(new Guid(Farm.mWebApplicationFeature), true);
            // Removing the web application feature leaves no jobs and no web.config modifications.
            Assert.Empty(webApplication.JobDefinitions);
            Assert.Empty(webApplication.WebConfigModifications);
        }
    }
}
