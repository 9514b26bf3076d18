/*
 * Helpers for a SharePoint program that open site collections and webs from GUIDs or a request
 * URL, collect webs across the web applications where the solution is deployed, delete or recreate
 * lists by title, read list items and fields, encrypt and decrypt strings, and write to the
 * Windows event log. Enumeration usually runs from the farm to its deployed web applications, then
 * to their site collections, then to each site collection's webs. Many methods catch exceptions,
 * log them through LogOSWriteError and return null, an empty array or partial results, so callers
 * must check what comes back.
 */
namespace My {
    #line default
    #line hidden
    using System;
    using System.Security.Cryptography;
    using System.Web.UI.WebControls;
    using System.IO;
    using System.Diagnostics;
    using NorraNo;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint;
    using System.Collections.Generic;
    using System.Linq;
    
    public static partial class Shared {
        
        /// <summary>
        /// Wraps each title in a triple with no template name and an empty feature GUID and passes
        /// isAdd as false, so only the delete branch of ListsAddDelete runs and the template fields
        /// are never read.
        /// </summary>
        public static void ListsDelete(SPWeb spWeb, string[] listTitles) {
            ListsAddDelete(spWeb, listTitles.Select(it => new ValuesGroup<string, string, Guid>{mVal1=it, mVal2=null, mVal3=Guid.Empty }).ToArray(), false);
        }
        
        /// <summary>
        /// Each triple is list title, template internal name and feature GUID. Every list whose
        /// title matches exactly is deleted, and when isAdd is set a new list is created from the
        /// matching template. Each triple has its own try block, so one failure is logged and the
        /// loop goes on with the next title.
        /// </summary>
        private static void ListsAddDelete(SPWeb spWeb, ValuesGroup<string, string, Guid>[] pairsListTitleListTemplateNameFeatureGuid, bool isAdd) {
            for (int i = 0; (i < pairsListTitleListTemplateNameFeatureGuid.Length); i = (i + 1)) {
                {
                    var __pair = pairsListTitleListTemplateNameFeatureGuid[i];
                    string listTitle = __pair.mVal1;
                    string listTemplateName = __pair.mVal2;
                    Guid featureTemplateGuid = __pair.mVal3;
                    try {
                        // delete (if exists)
                        Array.ForEach((from SPList it in spWeb.Lists select it).Where(it => (it.Title == listTitle)).ToArray(), spList => spWeb.Lists.Delete(spList.ID));
                        // Commits the deletion before a list with the same title may be added in
                        // the next step.
                        spWeb.Update();
                        if (isAdd) {
                            // add
                            SPListTemplate spListTemplate = GetListTemplate(spWeb, listTemplateName, featureTemplateGuid);
                            // A missing template is logged without an exception, and the old list
                            // stays deleted.
                            if ((spListTemplate == null)) {
                                LogOSWriteError(("Can\'t find list template with name \"" 
                                                + (listTemplateName + "\""))
                                                , spWeb, null);
                            }
                            else {
                                // The new list gets an empty description.
                                spWeb.Lists.Add(listTitle, "", spListTemplate);
                                spWeb.Update();
                            }
                        }
                    }
                    catch (Exception exception) {
                        // The message names both title and template so the failing entry can be
                        // found in the log.
                        LogOSWriteError((("Can\'t recreate list." + Environment.NewLine)
                                        + ("listTitle=" + (listTitle + (Environment.NewLine + ("listTemplateName=" + listTemplateName)))))
                                        , spWeb, exception);
                    }
                }
            }
        }
        
        /// <summary>
        /// Both the internal name and the feature id must match. SingleOrDefault returns null when
        /// nothing matches and throws when more than one template matches; inside ListsAddDelete
        /// that throw is caught and logged.
        /// </summary>
        public static SPListTemplate GetListTemplate(SPWeb spWeb, string templateName, Guid featureTemplateGuid) {
            return (from SPListTemplate it in spWeb.ListTemplates
                    where ((it.InternalName == templateName) 
                                && (it.FeatureId == featureTemplateGuid))
                    select it).SingleOrDefault();
        }
        
