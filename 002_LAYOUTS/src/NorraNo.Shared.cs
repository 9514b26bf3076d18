/*
 * Static helpers for SharePoint workflow scheduling. They pack and unpack settings, schedules, run
 * history and control event data as text joined by the "<;>" separator, and each
 * ConvertTo/ConvertFrom pair must use the same separator and part count to round-trip. They find
 * lists by title and items by field value in the tasks and properties lists, creating a properties
 * item on demand. They read page request parameters, rebuild item menu custom actions, parse
 * workflow initiation XML, manage timer jobs, add theme stylesheets and read installed products
 * from the registry. No state is kept between calls; every method works only on the SharePoint
 * objects passed to it, and several of them set AllowUnsafeUpdates on the web before writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.IO;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Reflection;
using Microsoft.SharePoint.WebControls;
using System.Web;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security;

namespace NorraNo
{
    /// <summary>
    /// Stateless helper class; every member is static and works only on its arguments.
    /// </summary>
    public static class Shared
    {
        #region Data Convertation Helpers

        #region Workflow Association

        /// <summary>
        /// Gathers every workflow association that a user can start by hand. It takes the web's own
        /// site associations, then the associations of each list in the web, and tags each entry
        /// with its kind and, for list entries, its owning list. Only associations with AllowManual
        /// set are kept, and list entries are dropped when their list is hidden. The result is
        /// sorted by association name, so site and list entries are interleaved alphabetically
        /// rather than grouped.
        /// </summary>
        public static WorkflowAssociationInfo[] GetWorkFlowInfos(SPWeb spWeb)
        {
            // A null web yields an empty array rather than null, so callers can enumerate the
            // result directly.
            if (spWeb == null) return new WorkflowAssociationInfo[0];

            WorkflowAssociationInfo[] siteWorkflowAssociations =
                spWeb.WorkflowAssociations
                    .Cast<SPWorkflowAssociation>()
                    .Select(
                        spWorkflowAssociation =>
                            new WorkflowAssociationInfo()
                            {
                                mWorkflowType = WorkflowType.Site,
                                mSPWorkflowAssociation = spWorkflowAssociation
                            })
                    .ToArray();

            // Each list is paired with its wrapped associations, and the pairs are then flattened
            // into one array. The list itself is not lost, because every entry keeps it in
            // mSPList.
            WorkflowAssociationInfo[] listWorkflowAssociations =
                spWeb.Lists
                    .Cast<SPList>()
                    .Select(
                        list =>
                            new
                            {
                                list = list,
                                wi = list
                                        .WorkflowAssociations
                                        .Cast<SPWorkflowAssociation>()
                                        .Select(
                                            spWorkflowAssociation =>
                                                new WorkflowAssociationInfo()
                                                {
                                                    mWorkflowType = WorkflowType.List,
                                                    mSPWorkflowAssociation = spWorkflowAssociation,
                                                    mSPList = list
                                                })
                                        .ToArray()
                            })
                    .Select(e =>
                        e.wi)
                    .SelectMany(it =>
                        it)
                    .ToArray();

            // Site entries have a null mSPList, so the hidden-list test only applies to list
            // entries. For example, a manual association "Approve" on a hidden list is dropped,
            // while "Approve" on the web itself is kept.
            WorkflowAssociationInfo[] allWorkflowAssociations =
                    new WorkflowAssociationInfo[][]
                    {
                        siteWorkflowAssociations,
                        listWorkflowAssociations
                    }
                    .SelectMany(it2 =>
                        it2)
                        .Where(it =>
                            (it.mSPWorkflowAssociation.AllowManual && (it.mSPList == null || !it.mSPList.Hidden))
                        )
                    .OrderBy(it =>
                        it.mSPWorkflowAssociation.Name)
                    .ToArray();

            return allWorkflowAssociations;
        }

        #endregion

        #region SPListItem.Fields[SPListFieldNames.scheduleTimes]

        public static string ConvertToScheduleDateTimes(string[] dateScheduleStrings)
        {
            // Joins the schedule strings with "<;>". An empty array becomes "", and
            // ConvertFromScheduleDateTimes turns "" back into a single empty entry.
            return ArrayToString(dateScheduleStrings, "<;>");
        }

        public static string[] ConvertFromScheduleDateTimes(string spListItemFieldTimes)
        {
            // StringSplitOptions.None keeps empty parts, so "a<;><;>b" yields three entries with
            // an empty middle one, matching the positions that were written.
            return spListItemFieldTimes.Split(new string[] { "<;>" }, StringSplitOptions.None);
        }

        #endregion

        #region SPListItem.Fields[SPListFieldNames.selectedItems]

        /// <summary>
        /// Builds "Type&lt;;&gt;guid&lt;;&gt;base64query". A null guid is written as an empty part,
        /// so the string always has three parts. The query is Base64-encoded because it is free
        /// text that could itself contain "&lt;;&gt;" and break the three-way split on read.
        /// </summary>
        public static string ConvertFromSelectedItems(ListItemsType listItemsType, string spListItemGuid, string camlQuery)
        {
            return listItemsType.ToString() + "<;>" + (spListItemGuid ?? "") + "<;>" + ConvertToBase64(camlQuery ?? "");
        }

        /// <summary>
        /// Reverses ConvertFromSelectedItems. Any input that does not split into exactly three
        /// parts sets all three outputs to null.
        /// </summary>
        public static void ConvertToSelectedItems(string spListItemSelectedItems, out ListItemsType? listItemsType, out string spSelectedListItemGuid, out string camlQuery)
        {
            // new StringSplitOptions() is the zero value, None, so empty parts are kept.
            // "List<;><;>" therefore still has three parts, the middle one being the empty guid.
            string[] arrayValues = spListItemSelectedItems.Split(new string[] { "<;>" }, new StringSplitOptions());

            if (arrayValues.Length != 3)
            {
                listItemsType = null;
                spSelectedListItemGuid = null;
                camlQuery = null;
            }
            else
            {
                // Enum parsing matches names exactly. An unknown name gives a null type while the
                // guid and query are still filled.
                listItemsType = TryParse<ListItemsType>(arrayValues[0]);
                spSelectedListItemGuid = arrayValues[1];
                // Base64 text that is malformed makes Convert.FromBase64String throw out of this
                // method. An empty third part decodes to an empty query.
                camlQuery = ConvertFromBase64(arrayValues[2]);
            }
        }

        #endregion

        public static string ConvertFromBase64(string base64String)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64String));
        }

        public static string ConvertToBase64(string str)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// Encodes a date as its tick count plus the flag, using the distinct "&lt;;;&gt;"
        /// separator. For example, ticks 100 with true gives "100&lt;;;&gt;True". A separate
        /// separator lets these strings sit inside a "&lt;;&gt;"-joined schedule list without being
        /// split apart.
        /// </summary>
        public static string ConvertToDateScheduleString(DateTime dateTime, bool isLastDay)
        {
            return dateTime.Ticks.ToString() + "<;;>" + isLastDay;
        }

        /// <summary>
        /// Both outputs stay null unless there are exactly two parts, the first is a valid long and
        /// the second a valid bool. A partly valid string never yields one value without the other.
        /// </summary>
        public static void ConvertFromDateScheduleString(string dateScheduleString, out DateTime? dateTime, out bool? isLastDay)
        {
            dateTime = null;
            isLastDay = null;

            string[] dateScheduleArray = dateScheduleString.Split(new string[] { "<;;>" }, new StringSplitOptions());

            if (dateScheduleArray.Length != 2) return;

            long? ticks = TryParse<long>(dateScheduleArray[0]);
            bool boolisLastDay;
            // bool.TryParse ignores case, so both "True", as written by
            // ConvertToDateScheduleString, and "true" are accepted.
            bool boolParse = bool.TryParse(dateScheduleArray[1], out boolisLastDay);

            if (ticks != null && boolParse)
            {
                dateTime = new DateTime(ticks.Value);
                isLastDay = boolisLastDay;
            }
        }

        #region SPListItem.Fields[SPListFieldNames.lastRun]

        /// <summary>
        /// Returns one entry per "&lt;;&gt;" position, with null where the part is empty or not a
        /// number. Positions therefore stay aligned with the schedule entries they describe. For
        /// example, "10&lt;;&gt;&lt;;&gt;30" gives {ticks 10, null, ticks 30}, and an empty string
        /// gives a one-element array holding null.
        /// </summary>
        public static DateTime?[] ConvertFromDateTimesLastRun(string spListItemLastRunValue)
        {
            string[] dateStrings = spListItemLastRunValue.Split(new string[] { "<;>" }, new StringSplitOptions());

            return (
                    from it in dateStrings
                    let tryDate = ((Func<DateTime?>)(() =>
                    {
                        long ticks;
                        bool result = long.TryParse(it, out ticks);
                        if (!result) return null;
                        return new DateTime(ticks);
                    }))()
                    select tryDate
                    ).ToArray();
        }

        /// <summary>
        /// Writes null entries as empty parts, so ConvertFromDateTimesLastRun restores them as null
        /// at the same index.
        /// </summary>
        public static string ConvertToDateTimesLastRun(DateTime?[] dateTimes)
        {
            return ArrayToString((
                    from it in dateTimes
                    select it != null ? it.Value.Ticks.ToString() : ""
                    ).ToArray(), "<;>");
        }

        #endregion

        #region SPListItem.Fields[SPListFieldNames.workflowInProgressInfo]

        /// <summary>
        /// Both indexes are set only when exactly two integer parts survive. Empty parts are
        /// removed and non-numeric parts are skipped first, so "3&lt;;&gt;x&lt;;&gt;1" still yields
        /// step 3 and schedule 1, while "3" alone leaves both outputs null.
        /// </summary>
        public static void ConvertFromWorkflowInProgressInfo(string spListItemWorkflowInProgressInfo, out int? inProgressStepIndex, out int? scheduleTimeIndex)
        {
            inProgressStepIndex = null;
            scheduleTimeIndex = null;

            string[] strings = spListItemWorkflowInProgressInfo.Split(new string[] { "<;>" }, StringSplitOptions.RemoveEmptyEntries);

            int[] vals = (
                    from it in strings
                    let tryInt = TryParse<int>(it)
                    where tryInt != null
                    select tryInt.Value
                    ).ToArray();

            if (vals.Length != 2) return;

            inProgressStepIndex = vals[0];
            scheduleTimeIndex = vals[1];
        }

        public static string ConvertToWorkflowInProgressInfo(int inProgressStepIndex, int scheduleTimeIndex)
        {
            // Produces "step<;>schedule", for example 2 and 0 give "2<;>0".
            return inProgressStepIndex + "<;>" + scheduleTimeIndex;
        }

        #endregion

        #region ClientEventArgs 

        /// <summary>
        /// Writes parent id, sender id and then the extra arguments, all joined by "&lt;;&gt;".
        /// With no extra arguments the result ends in a trailing "&lt;;&gt;", for example
        /// "p&lt;;&gt;s&lt;;&gt;".
        /// </summary>
        public static string ConvertToClientControlEventArg(string senderParentId, string senderId, params string[] args)
        {
            return senderParentId + "<;>" + senderId + "<;>" + Shared.ArrayToString(args.ToArray(), "<;>");
        }

        /// <summary>
        /// Returns false and leaves empty defaults when fewer than three parts are present.
        /// "p&lt;;&gt;s&lt;;&gt;" splits into three parts and yields args containing a single empty
        /// string. Arguments must not contain "&lt;;&gt;", or they are split into extra entries.
        /// </summary>
        public static bool ConvertFromClientControlEventArg(string clientControlEventArg, out string senderParentId, out string senderId, out string[] args)
        {
            senderParentId = "";
            senderId = "";
            args = new string[0];

            string[] clientControlEventArgSplit = clientControlEventArg.Split(new string[] { "<;>" }, new StringSplitOptions());
            if (clientControlEventArgSplit.Length < 3) return false;

            senderParentId = clientControlEventArgSplit[0];
            senderId = clientControlEventArgSplit[1];
            // Everything after the two ids becomes args, so any number of arguments round-trips as
            // long as at least one part follows the ids.
            args = clientControlEventArgSplit.Skip(2).ToArray();

            return true;
        }

        #endregion

        #region JavaScript Text Area CarretPosition Bug Fix

        /// <summary>
        /// Maps a caret position that does not count '\r' characters to an index in text, which
        /// does. It walks the text, advancing the counted position only for non-'\r' characters.
        /// For "a\r\nb" with position 2, it passes 'a' (1), '\r' (still 1) and '\n' (2), and
        /// returns index 3.
        /// </summary>
        public static int ConvertFromCaretPositionJava(string text, int javaCaretPosition)
        {
            int index = 0;
            int _javaCaretPosition = 0;
            // The index bound stops the walk at the end of text, so positions past the end clamp
            // to text.Length.
            while (_javaCaretPosition < javaCaretPosition && index < text.Length)
            {
                _javaCaretPosition += text[index] != '\r' ? 1 : 0;
                index++;
            }
            return index;
        }

        /// <summary>
        /// Inverse mapping: it subtracts the '\r' count before the index. For "a\r\nb" at index 3,
        /// one '\r' precedes it, giving 2. A caretPosition larger than text.Length makes Substring
        /// throw.
        /// </summary>
        public static int ConvertToCaretPositionJava(string text, int caretPosition)
        {
            return caretPosition - text.Substring(0, caretPosition).Where(it => it == '\r').Count();
        }

        #endregion

        #region Control SiteUrlsMaintenance

        public static string ConvertFromSiteUrls(string[] siteUrls)
        {
            // Duplicate URLs are removed before joining; the comparison is exact, so differently
            // cased URLs are both kept.
            return ArrayToString(siteUrls.Distinct().ToArray(), "<;>");
        }

        public static string[] ConvertToSiteUrls(string propertyValueSiteUrls)
        {
            // Empty parts are kept, so an empty stored value yields one empty URL entry.
            return propertyValueSiteUrls.Split(new string[] { "<;>" }, new StringSplitOptions());
        }

        #endregion

        #region Control PeoplePieckerForTask

        /// <summary>
        /// Extracts the pc:AccountId text of each person in a fragment of pc:-prefixed person
        /// elements, such as the one built by ConvertAccountEntitiesToXmlAccountsInfo. Persons
        /// without an AccountId child are skipped, and an empty input gives an empty array.
        /// </summary>
        public static string[] ConvertXmlAccountsInfoToAccountIds(string xmlPersons)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver, external DTDs and entities referenced by the XML are not
            // fetched.
            xmlDoc.XmlResolver = null;
            // The fragment has no root element and uses the pc prefix without declaring it.
            // Wrapping it in a tmp element that declares the pc namespace makes it a well-formed
            // document that LoadXml accepts.
            xmlDoc.LoadXml(
                @"<tmp xmlns:pc=""http://schemas.microsoft.com/office/infopath/2007/PartnerControls"">" +
                    xmlPersons +
                @"</tmp>");

            return (
                    from it in xmlDoc.ChildNodes[0].ChildNodes.Cast<XmlNode>()
                    select new
                    {
                        // Matching is by the prefixed Name, so an AccountId child under a
                        // different prefix is not found.
                        xmlNodeAccountId =
                            it
                                .ChildNodes
                                .Cast<XmlNode>()
                                .Where(it2 =>
                                    it2.Name == "pc:AccountId")
                                .FirstOrDefault()
                    }
                    into e
                    where
                        e.xmlNodeAccountId != null
                    select
                        e.xmlNodeAccountId.InnerText
                    ).ToArray();
        }

        public static string ConvertAccountEntitiesToXmlAccountsInfo(PickerEntity[] accounts)
        {
            // Builds one pc:Person element per picker entity from its display text and its
            // AccountName and PrincipalType entity data, then concatenates them with no separator.
            // A missing entity data value becomes an empty element through ToString.
            // SecurityElement.Escape replaces XML special characters, so names with & or < stay
            // well-formed when parsed back.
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
                            "<pc:DisplayName>" + SecurityElement.Escape(e.account.entity.displayName) + "</pc:DisplayName>" +
                            "<pc:AccountId>" + SecurityElement.Escape(e.account.name) + "</pc:AccountId>" +
                            "<pc:AccountType>" + SecurityElement.Escape(e.principalType) + "</pc:AccountType>" +
                        "</pc:Person>"
                        ).ToArray(), "");
        }

        #endregion

        #region CommandIcons.Key

        public static string ConvertInstalledProductNamesToStringValue(string[] productNames)
        {
            // Joins product names with "<;>"; an empty array is stored as "".
            return ArrayToString(productNames, "<;>");
        }

        public static string[] ConvertStringValueToInstalledProductNames(string stringValue)
        {
            // RemoveEmptyEntries makes "" read back as an empty array, so an empty list
            // round-trips exactly.
            return stringValue.Split(new string[] { "<;>" }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion

        #region Other Data Convertation

        /// <summary>
        /// Parses text into a nullable value type and returns null instead of throwing on bad
        /// input. It supports enums, bool, int, long, double, Guid and DateTime. Any other type
        /// throws NotSupportedException, which is a programming error rather than bad data.
        /// </summary>
        public static T? TryParse<T>(string val)
            where T : struct
        {
            // Enums match on exact, case-sensitive member names only. For example, "Normal"
            // parses, but "normal" or a numeric string gives null, because no member matches and
            // FirstOrDefault returns the default of T?, which is null.
            if (typeof(T).IsEnum)
                return
                    (
                        from it in Enum.GetValues(typeof(T)).Cast<T>()
                        where it.ToString() == val
                        select (T?)it
                    ).FirstOrDefault();

            Type type = typeof(T);

            if (type == typeof(bool))
            {
                bool parsedBool;
                bool tryParsedBool = bool.TryParse(val, out parsedBool);
                if (!tryParsedBool) return null;
                return (T)(object)parsedBool;
            }

            if (type == typeof(int))
            {
                int parsedInt;
                bool tryParsedInt = int.TryParse(val, out parsedInt);
                if (!tryParsedInt) return null;
                return (T)(object)parsedInt;
            }

            if (type == typeof(long))
            {
                long parsedLong;
                bool tryParsedLong = long.TryParse(val, out parsedLong);
                if (!tryParsedLong) return null;
                return (T)(object)parsedLong;
            }

            if (type == typeof(double))
            {
                double parsedDouble;
                bool tryParsedDouble = double.TryParse(val, out parsedDouble);
                if (!tryParsedDouble) return null;
                return (T)(object)parsedDouble;
            }

            // The Guid constructor throws on malformed or null text; the catch turns that into a
            // null result.
            if (type == typeof(Guid))
            {
                Guid parsedGuid = Guid.Empty;
                bool validCast = true;
                try
                {
                    parsedGuid = new Guid(val);
                }
                catch { validCast = false; }
                if (!validCast) return null;
                return (T)(object)parsedGuid;
            }

            // DateTime values are read as a tick count, not a formatted date, matching how the
            // ConvertTo methods above store dates.
            if (type == typeof(DateTime))
            {
                long ticks;
                bool valid = long.TryParse(val, out ticks);
                if (!valid) return null;
                return (T)(object)new DateTime(ticks);
            }

            if (type == typeof(Version))
            {
                bool valid = false;
                Version version = null;
                try
                {
                    version = new Version(val);
                    valid = true;
                }
                catch
                {
                    valid = false;
                }
                if (!valid) return null;
                return (T)(object)version;
            }

            // Reached for any unsupported type.
            throw new NotSupportedException(type.Name + " not supported");
        }

        /// <summary>
        /// Class-type counterpart of TryParse. Only Version is supported, and malformed text gives
        /// null via default(T).
        /// </summary>
        public static T TryParseClass<T>(string val)
            where T : class
        {
            Type type = typeof(T);

            if (type == typeof(Version))
            {
                bool valid = false;
                Version version = null;
                try
                {
                    version = new Version(val);
                    valid = true;
                }
                catch
                {
                    valid = false;
                }
                if (!valid) return default(T);
                return (T)(object)version;
            }

            throw new NotSupportedException(type.Name + " not supported");
        }

        #endregion

        #region SPListItem.Fields[SPListFieldNames.logsClearingParams]

        /// <summary>
        /// Stores log-clearing settings as "level&lt;;&gt;days&lt;;&gt;lines" in the settingValue
        /// field of the "logsClearingParams" property item. Missing values fall back to Normal, 30
        /// and 1000, so (null, 7, null) is stored as "Normal&lt;;&gt;7&lt;;&gt;1000".
        /// </summary>
        public static void SetSettingsLogs(SPWeb spWeb, LogLevel? logLevel, int? maximumDays, int? maximumLines)
        {
            if (logLevel == null) logLevel = LogLevel.Normal;
            if (maximumDays == null) maximumDays = 30;
            if (maximumLines == null) maximumLines = 1000;

            // Allows the write during a GET request without form digest validation.
            // GetPropertyItem may also add a new item, which needs the same setting.
            spWeb.AllowUnsafeUpdates = true;
            SPListItem spListItem = GetPropertyItem(spWeb, "logsClearingParams");

            // Writes the joined string into settingValue. The level is written by enum name, which
            // is what TryParse reads back in GetSettingsLogs.
            Threading.List.ItemUpdate(ref spListItem,
                new ValuesGroup<string, object>[]
                {
                    new ValuesGroup<string, object>()
                    {
                        mVal1 = "settingValue",
                        mVal2 = ArrayToString(
                            new string[]{
                                    ToString(logLevel),
                                    ToString(maximumDays),
                                    ToString(maximumLines)},
                                "<;>")
                    }
                });
        }

        /// <summary>
        /// Reads the values written by SetSettingsLogs. Each part is parsed on its own and keeps
        /// its default when invalid; for example, "Normal&lt;;&gt;abc&lt;;&gt;500" gives Normal, 30
        /// and 500.
        /// </summary>
        public static void GetSettingsLogs(SPWeb spWeb, out LogLevel logLevel, out int maximumDays, out int maximumLines)
        {
            logLevel = LogLevel.Normal;
            maximumDays = 30;
            maximumLines = 1000;

            SPListItem spListItem = GetPropertyItem(spWeb, "logsClearingParams");

            // An unset field reads as "", which splits into a single part and leaves all three
            // defaults in place.
            string[] logsSettings = ToString(spListItem["settingValue"]).Split(new string[] { "<;>" }, StringSplitOptions.None);
            if (logsSettings.Length == 3)
            {
                LogLevel? tryLogLevel = TryParse<LogLevel>(logsSettings[0]);
                if (tryLogLevel != null) logLevel = tryLogLevel.Value;
                int? tryMaximumDays = TryParse<int>(logsSettings[1]);
                if (tryMaximumDays != null) maximumDays = tryMaximumDays.Value;
                int? tryMaximumLines = TryParse<int>(logsSettings[2]);
                if (tryMaximumLines != null) maximumLines = tryMaximumLines.Value;
            }
        }

        #endregion

        #endregion

        #region SPListItem Request Helpers

        /// <summary>
        /// Finds the scheduler's tasks list by its fixed title. It returns null when the web is
        /// null or no list has that title; titles are compared exactly.
        /// </summary>
        public static SPList GetTasksList(SPWeb spWeb)
        {
            if (spWeb == null) return null;

            return
                spWeb.Lists
                    .Cast<SPList>()
                    .Where(it => it.Title == "HarePoint Workflow Scheduler Tasks")
                    .FirstOrDefault();
        }

        public static SPListItem GetTaskListItem(SPWeb spWeb, string taskName)
        {
            SPList tasksList = GetTasksList(spWeb);
            if (tasksList == null) return null;

            // Loads every item and filters in memory by Title. A null taskName never matches,
            // because ToString never returns null, so RefreshSiteAndWeb's four-argument overload
            // always gets a null task item.
            return
                GetListItems(tasksList)
                    .Where(it => ToString(it["Title"]) == taskName)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Same lookup as the overload above, but by item ID; it returns null when no item has that
        /// ID.
        /// </summary>
        public static SPListItem GetTaskListItem(SPWeb spWeb, int spListItemId)
        {
            SPList tasksList = GetTasksList(spWeb);
            if (tasksList == null) return null;

            return
                GetListItems(tasksList)
                    .Where(it => it.ID == spListItemId)
                    .FirstOrDefault();
        }

        #endregion

        public static string ArrayToString(string[] arr, string delimiter)
        {
            // Aggregate inserts the delimiter only between elements. For example, {"a","b","c"}
            // with "<;>" gives "a<;>b<;>c", and a single element comes back unchanged. An empty
            // array is handled separately because Aggregate without a seed throws on an empty
            // sequence.
            return arr.Length != 0
                   ? arr.Aggregate((it1, it2) => it1 + delimiter + it2)
                   : "";
        }

        #region Request Helpers

        /// <summary>
        /// Works out from the "URL" request parameter which list form opened the dialog. Form names
        /// are checked in the order NewItem, EditForm, DispForm, and New is the fallback, including
        /// when the parameter is missing.
        /// </summary>
        public static ListDialogType GetListDialogType(HttpRequest httpRequest, bool linkToItemIsEdit, out bool isLinkToItemClicked)
        {
            isLinkToItemClicked = false;

            string urlKeyName = "URL";

            // HttpRequest.Params merges query string, form, cookie and server variables, so the
            // URL value may come from any of them. A missing key reads as "".
            string urlParam = ToString(httpRequest.Params[urlKeyName]);

            if (urlParam.Contains(@"NewItem.aspx")) return ListDialogType.New;

            if (urlParam.Contains(@"EditForm.aspx")) return ListDialogType.Edit;

            if (urlParam.Contains(@"DispForm.aspx"))
            {
                // Only display forms report a link click: it is set when a Source parameter is
                // present without a RootFolder parameter.
                isLinkToItemClicked = httpRequest.Params.AllKeys.Contains("Source") && !httpRequest.Params.AllKeys.Contains("RootFolder");

                return ListDialogType.Disp;
            }

            return ListDialogType.New;
        }

        /// <summary>
        /// Returns the second-to-last path segment of the URL parameter, which is the folder
        /// holding the form page. It returns null when the parameter is absent or has fewer than
        /// four segments.
        /// </summary>
        public static string GetListName(HttpRequest httpRequest)
        {
            string urlKeyName = "URL";

            if (!httpRequest.Params.AllKeys.ToList().Contains(urlKeyName)) return null;

            string urlParam = ToString(httpRequest.Params[urlKeyName]);

            // For example, "/sites/a/Lists/Tasks/DispForm.aspx" splits into "", "sites", "a",
            // "Lists", "Tasks" and "DispForm.aspx", and "Tasks" is returned.
            string[] urlParamSplit = urlParam.Split('/');
            if (urlParamSplit.Length < 4) return null;

            return urlParamSplit[urlParamSplit.Length - 2];
        }

        /// <summary>
        /// Returns the integer "ID" request parameter, or -1 when it is absent or not an integer.
        /// Callers can test for -1 instead of handling exceptions.
        /// </summary>
        public static int GetListDialogItemId(HttpRequest httpRequest)
        {
            string keyName = "ID";

            if (!httpRequest.Params.AllKeys.ToList().Contains(keyName)) return -1;

            string val = ToString(httpRequest.Params[keyName]);

            int parsedVal;
            bool parsed = int.TryParse(val, out parsedVal);
            if (!parsed) return -1;

            return parsedVal;
        }

        #endregion

        #region SPListItem PropertyItems Helpers

        /// <summary>
        /// Returns the item in the properties list whose settingName equals propertyName. If no
        /// such item exists, it adds one with that name, so repeated calls reuse the same item. It
        /// returns null only when the properties list itself is missing from the web.
        /// </summary>
        public static SPListItem GetPropertyItem(SPWeb spWeb, string propertyName)
        {
            // Set before the lookup because the item may be created below during a GET request.
            spWeb.AllowUnsafeUpdates = true;

            SPList propertiesList = spWeb.Lists.Cast<SPList>().Where(it => it.Title == "HarePoint Workflow Scheduler Properties").FirstOrDefault();
            if (propertiesList == null) return null;

            SPListItem propertiesItem =
                    GetListItems(propertiesList)
                        .Where(it =>
                            ToString(it["settingName"]) == propertyName)
                        .FirstOrDefault();

            // The new item is created with only settingName set, so reading settingValue from it
            // gives "" until a value is written.
            if (propertiesItem == null)
                propertiesItem =
                    Threading.List.ItemAdd(ref propertiesList,
                        new ValuesGroup<string, object>[]
                        {
                            new ValuesGroup<string, object>() { mVal1 = "settingName", mVal2 = propertyName }
                        }
                    );

            return propertiesItem;
        }

        #endregion

        #region Basic Logic Helpers

        public static string ToString(object obj)
        {
            // Null becomes "", so callers can compare and split field values without null checks.
            return (obj ?? "").ToString();
        }

        /// <summary>
        /// Executes function only when input collection is not empty, otherwise returns default value of function result type
        /// </summary>
        public static T GetEnumerableResult<T>(IEnumerable<T> enumerable, Func<IEnumerable<T>, T> func)
        {
            // Count() enumerates the sequence once and func enumerates it again, so lazy sources
            // run twice. For example, GetEnumerableResult(new int[0], e => e.Max()) returns 0
            // where Max alone would throw.
            return (enumerable.Count() != 0) ? func(enumerable) : default(T);
        }

        /// <summary>
        /// Получает все элементы листа SharePoint, извлекая содержимое из всех папок.
        /// </summary>
        /// <param name="spList">Лист</param>
        /// <returns>Элементы листа</returns>
        public static SPListItem[] GetListItems(SPList spList)
        {
            // With a null view and query, both halves of the three-argument overload use
            // spList.Items, and the ID join returns those items.
            return GetListItems(spList, null, null);
        }

        /// <summary>
        /// Builds two item sets and returns their intersection by ID. The first set is the items
        /// visible through spView, or every item when the view is null. The second is the items
        /// matching spQuery, or every item when the query is null. Each filtered set is gathered by
        /// walking folders level by level, so items in subfolders are included, and folder entries
        /// themselves are left out. The result keeps the view-side item objects in their order.
        /// </summary>
        public static SPListItem[] GetListItems(SPList spList, SPView spView, SPQuery spQuery)
        {
            List<SPListItem> files = new List<SPListItem>();

            if (spView == null)
                files.AddRange(spList.Items.Cast<SPListItem>());
            else
            {
                // An empty folder array marks the first pass, which reads the top level of the
                // list through the view. Later passes read each folder found on the previous
                // level.
                SPFolder[] folders = new SPFolder[0];
                do
                {
                    SPListItem[] spListItems;
                    if (folders.Length != 0)
                        spListItems =
                            folders
                                .SelectMany(folder =>
                                {
                                    // The view ID is passed as an upper-case, braced GUID string,
                                    // and the SPQuery only sets the folder, so the view's own
                                    // filter and fields apply inside each folder.
                                    IEnumerable<SPListItem> _spListItems = spList.GetItems(new SPQuery() { Folder = folder }, GetListViewGuidWithBrackets(spView)).Cast<SPListItem>();

                                    return
                                        _spListItems
                                            .Select(it =>
                                                it);
                                })
                                .ToArray();
                    else
                        spListItems = spList.GetItems(spView).Cast<SPListItem>().ToArray();
                    // Folder entries and entries of type Invalid are excluded from the result, but
                    // folders are still followed on the next pass.
                    files.AddRange(
                        spListItems
                            .Where(it =>
                                it.FileSystemObjectType != SPFileSystemObjectType.Folder && it.FileSystemObjectType != SPFileSystemObjectType.Invalid));
                    // The loop ends when a level contains no folders. Each folder is read once
                    // from its parent level.
                    folders =
                        spListItems
                            .Where(it =>
                                it.FileSystemObjectType == SPFileSystemObjectType.Folder)
                            .Select(it =>
                                it.Folder)
                            .ToArray();
                }
                while (folders.Length > 0);
            }

            List<SPListItem> listItemNodes = new List<SPListItem>();

            if (spQuery == null)
                listItemNodes.AddRange(spList.Items.Cast<SPListItem>());
            else
            {
                SPFolder[] folders = new SPFolder[0];
                do
                {
                    SPListItem[] spListItems;
                    if (folders.Length != 0)
                        spListItems = folders
                                        .SelectMany(folder =>
                                        {
                                            // Only the CAML Query text of spQuery is copied into
                                            // each new SPQuery, so its other settings, such as row
                                            // limits, do not apply to these reads.
                                            IEnumerable<SPListItem> _spListItems = spList.GetItems(new SPQuery() { Query = spQuery.Query, Folder = folder }).Cast<SPListItem>();
                                            return
                                                _spListItems
                                                    .Select(it =>
                                                        it);
                                        })
                                        .ToArray();
                    else
                        spListItems = spList.GetItems(new SPQuery() { Query = spQuery.Query }).Cast<SPListItem>().ToArray();
                    listItemNodes.AddRange(
                            spListItems
                                .Where(it =>
                                    it.FileSystemObjectType != SPFileSystemObjectType.Folder && it.FileSystemObjectType != SPFileSystemObjectType.Invalid));
                    folders = spListItems
                                .Where(it => it.FileSystemObjectType == SPFileSystemObjectType.Folder)
                                .Select(it => it.Folder)
                                .ToArray();
                }
                while (folders.Length > 0);
            }

            // Join keeps an item only if its ID is in both sets. For example, with view items {1,
            // 2, 3} and query items {2, 3, 4}, items 2 and 3 are returned.
            return files.Join(listItemNodes,
                it1 => it1.ID,
                it2 => it2.ID,
                (it1, it2) => it1
                ).ToArray();
        }

        public static string GetListViewGuidWithBrackets(SPView spView)
        {
            // The "B" format wraps the GUID in braces, and ToUpper turns its hex digits to upper
            // case, giving {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX} with upper-case letters.
            return spView.ID.ToString("B").ToUpper();
        }

        #endregion

        #region SPSite SPWeb SPList Helpers

        /// <summary>
        /// Opens the site and its root web with no task lookup. A null task name means no run-as
        /// user is found, so the site is reopened under the current identity.
        /// </summary>
        public static void RefreshSiteAndWeb(string siteUrl, out SPSite spSite, out SPWeb spWeb)
        {
            SPListItem taskListItem; string exceptionMessage;
            RefreshSiteAndWeb(siteUrl, null, out spSite, out spWeb, out taskListItem, out exceptionMessage);
        }

        /// <summary>
        /// Opens a site in two phases. First it opens the site under the current identity and reads
        /// the task's userToRun login. Then it reopens the site under that user's token, or under
        /// the current identity when no user is set or found, and fetches the task item again in
        /// that context. The first site is always disposed; the returned spSite is not, so the
        /// caller owns it.
        /// </summary>
        public static void RefreshSiteAndWeb(string siteUrl, string taskName, out SPSite spSite, out SPWeb spWeb, out SPListItem taskListItem, out string exceptionMessage)
        {
            spSite = null;
            spWeb = null;
            taskListItem = null;
            exceptionMessage = null;

            // If the site cannot be opened, only exceptionMessage is set and every other output
            // stays null.
            try
            {
                spSite = new SPSite(siteUrl);
                spWeb = spSite.RootWeb;
                spWeb.AllowUnsafeUpdates = true;
            }
            catch (Exception exc) { exceptionMessage = exc.Message; return; }

            // This task item belongs to the first-phase site, which is disposed below, so it is
            // replaced by the lookup in the second phase.
            taskListItem = GetTaskListItem(spWeb, taskName);

            exceptionMessage = null;

            // The login is compared exactly against the site's AllUsers. With no task, or an empty
            // userToRun, user stays null.
            string userString = taskListItem == null ? null : ToString(taskListItem["userToRun"]);
            SPUser user = spWeb.AllUsers.Cast<SPUser>().Where(it => it.LoginName == userString).FirstOrDefault();

            // A missing user sets the message but does not stop the method; the site is still
            // reopened under the current identity.
            if (!string.IsNullOrEmpty(userString) && user == null)
                exceptionMessage = "Specified user not found in this site.";

            // Kept so the first site can be disposed in finally after the outputs have been
            // replaced.
            SPSite spSiteFirst = spSite;
            try
            {
                // Objects opened with a user token act with that user's permissions, so the task
                // runs as its configured user.
                if (user == null)
                    spSite = new SPSite(siteUrl);
                else
                    spSite = new SPSite(siteUrl, user.UserToken);

                spWeb = spSite.RootWeb;

                spWeb.AllowUnsafeUpdates = true;

                taskListItem = GetTaskListItem(spWeb, taskName);
            }
            catch { spSite = null; }
            finally { spSiteFirst.Dispose(); }
        }

        #endregion

        #region SPList Request Helpers
        /// <summary>
        /// Chooses which fields to show for a list: the visible required fields, or the ID field
        /// when there are none. A null list gives an empty array.
        /// </summary>
        public static Guid[] GetShowedListFieldIds(SPList spList)
        {
            if (spList == null) return new Guid[0];

            Guid[] requiredFieldIds = spList.Fields.Cast<SPField>().Where(it => !it.Hidden && it.Required).Select(it => it.Id).ToArray();
            Guid[] idFieldIds = spList.Fields.Cast<SPField>().Where(it => it.InternalName == "ID").Select(it => it.Id).ToArray();

            // For example, a list whose only required field is a hidden one shows just the ID
            // field.
            return requiredFieldIds.Length > 0 ? requiredFieldIds : idFieldIds;
        }

        #endregion

        /// <summary>
        /// Returns request parameters keyed by a normalized name. The menu URLs built below contain
        /// literal "&amp;amp;" separators, so keys can arrive as "amp;ListItemId"; they are stored
        /// as "ListItemId". Two keys that normalize to the same name make ToDictionary throw.
        /// </summary>
        public static Dictionary<string, string> GetPageParams(HttpRequest httpRequest)
        {
            // The longer patterns are removed first, so "&amp;ID" loses the whole entity at once
            // rather than leaving "amp;" behind.
            return httpRequest.Params.AllKeys.Select(it => new
            {
                key = it.Replace("&amp;", "").Replace("&amp", "").Replace("amp;", "").Replace("&", ""),
                val = httpRequest.Params[it]
            }).ToDictionary(p => p.key, el => el.val);
        }

        public static string GetDayOfWeekAbbreviature(DateTime dateTime)
        {
            // "ddd" gives the abbreviated day name in the current culture, for example "Mon" under
            // an English culture.
            return dateTime.ToString("ddd");
        }

        /// <summary>
        /// Turns off validation on the control and every descendant. It sets CausesValidation to
        /// false through reflection on any control whose type has that property, so one postback
        /// does not trigger validators elsewhere on the form.
        /// </summary>
        public static void FixAspForm(Control control)
        {
            // The returned array includes the control itself, so a top-level button is switched
            // off too.
            Control[] childs = GetChilds(new Control[] { control });

            // The array is built before any property is set, so the traversal is finished before
            // the controls are modified.
            foreach (var it in 
                childs
                    .Select(it =>
                        new
                        {
                            it = it,
                            property = it.GetType().GetProperty("CausesValidation")
                        })
                    .Where(e =>
                        e.property != null)
                    .Select(e =>
                        new
                        {
                            it = e.it,
                            property = e.property
                        })
                    .ToArray())
                it.property.SetValue(it.it, false, null);
        }

        /// <summary>
        /// Flattens the control trees level by level, with the given controls first. For example,
        /// root with children A and B, where A has child C, gives {root, A, B, C}.
        /// </summary>
        public static Control[] GetChilds(Control[] controls)
        {
            List<Control> childs = new List<Control>();

            Control[] consumableControls = controls;
            // Each pass replaces the working set with all children of the current level, and the
            // loop ends on a level with no children.
            while (consumableControls.Length > 0)
            {
                childs.AddRange(consumableControls);
                consumableControls =
                    consumableControls
                        .Select(it =>
                            it.Controls.Cast<Control>())
                        .SelectMany(it2 =>
                            it2)
                        .ToArray();
            }

            return childs.ToArray();
        }

        #region String Processing Helpers

        /// <summary>
        /// Only the exact numbers 1, 2 and 3 get "st", "nd" and "rd"; every other number, including
        /// 21 and 22, gets "th".
        /// </summary>
        public static string GetCountWordEnd(int number)
        {
            switch (number)
            {
                case 1: return "st";
                case 2: return "nd";
                case 3: return "rd";
                default: return "th";
            }
        }

        #endregion

        public static string GetServerAbsoluteUrl(SPSite spSite)
        {
            return spSite.Url + "/";
        }

        public static string GetServerRelativeUrl(SPSite spSite)
        {
            // A root site's "/" becomes "", so appending "/_layouts/..." never produces a double
            // slash; "/sites/a" is returned unchanged.
            return spSite.ServerRelativeUrl == "/" ? "" : spSite.ServerRelativeUrl;
        }

        #region Menu Items For Tasks List
        /// <summary>
        /// Replaces the web's list-wide item menu entries. It deletes every custom action tagged
        /// with the list-wide description, then registers Run now, Enable and Disable on the edit
        /// control block for the tasks list's first content type. Calling it again gives the same
        /// result rather than duplicates.
        /// </summary>
        public static void ListTasksMenuItemsRecreate(SPSite spSite, SPWeb spWeb)
        {
            try
            {
                spWeb.AllowUnsafeUpdates = true;

                // Sequence values place the entries in the menu in the order Run now, Enable,
                // Disable.
                var listMenuItems = new[]
                {
                    new { menuItem = ListTasksMenuItems.Run_now, imageUrl = "~site/_layouts/images/NorraNo/run_now.png", sequence = 40 },
                    new { menuItem = ListTasksMenuItems.Enable, imageUrl = "~site/_layouts/images/NorraNo/enable.png", sequence = 50 },
                    new { menuItem = ListTasksMenuItems.Disable, imageUrl = "~site/_layouts/images/NorraNo/disable.png", sequence = 60 }
                };

                SPList tasksList = GetTasksList(spWeb);
                // A missing tasks list makes this line throw, and the exception reaches the caller
                // through the rethrow below.
                SPContentType contentType = tasksList.ContentTypes[0];

                // ToArray takes a snapshot first, because deleting while enumerating
                // UserCustomActions would change the collection being read.
                foreach (SPUserCustomAction uca in
                        spWeb.UserCustomActions
                            .Cast<SPUserCustomAction>()
                            .Where(it =>
                                it.Description == "NorraNoListTasksMenuItem")
                            .ToArray())
                    uca.Delete();

                // Saves the deletions before new actions are added.
                spWeb.Update();

                for (int i = 0; i < listMenuItems.Length; i++)
                {
                    var menuItem = listMenuItems[i];

                    SPUserCustomAction customAction = spWeb.UserCustomActions.Add();
                    customAction.Description = "NorraNoListTasksMenuItem";
                    customAction.RegistrationType = SPUserCustomActionRegistrationType.ContentType;
                    customAction.RegistrationId = contentType.Id.ToString(); //content type ID 
                    customAction.Location = "EditControlBlock";
                    customAction.Sequence = menuItem.sequence;
                    // The title is derived from the enum name with underscores turned into spaces;
                    // for example, Run_now is shown as "Run now".
                    customAction.Title = menuItem.menuItem.ToString().Replace("_", " ");
                    customAction.Rights = SPBasePermissions.EditListItems;
                    // SharePoint replaces {ListId} and {ItemId} when the menu is rendered. The
                    // action name travels in the CustomAction parameter, and GetPageParams strips
                    // the "amp;" prefix these separators can leave on keys.
                    customAction.Url = GetServerRelativeUrl(spSite) + @"/_layouts/NorraNo/PageMain.aspx?ListId={ListId}&amp;ListItemId={ItemId}&amp;CustomAction=" + menuItem.menuItem.ToString();
                    customAction.ImageUrl = menuItem.imageUrl;
                    customAction.Update();

                    spWeb.Update();
                }
            }
            catch
            {
                // Pauses only when a debugger is attached; the exception is always rethrown to the
                // caller.
                if (Debugger.IsAttached) Debugger.Break();
                throw;
            }
        }

        /// <summary>
        /// Gives one task item its own menu. It ensures the item has a dedicated content type,
        /// derived from the web's "System" type when needed, and registers Run now plus Enable or
        /// Disable, depending on the item's enabled field, on that content type only. Content types
        /// of the list that no item uses are removed along with their actions. Exceptions are
        /// swallowed after Debugger.Break.
        /// </summary>
        public static void ListTasksItemMenuItemsRecreate(SPSite spSite, SPWeb spWeb, SPListItem spListItem)
        {
            try
            {
                // The elevated site and web are reopened by ID inside the delegate, because
                // objects opened before elevation keep the original user's rights.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Both elevated objects are disposed when the delegate ends, so nothing opened
                    // here escapes the method.
                    using (SPSite spSiteElevated = new SPSite(spSite.ID))
                    using (SPWeb spWebElevated = spSiteElevated.OpenWeb(spWeb.ID))
                    {
                        spWeb = spWebElevated;
                        spListItem = spWebElevated.Lists[spListItem.ParentList.ID].GetItemById(spListItem.ID);

                        // Only one of Enable or Disable is offered, chosen from the item's current
                        // enabled value; for example, an enabled item gets Disable with
                        // disable.png.
                        var listMenuItems = new[]
                        {
                            new { menuItem = ListTasksMenuItems.Run_now, imageUrl = "~site/_layouts/images/NorraNo/run_now.png", sequence = 40 },
                            new
                            {
                                menuItem = (bool)spListItem["enabled"] ? ListTasksMenuItems.Disable : ListTasksMenuItems.Enable,
                                imageUrl = "~site/_layouts/images/NorraNo/" + ((bool)spListItem["enabled"] ? "disable" : "enable") + ".png",
                                sequence = 50
                            }
                        };

                        spWeb.AllowUnsafeUpdates = true;
                        SPList spList = spListItem.ParentList;
                        spList.ParentWeb.AllowUnsafeUpdates = true;

                        // Content type IDs still used by items, read before anything is deleted.
                        // The item's own current content type is therefore in use and survives the
                        // cleanup.
                        string[] existedListItemsContentTypesIds =
                            spList.Items
                                .Cast<SPListItem>()
                                .Select(it =>
                                    ToString(it["ContentTypeId"]))
                                .ToArray();

                        // Cleanup candidates are the list's content types that no item uses,
                        // except one named like the list itself.
                        SPContentType[] spContentTypes =
                                spList.ContentTypes
                                    .Cast<SPContentType>()
                                    .Where(it =>
                                        it.Name != spList.Title && !existedListItemsContentTypesIds.Contains(it.Id.ToString()))
                                    .ToArray();

                        // Actions registered to those content types are deleted first, so none are
                        // left pointing at a content type that is about to be removed.
                        foreach (var uca in
                                    spWeb.UserCustomActions
                                        .Cast<SPUserCustomAction>()
                                        .Join(
                                            spContentTypes,
                                            it =>
                                                it.RegistrationId,
                                            it2 =>
                                                it2.Id.ToString(),
                                            (it, it2) =>
                                                it)
                                        .Distinct()
                                        .ToArray())
                            uca.Delete();

                        spWeb.Update();

                        // Index loop rather than foreach, so the array snapshot is used and the
                        // collection is not enumerated while being modified.
                        for (int i = 0; i < spContentTypes.Length; i++)
                        {
                            spContentTypes[i].Delete();
                        }

                        spList.Update();

                        // Reuses the item's current content type when it is not named like the
                        // list, so repeated calls keep one content type per item.
                        SPContentType spContentType =
                                    spList.ContentTypes
                                        .Cast<SPContentType>()
                                        .Where(it =>
                                            it.Name != spList.Title && it.Id.ToString() == ToString(spListItem["ContentTypeId"]))
                                        .FirstOrDefault();

                        // The new content type's name combines the item ID and a fresh GUID, so it
                        // never clashes with an existing one.
                        if (spContentType == null)
                        {
                            SPContentType contentType =
                                spWeb.ContentTypes
                                    .Cast<SPContentType>()
                                    .Where(it =>
                                        it.Name == "System")
                                    .FirstOrDefault();

                            // The parent is looked up by the name "System" among the web's content
                            // types.
                            spContentType =
                                new SPContentType(contentType, spList.ContentTypes, "NorraNoListTasksItemMenuItem_" + spListItem.ID + "_" + Guid.NewGuid().ToString("N"));
                            spList.ContentTypes.Add(spContentType);
                            spList.Update();
                            spWeb.Update();
                        }

                        // Moves the item onto its dedicated content type, so only this item shows
                        // the actions added below.
                        Threading.List.ItemUpdate(ref spListItem,
                            new ValuesGroup<string, object>[]
                            {
                                new ValuesGroup<string, object>() { mVal1 = "ContentTypeId", mVal2 = spContentType.Id }
                            });

                        // Removes this content type's previous actions before adding new ones, so
                        // toggling between Enable and Disable does not pile up entries.
                        foreach (SPUserCustomAction uca in spWeb.UserCustomActions.Cast<SPUserCustomAction>().Where(it => it.RegistrationId == spContentType.Id.ToString()).ToArray())
                            uca.Delete();

                        spWeb.Update();

                        for (int i = 0; i < listMenuItems.Length; i++)
                        {
                            var menuItem = listMenuItems[i];

                            SPUserCustomAction customAction = spWeb.UserCustomActions.Add();
                            customAction.Description = "NorraNoListTasksItemMenuItem";
                            customAction.RegistrationType = SPUserCustomActionRegistrationType.ContentType;
                            customAction.RegistrationId = spContentType.Id.ToString(); //content type ID
                            customAction.Location = "EditControlBlock";
                            customAction.Sequence = menuItem.sequence;
                            customAction.Title = menuItem.menuItem.ToString().Replace("_", " ");
                            customAction.Rights = SPBasePermissions.EditListItems;
                            customAction.Url = GetServerRelativeUrl(spSite) + @"/_layouts/NorraNo/PageMain.aspx?ListId={ListId}&amp;ListItemId={ItemId}&amp;CustomAction=" + menuItem.menuItem.ToString();
                            customAction.ImageUrl = menuItem.imageUrl;
                            customAction.Update();

                            spWeb.Update();
                        }
                    }
                });
            }
            catch
            {
                // Always breaks here, and the exception is not rethrown, so callers cannot tell
                // that the rebuild failed.
                Debugger.Break();
            }
        }

        #endregion

        #region SPWorkflowAssociation Helpers

        /// <summary>
        /// Searches each subfolder of the web's Workflows folder for a file ending in
        /// ".xoml.wfconfig.xml". It returns the first file's text whose Template Name equals the
        /// association's name or its base template's name. Subfolders are checked in their stored
        /// order, and only the first matching file in each is read. Any error ends the search with
        /// null.
        /// </summary>
        public static string GetWorkflowConfigXml(SPWeb spWeb, SPWorkflowAssociation spWorkflowAssociation)
        {
            if (spWorkflowAssociation == null) return null;

            try
            {
                // A web without a Workflows folder returns null right away.
                SPFolder rootFolder = spWeb.GetFolder("Workflows");
                if (!rootFolder.Exists) return null;

                foreach (SPFolder subFolder in rootFolder.SubFolders.Cast<SPFolder>().ToArray())
                {
                    SPFile file = subFolder.Files.Cast<SPFile>().Where(it => it.Name.EndsWith(".xoml.wfconfig.xml")).FirstOrDefault();

                    if (file == null || !file.Exists) continue;

                    string xml;
                    // Reads the file as UTF-8; a byte order mark, if present, selects its own
                    // encoding.
                    using (StreamReader fileStreamReader = new StreamReader(file.OpenBinaryStream(), Encoding.UTF8, true))
                    {
                        xml = fileStreamReader.ReadToEnd();
                    }

                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.LoadXml(xml);

                    // A file without a Template element or Name attribute throws here, and the
                    // outer catch returns null for the whole search.
                    string fileTemplateName = xmlDocument.GetElementsByTagName("Template")[0].Attributes["Name"].Value;

                    if (
                            fileTemplateName == spWorkflowAssociation.Name ||
                            (spWorkflowAssociation.BaseTemplate != null && fileTemplateName == spWorkflowAssociation.BaseTemplate.Name)
                        ) return xml;
                }
            }
            catch {}

            return null;
        }

        /// <summary>
        /// Finds the association's config XML and parses it. It returns null when no config file
        /// matches.
        /// </summary>
        public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(SPWeb spWeb, SPWorkflowAssociation spWorkflowAssociation)
        {
            string xml = GetWorkflowConfigXml(spWeb, spWorkflowAssociation);
            return GetWorkflowAssociationPropertiesInfo(xml);
        }

        /// <summary>
        /// Parses a workflow config into initiation parameter descriptions plus the template's
        /// content type ID. Each Parameter under Initiation that has Name and Type attributes is
        /// matched by name to a Field under Initiation. The field supplies the type, default value,
        /// choices, people group ID and selection set. A null xml returns null.
        /// </summary>
        public static WorkflowAssociationPropertiesInfo GetWorkflowAssociationPropertiesInfo(string xml)
        {
            if (xml == null) return null;

            XmlNode[] xmlNodeParameters = new XmlNode[0];

            XmlNode[] xmlNodesFields = new XmlNode[0];

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(xml);

            // Only Parameters and Fields elements whose parent is Initiation are used; other
            // sections are ignored.
            XmlNode xmlTaskParameters = xmlDocument.GetElementsByTagName("Parameters").Cast<XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "Initiation").FirstOrDefault();

            if (xmlTaskParameters != null) xmlNodeParameters = xmlTaskParameters.ChildNodes.Cast<XmlNode>().ToArray();

            XmlNode xmlTaskFields = xmlDocument.GetElementsByTagName("Fields").Cast<XmlNode>().Where(it => it.ParentNode != null && it.ParentNode.Name == "Initiation").FirstOrDefault();

            if (xmlTaskFields != null) xmlNodesFields = xmlTaskFields.ChildNodes.Cast<XmlNode>().ToArray();

            // Returns the value of the Default element's first child. For <Default>abc</Default>
            // that child is the text node, giving "abc"; no Default element gives null.
            Func<XmlNode, string> funcGetDefaultValue = (xmlNode) =>
            {
                XmlNode xmlNodeDefault =
                        xmlNode.ChildNodes
                            .Cast<XmlNode>()
                            .Where(it4 =>
                                it4.Name == "Default")
                            .FirstOrDefault();

                if (xmlNodeDefault != null)
                    return
                        xmlNodeDefault.ChildNodes.Cast<XmlNode>().Select(it5 => it5.Value).FirstOrDefault();

                return null;
            };

            // Returns (display name, value) pairs for each child of CHOICES, but only when the
            // node carrying CHOICES has a Format attribute; otherwise it returns an empty array.
            // For example, a child with DisplayName "High" and text "1" gives ("High", "1").
            // Without DisplayName, the first value is the node's Value, which is null for an
            // element.
            Func<XmlNode, ValuesGroup<string, string>[]> funcGetChoices = (xmlNode) =>
            {
                XmlNode xmlNodeChoices =
                        xmlNode.ChildNodes
                            .Cast<XmlNode>()
                            .Where(it4 =>
                                it4.Name == "CHOICES")
                            .FirstOrDefault();

                if (xmlNodeChoices != null)
                    if (xmlNode.Attributes.Cast<XmlAttribute>().Select(it8 => it8.Name).Contains("Format"))
                        return
                            xmlNodeChoices
                                .ChildNodes
                                .Cast<XmlNode>()
                                .Select(xmlNodeChoice =>
                                    new ValuesGroup<string, string>()
                                    {
                                        mVal1 = xmlNodeChoice.Attributes != null && xmlNodeChoice.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("DisplayName") ? xmlNodeChoice.Attributes["DisplayName"].Value : xmlNodeChoice.Value,
                                        mVal2 = xmlNodeChoice.InnerText
                                    }).ToArray();

                return new ValuesGroup<string, string>[0];
            };

            // Maps UserSelectionMode to a picker selection set: "PeopleOnly" gives "User,DL",
            // "PeopleAndGroups" gives "User,DL,SecGroup,SPGroup", and anything else gives null.
            Func<string, string> funcGetSelectionSet = (userSelectionScope) =>
            {
                if (userSelectionScope == "PeopleOnly")
                    return "User,DL";
                else
                    if (userSelectionScope == "PeopleAndGroups")
                        return "User,DL,SecGroup,SPGroup";

                return null;
            };

            // A chain of projections that adds one value per step for each parameter's matching
            // field. UserSelectionScope is parsed as an integer group ID and is null when absent
            // or not numeric. A child named AssignmentType replaces the field's own choices with
            // its own choices, even when that list is empty. Only the first field with a matching
            // Name is used.
            WorkflowAssociationParameterInfo[] workflowAssociationParameterInfos =
                xmlNodeParameters
                    .Select(xmlNodeParameter =>
                        new
                        {
                            xmlNodeParameter = xmlNodeParameter,
                            attributesNames =
                                xmlNodeParameter.Attributes.Cast<XmlAttribute>().Select(it2 => it2.Name).ToArray()
                        })
                    .Where(e =>
                        e.attributesNames.Contains("Name") && e.attributesNames.Contains("Type"))
                    .Select(e =>
                        new
                        {
                            parameter = e,
                            field =
                                xmlNodesFields
                                    .Where(xmlNodeField =>
                                        xmlNodeField.Attributes["Name"].Value == e.xmlNodeParameter.Attributes["Name"].Value)
                                    .Select(xmlNodeField =>
                                        new
                                        {
                                            xmlNodeField = xmlNodeField,
                                            defaultValue = funcGetDefaultValue(xmlNodeField)
                                        })
                                    .Select(e2 =>
                                        new
                                        {
                                            xmlNodeField = e2.xmlNodeField,
                                            defaultValue = e2.defaultValue,
                                            choices = funcGetChoices(e2.xmlNodeField)
                                        })
                                    .Select(e3 =>
                                        new
                                        {
                                            xmlNodeField = e3.xmlNodeField,
                                            defaultValue = e3.defaultValue,
                                            choices = e3.choices,
                                            sharepointPeopleGroupId =
                                                e3.xmlNodeField.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("UserSelectionScope") ?
                                                TryParse<int>(e3.xmlNodeField.Attributes["UserSelectionScope"].Value)
                                                :
                                                null
                                        })
                                    .Select(e4 =>
                                        new
                                        {
                                            xmlNodeField = e4.xmlNodeField,
                                            defaultValue = e4.defaultValue,
                                            choices = e4.choices,
                                            sharepointPeopleGroupId = e4.sharepointPeopleGroupId,
                                            selectionSet =
                                                e4.xmlNodeField.Attributes.Cast<XmlAttribute>().Select(it6 => it6.Name).Contains("UserSelectionMode") ?
                                                funcGetSelectionSet(e4.xmlNodeField.Attributes["UserSelectionMode"].Value)
                                                :
                                                null
                                        })
                                    .Select(e5 =>
                                        new
                                        {
                                            xmlNodeField = e5.xmlNodeField,
                                            defaultValue = e5.defaultValue,
                                            choices = e5.choices,
                                            sharepointPeopleGroupId = e5.sharepointPeopleGroupId,
                                            selectionSet = e5.selectionSet,
                                            assignmentTypeChoices =
                                                e5.xmlNodeField.ChildNodes
                                                    .Cast<XmlNode>()
                                                    .Where(xmlNodeField2 =>
                                                        xmlNodeField2.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("Name") && xmlNodeField2.Attributes["Name"].Value == "AssignmentType")
                                                    .Select(xmlNodeField2 =>
                                                        new
                                                        {
                                                            xmlNodeField2 = xmlNodeField2,
                                                            choices2 = funcGetChoices(xmlNodeField2)
                                                        })
                                                    .Select(p =>
                                                        p.choices2)
                                                    .FirstOrDefault()
                                        })
                                    .Select(e6 =>
                                        new
                                        {
                                            type = e6.xmlNodeField.Attributes["Type"].Value,
                                            defaultValue = e6.defaultValue,
                                            choices = e6.assignmentTypeChoices == null ? e6.choices : e6.assignmentTypeChoices,
                                            sharepointPeopleGroupId = e6.sharepointPeopleGroupId,
                                            selectionSet = e6.selectionSet
                                        })
                                    .FirstOrDefault()
                        })
                    .Select(e =>
                        new WorkflowAssociationParameterInfo()
                        {
                            mName = e.parameter.xmlNodeParameter.Attributes["Name"].Value,
                            mType = e.field.type,
                            mValueType = e.parameter.xmlNodeParameter.Attributes["Type"].Value,
                            mDefaultValue = new ValuesGroup<string, string>() { mVal1 = "", mVal2 = e.field.defaultValue },
                            mChoices = e.field.choices,
                            mSharepointPeopleGroupId = e.field.sharepointPeopleGroupId,
                            mSelectionSet = e.field.selectionSet
                        })
                    .ToArray();

            // Only a Template directly under WorkflowConfig supplies the content type ID; without
            // one, or without a ContentTypeID attribute, the ID is "".
            XmlNode xmlTemplate =
                    xmlDocument.GetElementsByTagName("Template")
                        .Cast<XmlNode>()
                        .Where(it =>
                            it.ParentNode != null && it.ParentNode.Name == "WorkflowConfig")
                        .FirstOrDefault();

            // The default value is wrapped in a pair whose first value is always "".
            return new WorkflowAssociationPropertiesInfo()
            {
                mContentTypeId =
                    xmlTemplate != null && xmlTemplate.Attributes.Cast<XmlAttribute>().Select(it => it.Name).Contains("ContentTypeID") ?
                        xmlTemplate.Attributes["ContentTypeID"].Value
                        :
                        "",
                mWorkflowAssociationParameterInfos = workflowAssociationParameterInfos
            };
        }

        #endregion

        #region Jobs Helpers

        /// <summary>
        /// Returns the scheduler's timer job definitions, matched by two fixed job names; jobs with
        /// other names are ignored.
        /// </summary>
        public static SPJobDefinition[] GetJobs(SPTimerService spTimerService)
        {
            string[] jobNames = new[] { "HarePoint Workflow Scheduler Job", "HarePoint Workflow Scheduler Job Logs Clearing" };

            return
                spTimerService.JobDefinitions.Cast<SPJobDefinition>()
                    .Where(it => jobNames.Contains(it.Name))
                    .ToArray();
        }

        /// <summary>
        /// Deletes the scheduler jobs whose names appear in names. A null names deletes both jobs.
        /// </summary>
        public static void DeleteJobs(SPSite spSite, SPWeb spWeb, SPTimerService spTimerService, string[] names)
        {
            spWeb.AllowUnsafeUpdates = true;

            // GetJobs already returns an array, so deleting jobs does not disturb the enumeration.
            foreach (SPJobDefinition spJobDefinition in
                        GetJobs(spTimerService)
                            .Where(it =>
                                names == null || names.Contains(it.Name))
                            .ToArray())
            {
                spJobDefinition.Delete();
                // The timer service is saved after each deletion rather than once at the end.
                spTimerService.Update();
            }
        }

        #endregion

        #region Webpart And Control Helpers

        /// <summary>
        /// Adds the current theme's layout stylesheets to the page header and clears the CSS class
        /// of the web part's wrapper element. Without a theme, it links the locale's themable
        /// layouts.css. Errors are swallowed after Debugger.Break, so the page still renders
        /// unstyled.
        /// </summary>
        public static void WebPartFixStyles(UserControl thisClass, SPSite spSite, SPWeb spWeb)
        {
            try
            {
                Page page = thisClass.Page;
                string tryGetThemeUrlForWeb = ThmxTheme.GetThemeUrlForWeb(spWeb);
                // An empty theme URL means the web has no theme, which selects the locale
                // stylesheet branch below.
                ThmxTheme thmxThemeCurrent = string.IsNullOrEmpty(tryGetThemeUrlForWeb) ? null : ThmxTheme.Open(spSite, tryGetThemeUrlForWeb);

                SPFile[] allcsses;

                // A theme's files are found by looking, under both themed folder roots, for the
                // subfolder holding the current theme file. From that subfolder it takes every
                // file whose name starts with "layouts" and ends with ".css", ignoring case.
                if (thmxThemeCurrent != null)
                {
                    string[] checkPathsComponents = new[]
                    {
                        @"_catalogs\theme\Themed",
                        @"_themes"
                    };
                    // Roots that do not exist in the web are skipped; a theme found in neither
                    // root yields no stylesheets.
                    allcsses =
                        checkPathsComponents
                            .Select(path =>
                                new
                                {
                                    path = path,
                                    tryFolder = spWeb.GetFolder(path)
                                })
                            .Where(e =>
                                e.tryFolder.Exists)
                            .Select(it =>
                                it.tryFolder.SubFolders.Cast<SPFolder>())
                            .SelectMany(it2 =>
                                it2)
                            .Select(spFolder =>
                                new
                                {
                                    spFolder = spFolder,
                                    files = spFolder.Files.Cast<SPFile>()
                                })
                            .Where(it3 =>
                                it3.files.Where(it4 =>
                                    it4.Url == thmxThemeCurrent.File.Url
                                    ).Count() > 0)
                            .Select(e =>
                                e.files.Where(spFile =>
                                    spFile.Name.ToLower().StartsWith("layouts") && spFile.Name.ToLower().EndsWith(".css")
                                    )
                                )
                            .SelectMany(it =>
                                it)
                            .ToArray();
                }
                else
                    allcsses = new[] { spWeb.GetFile(@"_layouts/" + spWeb.RegionalSettings.LocaleId + @"/styles/Themable/layouts.css") };

                // One link element per stylesheet is appended to the header, after links already
                // there.
                foreach (SPFile file in allcsses)
                {
                    HtmlLink link =
                        new HtmlLink() { Href = file.ServerRelativeUrl };
                    link.Attributes.Add(@"rel", @"stylesheet");
                    link.Attributes.Add(@"type", @"text/css");
                    page.Header.Controls.Add(link);
                }

                WebPart webPart = thisClass.Parent as WebPart;
                // The element ID is "WebPart" followed by the web part's Qualifier; the script
                // only runs when the control is hosted directly in a WebPart.
                if (webPart != null) JavaScriptBuilder.SetStartupScript(thisClass, page, @"(document.getElementById(""WebPart" + webPart.Qualifier + @""")).className = """";");
            }
            catch
            {
                // Any failure above, such as a page without a header control, ends up here.
                Debugger.Break();
            }
        }

        #endregion

        #region OS Helpers

        /// <summary>
        /// Reads installed product codes from the remote machine's registry. Each code is mapped
        /// through Consts.mSharepointProductsNamesByCodes, and codes without a name are dropped.
        /// The result is null when the registry cannot be read, which is different from an empty
        /// array when no known product is found.
        /// </summary>
        public static string[] GetSharepointProductsNames(string hostName)
        {
            try
            {
                // Opening the remote hive needs registry access to hostName; a missing subkey
                // gives a null key, which fails below and returns null.
                using (RegistryKey registryBaseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, hostName))
                using (RegistryKey registryKey = registryBaseKey.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\WSS\InstalledProducts\"))
                {
                    var names = registryKey.GetValueNames();

                    // Each registry value's data, not its name, is the product code looked up in
                    // the map.
                    return (
                            from keyParamName in names
                            select new { keyParamName = keyParamName, keyParamValue = ToString(registryKey.GetValue(keyParamName)) }
                            into e
                            select new
                            {
                                pair = e,
                                productName =
                                    Consts.mSharepointProductsNamesByCodes.Keys.Contains(e.keyParamValue) ? Consts.mSharepointProductsNamesByCodes[e.keyParamValue] : null
                            }
                            into e
                            where e.productName != null
                            select e.productName
                            ).ToArray();
                }
            }
            catch {}

            // Reached only after an exception.
            return null;
        }

        #endregion

        public static double GetSum(IEnumerable<double> values)
        {
            // Returns 0 for an empty sequence. A non-empty sequence is enumerated twice, once by
            // Count and once by Sum.
            return values.Count() != 0 ? values.Sum() : 0;
        }
    }
}
