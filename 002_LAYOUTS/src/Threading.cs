/*
 * Performs SharePoint list-item add, update and delete against a freshly opened site and web,
 * found again by URL and IDs. Each operation retries every 100 ms while the save fails with an
 * SPException whose message contains "save conflict". Other exceptions propagate. The ref argument
 * is replaced with the list or item read in the last attempt. The Update overloads share one
 * process-wide lock, so persisted-object, view and list updates run one at a time. Inside this
 * namespace Mutex resolves to the monitor-based class defined below, not System.Threading.Mutex.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorraNo
{
    public static class Threading
    {
        public static class List
        {
            public static SPListItem ItemAdd(ref SPList spList, ValuesGroup<String, object>[] fields)
            {
                // The URL and IDs are captured first because each attempt disposes its SPSite and
                // SPWeb and must reopen them.
                String siteUrl = spList.ParentWeb.Site.Url;
                Guid spWebGid = spList.ParentWeb.ID;
                Guid spListGid = spList.ID;
                SPListItem spListItem = null;
                // The loop leaves through break after success, and through continue to start
                // another attempt after a conflict.
                while (true)
                {
                    using (var spSite = new SPSite(siteUrl))
                    using (var spWeb = spSite.OpenWeb(spWebGid))
                    {
                        // Lets the item and list writes proceed without form digest validation.
                        spWeb.AllowUnsafeUpdates = true;

                        spList = spWeb.Lists[spListGid];
                        // On a retry the item was already saved by the earlier spListItem.Update,
                        // so it is reloaded by ID instead of being added a second time.
                        if (spListItem != null)
                        {
                            // Scans every item in the list, so the cost grows with the list's
                            // size.
                            spListItem = (from it in spList.Items.Cast<SPListItem>() where it.ID == spListItem.ID select it).FirstOrDefault();
                        }
                        if (spListItem == null)
                        {
                            spListItem = spList.Items.Add();
                        }

                        // Each pair names a field in mVal1 and holds its new value in mVal2.
                        for (int i = 0; i < fields.Length; i++)
                        {
                            spListItem[fields[i].mVal1] = fields[i].mVal2;
                        }
                        spListItem.Update();

                        // Only the list update is retried here; a save conflict from
                        // spListItem.Update propagates to the caller.
                        try
                        {
                            spList.Update();
                        }
                        catch (SPException exc)
                        {
                            // A case-insensitive substring match on the exception message.
                            if (exc.Message.ToLower().Contains("save conflict"))
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            throw;
                        }
                    }
                    break;
                }
                // The returned item belongs to a web that has already been disposed.
                return spListItem;
            }

            /// <summary>
            /// Each attempt reloads the item by ID and reapplies every field value, so a retry
            /// writes onto the latest stored version.
            /// </summary>
            public static void ItemUpdate(ref SPListItem spListItem, ValuesGroup<String, object>[] fields)
            {
                String siteUrl = spListItem.ParentList.ParentWeb.Site.Url;
                var spWebGid = spListItem.ParentList.ParentWeb.ID;
                var listItemId = spListItem.ID;
                var spListGid = spListItem.ParentList.ID;
                while (true)
                {
                    using (var spSite = new SPSite(siteUrl))
                    using (var spWeb = spSite.OpenWeb(spWebGid))
                    {
                        spWeb.AllowUnsafeUpdates = true;

                        var spList = spWeb.Lists[spListGid];
                        spListItem = (from it in spList.Items.Cast<SPListItem>() where it.ID == listItemId select it).FirstOrDefault();
                        // If the item no longer exists, the method returns without error and the
                        // ref argument is left null.
                        if (spListItem == null)
                            break;

                        for (int i = 0; i < fields.Length; i++)
                        {
                            spListItem[fields[i].mVal1] = fields[i].mVal2;
                        }
                        try
                        {
                            spListItem.Update();
                        }
                        catch (SPException exc)
                        {
                            if (exc.Message.ToLower().Contains("save conflict"))
                            {
                                System.Threading.Thread.Sleep(100);
                                continue;
                            }
                            throw;
                        }
                    }
                    break;
                }
            }

            /// <summary>
            /// Deletes the item by ID and then updates the list; the delete is retried on a save
            /// conflict.
            /// </summary>
            public static void ItemDelete(ref SPListItem spListItem)
            {
                String siteUrl = spListItem.ParentList.ParentWeb.Site.Url;
                var spWebGid = spListItem.ParentList.ParentWeb.ID;
                var listItemId = spListItem.ID;
                var spListGid = spListItem.ParentList.ID;
                while (true)
                {
                    using (var spSite = new SPSite(siteUrl))
                    using (var spWeb = spSite.OpenWeb(spWebGid))
                    {
                        spWeb.AllowUnsafeUpdates = true;

                        var spList = spWeb.Lists[spListGid];
                        spListItem = (from it in spList.Items.Cast<SPListItem>() where it.ID == listItemId select it).FirstOrDefault();
                        // A missing item ends the method quietly and leaves the ref argument null.
                        if (spListItem == null)
                            break;

                        spList.Items.DeleteItemById(spListItem.ID);

                        try
                        {
                            spList.Update();
                        }
                        catch (SPException exc)
                        {
                            if (exc.Message.ToLower().Contains("save conflict"))
                            {
                                System.Threading.Thread.Sleep(100);
                                continue;
                            }
                            throw;
                        }
                    }
                    break;
                }
            }
        }

        public static Mutex mMutex = new Mutex();
        /// <summary>
        /// Shared by all three Update overloads, so only one of them runs at a time within the
        /// application domain.
        /// </summary>
        static Mutex mMutexUpdate = new Mutex();
        public static void Update(SPPersistedObject spObject)
        {
            mMutexUpdate.WaitOne();
            try
            {
                spObject.Update();
            }
            finally
            {
                mMutexUpdate.ReleaseMutex();
            }
        }

        public static void Update(SPView spObject)
        {
            mMutexUpdate.WaitOne();
            try
            {
                spObject.Update();
            }
            finally
            {
                mMutexUpdate.ReleaseMutex();
            }
        }

        public static void Update(SPList spObject)
        {
            mMutexUpdate.WaitOne();
            try
            {
                spObject.Update();
            }
            finally
            {
                mMutexUpdate.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// A busy flag guarded by a monitor. WaitOne blocks while the flag is set and then sets it.
    /// ReleaseMutex clears it, and any thread may call ReleaseMutex, not only the one that set the
    /// flag.
    /// </summary>
    public class Mutex
    {
        public Boolean Started { get; private set; }
        System.Threading.Thread mThread;
        readonly object mLock = new object();
        public static bool mFirstExecute = true;

        public void WaitOne()
        {
            WaitOne(false, null);
        }

        public void WaitOne(bool sleepIfFirst, Thread thread)
        {
            lock (mLock)
            {
                // With no thread given, waits until the flag is released. With a thread given, it
                // also stops waiting once that thread is in any state other than Running, and then
                // takes the flag even if it is still held.
                while (Started && (thread == null || thread.ThreadState == System.Threading.ThreadState.Running))
                {
                    // Waits up to one second at a time, so the condition is checked again on each
                    // timeout.
                    Monitor.Wait(mLock, new TimeSpan(0, 0, 0, 1));
                }
                Started = true;
                mThread = thread;
            }

            if (sleepIfFirst && mFirstExecute)
            {
                mFirstExecute = false;
            }
        }

        public void ReleaseMutex()
        {
            lock (mLock)
            {
                // Nothing pulses the monitor, so waiters notice the release only on their next
                // one-second timeout.
                Started = false;
                mThread = null;
            }
        }
    }
}