        // Get site and web objects
        public static void GetSiteAndWeb(Guid siteGuid, System.Nullable<Guid> webGuid, out SPSite spSite, out SPWeb spWeb) {
            // Delegates with a null user token.
            GetSiteAndWeb(siteGuid, webGuid, null, out spSite, out spWeb);
        }
        
        /// <summary>
        /// Both out values start as null. If the site can't be opened, both stay null. If only the
        /// web fails, the site stays open and the web is null, so the caller still owns and must
        /// dispose the site.
        /// </summary>
        public static void GetSiteAndWeb(Guid siteGuid, System.Nullable<Guid> webGuid, SPUserToken spUserToken, out SPSite spSite, out SPWeb spWeb) {
            spSite = null;
            spWeb = null;
            try {
                spSite = GetSite(siteGuid, spUserToken);
            }
            catch (Exception exception) {
                // Logged with an empty message, so only the exception describes the failure.
                LogOSWriteError("", exception);
                spSite = null;
                return;
            }
            try {
                spWeb = GetWeb(spSite, webGuid);
                // Lets code using this web write changes without the request validation SharePoint
                // otherwise applies to updates.
                spWeb.AllowUnsafeUpdates = true;
            }
            catch (Exception exception) {
                LogOSWriteError("", exception);
                spWeb = null;
            }
        }
        
        /// <summary>
        /// Finds the web whose relative URL best prefixes the request path. The URL is lowercased,
        /// the server part is stripped, every web of the site collection is opened and filtered by
        /// prefix, and the best match is returned. In query syntax the second orderby is the
        /// primary sort and the stable sort keeps slash count as the tie-breaker. So when webs "/x"
        /// and "/x/y" both prefix the path, "/x/y" is longer and wins.
        /// </summary>
        public static void GetSiteAndWeb(string requestUrl, out SPSite spSite, out SPWeb spWeb) {
            string requestUrlLower = requestUrl.ToLower();
            spSite = GetSite(requestUrl);
            string requestUrlLowerWithoutSiteUrl = GetRelativeUrlFromAbsoluteUrl(requestUrlLower, GetServerUrl(requestUrlLower));
            SPWeb[] spWebs = GetWebsOfSitesNoCheck(new SPSite[] {
                            spSite}) ?? new SPWeb[0];
            spWeb = (from it in spWebs
                    select new{
                        // Both sides are lowercased so the prefix test ignores case.
                        it, webUrlLower = GetWebRelativeUrl(it).ToLower()} into it2
                    where requestUrlLowerWithoutSiteUrl.StartsWith(it2.webUrlLower)
                    orderby (from it3 in it2.webUrlLower
                                where (it3 == '/')
                                select it3).Count() descending
                    orderby it2.webUrlLower.Length descending
                    select it2.it).FirstOrDefault();
            // Disposes every opened web except the returned one; when no web matched, all of them
            // are disposed.
            DisposeObjects(spWebs.Except(new[] { spWeb }).ToArray());
        }
        
        public static SPSolution GetCurrentSolution(SPFarm spFarm) {
            // Looks the solution up by the id in Consts.mApplicationSolutionId through the
            // persisted-object collection's Guid indexer.
            return ((SPPersistedObjectCollection<SPSolution>)(spFarm.Solutions))[Consts.mApplicationSolutionId];
        }
        
        public static SPWebApplication[] GetWebApplicationsWhereDeployedSolution(SPFarm spFarm) {
            // Only web applications where that solution is deployed are returned.
            return (from SPWebApplication it in GetCurrentSolution(spFarm).DeployedWebApplications
                    select it).ToArray();
        }
        
