/*
 * Runs as a SharePoint timer job that starts SharePoint workflows according to schedules stored as
 * items in a tasks list. Execute passes ExecuteWeb as a callback to a shared helper, which
 * supplies a site, a web and a lists level. For each task, ExecuteWeb asks CheckForRunTask which
 * schedule slots are due, then calls RunTask once per slot. RunTask starts a background thread
 * that resolves the task's workflow association and target items, starts one workflow per item
 * (serially or in parallel batches) through Int_StartWorkflowsAndLogging, and writes statuses, log
 * lines and last-run times back to lists. Worker threads get only GUIDs and reopen their own site
 * and web objects through Int_RefreshSiteAndWeb, while the static mFirstExecuted map records, per
 * lists level and web, whether first-run handling has happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Threading;
using System.Reflection;


namespace NorraNo
{
    /// <summary>
    /// Timer job definition whose work is done by static methods, so worker threads never need the
    /// job instance. The two constructors are the only instance state besides what SPJobDefinition
    /// keeps.
    /// </summary>
    public class SPJobNorraNo : SPJobDefinition
    {
        /// <summary>
        /// SharePoint needs a public parameterless constructor to rebuild a persisted job
        /// definition before it calls Execute, so this one must stay even though it is empty.
        /// </summary>
        public SPJobNorraNo()
        {

        }

        /// <summary>
        /// Passes null for the server and SPJobLockType.Job, so SharePoint runs one instance of the
        /// job at a time across the farm rather than one per server or per content database.
        /// </summary>
        public SPJobNorraNo(string jobName, SPWebApplication spWebApplication)
            : base(jobName, spWebApplication, null, SPJobLockType.Job)
        {
        }

        /// <summary>
        /// The contentDbId argument is not used, because the helper walks the web application
        /// itself. Any exception is logged and swallowed so the timer service keeps the job
        /// scheduled, and the dispose call after the try runs on both the success and the failure
        /// path.
        /// </summary>
        public override void Execute(Guid contentDbId)
        {
            try
            {
                // Hands ExecuteWeb to the helper as a callback; the helper decides which sites,
                // webs and lists levels it is called for.
                My.Shared.JobExecuteWebApplicationLevel(this, ExecuteWeb);
            }
            catch (Exception exception)
            {
                My.Shared.LogOSWriteError("Timer job.", exception);
            }
            My.SiteAndWebDispose.Dispose();
        }

        /// <summary>
        /// Per web: reads the task list, asks CheckForRunTask which schedule slots of each task are
        /// due, and calls RunTask for each due slot. Each RunTask returns at once after starting a
        /// thread, so one tick can launch several tasks and slots at the same time.
        /// </summary>
        public static void ExecuteWeb(SPSite spSite, SPWeb spWebTaskLogsProperties, My.ListsLevel listsLevel)
        {
            try
            {
                // Only these GUIDs go to RunTask and to the status writers; every thread reopens
                // its own SPSite and SPWeb from them instead of sharing the objects passed in
                // here.
                Guid siteGuid = spSite.ID;
                Guid webTaskLogsPropertiesGuid = spWebTaskLogsProperties.ID;
                // True when this web has no entry for this lists level yet, or its entry is false.
                // It is computed before the entry is set to true below, so it stays true for the
                // rest of this call and CheckForRunTask uses it to resume runs that still show
                // Started or Restarted.
                bool isFirstStart = !mFirstExecuted[listsLevel].Keys.Contains(webTaskLogsPropertiesGuid) ||
                    !mFirstExecuted[listsLevel][webTaskLogsPropertiesGuid];

                if (!mFirstExecuted[listsLevel].Keys.Contains(webTaskLogsPropertiesGuid) ||
                    !mFirstExecuted[listsLevel][webTaskLogsPropertiesGuid])
                {
                    // Stores the running application version in the properties list of this web
                    // and level, then marks the web as handled so the property is written only
                    // once per process for this level.
                    My.Shared.ListPropertiesSetProperty(spWebTaskLogsProperties, listsLevel,
                        "timerStartedApplicationVersion", My.Consts.ApplicationVersion.ToString());
                    mFirstExecuted[listsLevel][webTaskLogsPropertiesGuid] = true;
                }

                // Computed once and reused for every status line written in this call as the link
                // to the logs page.
                string logUrl = My.Shared.GetLogUrl(spWebTaskLogsProperties, listsLevel);
                My.Shared.LogOSWriteInformation(string.Format("Log URL {0}", logUrl));

                // Find tasks.
                My.Shared.LogOSWriteInformation(string.Format("Trying to get task list..."));
                // The task list is opened once here; the item set is read again below, so items
                // added between the two reads are also checked.
                SPList spListTasks = My.Shared.GetTasksList(spWebTaskLogsProperties, listsLevel);
                My.Shared.LogOSWriteInformation(string.Format("Task list has been loaded."));

                if (!mFirstExecuted[listsLevel].Keys.Contains(webTaskLogsPropertiesGuid) ||
                    !mFirstExecuted[listsLevel][webTaskLogsPropertiesGuid])
                {
                    My.Shared.ListPropertiesSetProperty(spWebTaskLogsProperties, listsLevel,
                        "timerStartedApplicationVersion", My.Consts.ApplicationVersion.ToString());

                    My.Shared.LogOSWriteInformation(
                        "Timer job first started. " + Environment.NewLine +
                        "listsLevel=" + listsLevel,
                        spWebTaskLogsProperties);

                    My.Shared.LogOSWriteInformation(string.Format("Trying to get task list items..."));
                    SPListItem[] spListItemTasks = My.Shared.GetListItems(spListTasks);
                    My.Shared.LogOSWriteInformation(string.Format("Task list items have been loaded."));
                    // For each task item, every schedule slot whose stored status is Started or
                    // Restarted is rewritten as Error, keeping its slot index i and clearing the
                    // step index, and an Error line is appended to the log for that task.
                    Array.ForEach(spListItemTasks, spListItemTask =>
                    {

                        My.Shared.LogOSWriteInformation(string.Format("Getting run statuses."));
                        My.ValuesGroup<My.LogEvent?, DateTime?, int?>[] logEventsAndStartTimesAndStepIndexes =
                            My.Shared.GetRunStatusesWithTimes(spListItemTask);
                        My.Shared.LogOSWriteInformation(string.Format("Statuses have been loaded."));
                        for (int i = 0; i < logEventsAndStartTimesAndStepIndexes.Length; i++)
                        {
                            var logEventAndStartTimeAndStepIndex = logEventsAndStartTimesAndStepIndexes[i];
                            My.LogEvent? logEvent = logEventAndStartTimeAndStepIndex.mVal1;
                            if (logEvent ==
                                  My.LogEvent.Started ||
                                logEvent ==
                                  My.LogEvent.Restarted)
                            {
                                My.Shared.LogOSWriteInformation(string.Format("Setting statuses...."));
                                My.Shared.SetRunStatusWithTime(siteGuid, webTaskLogsPropertiesGuid,
                                    listsLevel, spListItemTask.ID, i, null, My.LogEvent.Error, "SharePoint Timer error occured (" + DateTime.Now.ToString() + ")", logUrl);
                                Logging.AppendLine(siteGuid, webTaskLogsPropertiesGuid,
                                    listsLevel, My.Shared.ToString(spListItemTask["Title"]), My.LogEventObject.Task, My.LogEvent.Error,
                                    My.Shared.GetLogUrl(spWebTaskLogsProperties, listsLevel), "SharePoint Timer error occured.");
                            }
                        }
                    });
                }

                My.Shared.LogOSWriteInformation(string.Format("Trying to load task names...."));
                // Captures title and item together into an array before the loop, so the set of
                // tasks checked in this tick is fixed even if the list changes while tasks run.
                var taskNamesListItems =
                    My.Shared.GetListItems(spListTasks)
                    .Select(it => new { taskName = My.Shared.ToString(it["Title"]), spListItem = it })
                        .ToArray();
                My.Shared.LogOSWriteInformation(string.Format("Task names have been loaded."));
                // Foreach task.
                Array.ForEach(taskNamesListItems, pair =>
                {
                    string taskName = pair.taskName;
                    SPListItem taskListItem = pair.spListItem;

                    My.Shared.LogOSWriteInformation(string.Format("Checking if task is running."));
                    My.ValuesGroup<int, int?, My.TaskSchedulePoreType>[] scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes;
                    // CheckForRunTask reloads the task by title and fills the out array with one
                    // entry per due slot: mVal1 the slot index, mVal2 the step index to resume
                    // from (null for a fresh run) and mVal3 the kind of start.
                    if (CheckForRunTask(spWebTaskLogsProperties, listsLevel, taskName, isFirstStart,
                        out scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes))
                    {
                        try
                        {
                            // Collects, by reflection, the values of the static fields of
                            // My.Consts.ListTasks whose names start with mColumn; those values are
                            // used as column names to dump the task item into the diagnostic
                            // message below.
                            string[] propertyNamesAndValues =
                                typeof(My.Consts.ListTasks).GetFields(My.Consts.mBindingFlagsAll)
                                .Select(it => new { it, propertyName = it.Name })
                                .Select(a => new { a, propertyValue = My.Shared.ToString(a.it.GetValue(null)) })
                                .Where(a => a.a.propertyName.StartsWith("mColumn"))
                                .Select(a => a.propertyValue)
                                .ToArray();

                            // Diagnostic dump of the decision and of the task columns. It has its
                            // own try block so a failure while formatting is only logged and does
                            // not stop the task from being started.
                            My.Shared.LogOSWriteInformation("ExecuteWeb CheckForRunTask pore" +
                                Environment.NewLine +
                                "DateTime.Now=" + DateTime.Now.ToString() +
                                Environment.NewLine +
                                "mSPSiteCurrent.HostName=" + spSite.HostName +
                                Environment.NewLine +
                                "isFirstStart=" + isFirstStart +
                                Environment.NewLine +
                                "scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes=" + My.Shared.ArrayToString(
                                    scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes.Select(it => it.mVal1 + " | " + it.mVal2 + " | " + it.mVal3).ToArray(), Environment.NewLine) +
                                Environment.NewLine +
                                "taskListItem=" + spSite.HostName +
                                Environment.NewLine +
                                My.Shared.ArrayToString(propertyNamesAndValues.Select(it =>
                                    it + " = " + taskListItem[it]).ToArray(), Environment.NewLine));
                        }
                        catch (Exception e)
                        {
                            My.Shared.LogOSWriteError("debug error", e);
                        }

                        // Every due entry is started, whatever its mVal3 kind; the kind only shows
                        // in the diagnostic dump above. The resume step index (mVal2) is passed on
                        // so RunTask can skip items already handled.
                        Array.ForEach(scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes,
                            scheduleTimeIndexAnsStartStepIndex =>
                            {
                                My.Shared.LogOSWriteInformation(string.Format("Trying to run task..."));
                                RunTask(spSite.ID, spWebTaskLogsProperties.ID,
                                    listsLevel, taskName, scheduleTimeIndexAnsStartStepIndex.mVal1,
                                    scheduleTimeIndexAnsStartStepIndex.mVal2);
                            });
                    }
                });
            }
            catch (Exception exception)
            {
                // An exception from any task stops the loop over the remaining tasks of this web,
                // but it is logged here and never reaches Execute. Failures inside RunTask's own
                // thread do not arrive here.
                My.Shared.LogOSWriteError("Execute web.", exception);
            }
        }

        /// <summary>
        /// Decides which schedule slots of one task are due at this minute. A slot can qualify in
        /// one of three ways: it was left Started or Restarted and this is the first start
        /// (AfterPreviousAborted), its schedule matches the current clock (Normal), or it is
        /// overdue but its base time is no more than an hour old (Supressed). Returns true only
        /// when at least one entry was collected.
        /// </summary>
        public static bool CheckForRunTask(SPWeb spWebTaskLogsProperties,
            My.ListsLevel listsLevel, string taskName,
            bool isFirstStart,
            out My.ValuesGroup<int, int?, My.TaskSchedulePoreType>[] scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes)
        {
            // Set before any early return, so a disabled, unscheduled or unparseable task always
            // gives back an empty array rather than null.
            scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes = new My.ValuesGroup<int, int?, My.TaskSchedulePoreType>[0];
            var result = new List<My.ValuesGroup<int, int?, My.TaskSchedulePoreType>>();
            // Reloaded by title rather than reusing the item from ExecuteWeb, so the check sees
            // current column values.
            SPListItem spListItemTask = My.Shared.GetTaskListItem(spWebTaskLogsProperties, listsLevel, taskName);

            // If is not enabled.
            if (!((bool)spListItemTask["enabled"]))
            {
                return false;
            }

            // Each pair holds a start time (Key) and a flag (Value). The Year and Month checks
            // below read the flag as a request to fire on the last day of the month instead of on
            // the Key's day.
            KeyValuePair<DateTime, bool>[] scheduleTimes = My.Shared.GetScheduleTimes(spListItemTask);
            if (scheduleTimes.Length == 0)
            {
                return false;
            }

            // A triggersType that does not parse as My.Periodicity makes the task never due,
            // without any log entry.
            My.Periodicity? periodicityNull = My.Shared.TryParse<My.Periodicity>(My.Shared.ToString(spListItemTask["triggersType"]));
            if (periodicityNull == null)
            {
                return false;
            }
            My.Periodicity periodicity = periodicityNull.Value;

            // lastRuns holds one nullable time per schedule slot. When its length no longer
            // matches the schedule, for example after a slot was added, it is replaced by all-null
            // entries, so every slot is treated as never run.
            DateTime?[] lastRuns = My.Shared.ConvertFromDateTimesLastRun(My.Shared.ToString(spListItemTask["lastRuns"]));
            if (lastRuns.Length != scheduleTimes.Length)
            {
                lastRuns = new DateTime?[scheduleTimes.Length];
            }

            // A missing or unparseable recurs value defaults to 1, meaning every period.
            int? recursNull = My.Shared.TryParse<int>(My.Shared.ToString(spListItemTask["recurs"]));
            int recurs = recursNull == null ? 1 : recursNull.Value;

            // Direct unboxing, so a null createdTime throws and the exception reaches ExecuteWeb's
            // catch for this web.
            DateTime createdTime = (DateTime)spListItemTask["createdTime"];

            // Local time is used for every comparison below. daysInMonth is the length of the
            // current month in the current culture's calendar; for February 2024 it is 29, so a
            // last-day slot fires on the 29th.
            DateTime now = DateTime.Now;
            int daysInMonth =
                System.Globalization.CultureInfo.CurrentCulture.Calendar.GetDaysInMonth(now.Year, now.Month);

            //  Foreach (day time) to start tasksk.
            for (int scheduleTimesIndex = 0; scheduleTimesIndex < scheduleTimes.Length; scheduleTimesIndex++)
            {
                // The date part anchors the periodic differences below; the hour and minute parts
                // must match the current clock for most periodicities.
                DateTime dateTimeScheduleUntimed = scheduleTimes[scheduleTimesIndex].Key;

                DateTime? dateTimeLastRun = lastRuns[scheduleTimesIndex];

                // A one-time task with any slot already run returns false at once, dropping
                // entries already collected for earlier slots.
                if (periodicity == My.Periodicity.One_time)
                {
                    if (dateTimeLastRun != null)
                    {
                        return false;
                    }
                }

                // Time (day) has come.
                if (dateTimeScheduleUntimed <= now)
                {
                    // Reads the stored status of this slot: mVal1 is the last event and mVal3 the
                    // step index reached, which becomes the resume point when the run is resumed.
                    var logEventAndStartTimeAndStepIndex =
                        My.Shared.GetRunStatusWithTime(spListItemTask, scheduleTimesIndex);

                    // Is running or triggers skiped?
                    if (isFirstStart)
                    {
                        // On the first start, a slot still marked Started or Restarted is taken as
                        // an interrupted run. It is queued with its saved step index, and continue
                        // skips the clock checks so it is resumed whatever the time.
                        My.LogEvent? logEvent = logEventAndStartTimeAndStepIndex.mVal1;
                        if (logEvent == My.LogEvent.Started ||
                            logEvent == My.LogEvent.Restarted)
                        {
                            result.Add(new My.ValuesGroup<int, int?, My.TaskSchedulePoreType>()
                            {
                                mVal1 = scheduleTimesIndex,
                                mVal2 = logEventAndStartTimeAndStepIndex.mVal3,
                                mVal3 = My.TaskSchedulePoreType.AfterPreviousAborted
                            });

                            continue;
                        }
                    }

                    My.Shared.LogOSWriteInformation(string.Format("Checking for app. tinme...."));
                    // Calculate difference of currect time to shedulling time.
                    TimeSpan tsDifference = now - dateTimeScheduleUntimed;
                    // Calendar month and year differences from the schedule time to now, as
                    // computed by the shared helpers; only the Year and Month cases use them.
                    int difference = My.Shared.TimeSpanMonth(dateTimeScheduleUntimed, now);
                    int differenceYear = My.Shared.TimeSpanYear(dateTimeScheduleUntimed, now);

                    // Drops seconds and smaller parts, so the difference passed to IsMultiplicity
                    // has minute resolution. For example, 2 days 3 hours 4 minutes 59.9 seconds
                    // becomes 2 days 3 hours 4 minutes, a TotalDays of about 2.128.
                    tsDifference = new TimeSpan(tsDifference.Days, tsDifference.Hours, tsDifference.Minutes, 0);
                    bool isRunning = false;
                    // Apart from Minute, each case also requires now to match the schedule's clock
                    // fields down to the minute, so a slot can only fire during that exact minute
                    // of a timer tick. If the job does not run in that minute, the overdue branch
                    // below is the only other way in.
                    switch (periodicity)
                    {
                        // Year: the year difference is checked against recurs, and the month, the
                        // day (or the last day of the month when the flag is set), the hour and
                        // the minute must all equal the schedule's.
                        case My.Periodicity.Year:
                            isRunning = My.Shared.IsMultiplicity(differenceYear, recurs) &&
                                now.Month == dateTimeScheduleUntimed.Month &&
                                (scheduleTimes[scheduleTimesIndex].Value ? (now.Day == daysInMonth) : (now.Day == dateTimeScheduleUntimed.Day)) && now.Hour == dateTimeScheduleUntimed.Hour &&
                                now.Minute == dateTimeScheduleUntimed.Minute;
                            break;
                        // Month: the month difference is checked against recurs, and the day (or
                        // last day), the hour and the minute must match.
                        case My.Periodicity.Month:
                            isRunning = My.Shared.IsMultiplicity(difference, recurs) &&
                                (scheduleTimes[scheduleTimesIndex].Value ? (now.Day == daysInMonth) : (now.Day == dateTimeScheduleUntimed.Day)) && now.Hour == dateTimeScheduleUntimed.Hour &&
                                now.Minute == dateTimeScheduleUntimed.Minute;
                            break;
                        // Week: the whole-minute day difference is checked against recurs * 7, and
                        // the weekday, hour and minute must match. With recurs 2 the check uses 14
                        // days.
                        case My.Periodicity.Week:
                            // Check to see not less than week number and relative day of week.
                            isRunning = My.Shared.IsMultiplicity((decimal)tsDifference.TotalDays, recurs * 7) &&
                                now.DayOfWeek == dateTimeScheduleUntimed.DayOfWeek && now.Hour == dateTimeScheduleUntimed.Hour &&
                                now.Minute == dateTimeScheduleUntimed.Minute;
                            break;
                        // Day: the day difference is checked against recurs, and the hour and
                        // minute must match.
                        case My.Periodicity.Day:
                            isRunning = My.Shared.IsMultiplicity((decimal)tsDifference.TotalDays, recurs * 1) &&
                                now.Hour == dateTimeScheduleUntimed.Hour && now.Minute == dateTimeScheduleUntimed.Minute;
                            break;
                        // Hour: the hour difference is checked against recurs and only the minute
                        // must match, so a schedule at 10:25 can fire at 11:25, 12:25 and so on.
                        case My.Periodicity.Hour:
                            isRunning = My.Shared.IsMultiplicity((decimal)tsDifference.TotalHours, recurs * 1) &&
                                now.Minute == dateTimeScheduleUntimed.Minute;
                            break;
                        // Minute: only the minute difference is checked against recurs; no clock
                        // field has to match.
                        case My.Periodicity.Minute:

                            // Check with SP minutes resolution.
                            isRunning = My.Shared.IsMultiplicity((decimal)tsDifference.TotalMinutes, recurs * 1);
                            break;
                        // One-time: fires only when year, month, day, hour and minute all equal
                        // the schedule's.
                        case My.Periodicity.One_time:
                            // Check with SP minutes resolution.
                            isRunning = 
                                dateTimeScheduleUntimed.Year == now.Year && dateTimeScheduleUntimed.Month == now.Month && dateTimeScheduleUntimed.Day == now.Day
                            && dateTimeScheduleUntimed.Hour == now.Hour && dateTimeScheduleUntimed.Minute == now.Minute;
                            break;
                    }

                    // A clock match gives a fresh run: no resume step and kind Normal.
                    if (isRunning)
                    {
                        result.Add(new My.ValuesGroup<int, int?, My.TaskSchedulePoreType>()
                            {
                                mVal1 = scheduleTimesIndex,
                                mVal2 = null,
                                mVal3 = My.TaskSchedulePoreType.Normal
                            });
                    }
                    else
                    {
                        // The base time is the slot's last run, or the task's createdTime when the
                        // slot has never run. The TimeSpan and the month and year differences are
                        // all measured from that base.
                        TimeSpan tsDifference1 = now - (dateTimeLastRun == null ? createdTime : dateTimeLastRun.Value);
                        int difference1 = My.Shared.TimeSpanMonth(dateTimeLastRun == null ? createdTime : dateTimeLastRun.Value, now);
                        int differenceYear1 = My.Shared.TimeSpanYear(dateTimeLastRun == null ? createdTime : dateTimeLastRun.Value, now);

                        My.Shared.LogOSWriteInformation(string.Format("Checking for overdue."));
                        // Start one time, if was not legacy statuses (Initiated, Restarted) and start time has overdue.
                        bool isOverdue = false;
                        // A slot whose status is still Started or Restarted is never marked
                        // overdue here; it can only be resumed through the first-start path above.
                        if (logEventAndStartTimeAndStepIndex.mVal1 != My.LogEvent.Started &&
                            logEventAndStartTimeAndStepIndex.mVal1 != My.LogEvent.Restarted)
                        {
                            // Stays false for the periods listed in the switch and becomes true
                            // for any other periodicity (One_time among them), which skips the
                            // never-run rule that follows.
                            bool isOtherPeriodicity = false;
                            // A slot is overdue once a full period, scaled by recurs, has passed
                            // since its base. For example, Day with recurs 2 and a last run 49
                            // hours ago gives TotalDays of about 2.04, which is at least 2.
                            switch (periodicity)
                            {
                                case My.Periodicity.Year:
                                    isOverdue = differenceYear1 >= recurs;
                                    break;
                                case My.Periodicity.Month:
                                    isOverdue = difference1 >= recurs;
                                    break;
                                case My.Periodicity.Week:
                                    isOverdue = tsDifference1.TotalDays >= (recurs * 7);
                                    break;
                                case My.Periodicity.Day:
                                    isOverdue = tsDifference1.TotalDays >= (recurs);
                                    break;
                                case My.Periodicity.Hour:
                                    isOverdue = tsDifference1.TotalHours >= recurs;
                                    break;
                                case My.Periodicity.Minute:

                                    // Check with SP minutes resolution.
                                    isOverdue = tsDifference1.TotalMinutes >= recurs;
                                    break;
                                default:
                                    isOtherPeriodicity = true;
                                    break;
                            }

                            // For the listed periodicities, a slot that never ran also counts as
                            // overdue once more than one minute has passed since the task was
                            // created.
                            if (!isOtherPeriodicity)
                            {
                                isOverdue = isOverdue ||
                                    ((dateTimeLastRun == null) && (tsDifference1.TotalMinutes > 1));
                            }
                            // One_time ignores recurs: it is overdue whenever more than one minute
                            // has passed since the base time.
                            if (periodicity == My.Periodicity.One_time)
                            {
                                isOverdue = ((tsDifference1.TotalMinutes > 1));
                            }
                            // An overdue slot is queued as Supressed only when it has a last run
                            // and that run is at most one hour old. For example, Minute with
                            // recurs 5 and a last run 7 minutes ago is overdue and within the
                            // hour, so it is queued.
                            if (isOverdue && (dateTimeLastRun != null) && (dateTimeLastRun != null) &&
                                (tsDifference1 <= TimeSpan.FromHours(1)))
                            {
                                result.Add(new My.ValuesGroup<int, int?, My.TaskSchedulePoreType>()
                                {
                                    mVal1 = scheduleTimesIndex,
                                    mVal2 = null,
                                    mVal3 = My.TaskSchedulePoreType.Supressed
                                });
                            }
                        }
                    }
                }
            }

            // The out array receives every collected entry in slot order, and the return value
            // only says whether it is non-empty.
            scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes = result.ToArray();
            return scheduleTimeIndexesAnsStartStepIndexesAndPoreTypes.Length > 0;
        }


        /// <summary>
        /// Starts one named background thread per call and returns without waiting.
        /// scheduleTimeIndex is null for a manual start and selects the slot whose status and last
        /// run are updated; startStepIndexParam is the position from which items are processed
        /// again.
        /// </summary>
        public static void RunTask(Guid siteGuid, Guid webTaskLogsPropertiesGuid,
            My.ListsLevel listsLevel, string taskName,
            int? scheduleTimeIndex, int? startStepIndexParam)
        {
            My.Shared.LogOSWriteInformation(string.Format("Executing task..."));
            var threadRunTask = new Thread(RunTaskSeparate)
            {
                Name = "thrRunTask. taskName=" + taskName
            };
            // The thread object is passed as the start argument, and the thread name carries the
            // task name.
            threadRunTask.Start(threadRunTask);

            // Runs the whole task on the new thread. It reopens the site and web as the task's
            // user, reads the task settings, collects the item IDs, cancels faulting earlier runs,
            // writes the Started or Restarted status, starts the workflows, and then writes the
            // last run and the Completed status. On any failure it writes Error. In both cases it
            // then aborts workflow threads that are still alive and deletes the task-instance
            // item.
            void RunTaskSeparate(object paramThread)
            {
                string exceptionMessage = "";
                string pageLogsUrl = null;
                Guid workflowAssociationGuid = Guid.Empty;
                Guid spWorkflowAssociationGuid = Guid.Empty;
                Guid webWorkflowExecuteGuid = Guid.Empty;
                My.LogLevel logLevel;
                bool isParallel = false;
                // Starting values that apply only until the settings are read; there the parallel
                // count and the delay fall back to 100 and 1000 ms when not set.
                int workflowsCountInParallel = 1,
                    delayBetweenRunningWorkflows = 1000;
                string eventData;
                // -1 means a fresh run; the step filter below keeps every item when it is -1,
                // since all indices are at least 0.
                int startStepIndex = startStepIndexParam == null ? -1 : startStepIndexParam.Value;
                int spListItemTaskInstanceId = -1;
                int spListItemLogTaskStartedId;
                bool realTimeLogging = false;
                // One element per workflow run. mVal1 is the list item ID (-1 for a site
                // workflow), mVal2 its position, mVal3 its thread in parallel mode, mVal4 the
                // started workflow instance ID and mVal5 the error text. It starts empty so the
                // cleanup after the catch can run even when setup fails first.
                My.ValuesGroup<int, int, Thread, Guid?, string>[] datasForRuns = new My.ValuesGroup<int, int, Thread, Guid?, string>[0];
                try
                {
                    // Holders that Int_RefreshSiteAndWeb fills through mVal1; the caller reads the
                    // reopened objects from them afterwards.
                    My.ValuesGroup<SPSite> spSiteRef = new My.ValuesGroup<SPSite>();
                    My.ValuesGroup<SPWeb> spWebTaskLogsPropertiesRef = new My.ValuesGroup<SPWeb>();
                    My.ValuesGroup<SPWeb> spWebWorkflowExecuteRef = new My.ValuesGroup<SPWeb>();
                    SPView viewSelected = null;
                    My.WorkflowAssociationInfo workflowAssociationInfo = null;
                    My.ListItemsType spListItemsTypeSelected;
                    int? selectedListItemId;
                    string camlQuery;

                    My.Shared.LogOSWriteInformation(string.Format("Refreshing web..."));
                    int spListItemTaskId;
                    // Opens the site and both webs in the task user's context. Problems are
                    // reported through exceptionMessage rather than thrown, and the task item ID
                    // stays -1 when the task cannot be read.
                    Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef, listsLevel, taskName,
                        out spListItemTaskId, out exceptionMessage);
                    pageLogsUrl = My.Shared.GetLogUrl(spWebTaskLogsPropertiesRef.mVal1, listsLevel);

                    // Any collected error text, or a missing task item, ends the run here. The
                    // thrown exception goes to the outer catch, which writes the Error status.
                    if ((!string.IsNullOrEmpty(exceptionMessage)) || spListItemTaskId <= 0)
                    {
                        My.Shared.LogOSWriteError("Can't start task." + Environment.NewLine +
                            "spSite=" + My.Shared.ToString(spSiteRef.mVal1 != null) + Environment.NewLine +
                            "spWebTaskLogsProperties=" + My.Shared.ToString(spWebTaskLogsPropertiesRef.mVal1 != null) + Environment.NewLine +
                            "spWebWorkflowExecute=" + My.Shared.ToString(spWebWorkflowExecuteRef.mVal1 != null) + Environment.NewLine +
                            "listsLevel=" + listsLevel + Environment.NewLine +
                            "spListItemTaskId=" + spListItemTaskId + Environment.NewLine +
                            exceptionMessage, null);

                        throw new Exception("Can't start task. " + exceptionMessage);
                    }

                    try
                    {

                        webWorkflowExecuteGuid = spWebWorkflowExecuteRef.mVal1.ID;

                        // Only the log level is needed from the log settings; it decides which
                        // workflow events are written later.
                        My.Shared.GetSettingsLogs(spWebTaskLogsPropertiesRef.mVal1, listsLevel,
                            out logLevel, out _, out _);

                        SPListItem spListItemTask = My.Shared.GetTaskListItem(spWebTaskLogsPropertiesRef.mVal1, listsLevel, taskName);
                        // An empty or unparseable workFlowGuid becomes Guid.Empty, which matches
                        // no association and leads to the latest-version lookup or to the
                        // not-found error below.
                        workflowAssociationGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask["workFlowGuid"])) ?? Guid.Empty;
                        Guid? listGuidTask = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask["listGuid"]));

                        My.WorkflowAssociationInfo[] workflowAssociationInfos;
                        try
                        {
                            My.Shared.LogOSWriteInformation(string.Format("Loading WF infos..."));
                            workflowAssociationInfos = My.Shared.GetWorkFlowInfos(spWebWorkflowExecuteRef.mVal1);
                        }
                        catch (Exception exception)
                        {
                            throw new Exception("Failed to get workflows. " + exception.Message);
                        }

                        // SingleOrDefault returns null when no association has the stored ID and
                        // throws when more than one has it.
                        workflowAssociationInfo = workflowAssociationInfos.SingleOrDefault(it => it.mSPWorkflowAssociation.Id == workflowAssociationGuid);
                        // A null alwaysRunLastVersion counts as true, so by default a missing
                        // association is replaced by the latest version found for the stored ID.
                        bool alwaysRunLastVersion =
                            (bool?)spListItemTask["alwaysRunLastVersion"] ?? true;
                        My.Shared.LogOSWriteInformation(string.Format("Loading WF assoc..."));
                        if (workflowAssociationInfo == null)
                        {
                            if (alwaysRunLastVersion)
                            {
                                workflowAssociationInfo = My.Shared.GetWorkflowAssociationLatestVersion(spWebTaskLogsPropertiesRef.mVal1, workflowAssociationGuid);
                            }
                        }

                        if (workflowAssociationInfo == null)
                        {
                            throw new Exception("Can't find workflow association.");
                        }
                        // This ID can differ from workflowAssociationGuid when the latest-version
                        // fallback was used, and every later step identifies the association by
                        // this one.
                        spWorkflowAssociationGuid = workflowAssociationInfo.mSPWorkflowAssociation.Id;

                        isParallel = (bool?)spListItemTask["runParallel"] ?? false;

                        // Both values come from the properties list of this web and lists level;
                        // they are read as text and parsed, with defaults of 100 workflows per
                        // block and 1000 ms between starts.
                        workflowsCountInParallel =
                            My.Shared.TryParse<int>(My.Shared.ListPropertiesGetProperty(spWebTaskLogsPropertiesRef.mVal1, listsLevel,
                            "workflowsCountInParallel")) ?? 100;
                        delayBetweenRunningWorkflows =
                            My.Shared.TryParse<int>(My.Shared.ListPropertiesGetProperty(spWebTaskLogsPropertiesRef.mVal1, listsLevel,
                            "delayBetweenRunningWorkflows")) ?? 1000;

                        Guid? viewGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask["listViewGuid"]));

                        // A view is selected only when listViewGuid parses and the association has
                        // a list. If a GUID is given but no view of the list has that ID, the task
                        // fails instead of falling back to all items.
                        viewSelected = (workflowAssociationInfo.mSPList == null) ? null : workflowAssociationInfo.mSPList.Views.Cast<SPView>().Where(it => (viewGuid != null) && (it.ID == viewGuid)).FirstOrDefault();
                        if ((viewGuid != null) && (viewSelected == null))
                        {
                            throw new Exception("Can't find list view with guid \"" + viewGuid + "\". ");
                        }
                        // The listItems column encodes which items to run on: all items, all items
                        // and folders, one item by ID, or a CAML query. The helper splits it into
                        // the three out values.
                        My.Shared.ConvertToSelectedItems(My.Shared.ToString(spListItemTask["listItems"]), out spListItemsTypeSelected,
                            out selectedListItemId,
                            out camlQuery);


                        eventData = My.Shared.ToString(spListItemTask["eventData"]);
                        // The lambda lets the helper replace eventData with a value built from
                        // eventDataParamValues; the workflows receive eventData as it stands after
                        // this call.
                        My.Shared.GetWorkflowParamValuesUpdated(spWebTaskLogsPropertiesRef.mVal1, listsLevel, workflowAssociationInfo, My.Shared.ToString(spListItemTask["eventDataParamValues"]),
                            it => eventData = it);

                        realTimeLogging = My.Shared.TryParse<bool>(My.Shared.ToString(spListItemTask["realTimeLogging"])) ?? false;
                    }
                    catch (Exception exception)
                    {
                        throw new Exception("Failed to get parameters of task. " + exception.Message);
                    }

                    My.Shared.LogOSWriteInformation(string.Format("Items for WF"));
                    try
                    {
                        int[] spListItemIds = new int[0];
                        // A site workflow gets one pseudo item with ID -1. List and content-type
                        // workflows get the IDs of the selected items. Any other type returns from
                        // RunTaskSeparate at once, before any status or task-instance item is
                        // written.
                        switch (workflowAssociationInfo.mWorkflowType)
                        {
                            case My.WorkflowType.Site:
                                spListItemIds = new[] { -1 };
                                break;
                            case My.WorkflowType.List:
                            case My.WorkflowType.ContentType:
                                SPListItem[] spListItems = new SPListItem[0];
                                My.ListItemsType spListItemsType = spListItemsTypeSelected;
                                switch (spListItemsType)
                                {
                                    case My.ListItemsType.AllItems:
                                        spListItems = My.Shared.GetListItems(workflowAssociationInfo.mSPList, viewSelected, null, null, false);
                                        break;
                                    case My.ListItemsType.AllItemsAndFolders:
                                        spListItems = My.Shared.GetListItems(workflowAssociationInfo.mSPList, viewSelected, null, null, true);
                                        break;
                                    // Loads all items and folders of the view and keeps only the
                                    // selected ID; when that ID is not present the item set is
                                    // empty and no workflow is started.
                                    case My.ListItemsType.One:
                                        {
                                            SPListItem[] spListItemsAll = My.Shared.GetListItems(workflowAssociationInfo.mSPList, viewSelected, null, null, true);
                                            spListItems = spListItemsAll.Where(it => it.ID == selectedListItemId).ToArray();
                                        }

                                        break;
                                    case My.ListItemsType.CamlQuery:
                                        spListItems = My.Shared.GetListItems(workflowAssociationInfo.mSPList, viewSelected, new[] { new SPQuery() { Query = camlQuery } }, null, true);
                                        break;
                                }

                                spListItemIds = spListItems.Select(spListItem => spListItem.ID).ToArray();
                                break;
                            default:
                                return;
                        }

                        My.Shared.LogOSWriteInformation(string.Format("Dates for WF"));
                        // Positions are assigned before the step filter, so a resumed run keeps
                        // the original indices. With five items and startStepIndex 2, the entries
                        // kept are positions 2, 3 and 4.
                        datasForRuns = spListItemIds.Select((spListItemId, inProgressStepIndex) =>
                                new My.ValuesGroup<int, int, Thread, Guid?, string>()
                                {
                                    mVal1 = spListItemId,
                                    mVal2 = inProgressStepIndex
                                })
                            .Where(it => it.mVal2 >= startStepIndex)
                            .ToArray();
                    }
                    catch (Exception exception)
                    {
                        throw new Exception("Set start info. " + exception.Message);
                    }

                    try
                    {
                        // Before new runs start, every existing run of this association whose
                        // state contains both Running and Faulting is cancelled. A failure on one
                        // workflow is logged and the rest are still cancelled.
                        SPWorkflow[] spWorkflows =
                            My.Shared.GetWorkflows(spWebWorkflowExecuteRef.mVal1, workflowAssociationInfo, null)
                            .Where(it => IsWorkflowInError(it)).ToArray();
                        Array.ForEach(spWorkflows, it =>
                        {
                            try
                            {
                                SPWorkflowManager.CancelWorkflow(it);
                            }
                            catch (Exception exception)
                            {
                                My.Shared.LogOSWriteError("CancelWorkflow.", exception);
                            }
                        });
                    }
                    catch (Exception exception)
                    {
                        throw new Exception("Error in cancelling failed workflows. " + exception.Message);
                    }

                    try
                    {
                        My.Shared.LogOSWriteInformation(string.Format("Set run statuswith time."));
                        // A fresh run is recorded as Started and a resumed one as Restarted, with
                        // step index 0 and the current time in the status text.
                        My.LogEvent logEvent = startStepIndex < 0 ? My.LogEvent.Started : My.LogEvent.Restarted;
                        My.Shared.SetRunStatusWithTime(siteGuid, webTaskLogsPropertiesGuid,
                            listsLevel, spListItemTaskId, scheduleTimeIndex,
                            0, logEvent, (logEvent + " (" + DateTime.Now.ToString() + ")"), pageLogsUrl);

                        // The ID of this task-level log line is passed to every workflow run of
                        // this task.
                        spListItemLogTaskStartedId = Logging.AppendLine(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, My.LogEventObject.Task,
                            logEvent, pageLogsUrl, "");
                    }
                    catch (Exception exception)
                    {
                        throw new Exception("Set start status. " + exception.Message);
                    }

                    // Creates the task-instance item that the stop monitor polls for a Stopping
                    // status. The final cleanup deletes it by this ID.
                    spListItemTaskInstanceId = TaskInstanceItemAdd(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, scheduleTimeIndex);

                    My.SiteAndWebDispose.Dispose();

                    ThreadStart threadCancelWorkflowsThreadStart = null;
                    Action<My.ValuesGroup<int, int, Thread, Guid?, string>[]> datasForRunsSplittedBlockAction = null;

                    // Two flags shared by closures and threads: the monitor sets
                    // startWorkflowThreadsExitFlagRef to stop new workflow starts, and this thread
                    // sets cancelWorkflowsExitFlagRef to end the monitor.
                    var exitFlags = new
                    {
                        startWorkflowThreadsExitFlagRef = new My.ValuesGroup<bool>(),
                        cancelWorkflowsExitFlagRef = new My.ValuesGroup<bool>()
                    };
                    My.Shared.LogOSWriteInformation(string.Format("Executing WF"));
                    Thread threadCancelWorkflows = null;
                    try
                    {
                        if (threadCancelWorkflowsThreadStart == null)
                        {
                            // The monitor gets the same datasForRuns array, so it sees thread
                            // references and instance IDs as runs fill them in. checkOneTime is
                            // false, so it keeps polling until a flag ends it.
                            threadCancelWorkflowsThreadStart = () =>
                            {

                                Int_StopWorkflowsOnUserAction(siteGuid, webTaskLogsPropertiesGuid,
                                    webWorkflowExecuteGuid, listsLevel, taskName,
                                    workflowAssociationGuid, datasForRuns,
                                    exitFlags.startWorkflowThreadsExitFlagRef, exitFlags.cancelWorkflowsExitFlagRef,
                                    false);
                                My.SiteAndWebDispose.Dispose();
                            };
                        }
                        // The monitor starts before any workflow so a stop request made in the
                        // task-instance list is noticed while workflows are being started.
                        threadCancelWorkflows = new Thread(threadCancelWorkflowsThreadStart)
                        {
                            Name = "threadCancelWorkflows"
                        };
                        threadCancelWorkflows.Start();

                        if (isParallel)
                        {
                            // Parallel mode splits the runs into blocks with SplitElements using
                            // workflowsCountInParallel. Each block starts one thread per run,
                            // spaced by the delay, and then waits on the recorded threads before
                            // the next block begins.
                            var datasForRunsSplittedBlocks = My.Shared.SplitElements(datasForRuns, workflowsCountInParallel);
                            if (datasForRunsSplittedBlockAction == null)
                            {
                                datasForRunsSplittedBlockAction = datasForRunsSplittedBlock =>
                                {
                                    Array.ForEach(datasForRunsSplittedBlock, dataForRun =>
                                    {

                                        if (!exitFlags.startWorkflowThreadsExitFlagRef.mVal1)
                                        {
                                            int inProgressStepIndex = dataForRun.mVal2;
                                            // Only the run at position 0 writes the progress step
                                            // index in parallel mode; the serial call below passes
                                            // true, so each run writes its own position there.
                                            bool writeProgressStepIndex = inProgressStepIndex == 0;

                                            // Each thread handles a one-element array, so
                                            // Int_StartWorkflowsAndLogging does its per-item work
                                            // for just this run.
                                            Thread workflowStartThread = new Thread(() =>
                                            {
                                                try
                                                {
                                                    Int_StartWorkflowsAndLogging(siteGuid,
                                                        webTaskLogsPropertiesGuid,
                                                        listsLevel, taskName,
                                                        spWorkflowAssociationGuid, eventData, scheduleTimeIndex,
                                                        startStepIndex, spListItemLogTaskStartedId,
                                                        logLevel,
                                                        spListItemTaskInstanceId,
                                                        realTimeLogging,
                                                        writeProgressStepIndex,
                                                        new[] { dataForRun }, pageLogsUrl,
                                                        exitFlags.startWorkflowThreadsExitFlagRef);
                                                }
                                                catch (Exception exception)
                                                {
                                                    // Errors are stored in mVal5 so the completion step
                                                    // can count failed runs; they are not rethrown.
                                                    dataForRun.mVal5 = My.Shared.ExceptionGetMessageWithStack(exception);
                                                    My.Shared.LogOSWriteError("workflowStartThread", exception);
                                                }
                                            })
                                            {
                                                Name = "workflowStartThread. index=" + inProgressStepIndex + ". spListItemId=" + dataForRun.mVal1
                                            };
                                            // The thread is stored before it starts so the monitor
                                            // and the final abort loop can find it.
                                            dataForRun.mVal3 = workflowStartThread;

                                            workflowStartThread.Start();
                                            // The delay follows every start, including the last
                                            // one of a block, and is skipped only for runs not
                                            // started because the stop flag was set.
                                            Thread.Sleep(delayBetweenRunningWorkflows);
                                        }
                                    });

                                    Array.ForEach(datasForRuns, dataForRun =>
                                    {
                                        My.Shared.WaitForThread(dataForRun.mVal3);
                                    });
                                };
                            }
                            Array.ForEach(datasForRunsSplittedBlocks, datasForRunsSplittedBlockAction);
                        }
                        else
                        {
                            // Serial mode runs every item on this thread in order; the stop flag
                            // is checked before each item inside the call.
                            Int_StartWorkflowsAndLogging(siteGuid, webTaskLogsPropertiesGuid,
                                listsLevel, taskName,
                                spWorkflowAssociationGuid, eventData, scheduleTimeIndex, startStepIndex,
                                spListItemLogTaskStartedId, logLevel, spListItemTaskInstanceId, realTimeLogging,
                                true, datasForRuns, pageLogsUrl
                                , exitFlags.startWorkflowThreadsExitFlagRef);
                        }
                    }
                    catch (Exception exception)
                    {
                        throw new Exception("Workflows run. " + exception.Message);
                    }

                    My.SiteAndWebDispose.Dispose();

                    // Tells the monitor to finish, then waits for it, so the monitor cannot cancel
                    // workflows after completion has been recorded.
                    exitFlags.cancelWorkflowsExitFlagRef.mVal1 = true;

                    My.Shared.WaitForThread(threadCancelWorkflows);
                    My.Shared.LogOSWriteInformation(string.Format("After executing WF"));

                    My.ValuesGroup<SPSite> spSiteRef1 = new My.ValuesGroup<SPSite>();
                    My.ValuesGroup<SPWeb> spWebTaskLogsPropertiesRef1 = new My.ValuesGroup<SPWeb>();
                    My.ValuesGroup<SPWeb> spWebWorkflowExecuteRef1 = new My.ValuesGroup<SPWeb>();
                    try
                    {

                        // Reopens the site and webs for the completion writes, because the earlier
                        // objects were released by the dispose calls above.
                        Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, spSiteRef1, spWebTaskLogsPropertiesRef1, spWebWorkflowExecuteRef1, listsLevel, taskName,
                            out spListItemTaskId, out exceptionMessage);
                        My.WorkflowAssociationInfo workflowAssociationInfo0;
                        Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef1.mVal1, spWorkflowAssociationGuid,
                            out workflowAssociationInfo0);
                        SPListItem spListItemTask2 = My.Shared.GetTaskListItem(spWebTaskLogsPropertiesRef1.mVal1, listsLevel, taskName);

                        // The run fails as a whole only when every run has an error. With three
                        // items and three errors it goes to Error; with two errors out of three it
                        // is still recorded as Completed.
                        var exceptionMessages =
                            datasForRuns.Select(it => it.mVal5).Where(it => it != null).ToArray();
                        int exceptionsCount = exceptionMessages.Count();
                        var lastExceptionMessage = exceptionMessages.LastOrDefault();
                        bool isAllExceptions = exceptionsCount > 0 && exceptionsCount == datasForRuns.Length;
                        if (isAllExceptions)
                        {
                            throw new Exception("Workflow error." + Environment.NewLine +
                                "Last exception:" + Environment.NewLine +
                                lastExceptionMessage);
                        }

                        // The last recorded instance ID links the task's Completed log line to
                        // that workflow's status page; without one the logs page URL is used.
                        Guid? spWorkflowId = datasForRuns.Where(it => it.mVal4 != null).Select(it => it.mVal4).LastOrDefault();
                        SPWorkflow spWorkflowLastExecuted = My.Shared.GetWorkflows(spWebWorkflowExecuteRef1.mVal1, workflowAssociationInfo0, null).Where(it =>
                                (spWorkflowId != null) && (it.InstanceId == spWorkflowId)).FirstOrDefault();

                        My.LogEvent logEvent = My.LogEvent.Completed;
                        DateTime dateTime = DateTime.Now;

                        KeyValuePair<DateTime, bool>[] scheduleTimes = My.Shared.GetScheduleTimes(spListItemTask2);

                        // A mismatched lastRuns value is replaced by all-null entries before this
                        // slot is written. For a manual start (null index) no slot is changed, but
                        // the array is still written back.
                        DateTime?[] dateTimesLastRuns = My.Shared.ConvertFromDateTimesLastRun(My.Shared.ToString(spListItemTask2["lastRuns"]));
                        if (dateTimesLastRuns.Length != scheduleTimes.Length)
                        {
                            dateTimesLastRuns = new DateTime?[scheduleTimes.Length];
                        }
                        // Write now date last run.
                        if (scheduleTimeIndex != null)
                        {
                            dateTimesLastRuns[scheduleTimeIndex.Value] = dateTime;
                        }

                        My.Shared.LogOSWriteInformation(string.Format("Updating item"));
                        // Updates the task item by ID through the threading helper rather than
                        // through the item object loaded above.
                        My.Threading.List.ItemUpdate(siteGuid, webTaskLogsPropertiesGuid,
                            My.Consts.ListTasks.mTitle(listsLevel), spListItemTaskId,
                            it => it["lastRuns"] = My.Shared.ConvertToDateTimesLastRun(dateTimesLastRuns));

                        // Completed status with the step index set to the number of runs, so the
                        // stored step index lies past the last position.
                        My.Shared.SetRunStatusWithTime(siteGuid, webTaskLogsPropertiesGuid,
                            listsLevel, spListItemTaskId, scheduleTimeIndex,
                            datasForRuns.Length, logEvent, logEvent + " (" + dateTime + ")", pageLogsUrl);
                        Logging.AppendLine(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, My.LogEventObject.Task, logEvent,
                            spWorkflowLastExecuted == null ? pageLogsUrl : My.Shared.GetWorkflowStatusUrlAbsolute(spWorkflowLastExecuted), "");

                        My.Shared.LogOSWriteInformation(
                            "Task '" + taskName + "' succesfully completed." + Environment.NewLine +
                            "listsLevel=" + listsLevel + Environment.NewLine,
                            spWebWorkflowExecuteRef1.mVal1);
                    }
                    catch (Exception exception)
                    {
                        throw new Exception("Post workflows run actions. " + exception.Message);
                    }
                }
                catch (Exception exception)
                {
                    // Fresh holders are used because the failure may have come from the objects
                    // opened in the try block; this catch reopens everything by GUID.
                    My.ValuesGroup<SPSite> spSiteRef = new My.ValuesGroup<SPSite>();
                    My.ValuesGroup<SPWeb> spWebTaskLogsPropertiesRef = new My.ValuesGroup<SPWeb>();
                    My.ValuesGroup<SPWeb> spWebWorkflowExecuteRef = new My.ValuesGroup<SPWeb>();

                    try
                    {

                        // The Error line is written first, then the site is reopened to get the
                        // task item ID for the status update. Any failure in these steps is logged
                        // on its own so the final error entry below is still written.
                        exceptionMessage = exception.Message;
                        My.LogEvent logEvent = My.LogEvent.Error;
                        string exceptionMessage1;
                        Logging.AppendLine(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, My.LogEventObject.Task,
                            logEvent, pageLogsUrl, exception.Message);
                        // Refresh site and web because exception can occured by SPWebApplication from SPWeb from SPSite.
                        int spListItemTaskId;
                        Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid,
                            spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef, listsLevel, taskName,
                            out spListItemTaskId, out exceptionMessage1);
                        My.Shared.SetRunStatusWithTime(siteGuid, webTaskLogsPropertiesGuid,
                            listsLevel, spListItemTaskId,
                            scheduleTimeIndex, null, logEvent, "Error occured (" + DateTime.Now.ToString() + ")", pageLogsUrl);
                    }
                    catch (Exception exceptionProcess)
                    {
                        My.Shared.LogOSWriteError("Exception process.", exceptionProcess);
                    }

                    // spWebWorkflowExecuteRef here is the holder of this catch block, filled only
                    // when the reopen above got that far.
                    My.Shared.LogOSWriteError(
                        "Task error." + Environment.NewLine +
                        "taskName=" + taskName + Environment.NewLine +
                        "listsLevel=" + listsLevel,
                        spWebWorkflowExecuteRef.mVal1, exception);
                }

                try
                {
                    // Runs after both success and failure. Workflow threads still alive, for
                    // example after an error in the main thread, are aborted, and each abort
                    // failure is logged separately.
                    Array.ForEach(
                        datasForRuns.Select(it => it.mVal3).Where(it => it != null && it.IsAlive).ToArray(),
                        it =>
                        {
                            try
                            {
                                // Thread.Abort raises ThreadAbortException in the target thread;
                                // Int_StartWorkflow catches it around StartWorkflow and sets
                                // isCancelled.
                                it.Abort();
                            }
                            catch (Exception exception)
                            {
                                My.Shared.LogOSWriteError("threadsWorkflowInstances [i] Abort.", exception);
                            }
                        });
                }
                catch (Exception exception)
                {
                    My.Shared.LogOSWriteError("threadsWorkflowInstances Abort.", exception);
                }

                // Reset current progress info.
                try
                {
                    // Deleting the task-instance item clears the progress info. If setup failed
                    // before the item was created, the ID is still -1.
                    My.Threading.List.ItemDelete(siteGuid, webTaskLogsPropertiesGuid,
                        My.Consts.ListTaskInstances.mTitle(listsLevel), spListItemTaskInstanceId);
                }
                catch (Exception exception)
                {
                    My.Shared.LogOSWriteError("Reset progress info.", exception);
                }
                My.SiteAndWebDispose.Dispose();
            }

        }

        /// <summary>
        /// Handles the given runs one after another. For each item it writes a Started log line,
        /// sets the progress step, optionally starts a watcher that links the log line to the new
        /// workflow, starts the workflow and waits until it leaves the running state, then writes
        /// Completed and updates the link. Errors go into mVal5, and the watcher is always stopped
        /// and awaited before the next item.
        /// </summary>
        public static void Int_StartWorkflowsAndLogging(Guid siteGuid, Guid webTaskLogsPropertiesGuid,
            My.ListsLevel listsLevel, string taskName,
            Guid spWorkflowAssociationGuid, string eventData, int? scheduleTimeIndex, int startStepIndex,
            int spListItemLogTaskStartedId, My.LogLevel logLevel, int spListItemTaskInstanceId, bool realTimeLogging,
            bool writeProgressStepIndex, My.ValuesGroup<int, int, Thread, Guid?, string>[] datasForRuns, string pageLogsUrl,
            My.ValuesGroup<bool> startWorkflowThreadsExitFlagRef)
        {
            // Detailed writes Started and Completed lines as well as errors, Normal writes only
            // errors, and any other level writes neither.
            bool writeStartedOrCompleted = logLevel == My.LogLevel.Detailed;
            bool writeError = logLevel == My.LogLevel.Detailed || logLevel == My.LogLevel.Normal;

            My.ValuesGroup<SPSite> spSiteRef = new My.ValuesGroup<SPSite>();
            My.ValuesGroup<SPWeb> spWebTaskLogsPropertiesRef = new My.ValuesGroup<SPWeb>();
            My.ValuesGroup<SPWeb> spWebWorkflowExecuteRef = new My.ValuesGroup<SPWeb>();
            int spListItemTaskId;
            string exceptionMessage;
            Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef, listsLevel, taskName,
                out spListItemTaskId, out exceptionMessage);
            My.WorkflowAssociationInfo workflowAssociationInfo;
            Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationGuid, out workflowAssociationInfo);
            Guid webWorkflowExecuteGuid = spWebWorkflowExecuteRef.mVal1.ID;

            Array.ForEach(datasForRuns, dataForRun =>
            {
                int spListItemId = dataForRun.mVal1;
                int inProgressStepIndex = dataForRun.mVal2;
                string logDescription = "";
                string statusUrl = pageLogsUrl;
                My.ValuesGroup<bool> thrRefreshLogItemStartedLinkCancelTrigger = new My.ValuesGroup<bool>();
                Thread thrRefreshLogItemStartedLink = null;
                bool isCancelled = false;
                try
                {
                    // The stop flag is checked once per item, before any work. A run skipped this
                    // way gets no instance ID and no error.
                    if (!startWorkflowThreadsExitFlagRef.mVal1)
                    {
                        SPListItem spListItem;
                        Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationGuid, spListItemId,
                            out workflowAssociationInfo, out spListItem);
                        // Built from the item before the start so the same description appears on
                        // the Started, Completed and Error lines of this run.
                        logDescription = GetLogDescription(workflowAssociationInfo, spListItem);

                        int spListItemLogStartedId = -1;
                        if (writeStartedOrCompleted)
                        {
                            spListItemLogStartedId = Logging.AppendLine(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, My.LogEventObject.Workflow,
                                My.LogEvent.Started, pageLogsUrl, logDescription);
                        }

                        // Progress is written only for scheduled runs and only when this caller is
                        // allowed to write it.
                        if (scheduleTimeIndex != null)
                        {
                            if (writeProgressStepIndex)
                            {
                                My.Shared.SetRunStatusWithTime(siteGuid, webTaskLogsPropertiesGuid,
                                    listsLevel, spListItemTaskId, scheduleTimeIndex,
                                    inProgressStepIndex, null, null, pageLogsUrl);
                            }
                        }

                        Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationGuid, spListItemId,
                            out workflowAssociationInfo, out spListItem);

                        if (writeStartedOrCompleted)
                        {
                            if (realTimeLogging)
                            {
                                DateTime dateTimeStartedUtc = DateTime.UtcNow;
                                // Snapshots this item's workflows before the start: the newest
                                // Created time and the status URLs of the workflows created at
                                // that time. The watcher uses them to tell the new workflow apart
                                // from older ones.
                                SPWorkflow[] spWorkflowsBefore = My.Shared.GetWorkflows(spWebWorkflowExecuteRef.mVal1, workflowAssociationInfo, spListItemId);
                                DateTime? dateTimeLastWorkflow = spWorkflowsBefore
                                    .OrderByDescending(it => it.Created)
                                    .Select(it => (DateTime?)it.Created)
                                    .FirstOrDefault();
                                string[] lastWorkflowsStatusUrls = spWorkflowsBefore
                                    .Where(it => it.Created == dateTimeLastWorkflow)
                                    .Select(it => My.Shared.GetWorkflowStatusUrlAbsolute(it))
                                    .ToArray();

                                My.SiteAndWebDispose.Dispose();

                                // The watcher gets GUIDs and IDs only and reopens its own objects,
                                // because it runs while this thread is blocked inside
                                // Int_StartWorkflow.
                                thrRefreshLogItemStartedLink = new Thread(() =>
                                {
                                    try
                                    {
                                        Int_FindStartedWorkflowAndRefreshListItemLog(siteGuid, webTaskLogsPropertiesGuid,
                                            webWorkflowExecuteGuid, listsLevel, taskName, logLevel, pageLogsUrl,
                                            dateTimeStartedUtc, dateTimeLastWorkflow, lastWorkflowsStatusUrls,
                                            spWorkflowAssociationGuid, spListItemId, spListItemLogStartedId,
                                            thrRefreshLogItemStartedLinkCancelTrigger, dataForRun);
                                    }
                                    catch (Exception exception)
                                    {
                                        My.Shared.LogOSWriteError("thrRefreshLogItemStartedLink", exception);
                                    }
                                    My.SiteAndWebDispose.Dispose();
                                })
                                {
                                    Name = "thrRefreshLogItemStartedLink"
                                };
                                thrRefreshLogItemStartedLink.Start();
                            }
                        }

                        // Objects are reopened right before StartWorkflow and again after it
                        // returns, so each step works with objects opened in the task user's
                        // context.
                        Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef, listsLevel, taskName,
                            out spListItemTaskId, out exceptionMessage);
                        Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationGuid, spListItemId,
                            out workflowAssociationInfo, out spListItem);

                        // Blocks until the workflow is no longer Running without Faulting; it
                        // throws when no workflow was started.
                        SPWorkflow spWorkflow = Int_StartWorkflow(spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef,
                            workflowAssociationInfo, spListItem, eventData, taskName, listsLevel, out isCancelled);
                        // Setting the instance ID here also makes the watcher stop on its next
                        // check, and lets the monitor cancel this workflow.
                        dataForRun.mVal4 = spWorkflow.InstanceId;
                        statusUrl = GetWorkflowStatusUrlAbsoluteOrPageLogsUrl(spWorkflow, pageLogsUrl);

                        Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef, listsLevel, taskName,
                            out spListItemTaskId, out exceptionMessage);
                        Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationGuid, spListItemId,
                            out workflowAssociationInfo, out spListItem);

                        if (writeStartedOrCompleted)
                        {
                            Logging.AppendLine(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, My.LogEventObject.Workflow,
                                My.LogEvent.Completed, statusUrl, logDescription);
                            // The Started line is updated so its link points at the workflow's
                            // status page. It uses the log item ID saved when that line was
                            // written, which is -1 if none was written.
                            Int_RefreshSpListItemLog(siteGuid, webTaskLogsPropertiesGuid, listsLevel, spWorkflowAssociationGuid, spListItemLogStartedId, statusUrl);
                        }
                        My.SiteAndWebDispose.Dispose();
                    }
                }
                catch (Exception exception)
                {
                    // The full message with stack is kept for the completion check. The objects
                    // are reopened so the next item starts with freshly opened objects after the
                    // failure.
                    dataForRun.mVal5 = My.Shared.ExceptionGetMessageWithStack(exception);
                    string errorDescription = logDescription + Environment.NewLine + dataForRun.mVal5;
                    if (writeError)
                    {
                        Logging.AppendLine(siteGuid, webTaskLogsPropertiesGuid, listsLevel, taskName, My.LogEventObject.Workflow,
                            My.LogEvent.Error, statusUrl, errorDescription);
                    }
                    Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef, listsLevel, taskName,
                        out spListItemTaskId, out exceptionMessage);
                }

                // Signals the watcher to stop and waits for it before the next item, so no two
                // watchers for this call's items run at once.
                thrRefreshLogItemStartedLinkCancelTrigger.mVal1 = true;
                My.Shared.WaitForThread(thrRefreshLogItemStartedLink);
            });
        }

        /// <summary>
        /// Opens the objects in two passes. The first pass opens the site, the task web and the
        /// task item under the default context to read userToRun and webGuid, and gets that user's
        /// token. The second pass reopens the site with the token and fills the three holders.
        /// Errors are appended to exceptionMessage, one per line, and each step that fails returns
        /// early. A holder is only replaced at its own step, so an early return can leave earlier
        /// objects in later holders.
        /// </summary>
        public static void Int_RefreshSiteAndWeb(Guid siteGuid, Guid webTaskLogsPropertiesGuid,
            My.ValuesGroup<SPSite> spSiteRef, My.ValuesGroup<SPWeb> spWebTaskLogsPropertiesRef, My.ValuesGroup<SPWeb> spWebWorkflowExecuteRef,
            My.ListsLevel listsLevel, string taskName,
            out int spListItemTaskId, out string exceptionMessage)
        {
            // -1 is left in place unless the task item is found in the second pass; RunTask treats
            // 0 or less as failure.
            spListItemTaskId = -1;
            exceptionMessage = "";
            string exceptionMessageLocal = "";

            SPUserToken spUserToken = null;
            try
            {
                // Called before opening anything new, so objects from earlier calls on this thread
                // are handled by the dispose helper first.
                My.SiteAndWebDispose.Dispose();

                SPSite spSiteTaskCollection = null;
                try
                {
                    spSiteTaskCollection = My.Shared.GetSite(siteGuid);
                }
                catch (Exception exception)
                {
                    spSiteTaskCollection = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spSiteTaskCollection == null)
                {
                    exceptionMessage += "Can't open site collection \"" + siteGuid + "\"." + Environment.NewLine;
                    return;
                }
                string siteTaskCollectionUrl = spSiteTaskCollection.Url;

                SPWeb spWebWithTask = null;
                try
                {
                    spWebWithTask = My.Shared.GetWeb(spSiteTaskCollection, webTaskLogsPropertiesGuid);
                }
                catch (Exception exception)
                {
                    spWebWithTask = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spWebWithTask == null)
                {
                    exceptionMessage += "Can't open site with task of site collection \"" + siteTaskCollectionUrl + "\"." + Environment.NewLine;
                    return;
                }

                SPListItem spListItemTask = null;
                try
                {
                    spListItemTask = My.Shared.GetTaskListItem(spWebWithTask, listsLevel, taskName);
                }
                catch (Exception exception)
                {
                    spListItemTask = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spListItemTask == null)
                {
                    exceptionMessage += "Can't open task with name \"" + taskName + "\"." + Environment.NewLine;
                    return;
                }

                // The login under which the workflows run; it must be resolvable on the workflow
                // web.
                string userLogin = My.Shared.ToString(spListItemTask["userToRun"]);

                Guid webWorkflowExecuteGuid = My.Shared.TryParse<Guid>(My.Shared.ToString(spListItemTask["webGuid"])) ?? Guid.Empty;
                string webWorkflowExecuteUrl = My.Shared.ToString(spListItemTask["webName"]);

                SPWeb spWebWorkflowExecute = null;
                try
                {
                    spWebWorkflowExecute = My.Shared.GetWeb(spSiteTaskCollection, webWorkflowExecuteGuid);
                }
                catch (Exception exception)
                {
                    spWebWorkflowExecute = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }

                if (spWebWorkflowExecute == null)
                {
                    exceptionMessage += "Can't open site with workflow with name \"" + webWorkflowExecuteUrl + "\" of site collection \"" + siteTaskCollectionUrl + "\"." + Environment.NewLine;
                    return;
                }

                // Produce SPUser from user login.
                try
                {
                    // EnsureUser resolves the login on the workflow web and can add it to that
                    // web. When it fails, only an error line is added and the site is then opened
                    // without a token below, but callers that check exceptionMessage still stop.
                    SPUser spUser = spWebWorkflowExecute.EnsureUser(userLogin);
                    spUserToken = spUser.UserToken;
                }
                catch (Exception exception)
                {
                    My.Shared.LogOSWriteError(exception.Message, exception);
                    exceptionMessage += "User with login \"" + userLogin + " \" not found in this site." + Environment.NewLine;
                }

                My.SiteAndWebDispose.Dispose();

                try
                {
                    // Without a token the site opens in the context of the current process; with a
                    // token it opens as the task's user.
                    if (spUserToken == null)
                    {
                        spSiteRef.mVal1 = My.Shared.GetSite(siteGuid);
                    }
                    else
                    {
                        spSiteRef.mVal1 = My.Shared.GetSite(siteGuid, spUserToken);
                    }
                }
                catch (Exception exception)
                {
                    exceptionMessage += "Can't open site with task collection \"" + siteTaskCollectionUrl + "\" from user \"" + userLogin + "\"." + Environment.NewLine + exception.Message + Environment.NewLine;
                    return;
                }
                try
                {
                    // From here on everything is opened through the impersonated site, so reads
                    // and writes use the task user's permissions.
                    spWebTaskLogsPropertiesRef.mVal1 = My.Shared.GetWeb(spSiteRef.mVal1, webTaskLogsPropertiesGuid);
                }
                catch (Exception exception)
                {
                    spWebTaskLogsPropertiesRef.mVal1 = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spWebTaskLogsPropertiesRef.mVal1 == null)
                {
                    exceptionMessage += "Can't open site with task of site collection \"" + siteTaskCollectionUrl + "\" \" from user \"" + userLogin + "\"." + Environment.NewLine;
                    return;
                }

                SPListItem spListItemTaskLogs = null;
                try
                {
                    spListItemTaskLogs = My.Shared.GetTaskListItem(spWebTaskLogsPropertiesRef.mVal1, listsLevel, taskName);
                    // The task ID is taken from the impersonated read, so it is set only when that
                    // user can see the task.
                    spListItemTaskId = spListItemTaskLogs.ID;
                }
                catch (Exception exception)
                {
                    spListItemTaskLogs = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }
                if (spListItemTaskLogs == null)
                {
                    exceptionMessage += "Can't open task with name \"" + taskName + "\" \" from user \"" + userLogin + "\"." + Environment.NewLine;
                    return;
                }

                try
                {
                    spWebWorkflowExecuteRef.mVal1 = My.Shared.GetWeb(spSiteRef.mVal1, webWorkflowExecuteGuid);
                }
                catch (Exception exception)
                {
                    spWebWorkflowExecuteRef.mVal1 = null;
                    exceptionMessage += exception.Message + Environment.NewLine;
                }

                if (spWebWorkflowExecuteRef.mVal1 == null)
                {
                    exceptionMessage += "Can't open site with workflow with name \"" + webWorkflowExecuteUrl + "\" of site collection \"" + siteTaskCollectionUrl + "\" from user \"" + userLogin + "\"." + Environment.NewLine;
                    return;
                }

                try
                {
                    // The workflow infos are loaded only to check access; the result is dropped
                    // and a failure is reported as missing access to workflows.
                    My.Shared.GetWorkFlowInfos(spWebWorkflowExecuteRef.mVal1);
                }
                catch (Exception exception)
                {
                    exceptionMessage += "Site \"" + webWorkflowExecuteUrl + "\" of site collection \"" + siteTaskCollectionUrl + "\" from user \"" + userLogin + "\" has't access to workflows." + Environment.NewLine + exception.Message + Environment.NewLine;
                    return;
                }
            }
            catch (Exception exception)
            {
                // An unexpected exception clears the site holder; the web holders keep whatever
                // they held.
                exceptionMessage += exception.Message + Environment.NewLine;
                spSiteRef.mVal1 = null;
            }
        }

        /// <summary>
        /// Polls the task-instance list until it sees this task's status set to Stopping or until
        /// its exit flag is set. On Stopping it stops new starts, cancels the workflows this run
        /// started, waits for and terminates their threads, and ends.
        /// </summary>
        private static void Int_StopWorkflowsOnUserAction(Guid siteGuid, Guid webTaskLogsPropertiesGuid,
            Guid webWorkflowExecuteGuid, My.ListsLevel listsLevel, string taskName,
            Guid spWorkflowAssociationGuid, My.ValuesGroup<int, int, Thread, Guid?, string>[] datasForRuns,
            My.ValuesGroup<bool> startWorkflowThreadsExitFlagRef, My.ValuesGroup<bool> cancelWorkflowsExitFlagRef, bool checkOneTime)
        {
            My.ValuesGroup<SPSite> spSiteRef = new My.ValuesGroup<SPSite>();
            My.ValuesGroup<SPWeb> spWebTaskLogsPropertiesRef = new My.ValuesGroup<SPWeb>();
            My.ValuesGroup<SPWeb> spWebWorkflowExecuteRef = new My.ValuesGroup<SPWeb>();
            string exceptionMessage = null;
            try
            {
                // The first wait is 1 second and later waits are 10 seconds; with checkOneTime the
                // loop makes one pass with no wait.
                bool isFirst = true;
                while (true)
                {
                    if (!isFirst)
                    {
                        if (checkOneTime)
                        {
                            break;
                        }
                    }
                    int timerSleep = checkOneTime ? 0 : (isFirst ? 1000 : 10000);
                    // TimerSleep gets the exit flag as its predicate, so RunTask setting the flag
                    // can cut the wait short; the flag is checked again right after.
                    My.Shared.TimerSleep(timerSleep, () => cancelWorkflowsExitFlagRef.mVal1);
                    isFirst = false;
                    if (cancelWorkflowsExitFlagRef.mVal1)
                    {
                        return;
                    }

                    int spListItemTaskId;
                    Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef, listsLevel, taskName,
                            out spListItemTaskId, out exceptionMessage);

                    My.WorkflowAssociationInfo workflowAssociationInfo;
                    Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationGuid,
                        out workflowAssociationInfo);

                    // The instance item is found by task name, so a leftover item for the same
                    // task name is also read here.
                    SPList spListTaskInstances = My.Shared.GetList(spWebTaskLogsPropertiesRef.mVal1, My.Consts.ListTaskInstances.mTitle(listsLevel));
                    var spListItemTaskInstance =
                        My.Shared.GetListItem(spListTaskInstances,
                        it => My.Shared.ToString(it[My.Consts.ListTaskInstances.mColumnTaskName]) == taskName);
                    bool isStopping = false;
                    if (spListItemTaskInstance != null)
                    {
                        My.ListTaskInstancesStatus? taskInstanceStatus = My.Shared.TryParse<My.ListTaskInstancesStatus>(My.Shared.ToString(spListItemTaskInstance[My.Consts.ListTaskInstances.mColumnStatus]));
                        isStopping = taskInstanceStatus == My.ListTaskInstancesStatus.Stopping;
                    }

                    if (isStopping)
                    {
                        // Set first so no further item starts while the running ones are being
                        // cancelled.
                        startWorkflowThreadsExitFlagRef.mVal1 = true;
                        var spWorkflows = My.Shared.GetWorkflows(spWebWorkflowExecuteRef.mVal1, workflowAssociationInfo, null);
                        Guid[] workflowsGuids = datasForRuns.Where(it => it.mVal4 != null).Select(it => it.mVal4.Value).ToArray();
                        // If some started threads have no instance ID yet, cancelling now would
                        // miss their workflows, so the loop waits another round. For example, four
                        // threads started and three IDs recorded gives continue.
                        if (workflowsGuids.Length < datasForRuns.Where(it => ((it.mVal3 != null) && (it.mVal3.ThreadState != ThreadState.Unstarted))).Count())
                        {
                            continue;
                        }
                        // Only workflows of this association whose instance ID was recorded by
                        // this run are cancelled, not other runs of the same association.
                        SPWorkflow[] spWorkflows1 = spWorkflows.Join(workflowsGuids, it2 => it2.InstanceId, it3 => it3, (it, it3) => it).ToArray();
                        Array.ForEach(spWorkflows1, it =>
                        {
                            try
                            {
                                SPWorkflowManager.CancelWorkflow(it);
                            }
                            catch (Exception exception)
                            {
                                My.Shared.LogOSWriteError("Cancel workflow.", exception);
                            }
                        });
                        // After cancelling, it waits 10 seconds, then waits for each workflow
                        // thread and terminates it; failures are ignored so every thread is
                        // handled.
                        var threadsWorkflowInstances = datasForRuns.Where(it => it.mVal3 != null).Select(it => it.mVal3).ToArray();
                        Thread.Sleep(10000);
                        Array.ForEach(threadsWorkflowInstances, it =>
                        {
                            try
                            {
                                My.Shared.WaitForThread(it);
                                My.Shared.TerminateThread(it);
                            }
                            catch
                            {
                            }
                        });

                        // Ends the monitor: on the next iteration the flag is seen after the sleep
                        // and the method returns.
                        cancelWorkflowsExitFlagRef.mVal1 = true;
                    }
                    My.SiteAndWebDispose.Dispose();
                }
            }
            catch (Exception exception)
            {
                My.Shared.LogOSWriteError("Cancel workflows.", exception);
            }
        }

        /// <summary>
        /// Overload for callers that only need the association; -1 is passed as the list item ID.
        /// </summary>
        public static void Int_RefreshTaskStartInfo(SPWeb spWebWorkflowExecute, Guid spWorkflowAssociationGuid,
            out My.WorkflowAssociationInfo workflowAssociationInfo)
        {
            Int_RefreshTaskStartInfo(spWebWorkflowExecute, spWorkflowAssociationGuid, -1, out workflowAssociationInfo, out var spListItem);
        }

        public static void Int_RefreshTaskStartInfo(SPWeb spWebWorkflowExecute, Guid spWorkflowAssociationGuid,
            int spListItemId,
            out My.WorkflowAssociationInfo workflowAssociationInfo, out SPListItem spListItem)
        {
            // Single throws when the association is missing or when its ID appears more than once,
            // and the caller's error handling takes over.
            workflowAssociationInfo =
                My.Shared.GetWorkFlowInfos(spWebWorkflowExecute).Single(it => it.mSPWorkflowAssociation.Id == spWorkflowAssociationGuid);
            spListItem = My.Shared.GetListItem(workflowAssociationInfo.mSPList, spListItemId);
        }

        /// <summary>
        /// Opens its own site and web by GUID, reads the Event URL field of one log item, replaces
        /// only its URL and writes it back by item ID. The description part of the field value is
        /// kept.
        /// </summary>
        static private void Int_RefreshSpListItemLog(Guid siteGuid, Guid webTaskLogsPropertiesGuid,
            My.ListsLevel listsLevel, Guid spWorkflowAssociationGuid,
            int spListItemLogId, string statusUrl)
        {
            // Get site doubly (instead of getting from parameter) because try not to use SPWebApplication object, that is got from SPWeb object.
            SPSite spSite = My.Shared.GetSite(siteGuid);
            SPWeb spWebTaskLogsProperty = My.Shared.GetWeb(spSite, webTaskLogsPropertiesGuid);
            SPList spListLogs = My.Shared.GetList(spWebTaskLogsProperty, My.Consts.ListLogs.mTitle(listsLevel));
            SPListItem spListItemLog = My.Shared.GetListItem(spListLogs, spListItemLogId);
            // SPFieldUrlValue parses the stored field text into URL and description, so setting
            // Url keeps the description.
            SPFieldUrlValue spFieldUrlValue = new SPFieldUrlValue(My.Shared.ToString(spListItemLog[My.Consts.ListLogs.mColumnEvent]));
            spFieldUrlValue.Url = statusUrl;

            My.Threading.List.ItemUpdate(spWebTaskLogsProperty.Site.ID, spWebTaskLogsProperty.ID,
                My.Consts.ListLogs.mTitle(listsLevel), spListItemLogId,
                it => it[My.Consts.ListLogs.mColumnEvent] = spFieldUrlValue
                );

            // Releases the site and web opened in this method.
            My.Shared.DisposeSiteAndWebs(spSite, spWebTaskLogsProperty);
        }

        /// <summary>
        /// Refresh item Log that is created when start steps and change event to started link.
        /// </summary>
        static private void Int_FindStartedWorkflowAndRefreshListItemLog(Guid siteGuid, Guid webTaskLogsPropertiesGuid,
            Guid webWorkflowExecuteGuid, My.ListsLevel listsLevel, string taskName, My.LogLevel logLevel, string pageLogsUrl,
            DateTime dateTimeStartedUtc, DateTime? dateTimeLastWorkflow, string[] lastWorkflowsStatusUrls,
            Guid spWorkflowAssociationGuid,
            int spListItemId,
            int spListItemLogStartedId, My.ValuesGroup<bool> thrRefreshLogItemStartedLinkCancelTrigger,
            My.ValuesGroup<int, int, Thread, Guid?, string> dataForRun)
        {
            My.ValuesGroup<SPSite> spSiteRef = new My.ValuesGroup<SPSite>();
            My.ValuesGroup<SPWeb> spWebTaskLogsPropertiesRef = new My.ValuesGroup<SPWeb>();
            My.ValuesGroup<SPWeb> spWebWorkflowExecuteRef = new My.ValuesGroup<SPWeb>();

            bool isLogEventStarted = logLevel == My.LogLevel.Detailed;

            // Waits one second before the first poll, or returns at once if the trigger was set in
            // the meantime. After that it polls up to 100 times, 10 seconds apart, for at most
            // about 1000 seconds of waiting.
            My.Shared.TimerSleep(1000, () => thrRefreshLogItemStartedLinkCancelTrigger.mVal1);
            if (thrRefreshLogItemStartedLinkCancelTrigger.mVal1)
            {
                return;
            }

            My.WorkflowAssociationInfo spWorkflowAssociationInfo = null;
            try
            {
                int maxCount = 100;
                for (int i = 0; i < maxCount; i++)
                {
                    bool isWorkflowFound = false;
                    int spListItemTaskId;
                    string exceptionMessage;
                    Int_RefreshSiteAndWeb(siteGuid, webTaskLogsPropertiesGuid, spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef, listsLevel, taskName,
                            out spListItemTaskId, out exceptionMessage);
                    Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationGuid, out spWorkflowAssociationInfo);
                    var spWorkflows = My.Shared.GetWorkflows(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationInfo, spListItemId);
                    // A workflow counts as new when it is in progress and is either newer than or
                    // equal to the snapshot time and not among the snapshot's status URLs, or when
                    // there was no earlier workflow at all. The results are sorted newest first.
                    SPWorkflow[] spWorkflowInProgresses = spWorkflows.Where(it =>
                        {
                            if (IsWorkflowInProgress(it))
                            {
                                bool isNew0;
                                if (dateTimeLastWorkflow != null)
                                {
                                    isNew0 = it.Created >= dateTimeLastWorkflow &&
                                        !lastWorkflowsStatusUrls.Contains(My.Shared.GetWorkflowStatusUrlAbsolute(it));

                                }
                                else
                                {
                                    isNew0 = true;
                                }
                                return isNew0;
                            }
                            return false;
                        }).OrderByDescending(it => it.Created).ToArray();
                    // The newest new workflow whose Created time is less than one minute from the
                    // start time counts as the one this run started.
                    SPWorkflow spWorkflow = spWorkflowInProgresses.Select(it => it).Where(it => My.Shared.DateTimeDifference(it.Created, dateTimeStartedUtc).TotalMinutes < 1).FirstOrDefault();
                    if (spWorkflow != null)
                    {
                        // Writes the instance ID into the shared run element, where the completion
                        // step and the monitor read it.
                        dataForRun.mVal4 = spWorkflow.InstanceId;

                        string statusUrl = GetWorkflowStatusUrlAbsoluteOrPageLogsUrl(spWorkflow, pageLogsUrl);
                        if (isLogEventStarted)
                        {
                            Int_RefreshSpListItemLog(siteGuid, webTaskLogsPropertiesGuid, listsLevel, spWorkflowAssociationGuid, spListItemLogStartedId, statusUrl);
                            thrRefreshLogItemStartedLinkCancelTrigger.mVal1 = true;
                        }
                    }

                    // Ends the loop whether the ID was found here or set by
                    // Int_StartWorkflowsAndLogging after StartWorkflow returned.
                    if (dataForRun.mVal4 != null)
                    {
                        thrRefreshLogItemStartedLinkCancelTrigger.mVal1 = true;
                        isWorkflowFound = true;
                    }

                    if (!isWorkflowFound)
                    {
                        // Waits only when nothing was found; the trigger can end the wait early.
                        My.Shared.TimerSleep(10000, () => thrRefreshLogItemStartedLinkCancelTrigger.mVal1);
                    }

                    // Sets the loop index to its limit so the loop ends at once when the trigger
                    // is set.
                    if (thrRefreshLogItemStartedLinkCancelTrigger.mVal1)
                    {
                        // Exit.
                        i = maxCount;
                    }
                }
            }
            catch (Exception exception)
            {
                My.Shared.LogOSWriteError("Refresh 'workflow started' log item.", exception);
            }
        }

        /// <summary>
        /// Adds progress info.
        /// </summary>
        /// <param name="spWebTaskLogsPropertiesGuid"></param>
        /// <param name="listsLevel"></param>
        /// <param name="taskName"></param>
        /// <param name="scheduleTimeIndex"></param>
        /// <param name="siteGuid"></param>
        /// <returns></returns>
        static private int TaskInstanceItemAdd(Guid siteGuid, Guid spWebTaskLogsPropertiesGuid,
            My.ListsLevel listsLevel, string taskName,
            int? scheduleTimeIndex)
        {
            // Returns the ID of the new task-instance item. A null slot index marks the start as
            // Manual, otherwise Scheduled, and the status begins as Execution; the stop monitor
            // looks for Stopping in this item.
            return My.Threading.List.ItemAdd(siteGuid, spWebTaskLogsPropertiesGuid, My.Consts.ListTaskInstances.mTitle(listsLevel), it =>
            {
                it[My.Consts.ListTaskInstances.mColumnTaskName] = taskName;
                it[My.Consts.ListTaskInstances.mColumnStartTimeTicks] = DateTime.Now.Ticks;
                it[My.Consts.ListTaskInstances.mColumnStartTime] = DateTime.Now;
                it[My.Consts.ListTaskInstances.mColumnStartType] = (scheduleTimeIndex == null) ? My.ListTaskInstancesStartType.Manual : My.ListTaskInstancesStartType.Scheduled;
                it[My.Consts.ListTaskInstances.mColumnStatus] = My.ListTaskInstancesStatus.Execution;
            });
        }

        /// <summary>
        /// Parses the workflow GUIDs column of a task-instance item through the shared converter.
        /// </summary>
        public static Guid[] TaskInstanceItemGetWorkflowsGuids(SPListItem taskInstanceItem)
        {
            return My.Shared.ConvertStringValueToGuids(My.Shared.ToString(taskInstanceItem[My.Consts.ListTaskInstances.mColumnWorkflowGuids]));
        }

        /// <summary>
        /// Returns true when the workflow is in running and faulting status.
        /// </summary>
        /// <param name="spWorkflow"></param>
        /// <returns></returns>
        private static bool IsWorkflowInError(SPWorkflow spWorkflow)
        {
            // Tests the text of InternalState for both state names, so a combined value that
            // includes Running and Faulting matches.
            string workflowInternalStatus = spWorkflow.InternalState.ToString();
            return workflowInternalStatus.Contains(SPWorkflowState.Running.ToString()) &&
                workflowInternalStatus.Contains(SPWorkflowState.Faulting.ToString());
        }
        /// <summary>
        /// Returns true when the workflow is in running and not faulting status.
        /// </summary>
        /// <param name="spWorkflow"></param>
        /// <returns></returns>
        private static bool IsWorkflowInProgress(SPWorkflow spWorkflow)
        {
            // Int_StartWorkflow waits while this is true, so a workflow that starts faulting ends
            // the wait just as one that finishes does.
            string workflowInternalStatus = spWorkflow.InternalState.ToString();
            return workflowInternalStatus.Contains(SPWorkflowState.Running.ToString()) &&
                !workflowInternalStatus.Contains(SPWorkflowState.Faulting.ToString());
        }

        static private string GetWorkflowStatusUrlAbsoluteOrPageLogsUrl(SPWorkflow spWorkflow, string pageLogsUrl)
        {
            // Used when no workflow object is available, so log lines still carry a link.
            if (spWorkflow == null)
            {
                return pageLogsUrl;
            }
            else
            {
                return My.Shared.GetWorkflowStatusUrlAbsolute(spWorkflow);
            }
        }

        /// <summary>
        /// Builds a short description such as Content type name: "X". List item with field
        /// "Title"="Y". It uses the first field returned by GetShowedListFieldIds. On any error the
        /// text built so far is returned after the error is logged.
        /// </summary>
        static private string GetLogDescription(My.WorkflowAssociationInfo workflowAssociationInfo, SPListItem spListItem)
        {
            string eventDataPointAndValue = "";
            try
            {
                if (workflowAssociationInfo.mWorkflowType == My.WorkflowType.ContentType)
                {
                    eventDataPointAndValue += "Content type name: \"" + workflowAssociationInfo.mSPContentType.Name + "\". ";
                }
                if (workflowAssociationInfo.mWorkflowType == My.WorkflowType.ContentType ||
                    workflowAssociationInfo.mWorkflowType == My.WorkflowType.List)
                {
                    Guid[] fieldIds = My.Shared.GetShowedListFieldIds(workflowAssociationInfo.mSPList);
                    if (fieldIds.Length > 0)
                    {
                        Guid fieldGuid = fieldIds[0];
                        eventDataPointAndValue += "List item with field \"" + workflowAssociationInfo.mSPList.Fields[fieldGuid].Title + "\"=\"" + My.Shared.ToString(spListItem[fieldGuid]) + "\".";
                    }
                }
            }
            catch (Exception exception)
            {
                My.Shared.LogOSWriteError("GetLogDescription", exception);
            }
            return eventDataPointAndValue;
        }

        /// <summary>
        /// Starts one workflow on the given item through the site's workflow manager and then polls
        /// every 10 seconds, reopening the objects each time, until the workflow is no longer in
        /// progress. It returns the last workflow object read.
        /// </summary>
        static private SPWorkflow Int_StartWorkflow(My.ValuesGroup<SPSite> spSiteRef,
            My.ValuesGroup<SPWeb> spWebTaskLogsPropertiesRef,
            My.ValuesGroup<SPWeb> spWebWorkflowExecuteRef,
            My.WorkflowAssociationInfo workflowAssociationInfo,
            SPListItem spListItem, string eventData,
            string taskName, My.ListsLevel listsLevel, out bool isCancelled)
        {
            string exceptionMessage = "";

            Guid siteGuid = spSiteRef.mVal1.ID;
            Guid spWebTaskLogsPropertiesGuid = spWebTaskLogsPropertiesRef.mVal1.ID;

            // -1 stands for no item and is used in the lookups during the wait loop.
            int spListItemId = spListItem == null ? -1 : spListItem.ID;
            SPWorkflow spWorkflow = null;
            isCancelled = false;
            Guid spWorkflowAssociationId = workflowAssociationInfo.mSPWorkflowAssociation.Id;
            try
            {
                switch (workflowAssociationInfo.mWorkflowType)
                {
                    // No workflow is started for the Site type, so the null check below throws.
                    case My.WorkflowType.Site:
                        spWorkflow = null;
                        break;
                    case My.WorkflowType.List:
                    case My.WorkflowType.ContentType:
                        spWorkflow = spSiteRef.mVal1.WorkflowManager.StartWorkflow(spListItem, workflowAssociationInfo.mSPWorkflowAssociation, eventData, true);
                        break;
                }
            }
            catch (ThreadAbortException)
            {
                // The runtime raises a ThreadAbortException again at the end of this catch block
                // unless ResetAbort is called, so the abort still leaves this method.
                isCancelled = true;
            }
            catch (Exception exception)
            {
                My.Shared.LogOSWriteError("Workflow manager error." + Environment.NewLine +
                    (spListItem == null ? "" :
                        "Check to see whether started simultaneously workflow for one list item, as it leads to an error (SharePoint limitation)." + Environment.NewLine) +
                    "taskName=" + taskName + Environment.NewLine +
                    "listsLevel=" + listsLevel + Environment.NewLine,
                    spWebWorkflowExecuteRef.mVal1, exception);
                throw new Exception("Sharepoint Workflow Manager error." + Environment.NewLine + exception.StackTrace + Environment.NewLine);
            }
            // Reached when no workflow object came back, for the Site type or an unmatched type;
            // the run is recorded as an error.
            if (spWorkflow == null)
            {
                My.Shared.LogOSWriteError("spWorkflow == null", null);
                throw new Exception("spWorkflow == null");
            }

            // The instance ID is kept so the workflow can be found again after each reopen.
            Guid spWorkflowId = spWorkflow.InstanceId;
            // Wait till workflow completed.
            while (IsWorkflowInProgress(spWorkflow))
            {
                // Each poll reopens the site and webs and reloads the association and item before
                // reading the workflows again.
                Thread.Sleep(10000);
                exceptionMessage = "";
                int spListItemTaskId;
                Int_RefreshSiteAndWeb(siteGuid, spWebTaskLogsPropertiesGuid, spSiteRef, spWebTaskLogsPropertiesRef, spWebWorkflowExecuteRef,
                    listsLevel, taskName, out spListItemTaskId, out exceptionMessage);
                Int_RefreshTaskStartInfo(spWebWorkflowExecuteRef.mVal1, spWorkflowAssociationId, spListItemId,
                    out workflowAssociationInfo, out spListItem);

                SPWorkflow[] spWorkflows = My.Shared.GetWorkflows(spWebWorkflowExecuteRef.mVal1, workflowAssociationInfo, spListItemId);

                // Finds the same workflow among the item's workflows by instance ID; the loop
                // condition then checks its state again.
                spWorkflow = spWorkflows.SingleOrDefault(it =>
                    it.InstanceId == spWorkflowId);
            }

            return spWorkflow;
        }

        /// <summary>
        /// bool: true - first run already handled.
        /// </summary>
        private static Dictionary<My.ListsLevel, Dictionary<Guid, bool>> mFirstExecuted
            = Enum.GetValues(typeof(My.ListsLevel)).Cast<My.ListsLevel>().Select(it => new { key = it, val = new Dictionary<Guid, bool>() }).ToDictionary(it3 => it3.key, it5 => it5.val);
    }
}
