/*
 * Puts a visibility check in front of the base load, with the level taken from the request URL
 * deciding whether the control's contents may appear. Web-level pages always load; site-level
 * pages load only on the root web for a site collection administrator. Otherwise the base OnLoad,
 * and with it the Load event, is skipped and the child controls are hidden.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.XPath;
using Microsoft.SharePoint.Workflow;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using My;

namespace My
{
    public class UserControlWithCheckRightsAndAdditionalProperties : UserControlWithAdditionalProperties
    {
        public ListsLevel mListsLevel
        {
            get
            {
                return GetListsLevel(Request.Url.AbsoluteUri);
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                var needShow =
                    ((mListsLevel == ListsLevel.Site && mSPWebCurrent.IsRootWeb && mSPWebCurrent.CurrentUser.IsSiteAdmin)
                        || mListsLevel == ListsLevel.Web);
                if (needShow)
                {
                    base.OnLoad(e);
                }
                else
                {
                    // Only direct children are hidden, which keeps their whole subtrees from
                    // rendering.
                    Array.ForEach(Controls.Cast<Control>().ToArray(), it => it.Visible = false);
                }
            }
            catch (Exception ex)
            {
                ProcessError(ex);
            }
        }
        /// <summary>
        /// Example: for ".../_layouts/X/PageMainSite.aspx?a=1" the query is cut off, segments lose
        /// ".aspx" and are lowercased, and the last segment "pagemainsite" is taken because
        /// "_layouts" is present; it ends with "site", giving ListsLevel.Site. Without "_layouts"
        /// the second-to-last segment is used, and Single throws when no level name, or more than
        /// one, ends that segment.
        /// </summary>
        public static ListsLevel GetListsLevel(string urlAbsolute)
        {
            var urlWithoutQuery = urlAbsolute.Split("?".ToArray()).First();
            var values = urlWithoutQuery.Split("/".ToArray());
            var valuesAsPlainText = values.Select(it => it.Split(new[] { ".aspx" }, StringSplitOptions.None).First().ToLower()).ToArray();
            var pageName = valuesAsPlainText[valuesAsPlainText.Length - (valuesAsPlainText.Contains("_layouts") ? 1 : 2)];
            return
                Enum.GetValues(typeof(ListsLevel))
                    .Cast<ListsLevel>().ToArray()
                    .Single(it => pageName.EndsWith(it.ToString().ToLower()));
        }
    }
}