        public static SPSite[] GetSitesOfWebApplications(SPWebApplication[] spWebApplications) {
            // Each site collection of each web application is materialized first, then disposed by
            // the using block after GetSite(it.ID) reopens it. The returned sites are therefore
            // new instances that the caller must dispose.
            return (from sites in
                        from webApplication in spWebApplications
                        select (from SPSite site in webApplication.Sites
                                select site).ToArray()
                    from it in sites
                    select it).Select(it => { using (it) return GetSite(it.ID); }).ToArray();
        }
        
        public static SPWeb[] GetWebsOfSitesNoCheck(SPSite[] spSites) {
            // Opens every web of every given site collection into one flat array. Any exception
            // discards all results, logs the site list and returns null, not a partial array.
            try {
                return (from webs in spSites.Select(spSite => from SPWeb web in spSite.AllWebs
                                    select web)
                        from it in webs
                        select it).ToArray();
            }
            catch (Exception exception) {
                LogOSWriteError(("Get webs of site \"" 
                                + (ArrayToString(spSites.Select(it => ToString(it)).ToArray(), "\", \"") + "\"."))
                                , exception);
            }
            return null;
        }
        
        /// <summary>
        /// Per site collection, runs elevated to read each web's URL and ID, disposes the elevated
        /// objects, then reopens each web by ID through the caller's own spSite. Sites that fail as
        /// a whole, or that have any web that fails, go into exceptions. Webs that did open are
        /// still returned.
        /// </summary>
        public static SPWeb[] GetWebsOfSites(SPSite[] spSites, out SPSite[] exceptions) {
            List<SPSite> exceptionsList = new List<SPSite>();
            SPWeb[] result = (from webs in spSites.Select(spSite => {
                            // Only the ID crosses into the elevated delegate, because objects
                            // opened outside it don't carry the elevated rights; the delegate
                            // opens its own copy of the site.
                            Guid siteGuid = spSite.ID;
                            ValuesGroup<string, Guid>[] webUrlGuids = null;
                            Exception exceptionSite = null;
                            List<SPWeb> spWebsList = new List<SPWeb>();
                            try {
                                SPSecurity.RunWithElevatedPrivileges(() => {
                                    try {
                                        SPSite elevatedSite = GetSite(siteGuid);
                                        SPWeb[] spWebs = ((from SPWeb it in elevatedSite.AllWebs
                                                    select it)).ToArray();
                                        webUrlGuids = spWebs.Select(it => new ValuesGroup<string, Guid>{mVal1=it.Url, mVal2=it.ID }).ToArray();
                                        // Only plain URL and GUID values leave the elevated block,
                                        // so its site and webs are disposed here.
                                        DisposeSiteAndWebs(elevatedSite, spWebs);
                                    }
                                    catch (Exception exception) {
                                        webUrlGuids = null;
                                        exceptionSite = exception;
                                    }
                                });
                            }
                            catch (Exception exception) {
                                // Catches failures of RunWithElevatedPrivileges itself, which the
                                // inner handler can't see.
                                webUrlGuids = null;
                                exceptionSite = exception;
                            }
                            if ((exceptionSite != null)) {
                                LogOSWriteError(("Can\'t get sites of site collection \"" 
                                                + (spSite.Url + "\"."))
                                                , exceptionSite);
                                exceptionsList.Add(spSite); // add site to exceptions list
                            }
                            else {
                                // process each site
                                {
                                    bool hasExceptions = false;
                                    if ((exceptionSite == null)) {
                                        // Each web is opened separately, so one failure loses only
                                        // that web.
                                        Array.ForEach(webUrlGuids, webUrlGuid => {
                                                    try {
                                                        SPWeb spWeb = GetWeb(spSite, webUrlGuid.mVal2);
                                                        spWebsList.Add(spWeb);
                                                    }
                                                    catch (Exception exception) {
                                                        hasExceptions = true;
                                                        LogOSWriteError(("Can\'t get site \"" 
                                                                        + (webUrlGuid.mVal1 + ("\" of site collection \"" 
                                                                        + (spSite.Url + "\".")))), exception);
                                                    }
                                                });
                                    }
                                    if (hasExceptions) {
                                        exceptionsList.Add(spSite); // add site to exceptions list
                                    }
                                }
                            }
                            // Returns the webs collected so far, even when some webs of this site
                            // failed.
                            return spWebsList.ToArray();
                        })
                        from it in webs
                        select it).ToArray();
            exceptions = exceptionsList.ToArray();
            return result;
        }
        
