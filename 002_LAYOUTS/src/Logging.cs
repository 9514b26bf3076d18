/*
 * Writes entries to a log list and prunes old ones. GetUpdateFunc and AppendLine fill the same
 * five columns: date, date ticks, task name, an event link and a description. AppendLine adds the
 * item at once through My.Threading.List.ItemAdd, while GetUpdateFunc only returns the filling
 * delegate. ClearLogs reads the retention settings for a web and list level. It then deletes items
 * older than the configured number of days, along with any items beyond the configured maximum
 * count, newest first.
 */
using System;

using System.Linq;
using Microsoft.SharePoint;

namespace NorraNo
{
    public static class Logging
    {
        /// <summary>
        /// No item is touched here; the returned delegate writes the captured values whenever the
        /// caller applies it, so the timestamp is fixed at the time of this call.
        /// </summary>
        public static Action<SPListItem> GetUpdateFunc(
            DateTime dateTime,
            string taskName,
            My.LogEventObject logEventObject,
            My.LogEvent logEvent,
            string workflowStatusUrl,
            string description)
        {
            return it =>
               {
                   it[My.Consts.ListLogs.mColumnDateTime] = dateTime;
                   it[My.Consts.ListLogs.mColumnDateTimeTicks] = dateTime.Ticks;
                   it[My.Consts.ListLogs.mColumnTaskName] = taskName;
                   // The event column is a URL field whose text is the object enum name, a space,
                   // then the lowercased event name, and whose link is the workflow status URL.
                   it[My.Consts.ListLogs.mColumnEvent] = new SPFieldUrlValue()
                                                         {
                                                             Description =
                                                                 logEventObject.ToString() + " " +
                                                                 logEvent.ToString().ToLower(),
                                                             Url = workflowStatusUrl
                                                         };
                   it[My.Consts.ListLogs.mColumnDescription] = description;
               };
        }

        public static int AppendLine(
            Guid siteGuid,
            Guid webTaskLogsPropertiesGuid,
            My.ListsLevel listsLevel,
            string taskName,
            My.LogEventObject logEventObject,
            My.LogEvent logEvent,
            string workflowStatusUrl,
            string description)
        {
            // The time is read once, so the DateTime and DateTimeTicks columns always describe the
            // same instant.
            DateTime dateTime = DateTime.Now;

            // The list is chosen by title for the given level, and whatever ItemAdd returns is
            // passed back unchanged.
            return My.Threading.List.ItemAdd(
                siteGuid,
                webTaskLogsPropertiesGuid,
                My.Consts.ListLogs.mTitle(listsLevel),
                it =>
                {
                    it[My.Consts.ListLogs.mColumnDateTime] = dateTime;
                    it[My.Consts.ListLogs.mColumnDateTimeTicks] = dateTime.Ticks;
                    it[My.Consts.ListLogs.mColumnTaskName] = taskName;
                    it[My.Consts.ListLogs.mColumnEvent] = new SPFieldUrlValue()
                                                          {
                                                              Description =
                                                                  logEventObject.ToString() + " " +
                                                                  logEvent.ToString().ToLower(),
                                                              Url = workflowStatusUrl
                                                          };
                    it[My.Consts.ListLogs.mColumnDescription] = description;
                });
        }

        public static void ClearLogs(Guid siteGuid, Guid webGuid, My.ListsLevel listsLevel)
        {
            int maximumLines;
            var logStoragePeriod = TimeSpan.Zero;
            SPSite site;
            SPWeb web;
            My.Shared.GetSiteAndWeb(siteGuid, webGuid, out site, out web);

            My.LogLevel logLevel;
            int days;
            My.Shared.GetSettingsLogs(web, listsLevel, out logLevel, out days, out maximumLines);
            // The setting is read as whole days; 0 makes every item created before now old enough
            // to delete.
            logStoragePeriod = new TimeSpan(days, 0, 0, 0);
            var spList = My.Shared.GetList(web, My.Consts.ListLogs.mTitle(listsLevel));
            var spListItems = My.Shared.GetListItems(spList);
            // Items without a Created value are dropped here, so they are never deleted. The rest
            // are sorted newest first, so an item's index is its rank by age.
            var spListItemsOrdered = spListItems.Select(it => new { it = it, tmp = it["Created"] }).Where(a => (a.tmp != null)).Select(a => new { a = a, dateTime = (DateTime)a.tmp }).OrderByDescending(a => a.dateTime).Select(a => a.a.it).ToArray();

            var now = DateTime.Now;

            // An item is deleted if it is past the retention period or its zero-based index
            // reaches maximumLines. With 100 lines and 30 days, 150 recent items lose indices 100
            // to 149, and a 40-day-old item goes whatever its rank.
            var ids = spListItemsOrdered.Select((it2, ind2) => new { it2 = it2, ind2 = ind2 }).Select(pair => new { pair = pair, dateTime = (DateTime)pair.it2["Created"] }).Where(a => ((now - a.dateTime >= logStoragePeriod) || ((a.pair.ind2 + 1) > maximumLines))).Select(a => a.pair.it2.ID).ToArray();

            // The delete targets the list by its title within the same site and web; the id array
            // may be empty.
            My.Threading.List.ItemsDelete(site.ID, web.ID, spList.Title, ids);
        }
    }
}
