/*
 * Static helpers on the Shared partial class, most of which turn values into delimited strings for
 * list fields and properties and read them back. Each Convert pair is built as an inverse, nesting
 * GetDelimiter(1), (2) and (3) from the outer level to the inner, so the formats depend on those
 * levels staying distinct. Readers mostly fall back to null, empty or default values on malformed
 * text, though Base64 decoding and duplicate dictionary keys still throw. The rest builds
 * SharePoint URLs, reads installer options from property bags, sleeps or waits on threads, adds
 * list fields from XML, finds task lists and items, switches a task item's content type under
 * elevation, and finds or deletes timer jobs.
 */
using System;
using System.Xml;
using System.Linq;
using System.Text;
using System.Web;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Threading;
using System.Net.Mail;
using Microsoft.SharePoint.Workflow;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace My
{
    public static partial class Shared
    {
        public static string GetWorkflowStatusUrlAbsolute(SPWorkflow spWorkflow)
        {
            // Produces web URL + "/_layouts/WrkStat.aspx?" + optional "List={GUID}&" +
            // "WorkflowInstanceID={GUID}"; the "B" format wraps each GUID in braces and ToUpper
            // makes its hex uppercase. The List part is omitted when the workflow has no parent
            // list.
            return GetWebAbsoluteUrl(spWorkflow.ParentWeb) + "/" + GetLayoutsFolderRealtivePath() + "/WrkStat.aspx?" + (spWorkflow.ParentList == null ? "" : "List=" + spWorkflow.ParentList.ID.ToString("B").ToUpper() + "&") + "WorkflowInstanceID=" + spWorkflow.InstanceId.ToString("B").ToUpper();
        }
        public static bool InstallerIsFullRemove(SPPropertyBag properties)
        {
            var keyName = Consts.mInstallerFullRemovingKeyName.ToLower();
            var keyValue = Consts.mInstallerFullRemovingKeyValue.ToLower();
            // The match is case-insensitive on both sides: keys are lowercased before comparison,
            // and the indexer is given the lowercased name, which StringDictionary accepts because
            // it stores its keys in lowercase.
            return ((StringDictionary) properties).Keys.Cast<string>().Select(it => it.ToLower()).Contains(keyName) && ((StringDictionary) properties)[keyName].ToLower() == keyValue;
        }
        public static InstallerActionKeyValue InstallerOption(SPPropertyBag scopeProperties)
        {
            var keyName = Consts.mInstallerActionKeyName.ToLower();
            // Keys are not lowercased here; the lowercased name still matches because
            // StringDictionary keeps its keys in lowercase.
            if (!((StringDictionary) scopeProperties).Keys.Cast<string>().Contains(keyName)) return InstallerActionKeyValue.Undefined;
            var installerAction = TryParse<InstallerActionKeyValue>(ToString(((StringDictionary) scopeProperties)[keyName]));
            // A missing key and a value that does not parse both yield Undefined, so callers
            // cannot tell the two cases apart.
            return installerAction == null ? InstallerActionKeyValue.Undefined : installerAction.Value;
        }
        public static string GetLayoutsFolderRealtivePath()
        {
            return GetLayoutsOrControlsFolderRealtivePath("_layouts");
        }
        public static string GetControlsFolderRealtivePath()
        {
            return GetLayoutsOrControlsFolderRealtivePath("_controltemplates");
        }
        private static string GetLayoutsOrControlsFolderRealtivePath(string folderName)
        {
            // The folder name is returned unchanged, with no leading or trailing slash, so
            // "_layouts" and "_controltemplates" are joined with "/" by callers such as
            // GetWorkflowStatusUrlAbsolute.
            return folderName ?? "";
        }
        public static void TimerSleep(int interval)
        {
            TimerSleep(interval, null);
        }
        public static void TimerSleep(int interval, Func<bool> funcPrematureExit)
        {
            // До 100 мс, или не задан выход.
            if (interval < 100 || funcPrematureExit == null)
            {
                Thread.Sleep(interval);
                return;
            }
            int cycleInterval = 100;
            // The wait is cut into 100 ms slices, and the exit check runs before each slice, so an
            // exit is noticed within about 100 ms. For example, 350 ms gives 3 slices plus a final
            // 50 ms remainder.
            int cycleCount = interval / cycleInterval;
            // Цикл по циклам.
            for (int cycleNumber = 0; cycleNumber < cycleCount; cycleNumber++)
            {
                if (funcPrematureExit())
                {
                    return;
                }
                Thread.Sleep(cycleInterval);
            }
            // The remainder is slept without a final exit check, so it runs even when the check
            // would now return true.
            Thread.Sleep(interval % cycleInterval);
        }
        public static string ListFieldAdd(SPFieldCollection spFieldCollection, string name, string displayName, bool Required, string strFieldType)
        {
            return ListFieldAdd(spFieldCollection, name, displayName, Required, strFieldType, new Dictionary<string, string>() { });
        }
        public static string ListFieldAdd(SPFieldCollection spFieldCollection, string name, string displayName, bool Required, string strFieldType, string group)
        {
            return ListFieldAdd(spFieldCollection, name, displayName, Required, strFieldType, new Dictionary<string,string>() { { "Group", group } });
        }
        public static string ListFieldAdd(SPFieldCollection spFieldCollection, string name, string displayName, bool Required, string strFieldType, Dictionary<string, string> additionalProperties)
        {
            // The caller's dictionary is changed in place, not copied; the fixed keys below
            // overwrite any entries of the same name that it already held.
            var properties = additionalProperties;
            properties["DisplayName"] = displayName;
            properties["Type"] = strFieldType;
            // Gives "TRUE" or "FALSE"; Name, StaticName and InternalName all get the same value.
            properties["Required"] = Required.ToString().ToUpper();
            properties["Name"] = name;
            properties["StaticName"] = name;
            properties["InternalName"] = name;
            var xmlElement = new XmlDocument().CreateElement("Field");
            // SetAttribute escapes attribute values, so names containing quotes or ampersands
            // still give valid Field XML.
            Array.ForEach(properties.ToArray(), it => xmlElement.SetAttribute(it.Key, it.Value));
            return spFieldCollection.AddFieldAsXml(xmlElement.OuterXml);
        }
        public static string StringFormat(string sourceString, params string[] replaces)
        {
            // Each value is paired with its placeholder "{index}", so ("{0} {1}", "a", "b")
            // becomes [["{0}","a"],["{1}","b"]].
            return StringFormat(sourceString, replaces.Select((it, ind) => new[] { "{" + ind.ToString() + "}", it }).ToArray());
        }
        /// <summary>
        /// Unlike string.Format, placeholders with no value are left as they are and braces need no
        /// escaping. Replacements run in order, so text inserted earlier can be replaced again:
        /// ("{0} {1}", "{1}", "x") gives "{1} {1}" and then "x x".
        /// </summary>
        public static string StringFormat(string sourceString, string[][] replaces)
        {
            string resultString = sourceString;
            for (int replaceNumber = 0; replaceNumber < replaces.Length; replaceNumber++)
            {
                resultString = resultString.Replace(replaces[replaceNumber][0], replaces[replaceNumber][1]);
            }
            return resultString;
        }
        #region thread
        public static void WaitForThread(Thread thread)
        {
            WaitForThread(thread, null);
        }
        public static void WaitForThread(Thread thread, int? waitInterval)
        {
            // A null or finished thread returns at once; a null interval waits with no time limit,
            // and the bool returned by the timed Join is discarded.
            if (thread == null || !thread.IsAlive) return;
            if (!waitInterval.HasValue)
                thread.Join();
            else
                thread.Join(waitInterval.Value);
        }
        public static void TerminateThread(Thread thread)
        {
            // Abort is only sent to a live thread; null and finished threads are ignored.
            if (thread == null || !thread.IsAlive) return;
            thread.Abort();
        }

        #endregion
        #region 0. convert

        public static string ConvertToScheduleDateTimes(string[] dateScheduleStrings)
        {
            return ArrayToString(dateScheduleStrings, GetDelimiter(1));
        }

        public static string[] ConvertFromScheduleDateTimes(string spListItemFieldTimes)
        {
            // StringSplitOptions.None keeps empty entries, so an empty input gives one empty
            // string rather than an empty array.
            return spListItemFieldTimes.Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
        }

        public static string ConvertFromSelectedItems(ListItemsType listItemsType, int? selectedListItemId, string camlQuery)
        {
            // The format is "type" + d1 + "id" + d1 + "Base64 of the CAML query". A null query is
            // encoded as an empty string, so ConvertToSelectedItems returns "" for it, not null.
            return listItemsType + GetDelimiter(1) + ToString(selectedListItemId) + GetDelimiter(1) + ConvertToBase64(camlQuery ?? "");
        }
        public static void ConvertToSelectedItems(string spListItemSelectedItems, out ListItemsType listItemsType, out int? selectedListItemId, out string camlQuery)
        {
            var values = spListItemSelectedItems.Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
            // Anything other than exactly three parts resets all outputs to Undefined or null.
            if (values.Length != 3)
            {
                listItemsType = ListItemsType.Undefined;
                selectedListItemId = null;
                camlQuery = null;
            }
            else
            {
                var parsedListItemsType = TryParse<ListItemsType>(values[0]);
                // A type name that does not parse falls back to CamlQuery, not Undefined; an id
                // that does not parse stays null. The third part must be valid Base64, because
                // ConvertFromBase64 throws on invalid input.
                listItemsType = parsedListItemsType == null ? ListItemsType.CamlQuery : parsedListItemsType.Value;
                selectedListItemId = TryParse<int>(values[1]);
                camlQuery = ConvertFromBase64(values[2]);
            }
        }

        public static string ConvertFromBase64(string base64String)
        {
            // UTF-8 is used in both directions, so any string round-trips through ConvertToBase64
            // and back; invalid Base64 throws a FormatException.
            var bytes = Convert.FromBase64String(base64String);
            return Encoding.UTF8.GetString(bytes);
        }
        public static string ConvertToBase64(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(bytes);
        }

        public static string ConvertToDateScheduleString(DateTime dateTime, bool isLastDay)
        {
            // Stored as "ticks" + d2 + "True" or "False"; the DateTime Kind is not kept, and
            // values read back have Kind Unspecified.
            return dateTime.Ticks + GetDelimiter(2) + isLastDay;
        }
        public static void ConvertFromDateScheduleString(string dateScheduleString, out DateTime? dateTime, out bool? isLastDay)
        {
            dateTime = null;
            isLastDay = null;
            string[] parts = dateScheduleString.Split(new[] { GetDelimiter(2) }, StringSplitOptions.None);
            if (parts.Length != 2)
                return;
            var ticks = TryParse<long>(parts[0]);
            bool isLastDayValue;
            var isLastDayParsed = Boolean.TryParse(parts[1], out isLastDayValue);
            // Both outputs stay null unless there are exactly two parts and both parse;
            // Boolean.TryParse ignores the case of "true" and "false".
            if (ticks == null || !isLastDayParsed)
            {
                return;
            }
            dateTime = new DateTime(ticks.Value);
            isLastDay = isLastDayValue;
        }

        public static DateTime?[] ConvertFromDateTimesLastRun(string spListItemLastRunValue)
        {
            string[] tmp = spListItemLastRunValue.Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
            // Each entry is parsed on its own: text that is not a long, including the empty
            // entries written for null, becomes null. The array therefore keeps the same length
            // and positions as the one written by ConvertToDateTimesLastRun.
            return tmp.Select(it => new { s = it, tryDate = new Func<DateTime?>(() => { long tmp1; var tmp2 = long.TryParse(it, out tmp1); if (!tmp2) return null; return new DateTime(tmp1); })() }).Select(it => it.tryDate).ToArray();
        }
        public static string ConvertToDateTimesLastRun(DateTime?[] dateTimes)
        {
            // A null date is written as an empty entry, so [t, null] becomes "t" + d1 + "" and
            // reads back as [date, null].
            return
                ArrayToString(
                    dateTimes.Select(it => it != null ? it.Value.Ticks.ToString() : "").ToArray(),
                    GetDelimiter(1));
        }

        public static int ConvertFromCaretPositionJava(string text, int javaCaretPosition)
        {
            // Java positions count CR LF as one character. The loop advances through the text,
            // counting every character except '\r', until the count reaches the Java position or
            // the text ends. For "a\r\nb" and position 2 it passes 'a', '\r' and '\n' and returns
            // 3.
            int currentCaretPosition = 0;
            int calculatedCaretPosition = 0;
            while (calculatedCaretPosition < javaCaretPosition && currentCaretPosition < text.Length)
            {
                calculatedCaretPosition += text[currentCaretPosition] == '\r' ? 0 : 1;
                currentCaretPosition++;
            }
            return currentCaretPosition;
        }
        public static int ConvertToCaretPositionJava(string text, int caretPosition)
        {
            // The inverse subtracts the '\r' characters that come before the position, so
            // ("a\r\nb", 3) gives 3 - 1 = 2. caretPosition must lie within 0..text.Length for
            // Substring to succeed.
            return caretPosition - text.Substring(0, caretPosition).Where(it => it == '\r').Count();
        }

        public static string ConvertFromSiteUrls(string[] siteUrls)
        {
            // Distinct removes exact, case-sensitive duplicates and keeps the first occurrence in
            // order.
            return ArrayToString(siteUrls.Distinct().ToArray(), GetDelimiter(1));
        }
        public static string[] ConvertToSiteUrls(string propertyValueSiteUrls)
        {
            return propertyValueSiteUrls.Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
        }
        public static string[] ConvertXmlAccountsInfoToAccountIds(string xmlPersons)
        {
            try
            {
                var xmlDocument = new XmlDocument();
                // The fragment is wrapped in a root element that declares the pc prefix, so a bare
                // sequence of pc:Person elements can be parsed as one document.
                xmlDocument.LoadXml("<tmp xmlns:pc=\"http://schemas.microsoft.com/office/infopath/2007/PartnerControls\">" + xmlPersons + "</tmp>");
                // For each child of the root, the first child literally named "pc:AccountId"
                // supplies the id; entries without one are skipped. Matching is by qualified name,
                // so the data must use the pc prefix.
                return xmlDocument.ChildNodes[0].ChildNodes.Cast<XmlNode>().Select(it => new { xmlNodePerson = it, xmlNodeAccountId = it.ChildNodes.Cast<XmlNode>().Where(it2 => it2.Name == "pc:AccountId").FirstOrDefault() }).Where(a => a.xmlNodeAccountId != null).Select(a => a.xmlNodeAccountId.InnerText).ToArray();
            }
            catch (Exception ex)
            {
                // Any parse error is logged together with the input and turns into an empty array,
                // never an exception.
                LogOSWriteError("xmlPersons=" + xmlPersons, ex);
                return new string[] { };
            }
        }
        public static string ConvertAccountEntitiesToXmlAccountsInfo(PickerEntity[] accounts)
        {
            // Builds the pc:Person fragment that ConvertXmlAccountsInfoToAccountIds reads, with no
            // namespace declaration, from DisplayText, EntityData "AccountName" and EntityData
            // "PrincipalType". SecurityElement.Escape keeps characters such as '<' and '&' in the
            // values from breaking the XML.
            return ArrayToString(
                accounts
                    .Select(pickerEntity =>
                        new
                        {
                            pickerEntity = pickerEntity,
                            displayName = pickerEntity.DisplayText
                        })
                    .Select(e =>
                        new
                        {
                            entity = e,
                            name = ToString(e.pickerEntity.EntityData["AccountName"])
                        })
                    .Select(e =>
                        new
                        {
                            account = e,
                            principalType = ToString(e.entity.pickerEntity.EntityData["PrincipalType"])
                        })
                    .Select(e =>
                        "<pc:Person>" +
                            "<pc:DisplayName>" + System.Security.SecurityElement.Escape(e.account.entity.displayName) + "</pc:DisplayName>" +
                            "<pc:AccountId>" + System.Security.SecurityElement.Escape(e.account.name) + "</pc:AccountId>" +
                            "<pc:AccountType>" + System.Security.SecurityElement.Escape(e.principalType) + "</pc:AccountType>" +
                        "</pc:Person>"
                        ).ToArray(), "");
        }

        public static string ConvertInstalledProductNamesToStringValue(string[] productNames)
        {
            return ArrayToString(productNames, GetDelimiter(1));
        }
        public static string[] ConvertStringValueToInstalledProductNames(string stringValue)
        {
            // RemoveEmptyEntries makes an empty string produce an empty array, unlike the other
            // readers in this file.
            return stringValue.Split(new[] { GetDelimiter(1) }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string ConvertGuidsToStringValue(Guid[] guids)
        {
            return ArrayToString(guids.Select(it => ToString(it)).ToArray(), GetDelimiter(1));
        }
        public static Guid[] ConvertStringValueToGuids(string stringValue)
        {
            string[] tmp = stringValue.Split(new[] { GetDelimiter(1) }, StringSplitOptions.RemoveEmptyEntries);
            // Entries that are not valid GUIDs are dropped silently, so the result can be shorter
            // than the number of stored entries.
            return tmp.Select(it => new { s = it, tmp = TryParse<Guid>(it) }).Where(a => a.tmp != null).Select(a => a.tmp.Value).ToArray();
        }

        public static string ConvertWorkflowParamValuesToString(Dictionary<string, ValuesGroup<string, string>> workflowParamValues)
        {
            // Each entry is written as key + d2 + value, where the value is "mVal2" when mVal1 is
            // null or empty, and "mVal1" + d3 + "mVal2" otherwise. Entries are joined with d1.
            return ArrayToString(workflowParamValues.Select(it => ArrayToString(new[] { it.Key, ArrayToString(string.IsNullOrEmpty(it.Value.mVal1) ? new[] { it.Value.mVal2 } : new[] { it.Value.mVal1, it.Value.mVal2 }, GetDelimiter(3)) }, GetDelimiter(2))).ToArray(), GetDelimiter(1));
        }
        public static Dictionary<string, ValuesGroup<string, string>> ConvertStringToWorkflowParamValues(string stringValue)
        {
            string[] tmp = stringValue.Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
            // Entries that do not split into exactly two parts, or that have an empty key, are
            // skipped. A value with two parts fills mVal1 and mVal2; otherwise mVal1 is "" and
            // mVal2 is the first part, so a null mVal1 reads back as "".
            var tmp1 = tmp.Select(it => new { s = it, tmp2 = it.Split(new[] { GetDelimiter(2) }, StringSplitOptions.None) }).Where(a => a.tmp2.Length == 2 && !string.IsNullOrEmpty(a.tmp2[0])).Select(a => new { a, paramName = a.tmp2[0] }).Select(a => new { a, tmp3 = a.a.tmp2[1].Split(new[] { GetDelimiter(3) }, StringSplitOptions.None) }).Select(a => new { a, paramValue = new ValuesGroup<string, string>() { mVal1 = a.tmp3.Length == 2 ? a.tmp3[0] : "", mVal2 = a.tmp3.Length == 2 ? a.tmp3[1] : a.tmp3[0] } }).Select(a => new KeyValuePair<string, ValuesGroup<string, string>>(a.a.a.paramName, a.paramValue));
            // ToDictionary throws on duplicate keys, so a stored string that repeats a parameter
            // name cannot be read.
            return tmp1.ToDictionary(p => p.Key, el => el.Value);
        }

        public static void SetSettingsLogs(SPWeb spWeb, ListsLevel listsLevel, LogLevel? logLevel, int? maximumDays, int? maximumLines)
        {
            if (logLevel == null)
            {
                logLevel = LogLevel.Normal;
            }
            if (maximumDays == null)
            {
                maximumDays = 30;
            }
            if (maximumLines == null)
            {
                maximumLines = 1000;
            }
            // Nulls are replaced with the defaults Normal, 30 and 1000 before the three values are
            // joined with d1 under "logsClearingParams". This uses the property overload that
            // takes a ListsLevel.
            ListPropertiesSetProperty(spWeb, listsLevel, "logsClearingParams", ArrayToString(new[] { ToString(logLevel), ToString(maximumDays), ToString(maximumLines) }, GetDelimiter(1)));
        }
        public static void GetSettingsLogs(SPWeb spWeb, ListsLevel listsLevel, out LogLevel logLevel, out int maximumDays, out int maximumLines)
        {
            logLevel = LogLevel.Normal;
            maximumDays = 30;
            maximumLines = 1000;
            string[] values = ListPropertiesGetProperty(spWeb, listsLevel, "logsClearingParams").Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
            // Any count other than three keeps all the defaults; otherwise each value is parsed on
            // its own, and any value that fails keeps its default.
            if (values.Length == 3)
            {
                LogLevel? parsedLogLevel = TryParse<LogLevel>(values[0]);
                if (parsedLogLevel != null)
                    logLevel = parsedLogLevel.Value;
                int? parsedMaximumDays = TryParse<int>(values[1]);
                if (parsedMaximumDays != null)
                    maximumDays = parsedMaximumDays.Value;
                int? parsedMaximumLines = TryParse<int>(values[2]);
                if (parsedMaximumLines != null)
                    maximumLines = parsedMaximumLines.Value;
            }
        }
        #endregion
        #region 1. Объекты
        public static SPList GetTasksList(SPWeb spWeb, ListsLevel listsLevel)
        {
            if (spWeb == null) return null;
            return GetList(spWeb, Consts.ListTasks.mTitle(listsLevel));
        }
        public static SPListItem GetTaskListItem(SPWeb spWeb, ListsLevel listsLevel, string taskName)
        {
            var spList = GetTasksList(spWeb, listsLevel);
            if (spList == null) return null;
            // Items are matched on the exact, case-sensitive Title text.
            return GetListItem(spList, it => ToString(it["Title"]) == taskName);
        }
        public static SPListItem GetTaskListItem(SPWeb spWeb, ListsLevel listsLevel, int spListItemId)
        {
            var spList = GetTasksList(spWeb, listsLevel);
            if (spList == null) return null;
            // The list's items are enumerated and filtered in memory; the result is null when no
            // item has the id.
            return GetListItems(spList).Where(it => it.ID == spListItemId).FirstOrDefault();
        }
        #endregion
        #region 2. Другие утилиты.
        public static string GetListName(HttpRequest httpRequest)
        {
            string req = "URL";
            // The key check is case-sensitive against Params.AllKeys, which combines query string,
            // form, cookies and server variables.
            if (!httpRequest.Params.AllKeys.ToList().Contains(req)) return null;
            var url = ToString(httpRequest.Params[req]);
            string[] arr = url.Split('/');
            if (arr.Length < 4) return null;
            // Returns the next-to-last path segment, so "/sites/a/Lists/Tasks/AllItems.aspx" gives
            // "Tasks"; URLs with fewer than four segments give null.
            return arr[arr.Length - 2];
        }
        public static T GetEnumerableResult<T>(IEnumerable<T> enumerable, Func<IEnumerable<T>, T> func)
        {
            // An empty sequence returns default(T) without calling func; the source is enumerated
            // twice, once by Count and once by func.
            if (enumerable.Count() != 0)
            {
                return func(enumerable);
            }
            return default(T);
        }
        public static Guid[] GetShowedListFieldIds(SPList spList)
        {
            if (spList == null) return new Guid[] { };
            var arrIds = spList.Fields.Cast<SPField>().Where(it => !it.Hidden && it.Required).Select(it => it.Id).ToArray();
            // Гарантированное включение ID - очень полезно!
            var arrIds2 = spList.Fields.Cast<SPField>().Where(it => it.InternalName == "ID").Select(it => it.Id).ToArray();
            // The ID field is used only when the list has no visible required fields; if it has no
            // field named "ID" either, the result is empty.
            return arrIds.Length > 0 ? arrIds : arrIds2;
        }
        public static string GetDayOfWeekAbbreviature(DateTime dateTime)
        {
            // "ddd" follows the current thread culture, so the abbreviation is language dependent.
            return dateTime.ToString("ddd");
        }
        public static string GetCountWordEnd(int number)
        {
            // 11th, 12th, 13th, but 21st, 22nd, 23rd.
            switch (number % 100 / 10 == 1 ? 0 : number % 10)
            {
                case 1:
                    return "st";
                case 2:
                    return "nd";
                case 3:
                    return "rd";
                default:
                    return "th";
            }
        }

        /// <summary>
        /// Перещелкивает меню на странице задач в исходное состояние для спискового пункта spListItemParam.
        /// </summary>
        public static void ListTasksItemMenuItemsRecreate(SPSite spSiteParam, SPWeb spWebParam, ListsLevel listsLevel, SPListItem spListItemParam)
        {
            SPSecurity.CodeToRunElevated codeToRunElevated = null;
            {
                // Plain IDs and the URL are captured before elevation, so the elevated delegate
                // opens its own site and web under the elevated identity and disposes them itself.
                Guid siteGuid = spSiteParam.ID;
                Guid webGuid = spWebParam.ID;
                var webUrl = spWebParam.Url;
                Guid spListGuid = spListItemParam.ParentList.ID;
                var spListItemId = spListItemParam.ID;
                try
                {
                    if (codeToRunElevated == null)
                        codeToRunElevated = delegate
                    {
                        using (var spSite = GetSite(siteGuid))
                        {
                            using (var spWeb = GetWeb(spSite, webGuid))
                            {
                                try
                                {
                                    spWeb.AllowUnsafeUpdates = true;

                                    var spList = GetList(spWeb, spListGuid);
                                    var spListItem = GetListItem(spList, spListItemId);
                                    // Picks the opposite state: an enabled item gets the content
                                    // type named after Disable, any other item gets Enable. The
                                    // cast throws if the field is empty, and the catch below logs
                                    // that.
                                    var listTasksMenuItem = (bool)spListItem["enabled"] ? ListTasksMenuItems.Disable : ListTasksMenuItems.Enable;
                                    var spContentTypeName = ToString(listTasksMenuItem);
                                    var spContentType = spList.ContentTypes.Cast<SPContentType>().Where(it => it.Name == spContentTypeName).FirstOrDefault();
                                    if (spContentType == null)
                                        throw new Exception("spContentType == null");

                                    // The item is switched by setting its ContentTypeId through
                                    // Threading.List.ItemUpdate; a missing content type has
                                    // already thrown and been logged.
                                    Threading.List.ItemUpdate(ref spListItem, new[] { new ValuesGroup<string, object>() { mVal1 = "ContentTypeId", mVal2 = spContentType.Id } });
                                }
                                catch (Exception er)
                                {
                                    LogOSWriteError("Failed to recreate list 'tasks' menu for list item." + System.Environment.NewLine
                                                    + "spWeb=" + webUrl, er);
                                }
                            }
                        }

                    };
                    // Errors inside the delegate are logged there; the outer catch logs failures
                    // raised by RunWithElevatedPrivileges itself.
                    SPSecurity.RunWithElevatedPrivileges(codeToRunElevated);
                }
                catch (Exception ex)
                {
                    LogOSWriteError("Failed to recreate list 'tasks' menu for list item." + System.Environment.NewLine + "spWeb=" + webUrl, ex);
                }
            }
        }
        public static SPJobDefinition[] GetJobs(SPWebApplication spWebApplication)
        {
            var jobNameCollection = new[] { Consts.JobScheduler.mJobName, Consts.JobScheduler.mJobNameLogsClearing };
            // Only the scheduler job and the logs-clearing job, matched by exact name, are
            // returned.
            return GetJobs(spWebApplication, it => jobNameCollection.Contains(it.Name));
        }
        public static SPJobDefinition[] GetJobs(SPWebApplication spWebApplication, Func<SPJobDefinition, bool> funcWhere)
        {
            // ToArray takes a snapshot, so DeleteJobs can delete jobs without changing the
            // collection it enumerates.
            return spWebApplication.JobDefinitions.Cast<SPJobDefinition>().Where(it => funcWhere(it)).ToArray();
        }
        public static void DeleteJobs(SPWebApplication spWebApplication)
        {
            var spJobDefinitions = GetJobs(spWebApplication);
            Array.ForEach(spJobDefinitions, job =>
            {
                job.Delete();
            });
        }
        #endregion
        public static double GetSum(IEnumerable<double> values)
        {
            // An empty sequence gives 0.0; the sequence is enumerated twice, once to count and
            // once to sum.
            if (values.Count() != 0)
            {
                return values.Sum();
            }
            return 0.0;
        }
        public static TimeSpan DateTimeDifference(DateTime dateTime1, DateTime dateTime2)
        {
            // The order of the arguments does not matter: 10:00 and 12:30 give 2:30 either way.
            // DateTime subtraction ignores Kind.
            return TimeSpan.FromTicks(Math.Abs((dateTime1 - dateTime2).Ticks));
        }
        public static bool ListPropertiesSetProperty(SPWeb spWeb, string propertyName, string propertyValue)
        {
            // Every call throws; the logs settings methods use the overloads that take a
            // ListsLevel.
            throw new Exception("Old use.");
        }
        private static SPListItem ListPropertiesGetPropertyItem(SPWeb spWeb, string propertyName, bool isAddIfNoExists)
        {
            throw new Exception("Old use.");
        }
        public static string ListPropertiesGetProperty(SPWeb spWeb, string propertyName)
        {
            throw new Exception("Old use.");
        }
    }
}
