/*
 * Runs SharePoint list writes one at a time within this application domain and retries them when
 * SharePoint reports a save conflict. The ID-based ItemAdd, ItemUpdate and ItemsDelete methods
 * take a site ID, web ID and list title. Inside one shared lock they reopen the site and web, run
 * the caller's delegate on the item, save it, and loop with a 100 ms pause while the error text
 * contains "save conflict". Other errors are logged and rethrown. The overloads taking SPList,
 * SPListItem or field pairs extract those identifiers, call the ID-based version, then reload the
 * result through My.Shared. TryUpdate backs the two Update methods with a bounded retry for views
 * and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using Microsoft.SharePoint;

namespace My
{
    public static class Threading
    {
        /// <summary>
        /// Single lock shared by every ID-based item method, so their bodies never overlap across
        /// threads of this application domain; the lock does not coordinate other processes or
        /// servers.
        /// </summary>
        private static object objectForLock = new object();

        /// <summary>
        /// C# lock is reentrant for the thread that holds it, so an action that calls another of
        /// these methods on the same thread does not block itself.
        /// </summary>
        public static void WaitForOtherThreads(Action action)
        {
            lock (objectForLock)
            {
                action();
            }
        }

        /// <summary>
        /// Returns null on success, or the SPException that ended the attempts; exceptions of other
        /// types propagate. Each conflict sleeps 100 ms and then increments attempts, and the 11th
        /// conflict returns at attempts = 11, so a persistent conflict costs 11 tries and about 1.1
        /// s of sleep.
        /// </summary>
        public static Exception TryUpdate(Action codeToRun)
        {
            int attempts = 0;
            while (true)
            {
                try
                {
                    codeToRun();
                }
                catch (SPException exSPException)
                {
                    // The message is lowercased and any text containing "conflict" counts, which
                    // is broader than the "save conflict" test the item methods use; any other
                    // SPException is returned at once without retrying.
                    if (exSPException.Message.ToLower().Contains("conflict"))
                    {
                        Thread.Sleep(100);
                        attempts++;
                        if (attempts > 10)
                        {
                            return exSPException;
                        }
                        continue;
                    }
                    return exSPException;
                }
                break;
            }
            return null;
        }

        /// <summary>
        /// Both Update overloads throw whatever exception TryUpdate hands back and return normally
        /// when it returns null.
        /// </summary>
        public static void Update(SPView spObject)
        {
            var ex = TryUpdate(delegate()
            {
                spObject.Update();
            });
            if (ex != null) throw ex;
        }

        public static void Update(SPList spObject)
        {
            var ex = TryUpdate(delegate()
            {
                spObject.Update();
            });
            if (ex != null) throw ex;
        }

        public static class List
        {
            /// <summary>
            /// Wraps the field pairs in a delegate that assigns each mVal2 to the field named by
            /// mVal1 in array order, so a repeated field name ends with the last value given.
            /// </summary>
            public static SPListItem ItemAdd(
                    ref SPList spList,
                    ValuesGroup<string, object>[] fields
                )
            {
                return ItemAdd(ref spList, delegate(SPListItem spListItem)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        spListItem[fields[i].mVal1] = fields[i].mVal2;
                    }
                });
            }

            /// <summary>
            /// Only the site ID, web ID and title leave the caller's list; the new item is then
            /// fetched by its ID from the web that GetSiteAndWeb opens, not from the SPList the
            /// caller passed.
            /// </summary>
            public static SPListItem ItemAdd(
                ref SPList spList,
                Action<SPListItem> funcUpdateItem
            )
            {
                SPWeb spWeb = spList.ParentWeb;
                SPSite spSite = spWeb.Site;

                Guid siteGuid = spSite.ID;
                Guid webGuid = spWeb.ID;
                string listTitle = spList.Title;

                int spListItemId = ItemAdd(
                    siteGuid,
                    webGuid,
                    listTitle,
                    funcUpdateItem);
                My.Shared.GetSiteAndWeb(siteGuid, webGuid, out spSite, out spWeb);
                return My.Shared.GetListItem(My.Shared.GetList(spWeb, listTitle), spListItemId);
            }

            /// <summary>
            /// Returns the ID of the saved item; on failure the exception is logged and rethrown,
            /// so no -1 reaches the caller.
            /// </summary>
            public static int ItemAdd(
                Guid siteGuid,
                Guid webGuid,
                string listTitle,
                Action<SPListItem> funcUpdateItem
                )
            {
                // Stays empty until the web and list are open, so a failure before that point is
                // logged without the web and list context.
                string exceptionDescription = "";
                int spListItemId = -1;
                Threading.WaitForOtherThreads
                (
                    delegate(){
                        try
        		        {
                            bool conflict = false;
                            do
                            {
                                conflict = false;
                                using (SPSite spSite = My.Shared.GetSite(siteGuid))
                                {
                                    using (SPWeb spWeb = My.Shared.GetWeb(spSite, webGuid))
                                    {
                                        SPList spList = My.Shared.GetList(spWeb, listTitle);
                                        exceptionDescription = "spWeb=" + My.Shared.GetWebAbsoluteUrl(spWeb) + Environment.NewLine +
                                                "spList=" + spList.Title;
                                        // A retry takes the item that the first try saved.
                                        SPListItem spListItem = spListItemId == -1 ? null : My.Shared.GetListItem(spList, spListItemId);
                                        if (spListItem == null)
                                        {
                                            // A new item is created only when no ID has been
                                            // recorded yet, or when the recorded item cannot be
                                            // loaded.
                                            spListItem = spList.Items.Add();
                                        }

                                        funcUpdateItem(spListItem);
                                        spListItem.Update();
                                        // The ID is recorded before the list update, so a conflict
                                        // on spList.Update makes the next pass reload and re-save
                                        // the same item instead of adding a second one. Example:
                                        // pass one saves item 57, the list update throws "Save
                                        // Conflict", and pass two loads 57, runs the delegate
                                        // again and saves it.
                                        spListItemId = spListItem.ID;
                                        try
                                        {
                                            spList.Update();
                                        }
                                        catch (SPException exSPException)
                                        {
                                            // With Consts.mDebug set, every caught SPException is
                                            // logged here, including conflicts that will be
                                            // retried; otherwise only the outer catch logs.
                                            if
                                            (
                                                Consts.mDebug
                                            )
                                            {
                                                My.Shared.LogOSWriteError(
                                                    "Item add." + Environment.NewLine +
                                                    exceptionDescription,
                                                    exSPException);
                                            }
                                            // There is no attempt limit here, unlike TryUpdate:
                                            // the loop repeats for as long as the list update
                                            // keeps reporting a save conflict.
                                            if (exSPException.Message.ToLower().Contains("save conflict"))
                                            {
                                                conflict = true;
                                            }
                                            else
                                            {
                                                throw exSPException;
                                            }
                                        }
                                    }
                                }
                                if (conflict)
                                {
                                    Thread.Sleep(100);
                                }
                            }
                            while (conflict);
		                }
        		        catch (Exception ex)
                		{
                            // Logs with the web and list context, then rethrows with a bare throw,
                            // which keeps the original stack trace.
                            My.Shared.LogOSWriteError("Item add." + Environment.NewLine + exceptionDescription, ex);
                            throw;
                		}
                    }
                );
                return spListItemId;              
            }

            /// <summary>
            /// Same field-pair mapping as the ItemAdd overload: later pairs with the same field
            /// name overwrite earlier ones.
            /// </summary>
            public static void ItemUpdate(
                ref SPListItem spListItem,
                ValuesGroup<string, object>[] fields
                )
            {
                ItemUpdate(ref spListItem, delegate(SPListItem spListItem3)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        spListItem3[fields[i].mVal1] = fields[i].mVal2;
                    }
                });
            }

            /// <summary>
            /// After the update, the caller's reference is replaced by a freshly loaded item from a
            /// newly opened web, so the caller sees the saved values rather than the object it
            /// passed in.
            /// </summary>
            public static void ItemUpdate(
                ref SPListItem spListItem,
                Action<SPListItem> funcUpdateItem
                )
            {
                SPList spList = spListItem.ParentList;
                SPWeb spWeb = spList.ParentWeb;
                SPSite spSite = spWeb.Site;

                Guid siteGuid = spSite.ID;
                Guid webGuid = spWeb.ID;
                string listTitle = spList.Title;
                int listItemId = spListItem.ID;

                ItemUpdate(
                    siteGuid,
                    webGuid,
                    listTitle,
                    listItemId,
                    funcUpdateItem);

                My.Shared.GetSiteAndWeb(siteGuid, webGuid, out spSite, out spWeb);
                spListItem = My.Shared.GetListItem(My.Shared.GetList(spWeb, listTitle), listItemId);
            }

            public static void ItemUpdate(
                Guid siteGuid,
                Guid webGuid,
                string listTitle,
                int listItemId,
                Action<SPListItem> funcUpdateItem
                )
            {
                string exceptionDescription = "";
                Threading.WaitForOtherThreads
                (
                    delegate()
                    {
                        try
		                {
                            bool conflict = false;
                            do
                            {
                                conflict = false;

                                using (SPSite spSite = My.Shared.GetSite(siteGuid))
                                {
                                    using (SPWeb spWeb = My.Shared.GetWeb(spSite, webGuid))
                                    {
                                        SPList spList = My.Shared.GetList(spWeb, listTitle);
                                        exceptionDescription = "spWeb=" + My.Shared.GetWebAbsoluteUrl(spWeb) + Environment.NewLine +
                                            "spList=" + spList.Title;
                                        // Finds the item by enumerating every item in the list and
                                        // comparing IDs, so the cost grows with the list size.
                                        SPListItem spListItem =
                                            spList.Items.Cast<SPListItem>().Where(it => it.ID == listItemId).FirstOrDefault();
                                        if(spListItem == null)
                                        {
                                            // A missing item ends the delegate quietly: nothing is
                                            // updated, no error is raised, and the lock is
                                            // released.
                                            return;
                                        }
                                        // On a save conflict the next pass reopens the list and
                                        // runs the delegate again on a fresh copy of the item, so
                                        // the delegate must give the right result when it runs
                                        // more than once.
                                        funcUpdateItem(spListItem);
                                        try
                                        {
                                            spListItem.Update();
                                        }
                                        catch (SPException exSPException)
                                        {
                                            if
                                            (
                                                Consts.mDebug
                                            )
                                            {
                                                My.Shared.LogOSWriteError(
                                                    "Item update." + Environment.NewLine +
                                                    exceptionDescription,
                                                    exSPException);
                                            }
                                            if (exSPException.Message.ToLower().Contains("save conflict"))
                                            {
                                                conflict = true;
                                            }
                                            else
                                            {
                                                throw exSPException;
                                            }
                                        }
                                    }
                                }
                                if (conflict)
                                {
                                    Thread.Sleep(100);
                                }
                            }
                            while (conflict);
                        }
        		        catch (Exception ex)
                		{
                            My.Shared.LogOSWriteError("Item update." + Environment.NewLine + exceptionDescription, ex);
                            throw;
                		}
                    }
                );
            }

            public static void ItemDelete(SPListItem spListItem)
            {
                ItemsDelete(new SPListItem[] { spListItem });
            }

            public static void ItemDelete(Guid siteGuid, Guid webGuid, string listTitle, int listItemId)
            {
                ItemsDelete(siteGuid, webGuid, listTitle, new int[] { listItemId });
            }

            /// <summary>
            /// An empty array returns before anything is opened. Site, web and list come from the
            /// first element only, so every ID is deleted from that first item's list.
            /// </summary>
            public static void ItemsDelete(SPListItem[] spListItems)
            {
                if (spListItems.Length == 0)
                {
                    return;
                }

                Guid siteGuid = spListItems[0].ParentList.ParentWeb.Site.ID;
                Guid webGuid = spListItems[0].ParentList.ParentWeb.ID;
                string listTitle = spListItems[0].ParentList.Title;

                int[] listItemsIds = spListItems.Select(it => it.ID).ToArray();

                ItemsDelete(
                    siteGuid,
                    webGuid,
                    listTitle,
                    listItemsIds);
            }

            public static void ItemsDelete(
                Guid siteGuid,
                Guid webGuid,
                string listTitle,
                int[] listItemsIds
                )
            {
                string exceptionDescription = "";
                Threading.WaitForOtherThreads
                (
                    delegate()
                    {
                        try
                        {
                            bool conflict = false;
                            do
                            {
                                conflict = false;

                                using (SPSite spSite = My.Shared.GetSite(siteGuid))
                                {
                                    using (SPWeb spWeb = My.Shared.GetWeb(spSite, webGuid))
                                    {
                                        exceptionDescription = "spWeb=" + My.Shared.GetWebAbsoluteUrl(spWeb) + Environment.NewLine +
                                            "listTitle=" + listTitle;
                                    
                                        SPList spList = My.Shared.GetList(spWeb, listTitle);
                                        // The inner join keeps only IDs present in the list, in
                                        // list order. Example: the list holds 3, 5 and 8 and the
                                        // input is 9, 5, which gives 5. The result is written back
                                        // to listItemsIds, so a retry re-filters against the
                                        // current list and skips items an earlier pass already
                                        // deleted.
                                        listItemsIds =
                                            My.Shared.GetListItems(spList).Select(it => it.ID).Join
                                            (
                                                listItemsIds,
                                                it => it,
                                                it2 => it2,
                                                (it, it2) => it
                                            ).ToArray();
                                        // Deletes in groups made by My.Shared.SplitElements with
                                        // size 100, and each group is followed by its own list
                                        // update.
                                        foreach (int[] listItemsIds2 in My.Shared.SplitElements(listItemsIds, 100))
                                        {
                                            Array.ForEach(listItemsIds2, it => spList.Items.DeleteItemById(it));
                                            try
                                            {
                                                spList.Update();
                                            }
                                            catch (SPException exSPException)
                                            {
                                                if
                                                (
                                                    Consts.mDebug
                                                )
                                                {
                                                     My.Shared.LogOSWriteError(
                                                        "Item delete." + Environment.NewLine +
                                                        exceptionDescription,
                                                        exSPException);
                                                }
                                                if (exSPException.Message.ToLower().Contains("save conflict"))
                                                {
                                                    // A conflict does not stop the foreach: later groups
                                                    // are still deleted in this pass, and the whole set
                                                    // is re-filtered and tried again after the pause.
                                                    conflict = true;
                                                }
                                                else
                                                {
                                                    throw exSPException;
                                                }
                                            }
                                        }
                                    }
                                }
                                if (conflict)
                                {
                                    Thread.Sleep(100);
                                }
                            }
                            while (conflict);
                        }
        		        catch (Exception ex)
                		{
                            My.Shared.LogOSWriteError("Item delete." + Environment.NewLine + exceptionDescription, ex);
                            throw;
                		}
                    }
                );
            }
        }
    }
}
