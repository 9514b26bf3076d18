/*
 * Runs the scheduler job and its due-time check against a farm whose root web has an Orders list
 * of four items, one of them inside folder F, with a single Review workflow association. AddTask
 * writes tasks straight into the tasks list. Results of a run appear later, so WaitForLog polls
 * the logs list until the wanted line is there and the task instances list is empty.
 * SchedulerTests covers whole runs and log levels. SchedulerRulesTests covers CheckForRunTask's
 * decision, item selection through RunTask, and the logs-clearing job.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Xunit;

namespace NorraNo.Tests
{
    // The scheduler job (SPJobNorraNo) and the logs-clearing job run through the stand-in farm.
    public class SchedulerTests
    {
        /// <summary>
        /// Amount holds 10, 20, 30 and 40 for A to D, which the CAML and view filters in
        /// ItemSelection select on; D sits inside folder F.
        /// </summary>
        internal const string mSite =
            "<Site Url=\"/\"><User Login=\"T\\admin\" Name=\"Admin\" SiteAdmin=\"TRUE\" /><Feature Id=\"df40a4c5-856e-494e-b30a-7e820390d42a\" />" +
            "<Web Url=\"\" Title=\"Root\"><List Title=\"Orders\"><Field Name=\"Amount\" Type=\"Number\" /><Workflow Name=\"Review\" BaseId=\"6f5a3c1e-2d4b-4a8e-9c7d-1e2f3a4b5c6d\" />" +
            "<Item Title=\"A\" Amount=\"10\" /><Item Title=\"B\" Amount=\"20\" /><Item Title=\"C\" Amount=\"30\" /><Folder Name=\"F\"><Item Title=\"D\" Amount=\"40\" /></Folder></List></Web></Site>";

        /// <summary>
        /// Fills each field a task carries for the Orders list. The given time is both the single
        /// schedule entry and createdTime, and the fixed eventData document comes back as each
        /// started workflow's association data.
        /// </summary>
        internal static SPListItem AddTask(SPWeb web, string name, string periodicity, DateTime time, My.ListItemsType itemsType, int? itemId, string caml)
        {
            var orders = web.Lists["Orders"];
            var task = My.Shared.GetTasksList(web, My.ListsLevel.Site).Items.Add();
            task["Title"] = name;
            task["enabled"] = true;
            task["webGuid"] = web.ID;
            task["webName"] = web.Title;
            // Single throws unless Orders has exactly one association, which the description gives
            // it.
            task["workFlowGuid"] = orders.WorkflowAssociations.Cast<SPWorkflowAssociation>().Single().Id;
            task["workFlowName"] = "Review";
            task["listGuid"] = orders.ID.ToString();
            task["listName"] = "Orders";
            task["listItems"] = My.Shared.ConvertFromSelectedItems(itemsType, itemId, caml);
            task["triggersType"] = periodicity;
            task["recurs"] = "1";
            // One schedule entry, with false in the position where Check passes its isLastDay
            // flag.
            task["triggersList"] = My.Shared.ConvertToScheduleDateTimes(new[] { My.Shared.ConvertToDateScheduleString(time, false) });
            task["eventData"] = "<Data><comment>scheduled</comment></Data>";
            task["userToRun"] = "T\\admin";
            task["createdTime"] = time;
            task.Update();
            return task;
        }

        internal static string[] WaitForLog(SPWeb web, string taskName, string line)
        {
            // Checks every 100 ms for up to 30 s. It returns the event descriptions of all the
            // task's log items once the wanted line is among them and the site-level task
            // instances list is empty.
            var logs = web.Lists[My.Consts.ListLogs.mTitle(My.ListsLevel.Site)];
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                // The event column holds a URL value; its description is the event text, such as
                // Task completed.
                var lines = logs.Items.Cast<SPListItem>().Where(it => (string)it["taskName"] == taskName)
                                .Select(it => new SPFieldUrlValue((string)it["event"]).Description).ToArray();
                if (lines.Contains(line) && My.Shared.GetList(web, My.Consts.ListTaskInstances.mTitle(My.ListsLevel.Site)).ItemCount == 0) return lines;
                Thread.Sleep(100);
            }
            // A time-out fails the test with the task and the missing line named.
            throw new TimeoutException(taskName + ": no \"" + line + "\" line");
        }

        [Fact]
        public void DueTaskStartsItsWorkflowOnEachItemAndLogs()
        {
            var webApplication = Farm.WebApplication(Farm.Load(mSite));
            var web = webApplication.Sites[0].RootWeb;
            My.Shared.SetSettingsLogs(web, My.ListsLevel.Site, My.LogLevel.Detailed, null, null);
            // The task is created five minutes back with Minute periodicity, so it is due at once
            // and covers all items.
            AddTask(web, "task1", "Minute", DateTime.Now.AddMinutes(-5), My.ListItemsType.AllItems, null, "");

            // Execute is called directly with an empty Guid instead of waiting for the timer.
            webApplication.JobDefinitions[My.Consts.JobScheduler.mJobName].Execute(Guid.Empty);
            var lines = WaitForLog(web, "task1", "Task completed");

            // Distinct keeps the order of first occurrence, so the log must begin with Task
            // started and end with Task completed. There are four Workflow completed lines, one
            // each for A to D, including D inside the folder.
            Assert.Equal(new[] { "Task started", "Workflow started", "Workflow completed", "Task completed" }, lines.Distinct().ToArray());
            Assert.Equal(4, lines.Count(it => it == "Workflow completed"));
            var orders = web.Lists["Orders"];
            var association = orders.WorkflowAssociations.Cast<SPWorkflowAssociation>().Single();
            // Every item has exactly one workflow, from the single association, completed and
            // carrying the task's eventData.
            foreach (SPListItem item in orders.Items)
            {
                var workflow = item.Workflows.Cast<SPWorkflow>().Single();
                Assert.Equal(association.Id, workflow.AssociationId);
                Assert.Equal(SPWorkflowState.Completed, workflow.InternalState);
                Assert.Equal("<Data><comment>scheduled</comment></Data>", workflow.AssociationData);
            }
            // After the run, the last status is Completed, exactly one last-run entry is recorded
            // and it is not null, and the site properties hold the version the timer started with.
            var task = My.Shared.GetTaskListItem(web, My.ListsLevel.Site, "task1");
            Assert.Equal(My.LogEvent.Completed, My.Shared.GetRunStatusLast(task));
            Assert.NotNull(My.Shared.ConvertFromDateTimesLastRun((string)task["lastRuns"]).Single());
            Assert.Equal(My.Consts.ApplicationVersion.ToString(), My.Shared.ListPropertiesGetProperty(web, My.ListsLevel.Site, "timerStartedApplicationVersion"));
        }

        [Fact]
        public void MinimalLogLevelWritesOnlyTheTaskLines()
        {
            var webApplication = Farm.WebApplication(Farm.Load(mSite));
            var web = webApplication.Sites[0].RootWeb;
            // At the Minimal level only the two task lines appear, in this order, with none for
            // the workflows.
            My.Shared.SetSettingsLogs(web, My.ListsLevel.Site, My.LogLevel.Minimal, null, null);
            AddTask(web, "task1", "Minute", DateTime.Now.AddMinutes(-5), My.ListItemsType.AllItems, null, "");

            webApplication.JobDefinitions[My.Consts.JobScheduler.mJobName].Execute(Guid.Empty);

            Assert.Equal(new[] { "Task started", "Task completed" }, WaitForLog(web, "task1", "Task completed"));
        }

        [Fact]
        public void RunStatusLastIsTheLatestRunsStatus()
        {
            var web = Farm.WebApplication(Farm.Load(mSite)).Sites[0].RootWeb;
            var time = DateTime.Today.AddHours(9);
            var task = AddTask(web, "task1", "Day", time, My.ListItemsType.AllItems, null, "");
            // Two schedule entries, 09:00 and 21:00 today. Started is set with index 0 and
            // Completed with index 1, and the status read back as last must be Completed.
            task["triggersList"] = My.Shared.ConvertToScheduleDateTimes(new[] { time, time.AddHours(12) }.Select(it => My.Shared.ConvertToDateScheduleString(it, false)).ToArray());
            task.Update();
            My.Shared.SetRunStatusWithTime(web.Site.ID, web.ID, My.ListsLevel.Site, task.ID, 0, null, My.LogEvent.Started, null, "");
            My.Shared.SetRunStatusWithTime(web.Site.ID, web.ID, My.ListsLevel.Site, task.ID, 1, null, My.LogEvent.Completed, null, "");
            Assert.Equal(My.LogEvent.Completed, My.Shared.GetRunStatusLast(My.Shared.GetTaskListItem(web, My.ListsLevel.Site, "task1")));
        }
    }
}

namespace NorraNo.Tests
{
    // CheckForRunTask's rules, item selection and the logs-clearing job.
    public class SchedulerRulesTests
    {
        /// <summary>
        /// Creates a task under a new name and overrides its recurrence, enabled flag, single
        /// schedule entry and last run, then asks CheckForRunTask whether it is due. createdTime
        /// becomes lastRun when one is given, else the schedule time. The more callback can change
        /// the item, such as setting a run status, before the check; runs comes back as the check
        /// produced it.
        /// </summary>
        private static (bool due, My.ValuesGroup<int, int?, My.TaskSchedulePoreType>[] runs) Check(SPWeb web, string periodicity, DateTime time,
            int recurs = 1, bool isLastDay = false, DateTime? lastRun = null, bool enabled = true, bool isFirstStart = false, Action<SPListItem> more = null)
        {
            // The name is a dash-free GUID because one test calls Check many times on the same
            // tasks list.
            var name = "t" + Guid.NewGuid().ToString("N");
            var task = SchedulerTests.AddTask(web, name, periodicity, time, My.ListItemsType.AllItems, null, "");
            task["recurs"] = recurs.ToString();
            task["enabled"] = enabled;
            task["triggersList"] = My.Shared.ConvertToScheduleDateTimes(new[] { My.Shared.ConvertToDateScheduleString(time, isLastDay) });
            // With no lastRun the array holds one null entry.
            task["lastRuns"] = My.Shared.ConvertToDateTimesLastRun(new[] { lastRun });
            task["createdTime"] = lastRun ?? time;
            task.Update();
            if (more != null) more(task);
            var due = SPJobNorraNo.CheckForRunTask(web, My.ListsLevel.Site, name, isFirstStart, out var runs);
            return (due, runs);
        }

        [Fact]
        public void PeriodicitiesAreDueAtTheirTime()
        {
            var web = Farm.WebApplication(Farm.Load(SchedulerTests.mSite)).Sites[0].RootWeb;
            // Past second 50 this sleeps 61 minus the second, for example 6 s at second 55, so all
            // the checks below fall in one new minute.
            if (DateTime.Now.Second > 50) Thread.Sleep((61 - DateTime.Now.Second) * 1000); // the checks run within one minute
            var now = DateTime.Now;
            // The current time cut to the whole minute; every schedule time below is an offset
            // from it.
            var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

            Assert.True(Check(web, "Minute", minute.AddMinutes(-5)).due);
            Assert.True(Check(web, "One_time", minute).due);
            // A one-time task is due at its minute, but not once its last run is that minute, and
            // not 10 minutes early.
            Assert.False(Check(web, "One_time", minute, lastRun: minute).due);
            Assert.False(Check(web, "One_time", minute.AddMinutes(10)).due);
            Assert.True(Check(web, "Hour", minute.AddHours(-3)).due);
            // The start is 3 h 7 min back and the last run 7 min ago, so the next hourly point is
            // 53 min away.
            Assert.False(Check(web, "Hour", minute.AddHours(-3).AddMinutes(-7), lastRun: minute.AddMinutes(-7)).due);
            // Day, Week, Month and Year are due at whole periods from the start: 2 days, 14 days,
            // 2 months and 1 year.
            Assert.True(Check(web, "Day", minute.AddDays(-2)).due);
            Assert.True(Check(web, "Week", minute.AddDays(-14)).due);
            // 13 days back falls between weekly points, and the last run was a minute ago.
            Assert.False(Check(web, "Week", minute.AddDays(-13), lastRun: minute.AddMinutes(-1)).due);
            Assert.True(Check(web, "Month", minute.AddMonths(-2)).due);
            Assert.True(Check(web, "Year", minute.AddYears(-1)).due);
            // With recurs 2 the points fall every 2 days from the start. Started 3 days back, they
            // are at -3, -1 and +1, so today is not one; started 4 days back, they are at -4, -2
            // and 0, so it is.
            Assert.False(Check(web, "Day", minute.AddDays(-3), recurs: 2, lastRun: minute.AddDays(-1)).due);
            Assert.True(Check(web, "Day", minute.AddDays(-4), recurs: 2).due);
            var isLastDayOfMonth = now.Day == DateTime.DaysInMonth(now.Year, now.Month);
            // A last-day monthly entry, started years back at the current time of day, is due
            // exactly when today is the month's last day, for example day 30 of a 30-day month.
            Assert.Equal(isLastDayOfMonth, Check(web, "Month", new DateTime(2020, 1, 1, now.Hour, now.Minute, 0), isLastDay: true, lastRun: minute.AddMinutes(-1)).due);
            // A disabled task is not due even at a due time.
            Assert.False(Check(web, "Minute", minute.AddMinutes(-5), enabled: false).due);
        }

        [Fact]
        public void OverdueRunIsSuppressedAndInterruptedRunIsPickedUpOnFirstStart()
        {
            var web = Farm.WebApplication(Farm.Load(SchedulerTests.mSite)).Sites[0].RootWeb;
            if (DateTime.Now.Second > 50) Thread.Sleep((61 - DateTime.Now.Second) * 1000); // the checks run within one minute
            var now = DateTime.Now;
            var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

            // Minute points every 5 from 7 minutes back fall at -7, -2 and +3. The last run at -6
            // comes before -2, so that point was missed, and the one run returned is typed
            // Supressed.
            var overdue = Check(web, "Minute", minute.AddMinutes(-7), recurs: 5, lastRun: minute.AddMinutes(-6));
            Assert.True(overdue.due);
            Assert.Equal(My.TaskSchedulePoreType.Supressed, overdue.runs.Single().mVal3);

            // Sets schedule entry 0 to Started with the value 2, which comes back as the run's
            // mVal2.
            Action<SPListItem> interrupted = task => My.Shared.SetRunStatusWithTime(web.Site.ID, web.ID, My.ListsLevel.Site, task.ID, 0, 2, My.LogEvent.Started, "Started", "");
            // The current minute is not a day point, yet with isFirstStart the Started status left
            // behind yields one run typed AfterPreviousAborted.
            var resumed = Check(web, "Day", minute.AddDays(-2).AddHours(-1), lastRun: minute.AddMinutes(-30), isFirstStart: true, more: interrupted);
            Assert.Equal(My.TaskSchedulePoreType.AfterPreviousAborted, resumed.runs.Single().mVal3);
            Assert.Equal(2, resumed.runs.Single().mVal2);
            // The same task state without isFirstStart is not due.
            Assert.False(Check(web, "Day", minute.AddDays(-2).AddHours(-1), lastRun: minute.AddMinutes(-30), more: interrupted).due);
        }

        [Fact]
        public void ItemSelection()
        {
            var web = Farm.WebApplication(Farm.Load(SchedulerTests.mSite)).Sites[0].RootWeb;
            var orders = web.Lists["Orders"];
            // The view's filter, Amount <= 20, keeps A and B; the view is handed to the task by
            // its ID through listViewGuid.
            var view = orders.Views.Add("Small", new System.Collections.Specialized.StringCollection { "Title" },
                "<Where><Leq><FieldRef Name=\"Amount\" /><Value Type=\"Number\">20</Value></Leq></Where>", 100, true, false);
            var itemB = orders.Items.Cast<SPListItem>().Single(it => (string)it["Title"] == "B");
            // Expected names are sorted and joined by spaces. AllItems takes A to D, including D
            // inside F, and AllItemsAndFolders adds F itself. One takes B by its ID, and the CAML
            // query Amount > 15 keeps B, C and D.
            var cases = new[]
            {
                new { name = "all", type = My.ListItemsType.AllItems, id = (int?)null, caml = "", view = (SPView)null, expected = "A B C D" },
                new { name = "folders", type = My.ListItemsType.AllItemsAndFolders, id = (int?)null, caml = "", view = (SPView)null, expected = "A B C D F" },
                new { name = "one", type = My.ListItemsType.One, id = (int?)itemB.ID, caml = "", view = (SPView)null, expected = "B" },
                new { name = "caml", type = My.ListItemsType.CamlQuery, id = (int?)null, caml = "<Where><Gt><FieldRef Name=\"Amount\" /><Value Type=\"Number\">15</Value></Gt></Where>", view = (SPView)null, expected = "B C D" },
                new { name = "view", type = My.ListItemsType.AllItems, id = (int?)null, caml = "", view = view, expected = "A B" },
            };
            foreach (var c in cases)
            {
                var task = SchedulerTests.AddTask(web, c.name, "Minute", DateTime.Now, c.type, c.id, c.caml);
                // Each case's workflows are told apart by eventData set to the case name, since
                // earlier cases leave theirs on the same items.
                task["eventData"] = c.name;
                task["listViewGuid"] = c.view == null ? "" : c.view.ID.ToString();
                task.Update();
                // RunTask is called directly by task name, bypassing the due check.
                SPJobNorraNo.RunTask(web.Site.ID, web.ID, My.ListsLevel.Site, c.name, null, null);
                SchedulerTests.WaitForLog(web, c.name, "Task completed");
                var started = My.Shared.GetListItems(orders).Where(it => it.Workflows.Cast<SPWorkflow>().Any(w => w.AssociationData == c.name))
                                       .Select(it => it.Name).OrderBy(it => it);
                Assert.Equal(c.expected, string.Join(" ", started));
            }
        }

        [Fact]
        public void LogsClearingDeletesOldLinesAndLinesPastTheKeptCount()
        {
            var webApplication = Farm.WebApplication(Farm.Load(SchedulerTests.mSite));
            var web = webApplication.Sites[0].RootWeb;
            // The Normal log level is set with 10 and 3, the values under which lines from 11 and
            // 12 days back must go and at most three lines may stay.
            My.Shared.SetSettingsLogs(web, My.ListsLevel.Site, My.LogLevel.Normal, 10, 3);
            var logs = web.Lists[My.Consts.ListLogs.mTitle(My.ListsLevel.Site)];
            foreach (var daysAgo in new[] { 0, 1, 2, 3, 11, 12 })
            {
                var line = logs.Items.Add();
                // Each line is backdated by its whole days plus one minute.
                line["Created"] = DateTime.Now.AddDays(-daysAgo).AddMinutes(-1);
                line["taskName"] = "d" + daysAgo;
                line.Update();
            }

            // Expected trace: d11 and d12 are past 10 days, and of d0 to d3 only the newest three
            // are kept, so d3 goes by count. The loop waits up to 20 s for the count to reach 3.
            webApplication.JobDefinitions[My.Consts.JobScheduler.mJobNameLogsClearing].Execute(Guid.Empty);

            var watch = Stopwatch.StartNew();
            while (logs.ItemCount != 3 && watch.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(100);
            Assert.Equal(new[] { "d0", "d1", "d2" }, logs.Items.Cast<SPListItem>().Select(it => (string)it["taskName"]).OrderBy(it => it).ToArray());
        }
    }
}
