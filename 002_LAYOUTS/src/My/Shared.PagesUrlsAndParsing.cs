/*
 * Helpers on the shared static class for SharePoint page work: hiding web parts, routing ribbon
 * postbacks, turning off validation across control trees, reading list form dialog parameters,
 * parsing strings into typed values, building site and page URLs, and recreating lists while
 * carrying item values over. Ribbon handling works as a pair. ListItemFormSetEventsForRibbon
 * registers client script on the page, and ListItemProcessRibbonEvents later reads the returned
 * __EVENTARGUMENT through GetPageParams and ConvertFromClientControlEventArg. Request-reading
 * methods go through HttpRequest.Params, so query string, form, cookie and server variable values
 * are all seen. ListsRecreate chains GetListItemValues, ListsAdd and ListItemSave to snapshot a
 * list, rebuild it and refill it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections;
using Microsoft.SharePoint;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Globalization;
using Microsoft.SharePoint.Administration;

using My;

namespace My
{
	public static partial class Shared
	{
		/// <summary>
		/// Makes the web part that directly contains thisControl the only visible one on the page;
		/// does nothing when the direct parent is not a WebPart.
		/// </summary>
		public static void WebPartHideOther(Control thisControl)
		{
			var thisWebPart = thisControl.Parent as WebPart;
			if (thisWebPart == null) return;
			// The part's parent is expected to be the SharePoint web part manager; any other
			// parent type makes this cast throw.
			var webPartManager = (SPWebPartManager)thisWebPart.Parent;
			var webPartsArray = webPartManager.WebParts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().ToArray();

			// Every part in the manager is hidden except this one, which is explicitly set
			// visible, so a call also restores this part if it was hidden earlier.
			Array.ForEach(webPartsArray, webPart => webPart.Hidden = webPart != thisWebPart);
		}

		/// <summary>
		/// Registers startup script built for the publish command id; ListItemProcessRibbonEvents
		/// expects that same id back as the sender when the ribbon posts back.
		/// </summary>
		public static void ListItemFormSetEventsForRibbon(object thisClass, Page page)
		{
			JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeSetRibbonEvents(
				new[] { "Ribbon.ListForm.Edit.Commit.Publish" }
				));
		}

		/// <summary>
		/// Handles a ribbon postback in two rounds: an argument of "False" makes the page post back
		/// again with the same parent and sender and "True", and any other single argument
		/// dispatches on the sender id, so the publish command ends by calling funcBtnSaveClick
		/// with null sender and args.
		/// </summary>
		public static void ListItemProcessRibbonEvents(object thisClass, Page page, Action<object, EventArgs> funcBtnSaveClick)
		{
			var pageParams = GetPageParams(page.Request);
			// GetPageParams strips characters from keys, but "__EVENTARGUMENT" contains none of
			// them, so the key is found unchanged.
			if (!pageParams.Keys.Contains("__EVENTARGUMENT")) return;
			string senderParentId, senderId;
			string[] args;
			var success = ConvertFromClientControlEventArg(pageParams["__EVENTARGUMENT"], out senderParentId, out senderId, out args);
			if (!success) return;
			// Only arguments whose first part is "Ribbon" and that carry exactly one argument
			// after the sender id are handled; every other postback is ignored.
			if (senderParentId != "Ribbon") return;
			if (args.Length != 1) return;
			var commandId = args[0];
			// false.ToString() is "False", so the comparison is case-sensitive and "false" falls
			// through to the switch.
			if (commandId == false.ToString())
				JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeDoPostBack(
					ConvertToClientControlEventArg(senderParentId, senderId, true.ToString())
					));
			else
				switch (senderId)
				{
					case "Ribbon.ListForm.Edit.Commit.Publish":
						funcBtnSaveClick(null, null);
						break;
				}
		}

		/// <summary>
		/// Joins parent id, sender id and args with GetDelimiter(1); with one argument the result
		/// splits back into exactly three parts in ConvertFromClientControlEventArg.
		/// </summary>
		public static string ConvertToClientControlEventArg(string senderParentId, string senderId, params string[] args)
		{
			return senderParentId + GetDelimiter(1) + senderId + GetDelimiter(1) + ArrayToString(args.ToArray(), GetDelimiter(1));
		}

		/// <summary>
		/// Reverses ConvertToClientControlEventArg; the out values are set to empty first, so
		/// callers get empty strings and an empty array whenever false is returned.
		/// </summary>
		public static bool ConvertFromClientControlEventArg(string clientControlEventArg, out string senderParentId, out string senderId, out string[] args)
		{
			senderParentId = "";
			senderId = "";
			args = new string[0];

			var arrayStrings = clientControlEventArg.Split(new[] { GetDelimiter(1) }, StringSplitOptions.None);
			// Fewer than three parts means there is no sender id followed by an argument slot, so
			// the string is rejected.
			if (arrayStrings.Length < 3) return false;

			senderParentId = arrayStrings[0];
			senderId = arrayStrings[1];
			// All parts after the sender id become args, so an argument that itself contains the
			// delimiter ends up split into several args.
			args = arrayStrings.Skip(2).ToArray();

			return true;
		}

	    /// <summary>
	    /// Uses reflection to set CausesValidation to false on the given control and on every
	    /// descendant that exposes a property of that name, so postback controls no longer trigger
	    /// page validation.
	    /// </summary>
	    public static void FixAspForm(Control control) 
        {
            // The root control is part of the list, so its own property is changed too.
            var allControls = GetChilds(new [] { control});
		    Array.ForEach(allControls
			    .Select(it => new { it = it, property = it.GetType().GetProperty("CausesValidation") })
			    .Where(a => a.property != null)
			    .Select(a => new { it = a.it, property = a.property })
			    .ToArray(), pair =>
			    {
				    pair.property.SetValue(pair.it, false, null);
			    });
	    }

		/// <summary>
		/// Flattens a control and all of its nested Controls collections into one array.
		/// </summary>
		public static Control[] GetChilds(Control[] controls)
		{
			return GetChilds(controls, it => it.Controls.Cast<Control>());
		}

		/// <summary>
		/// Walks the child relation level by level: the result holds all input objects, then all
		/// their children, then the grandchildren, and the loop ends only when a level yields no
		/// children. An object reached through two parents appears twice.
		/// </summary>
		public static T[] GetChilds<T>(T[] objects, Func<T, IEnumerable<T>> funcGetChilds)
		{
			var ret = new List<T>();

			var newObjects = objects;
			while (newObjects.Length > 0)
			{
				ret.AddRange(newObjects);
				// Children of every object in the current level form the next level; for a root
				// with two children that each have one child, the levels hold 1, 2 and 2 objects
				// and the result has 5 entries.
				newObjects = newObjects.Select(it => funcGetChilds(it)).SelectMany(it => it).ToArray();
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Uses the "URL" request parameter to decide the form kind.
		/// </summary>
		public static ListDialogType GetListDialogType(HttpRequest httpRequest, out bool isLinkToItemClicked)
		{
			// Example: http://sharepoint/Lists/Announcements/EditForm.aspx?ID=1&RootFolder=%2FLists%2FAnnouncements&IsDlg=1
			// Example: http://sharepoint/Lists/Announcements/DispForm.aspx?ID=1&RootFolder=*&IsDlg=1

			return GetListDialogType(httpRequest, out isLinkToItemClicked, "URL");
		}

		/// <summary>
		/// Tests the named parameter's value by substring in a fixed order (NewItem.aspx,
		/// EditForm.aspx, then DispForm.aspx) and falls back to New when none matches, including
		/// when the parameter is absent.
		/// </summary>
		public static ListDialogType GetListDialogType(HttpRequest httpRequest, out bool isLinkToItemClicked, string parameterUrlName)
		{
			isLinkToItemClicked = false;
			var url = ToString(httpRequest.Params[parameterUrlName]);

			// usually                   Source=http://sharepoint/Lists/Announcements/DispForm.aspx?IsDlg=1
			// on [Add document workflow]  Source=http%3a%2f%2fsharepoint%2fForms%2fAllItems%2easpx
			// workflow status                                           IsDlg=1

			if (url.Contains("NewItem.aspx")) return ListDialogType.New;
			if (url.Contains("EditForm.aspx")) return ListDialogType.Edit;
			if (url.Contains("DispForm.aspx"))
			{
				// Only for display forms: a link click is assumed when Source is present and
				// RootFolder is not, so a request carrying RootFolder=* gives false.
				isLinkToItemClicked = httpRequest.Params.AllKeys.Contains("Source") && (httpRequest.Params.AllKeys.Contains("RootFolder") == false);
				return ListDialogType.Disp;
			}

			return ListDialogType.New;
		}

		/// <summary>
		/// Takes the title configured for the dialog type in Consts.mListDialogTitles, and a fixed
		/// default title when the type has no entry.
		/// </summary>
		public static void SetListItemDialogTitle(object thisClass, Page page, ListDialogType listDialogType)
		{
			var title = Consts.mListDialogTitles.Keys.Contains(listDialogType) ? Consts.mListDialogTitles[listDialogType] : "HarePoint Workflow Scheduler";

			SetListItemDialogTitle(thisClass, page, title);
		}

		/// <summary>
		/// Registers startup script that sets the SharePoint dialog title to the given text.
		/// </summary>
		public static void SetListItemDialogTitle(object thisClass, Page page, string title)
		{
			JavaScriptBuilder.SetStartupScript(thisClass, page, JavaScriptBuilder.CodeSetTitleSharepointListDialog(title));
		}

		/// <summary>
		/// Returns the ID request parameter as an int, or -1 when it is missing or is not a whole
		/// number, for example ID=abc.
		/// </summary>
		public static int GetListDialogItemId(HttpRequest httpRequest)
		{
			// key can be in different case sensitive, ex.: id, ID, Id
			var parameterOfIdName = "ID";

			var keys = httpRequest.Params.AllKeys.ToList();
			// The key check ignores case, and the Params lookup below is also case-insensitive, so
			// "id" or "Id" are found through the "ID" name.
			var hasIdKey = keys.Contains(parameterOfIdName, StringComparer.OrdinalIgnoreCase);
			if (hasIdKey == false) return -1;

			var val = Shared.ToString(httpRequest.Params[parameterOfIdName]);
			int valInt;
			var valOk = int.TryParse(val, out valInt);
			if (valOk == false) return -1;

			return valInt;
		}

		/// <summary>
		/// Builds a dictionary of every non-null request parameter, keyed by a cleaned name, with
		/// values passed through Shared.ToString.
		/// </summary>
		public static Dictionary<string, string> GetPageParams(HttpRequest httpRequest)
		{
			Func<string, string> funcReplace = it =>
			{
				var ret = it;
				// Removal runs in list order, so "&amp;ID" loses "&", then "amp", then ";" and
				// becomes "ID". Keys damaged by an HTML-encoded query string can still be looked
				// up this way.
				Array.ForEach(new[] { "&", "amp", ",", ".", ";" }, str => { ret = ret.Replace(str, ""); });
				ret = ret.Trim();
				return ret;
			};
			// Two keys that become equal after cleaning, such as "a.b" and "ab", make ToDictionary
			// throw an ArgumentException.
			return httpRequest.Params.AllKeys.Where(it => it != null).Select(key => new { key = key, val = Shared.ToString(httpRequest.Params[key]) }).ToDictionary(p => funcReplace(p.key), el => el.val);
		}

		/// <summary>
		/// True when the cleaned request parameters contain a key spelled exactly WebApplicationId;
		/// the dictionary lookup is case-sensitive.
		/// </summary>
		public static bool IsWebApplicationSelectorEvent(Page page)
		{
			const string webApplicationIdKeyName = "WebApplicationId";
			var pageParams = GetPageParams(page.Request);
			return pageParams.Keys.Contains(webApplicationIdKeyName);
		}

		/// <summary>
		/// True only when the string is an absolute URI; relative paths, null and malformed strings
		/// make the Uri constructor throw, and the caught exception gives false.
		/// </summary>
		public static bool CheckUrl(string url)
		{
			try
			{
				new Uri(url);
				return true;
			}
			catch { }

			return false;
		}

        /// <summary>
        /// Parses a string into the requested value type and returns null when it does not parse;
        /// unsupported types throw NotSupportedException.
        /// </summary>
        public static T? TryParse<T>(string val) where T : struct
        {
            val = Shared.ToString(val);

            if (typeof(T).IsEnum)
            {
                var valLower = val.ToLower();
                // Enums match by member name, ignoring case; a numeric string matches no name and
                // gives null.
                return Enum.GetValues(typeof(T)).Cast<T>().Where(it => it.ToString().ToLower() == valLower).Select(it => (T?)it).FirstOrDefault();
            }

            var typeT = typeof(T);

            if (typeT == typeof(bool))
            {
                bool ok, valBool;
                // Integers are tried first, so any nonzero number such as "2" or "0x1" gives true
                // and "0" gives false; otherwise bool.TryParse accepts "true" or "false" in any
                // case.
                var valInt = TryParse<int>(val);

                if (valInt != null)
                {
                    ok = true;
                    valBool = Convert.ToBoolean(valInt.Value, CultureInfo.InvariantCulture);
                }
                else
                    ok = bool.TryParse(val, out valBool);

                if (ok == false) return null;
                return (T?)(object)valBool;
            }

            if ((typeT == typeof(int)) || (typeT == typeof(long)))
            {
                var numberStyles = NumberStyles.Any;
                // Only the lowercase "0x" prefix switches to hex; Replace removes every "0x" in
                // the string, so "0xFF" becomes "FF" and parses as 255.
                if (val.StartsWith("0x"))
                {
                    val = val.Replace("0x", "");
                    numberStyles = NumberStyles.HexNumber; //http://msdn.microsoft.com/en-us/library/87ks4fb2.aspx
                }

                if (typeT == typeof(int))
                {
                    int valInt;
                    // NumberStyles.Any allows separators, signs and currency symbols, so "1,000"
                    // parses as 1000 under the invariant culture.
                    var ok = int.TryParse(val, numberStyles, CultureInfo.InvariantCulture, out valInt); // don't use Shared.CultureInfo
                    if (ok == false) return null;
                    return (T?)(object)valInt;
                }
                if (typeT == typeof(long))
                {
                    long valLong;
                    var ok = long.TryParse(val, numberStyles, CultureInfo.InvariantCulture, out valLong); // don't use Shared.CultureInfo
                    if (ok == false) return null;
                    return (T?)(object)valLong;
                }
            }

            if ((typeT == typeof(float)) || (typeT == typeof(double)) || (typeT == typeof(decimal)))
            {
                // More than one comma, or a comma before the first dot, marks commas as thousand
                // separators and removes them, so "1,234.56" becomes "1234.56"; with no dot,
                // IndexOf gives -1 and a single comma is kept.
                if (val.Where(it => it == ',').Count() > 1 || val.IndexOf(',') < val.IndexOf('.')) val = val.Replace(",", "");
                // Several dots are treated as thousand separators, so "1.234.567" becomes
                // "1234567".
                if (val.Where(it => it == '.').Count() > 1) val = val.Replace(".", "");
                // A single remaining comma is taken as the decimal mark, so "3,5" becomes "3.5"
                // before invariant parsing.
                val = val.Replace(",", ".");

                if (typeT == typeof(float))
                {
                    float valFloat;
                    var ok = float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out valFloat); // don't use Shared.CultureInfo
                    if (ok == false) return null;
                    return (T?)(object)valFloat;
                }
                if (typeT == typeof(double))
                {
                    double valDouble;
                    var ok = double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out valDouble); // don't use Shared.CultureInfo
                    if (ok == false) return null;
                    return (T?)(object)valDouble;
                }
                if (typeT == typeof(decimal))
                {
                    decimal valDecimal;
                    var ok = decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out valDecimal); // don't use Shared.CultureInfo
                    if (ok == false) return null;
                    return (T?)(object)valDecimal;
                }
            }

            if (typeT == typeof(Guid))
            {
                var valGuid = Guid.Empty;
                var ok = true;
                try
                {
                    // The Guid constructor throws on malformed text, and the caught exception
                    // turns into null.
                    valGuid = new Guid(val);
                }
                catch { ok = false; }
                if (ok == false) return null;
                return (T?)(object)valGuid;
            }

            if (typeT == typeof(DateTime))
            {
                long valFileTime;
                // A whole-number string takes priority over parsing the text as a date.
                var okFileTime = long.TryParse(val, out valFileTime); // wf sends like so '128359368000000000'
                DateTime valDateTime;
                // Date text is parsed with the current culture.
                var okDateTime = DateTime.TryParse(val, out valDateTime);

                if (okFileTime == false)
                {
                    if (okDateTime == false) return null;
                    return (T?)(object)valDateTime;
                }
                else
                {
                    // The number goes to the DateTime constructor that takes ticks; a value
                    // outside the DateTime tick range makes that constructor throw.
                    return (T?)(object)new DateTime(valFileTime);
                }
            }

            if (typeT == typeof(Version))
            {
                var ok = false;
                Version valVersion = null;
                try
                {
                    valVersion = new Version(val);
                    ok = true;
                }
                catch { ok = false; }
                if (ok == false) return null;
                return (T?)(object)valVersion;
            }

            throw new NotSupportedException("{0} not supported".Replace("{0}", typeT.Name));
        }

        /// <summary>
        /// Reference-type counterpart of TryParse that supports only Version; text the Version
        /// constructor rejects, null included, yields null, and any other type throws
        /// NotSupportedException.
        /// </summary>
        public static T TryParseClass<T>(string val) where T : class
        {
            var typeT = typeof(T);

            if (typeT == typeof(Version))
            {
                var ok = false;
                Version valVersion = null;
                try
                {
                    valVersion = new Version(val);
                    ok = true;
                }
                catch { ok = false; }
                if (ok == false) return null;
                return (T)(object)valVersion;
            }

            throw new NotSupportedException("{0} not supported".Replace("{0}", typeT.Name));
        }

        public static string GetSiteCentralAdministrationUrl()
        {
            // Default-zone address of the local farm's Central Administration web application,
            // without a trailing slash.
            return SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri.TrimEnd('/');
        }

        public static SPSite GetSiteCentralAdministration()
        {
            return GetSite(GetSiteCentralAdministrationUrl());
        }

        public static bool IsCodeInBrowser()
        {
            // True when running inside a SharePoint request context, where SPContext.Current is
            // set, and false outside one.
            return SPContext.Current != null;
        }

        /// <summary>
        /// Renames the display title of the field whose static name is LinkTitle in the named list;
        /// the work runs inside Threading.TryUpdate, and any exception it returns is rethrown to
        /// the caller.
        /// </summary>
        public static void ListFieldTitleNameChange(Guid siteGuid, Guid webGuid, string listTitle, string fieldTitleDestinationTitle)
        {
            var ex = Threading.TryUpdate(() =>
            {
                using (var spSite = Shared.GetSite(siteGuid))
                using (var spWeb = Shared.GetWeb(spSite, webGuid))
                {
                    var spList = Shared.GetList(spWeb, listTitle);
                    // SingleOrDefault gives null when no field matches, and a missing field ends
                    // the update without error; more than one match throws.
                    var spField = spList.Fields.Cast<SPField>().SingleOrDefault(it => it.StaticName == "LinkTitle");
                    if (spField == null) return;
                    spField.Title = fieldTitleDestinationTitle;
                    spField.Update();
                }
            });
            if (ex != null) throw ex;
        }

        public static string GetListFieldUserValue(SPUser spUser)
        {
            // Builds the "id;#name" text SharePoint uses for user field values; for example, ID 7
            // with name Admin gives "7;#Admin".
            return spUser.ID.ToString() + ";#" + spUser.Name;
        }

        public static bool IsFeatureEventReceiverRunnedFromVisualStudio()
        {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Detects the Visual Studio SharePoint deployment host by its process name.
            return (currentProcess != null) && (currentProcess.ProcessName.Contains("vssphost"));
        }

        public static string GetServerUrl(string absoluteUrl)
        {
            var splittedUrl = absoluteUrl.Split(new[] { '/' });
            var serverUrlParts = splittedUrl.Take(3).ToArray();
            var serverUrl = ArrayToString(serverUrlParts, "/");
            return serverUrl;
        }

        public static string GetSiteAbsoluteUrl(SPSite spSite)
        {
            return spSite.Url;
        }

        public static string GetSiteRelativeUrl(SPSite spSite)
        {
            // The trailing slash is removed, so a root site collection's "/" becomes an empty
            // string and paths can be appended as "/Lists/...".
            return spSite.ServerRelativeUrl.TrimEnd('/');
        }

        public static string GetWebAbsoluteUrl(SPWeb spWeb)
        {
            return spWeb.Url;
        }

        public static string GetWebRelativeUrl(SPWeb spWeb)
        {
            // Same trimming as GetSiteRelativeUrl; the root web gives an empty string.
            return spWeb.ServerRelativeUrl.TrimEnd('/');
        }

        public static string GetRelativeUrlFromAbsoluteUrl(string pageUrl, SPWebApplication spWebApplication)
        {
            return GetRelativeUrlFromAbsoluteUrl(pageUrl, Shared.GetWebApplicationUrl(spWebApplication));
        }

        public static string GetRelativeUrlFromAbsoluteUrl(string pageUrl, SPSite spSiteOfAbsoluteUrl)
        {
            return GetRelativeUrlFromAbsoluteUrl(pageUrl, Shared.GetSiteAbsoluteUrl(spSiteOfAbsoluteUrl));
        }

        public static string GetRelativeUrlFromAbsoluteUrl(string pageUrl, SPWeb spWebOfAbsoluteUrl)
        {
            return GetRelativeUrlFromAbsoluteUrl(pageUrl, Shared.GetWebAbsoluteUrl(spWebOfAbsoluteUrl));
        }

        private static string GetRelativeUrlFromAbsoluteUrl(string pageUrl, string spWebApplicationOrSpSiteOrSpWebAbsoluteUrl)
        {
            var pageUrlParts = pageUrl.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            var spWebApplicationOrSpSiteOrSpWebAbsoluteUrlParts = spWebApplicationOrSpSiteOrSpWebAbsoluteUrl.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            var relativeUrlParts = pageUrlParts.Skip(spWebApplicationOrSpSiteOrSpWebAbsoluteUrlParts.Length).ToArray();
            var relativeUrl = "/" + Shared.ArrayToString(relativeUrlParts, "/");
            return relativeUrl;
        }

        // http://:10000/Workflows_Scheduler/Lists/Outside/2_.000?ID=3&p_ID=1&ServerRedirectedEmbedUri=%2fWorkflows_Scheduler%2fLists%2fOutside%2f2_%2e000
        public static string GetPageUrl(HttpRequest httpRequest)
        {
            // RawUrl holds the path and query as the client sent them, so the result keeps the
            // query string; a trailing slash is trimmed.
            return (Shared.GetServerUrl(httpRequest.Url.AbsoluteUri) + httpRequest.RawUrl).TrimEnd('/');
        }

        /// <summary>
        /// In each group, mVal1 is a type whose static field values name the list's own fields,
        /// mVal2 the list title, mVal3 the template name and mVal4 the feature id. An existing list
        /// is snapshotted, then ListsAdd runs, and the saved values are re-added only when
        /// savePreviousValues is set and the field sets match.
        /// </summary>
        public static void ListsRecreate(SPWeb spWeb, ValuesGroup<Type, string, string, Guid>[] pairsListTypeListTitleListTemplateNameFeatureGuid, bool savePreviousValues) 
        {
            Func<SPList, string[]> fieldNamesGetAll = spList => spList.Fields.Cast<SPField>().Select(it => it.StaticName).ToArray();
                       Func<SPList, string[]> fieldNamesGetCanWrite = spList =>
                        spList.Fields.Cast<SPField>().Where(it => it.ReadOnlyField == false).Select(it => it.StaticName).ToArray();

            for (var i = 0; i < pairsListTypeListTitleListTemplateNameFeatureGuid.Length; i++)
            {
                var it = pairsListTypeListTitleListTemplateNameFeatureGuid[i];
                // Reads every field of the type with GetValue(null), so those fields are expected
                // to be static; each value is turned into a string.
                var listTypeFields = it.mVal1.GetFields(Consts.mBindingFlagsAll)
                    .Select(it_ => new { it = it_, propertyName = it_.Name })
                    .Select(a => new { it = a.it, propertyValue = Shared.ToString(a.it.GetValue(null)) })
                    .Select(a => new { propertyName = a.it.Name, propertyValue = a.propertyValue })
                    .ToArray();
                var listTitle = it.mVal2;
                var listTemplateName = it.mVal3;
                var listFeatureGuid = it.mVal4;

                var spList = Shared.GetList(spWeb, listTitle);
                var spListTemplate = Shared.GetListTemplate(spWeb, listTemplateName, listFeatureGuid);
                if (spListTemplate == null)
                {
                    Shared.LogOSWriteError("spListTemplate=null" + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, null);
                    // Without the template the list cannot be built, so this group is logged and
                    // skipped and the remaining groups continue.
                    continue;
                }

                var spListPreviousFieldNames = new string[0];
                var spListPreviousFieldNamesCanWrite = new string[0];
                ValuesGroup<string, object>[][] previousListItemsValues = new ValuesGroup<string, object>[0][];

                if (spList != null)
                {
                    try
                    {
                        spListPreviousFieldNames = fieldNamesGetAll(spList);
                        spListPreviousFieldNamesCanWrite = fieldNamesGetCanWrite(spList);
                    }
                    catch (Exception ex)
                    {
                        Shared.LogOSWriteError("Can't get spListPreviousFieldNames." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, ex);
                    }
                    // Only values starting with Consts.APP_NAME count as application fields to
                    // carry over, plus the standard created and modified columns when they were
                    // writable in the old list.
                    var appNames = listTypeFields.Where(it_ => (it_.propertyValue.StartsWith(Consts.APP_NAME))).Select(it_ => it_.propertyValue).ToArray();
                    var updatedFieldNames = appNames.Concat(new[] { "Created", "Author", "Modified", "Editor" }.Where(it_ => (spListPreviousFieldNamesCanWrite.Contains(it_)))).ToArray();

                    try
                    {
                        var spListItemsPrevious = Shared.GetListItems(spList);
                        // Each item becomes an array of name/value pairs limited to those field
                        // names; a failure here is logged and leaves the snapshot empty.
                        previousListItemsValues = spListItemsPrevious.Select(it_ => new { it_, fieldNameValuePairs = Shared.GetListItemValues(it_).Where(pair => updatedFieldNames.Contains(pair.mVal1)).ToArray() })
                            .Select(it_ => it_.fieldNameValuePairs).ToArray();
                    }
                    catch (Exception ex)
                    {
                        Shared.LogOSWriteError("Can't get previousListItemsValues." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, ex);
                    }
                }

                // Passes the template's own FeatureId rather than mVal4.
                ListsAdd(spWeb, new[] { new ValuesGroup<string, string, Guid>() { mVal1 = listTitle, mVal2 = listTemplateName, mVal3 = spListTemplate.FeatureId } });

                try
                {
                    spList = Shared.GetList(spWeb, listTitle);
                    var spListNewFieldNames = fieldNamesGetCanWrite(spList);
                    // The field sets count as the same when every writable field of the new list
                    // was also writable in the old one; old-only fields do not matter. When no
                    // list existed before, the old names are empty, so this holds only for a new
                    // list with no writable fields.
                    var spListFieldsAreSame = spListNewFieldNames.Join(spListPreviousFieldNamesCanWrite, newFieldName => newFieldName, previousFieldName => previousFieldName, (newFieldName, previousFieldName) => previousFieldName).Count() == spListNewFieldNames.Length;
                    // Saved items are added as new items with a null id, so item ids are not kept,
                    // and values for fields absent from the new list are dropped.
                    if (spListFieldsAreSame && savePreviousValues)
                        Array.ForEach(previousListItemsValues, listItemFieldNameValuePairs => ListItemSave(spWeb, listTitle, null, listItemFieldNameValuePairs.Where(it_ => spListNewFieldNames.Contains(it_.mVal1)).ToArray()));
                }
                catch (Exception ex)
                {
                    Shared.LogOSWriteError("Can't set previous list items values to new list." + Environment.NewLine + "listTitle=" + listTitle + Environment.NewLine + "listTemplateName=" + listTemplateName, spWeb, ex);
                }
            }
        }

        public static void ListsAdd(SPWeb spWeb, ValuesGroup<string, string, Guid>[] pairsListTitleListTemplateNameFeatureGuid)
        {
            // Delegates to ListsAddDelete with true.
            ListsAddDelete(spWeb, pairsListTitleListTemplateNameFeatureGuid, (true));
        }

        public static ValuesGroup<string, object>[] GetListItemValues(SPListItem spListItem)
        {
            // Pairs every field's static name with the item's value read by field id, read-only
            // and system fields included.
            return spListItem.ParentList.Fields.Cast<SPField>().Select(it => new ValuesGroup<string, object>() { mVal1 = it.StaticName, mVal2 = spListItem[it.Id] }).ToArray();
        }

        /// <summary>
        /// Adds a new item when spListItemId is null, and otherwise updates the existing item with
        /// that id; both paths go through the Threading.List helpers.
        /// </summary>
        public static void ListItemSave(SPWeb spWeb, string listTitle, int? spListItemId, ValuesGroup<string, object>[] fieldNameValuePairs)
        {
            var spList = GetList(spWeb, listTitle);
            if (spListItemId == null)
            {
                Threading.List.ItemAdd(ref spList, fieldNameValuePairs);
                return;
            }
            var spListItem = GetListItem(spList, spListItemId.Value);
            Threading.List.ItemUpdate(ref spListItem, fieldNameValuePairs);
        }
	}
}