        // Encode
        private static byte[] EncryptSimmetric(SymmetricAlgorithm symmetricAlgorithm, string plainText) {
            // Null or empty input gives a zero-length array without touching the algorithm;
            // DecryptSimmetric maps a zero-length array back to "", so both null and "" round-trip
            // to "".
            if (string.IsNullOrEmpty(plainText)) {
                return new byte[] {
                };
            }
            byte[] cipherText = null;
            ICryptoTransform encryptor = symmetricAlgorithm.CreateEncryptor();
            using (MemoryStream msEncrypt = new MemoryStream()) {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write)) {
                    // Disposing the writer also closes the CryptoStream, which writes the final
                    // padded block. The array is therefore read after this block, and
                    // MemoryStream.ToArray still works on the closed stream.
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt)) {
                        swEncrypt.Write(plainText);
                    }
                    cipherText = msEncrypt.ToArray();
                }
            }
            return cipherText;
        }
        // Decode
        private static string DecryptSimmetric(SymmetricAlgorithm symmetricAlgorithm, byte[] cipherText) {
            // Matches the encrypt side, where empty input becomes a zero-length array.
            if ((cipherText.Length == 0)) {
                return "";
            }
            string plainText = null;
            ICryptoTransform decryptor = symmetricAlgorithm.CreateDecryptor();
            using (MemoryStream msDecrypt = new MemoryStream(cipherText)) {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read)) {
                    // StreamReader and the encrypt side's StreamWriter both default to UTF-8, so
                    // text round-trips.
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt)) {
                        plainText = srDecrypt.ReadToEnd();
                    }
                }
            }
            return plainText;
        }
        
        // Other
        public static string GetTextForHtmlElement(string text) {
            // Angle brackets are replaced before newlines, so the inserted <br/> tags aren't
            // escaped. Only Environment.NewLine sequences are converted, so a lone "\n" on Windows
            // stays as it is.
            return text.Replace("<", "&lt").Replace(">", "&gt").Replace(Environment.NewLine, "<br/>");
        }
        
        public static void SetPasswordTextBoxText(TextBox textBox, string value) {
            textBox.Text = value;
            // A password-mode TextBox doesn't render its Text, so the value attribute is set too
            // so the value appears in the page.
            textBox.Attributes["value"] = value;
        }
        
        public static T[][] SplitElements<T>(T[] elements, int blockSizeParam) {
            // A non-positive block size means one block holding everything; for an empty array it
            // becomes 1 so the division below is valid.
            int blockSize = (blockSizeParam <= 0) ? Math.Max(elements.Length, 1) : blockSizeParam;
            decimal totalBlocksDiv = (decimal)elements.Length / (decimal)blockSize;
            // Rounds the block count up. With 7 elements and block size 3, 7/3 = 2.33…, which
            // isn't whole, so count is 3 and the blocks hold 3, 3 and 1 elements. Empty input
            // gives count 0 and an empty result.
            int count = (Math.Truncate(totalBlocksDiv) == totalBlocksDiv) ? (int)totalBlocksDiv : ((int)totalBlocksDiv) + 1;
            // The object array only supplies the indices 0 to count-1.
            return (from ind in new object[count].Select((it, index) => index)
                    select elements.Skip((ind * blockSize)).Take(blockSize).ToArray()).ToArray();
        }

        // Items
        public static SPListItem[] GetListItems(SPList spList) {
            if ((spList == null)) {
                return new SPListItem[] {
                };
            }
            // Folders come first and then items, with no removal of duplicates.
            return (from SPListItem it in spList.Folders
                    select it).Concat(from SPListItem it in spList.Items
                        select it).ToArray();
        }
        
        /// <summary>
        /// Builds one query per entry in spQueriesParam (null entries become empty queries) plus
        /// the view's query, or one empty query when there are none. Each query runs against the
        /// list root and every selected folder. Invalid entries are dropped, results are
        /// intersected by ID across queries, and folders are removed unless withFolders is set.
        /// </summary>
        public static SPListItem[] GetListItems(SPList spList, SPView spView, SPQuery[] spQueriesParam, System.Func<SPFolder, bool> funcFolderSelector, bool withFolders) {
            if ((spList == null)) {
                return new SPListItem[] {
                };
            }
            // spQueries
            SPQuery[] spQueries = (spQueriesParam ?? new SPQuery[] {
                        }).Select(it => it ?? new SPQuery()).ToArray()
                    .Concat(((spView == null) ? new SPQuery[] {
                            } : new SPQuery[] {
                                    new SPQuery{Query=spView.Query}})).ToArray();
            if ((spQueries.Length == 0)) {
                spQueries = new SPQuery[] {
                        new SPQuery()};
            }
            // funcFolderSelector
            if ((funcFolderSelector == null)) {
                funcFolderSelector = it => true;
            }
            // select folders
            List<SPFolder> foldersList = new List<SPFolder>();
            // The null entry stands for the list root, because an SPQuery with a null Folder
            // queries the root. A custom selector therefore receives null once and must handle it.
            foldersList.Add(null);
            for (int i = 0; (i < spList.Folders.Count); i = (i + 1)) {
                foldersList.Add(spList.Folders[i].Folder);
            }
            SPFolder[] folders = ((from SPFolder it in foldersList
                        where funcFolderSelector(it)
                        select it).ToArray());
            // select list items
            SPListItem[][] items = ((from SPQuery spQuery in spQueries
                        select new{spQuery, itemsFromQuery = (from folderItems in (from SPFolder folder in folders
                                        select (from SPListItem listItem in spList.GetItems(new SPQuery{Query=spQuery.Query, Folder=folder})
                                        select listItem).ToArray())
                                    from it in folderItems
                                    select it).ToArray().Where(it => (it.FileSystemObjectType != 
                                                SPFileSystemObjectType.Invalid)).ToArray()}).Select(a => a.itemsFromQuery).ToArray());
            // Safe because spQueries always holds at least one query.
            SPListItem[] result = items[0];
            for (int i = 1; (i < items.Length); i = (i + 1)) {
                SPListItem[] iItems = items[i];
                // keep items returned by every query
                result = ((from it1 in iItems
                            join it2 in result on it1.ID equals it2.ID
                            select it1).ToArray());
            }
            // filter non folders (if have rows with no File system object type set)
            if ((withFolders == false)) {
                // Removes entries typed as folders, including folders returned by the queries
                // themselves.
                result = ((from it in result
                            where (it.FileSystemObjectType != SPFileSystemObjectType.Folder)
                            select it).ToArray());
            }
            return result;
        }
        
        /// <summary>
        /// An ID of zero or less returns null without a lookup or a log entry. Otherwise Items is
        /// searched first and then Folders; a successful folder lookup replaces the first result,
        /// and a failed one leaves it. An error is logged only when some lookup threw and nothing
        /// was found.
        /// </summary>
        public static SPListItem GetListItem(SPList spList, int spListItemId) {
            if ((spList == null)) {
                return null;
            }
            SPListItem result = null;
            Exception exception = null;
            try {
                result = ((spListItemId > 0) ? spList.Items.GetItemById(spListItemId) : null);
            }
            catch (Exception ex) {
                exception = ex;
            }
            try {
                result = ((spListItemId > 0) ? spList.Folders.GetItemById(spListItemId) : null);
            }
            catch (Exception ex) {
                exception = ex;
            }
            if (((exception != null) 
                        && (result == null))) {
                LogOSWriteError("GetListItem", exception);
            }
            return result;
        }
        
        /// <summary>
        /// Loads all folders and items of the list and returns the first one the selector accepts.
        /// A null list gives null, and an exception from the selector is logged and also gives
        /// null.
        /// </summary>
        public static SPListItem GetListItem(SPList spList, System.Func<SPListItem, bool> selector) {
            SPListItem result;
            result = null;
            try {
                SPListItem[] spListItems = GetListItems(spList);
                result = ((from it in spListItems
                            where selector(it)
                            select it).FirstOrDefault());
            }
            catch (Exception exception) {
                LogOSWriteError("GetListItem", exception);
            }
            return result;
        }
        
        // Fields
        public static SPField[] GetListFields(SPList spList) {
            // Any failure, including a null list, is logged and gives an empty array instead of an
            // exception.
            try {
                return (from SPField it in spList.Fields
                        select it).ToArray();
            }
            catch (Exception exception) {
                LogOSWriteError((("GetListFields." 
                                + (Environment.NewLine 
                                + ("spList=" + spList)))), exception);
            }
            return new SPField[] {
                    };
        }
        
        public static void LogOSRegisterSource() {
            try {
                // Creates the fixed event source in the Application log when it doesn't exist.
                // This runs elevated because creating an event source needs administrative rights,
                // and every failure is swallowed so startup isn't stopped.
                SPSecurity.RunWithElevatedPrivileges(() => {
                            try {
                                if (!System.Diagnostics.EventLog.SourceExists("HarePoint Workflow Scheduler")) {
                                    System.Diagnostics.EventLog.CreateEventSource("HarePoint Workflow Scheduler", "Application");
                                }
                            }
                            catch {
                            }
                        });
            }
            catch {
            }
        }
        
        public static void LogOSWriteInformation(string message, SPWebApplication spWebApplication) {
            // Appends the web application's URL, or "null", on a new line below the message.
            LogOSWriteInformation(message, ("spSite=" 
                            + ((spWebApplication != null) ? GetWebApplicationUrl(spWebApplication) : "null")));
        }
        
        public static void LogOSWriteInformation(string message, SPSite spSite) {
            LogOSWriteInformation(message, ("spSite=" 
                            + ((spSite != null) ? GetSiteAbsoluteUrl(spSite) : "null")));
        }
        
        public static void LogOSWriteInformation(string message, SPWeb spWeb) {
            LogOSWriteInformation(message, ("spWeb=" 
                            + ((spWeb != null) ? GetWebAbsoluteUrl(spWeb) : "null")));
        }
        
        private static void LogOSWriteInformation(string message, string url) {
            try {
                // Swallows all exceptions so logging never fails the caller.
                LogOSWriteInformation(message + Environment.NewLine + url);
            }
            catch {
            }
        }
        
        // make calling public method LogOSWrite with parameters (... System.Diagnostics.EventLogEntryType.Information)
        public static void LogOSWriteInformation(string message) {
            // Failures to write the entry are swallowed as well.
            try {
                LogOSWrite(message, EventLogEntryType.Information);
            }
            catch {
            }
        }
        
        public static void LogOSWriteError(string message, SPWebApplication spWebApplication, Exception exception) {
            // Formats the web application's URL, or "null", as the context string for the
            // three-argument overload that takes the exception.
            LogOSWriteError(message, ("spSite=" 
                            + ((spWebApplication != null) ? GetWebApplicationUrl(spWebApplication) : "null")), exception);
        }
        
        public static void LogOSWriteError(string message, SPSite spSite, Exception exception) {
            // Same pattern for a site collection, using its absolute URL.
            LogOSWriteError(message, ("spSite=" 
                            + ((spSite != null) ? GetSiteAbsoluteUrl(spSite) : "null")), exception);
        }
    }
}
