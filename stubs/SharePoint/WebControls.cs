// Stand-in for SharePoint 2007 (Microsoft.SharePoint.WebControls and .WebPartPages): the controls and web part types
// that NorraNo's pages, controls and web part use, rendered in plain HTML. Only the members that NorraNo calls.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode
    {
        Invalid,
        Display,
        Edit,
        New
    }

    /// <summary>
    /// An empty subclass of Page. SharePoint's LayoutsPageBase checks the user's rights
    /// (RightsRequired, RequireSiteAdministrator) before the page runs, and this one checks
    /// nothing.
    /// </summary>
    public class LayoutsPageBase : Page
    {
    }

    // A date (yyyy-MM-dd) with hour and minute lists unless DateOnly, kept in view state; DateChanged when the posted
    // date differs from the one shown.
    public class DateTimeControl : WebControl, IPostBackDataHandler
    {
        private string mEnteredText;

        public DateTime SelectedDate { get { return (DateTime)(ViewState["SelectedDate"] ?? (ViewState["SelectedDate"] = DateTime.Now)); } set { ViewState["SelectedDate"] = value; } }
        public bool AutoPostBack { get; set; }
        public bool DateOnly { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsValid { get { return string.IsNullOrEmpty(ErrorMessage); } }
        public event EventHandler DateChanged;

        // An entered date that could not be read leaves SelectedDate as it was and sets ErrorMessage.
        public void Validate()
        {
            ErrorMessage = mEnteredText == null ? null : "Enter a valid date and time (" + mEnteredText + ").";
        }

        protected override void OnPreRender(EventArgs e)
        {
            Page.RegisterRequiresPostBack(this);
            base.OnPreRender(e);
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            var date = postCollection[UniqueID + "$Date"];
            if (date == null) return false;
            var text = date + " " + (postCollection[UniqueID + "$Hours"] ?? "0") + ":" + (postCollection[UniqueID + "$Minutes"] ?? "0");
            DateTime value;
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd H:m", CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                mEnteredText = date;
                return false;
            }
            mEnteredText = null;
            var shown = DateOnly ? SelectedDate.Date : SelectedDate.AddTicks(-(SelectedDate.Ticks % TimeSpan.TicksPerMinute));
            if (value == shown) return false;
            SelectedDate = value;
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
            if (DateChanged != null) DateChanged(this, EventArgs.Empty);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            var postBack = AutoPostBack ? " onchange=\"" + HttpUtility.HtmlAttributeEncode(Page.ClientScript.GetPostBackEventReference(this, "")) + "\"" : "";
            // Renders an HTML date input plus hour and minute lists instead of SharePoint's text
            // box with a calendar pop-up. The posted date therefore arrives as yyyy-MM-dd, which
            // LoadPostData parses.
            writer.Write("<span id=\"" + ClientID + "\"><input type=\"date\" class=\"ms-input\" name=\"" + UniqueID + "$Date\" value=\"" + SelectedDate.ToString("yyyy-MM-dd") + "\"" + postBack + " />");
            if (!DateOnly)
            {
                writer.Write(Select(UniqueID + "$Hours", 24, SelectedDate.Hour, postBack));
                writer.Write(Select(UniqueID + "$Minutes", 60, SelectedDate.Minute, postBack));
            }
            writer.Write("</span>");
        }

        private static string Select(string name, int count, int selected, string postBack)
        {
            return "<select class=\"ms-input\" name=\"" + name + "\"" + postBack + ">" + string.Concat(Enumerable.Range(0, count).Select(it =>
                "<option value=\"" + it + "\"" + (it == selected ? " selected=\"selected\"" : "") + ">" + it.ToString("00") + "</option>")) + "</select>";
        }
    }

    public class PickerEntity
    {
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public bool IsResolved { get; set; }
        public Hashtable EntityData { get; } = new Hashtable();
    }

    // Accounts separated by commas, resolved against the web's users: an unknown one sets ErrorMessage.
    public class PeopleEditor : WebControl, IPostBackDataHandler
    {
        public string CommaSeparatedAccounts { get; set; } = "";
        public string ErrorMessage { get; set; }
        public ArrayList ResolvedEntities { get; } = new ArrayList();
        public bool MultiSelect { get; set; }
        public string SelectionSet { get; set; }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            CommaSeparatedAccounts = postCollection[postDataKey] ?? "";
            ResolvedEntities.Clear();
            ErrorMessage = null;
            // Accounts are matched only against the site collection's existing users, by login
            // name or display name. SharePoint's people picker also resolves names from the
            // directory.
            var users = SPContext.Current.Web.SiteUsers.Cast<SPUser>().ToArray();
            foreach (var account in CommaSeparatedAccounts.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(it => it.Trim()))
            {
                var user = users.FirstOrDefault(it => it.LoginName.Equals(account, StringComparison.OrdinalIgnoreCase) || it.Name.Equals(account, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    ErrorMessage = "No exact match was found for " + account + ".";
                    continue;
                }
                var entity = new PickerEntity { Key = user.LoginName, DisplayText = user.Name, IsResolved = true };
                entity.EntityData["AccountName"] = user.LoginName;
                entity.EntityData["PrincipalType"] = "User";
                ResolvedEntities.Add(entity);
            }
            return false;
        }

        public void RaisePostDataChangedEvent() { }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"text\" class=\"ms-input\" id=\"" + ClientID + "\" name=\"" + UniqueID + "\" value=\"" + HttpUtility.HtmlAttributeEncode(CommaSeparatedAccounts) + "\" />");
            if (!string.IsNullOrEmpty(ErrorMessage)) writer.Write("<span class=\"ms-error\"> " + HttpUtility.HtmlEncode(ErrorMessage) + "</span>");
        }
    }

    // A view's items: the view's columns, its query and row limit (FilterField1/FilterValue1 of the request filter them).
    // The list and view are kept in view state.
    public class ListView : WebControl
    {
        internal bool mItemLinks;

        public string ListId { get { return (string)ViewState["ListId"]; } set { ViewState["ListId"] = value; } }
        public string ViewId { get { return (string)ViewState["ViewId"]; } set { ViewState["ViewId"] = value; } }

        protected override void Render(HtmlTextWriter writer)
        {
            var web = SPContext.Current.Web;
            var list = web.Lists.GetList(new Guid(ListId), true);
            var view = list.Views[new Guid(ViewId)];
            var fields = view.ViewFields.Cast<string>().Select(it => list.Fields[it]).ToArray();
            var filterField = Page.Request.QueryString["FilterField1"];
            var filterValue = Page.Request.QueryString["FilterValue1"];
            var items = list.GetItems(view).Cast<SPListItem>()
                .Where(it => filterField == null || Convert.ToString(it[filterField]) == filterValue);
            if (view.RowLimit > 0) items = items.Take((int)view.RowLimit);
            var listUrl = web.ServerRelativeUrl.TrimEnd('/') + "/" + list.RootFolderUrl;
            var source = HttpUtility.UrlEncode(Page.Request.Url.AbsoluteUri);
            writer.Write("<table class=\"ms-listviewtable\" id=\"" + ClientID + "\"><tr class=\"ms-viewheadertr\">");
            foreach (var field in fields) writer.Write("<th class=\"ms-vh2\">" + HttpUtility.HtmlEncode(field.Title) + "</th>");
            if (mItemLinks) writer.Write("<th class=\"ms-vh2\"></th>");
            writer.Write("</tr>");
            foreach (var item in items)
            {
                writer.Write("<tr class=\"ms-itmhover\">");
                foreach (var field in fields) writer.Write("<td class=\"ms-vb2\">" + Format(field, item[field.InternalName], list) + "</td>");
                if (mItemLinks)
                {
                    writer.Write("<td class=\"ms-vb2\"><a href=\"" + HttpUtility.HtmlAttributeEncode(listUrl + "/DispForm.aspx?ID=" + item.ID + "&Source=" + source) + "\">View</a> | ");
                    writer.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(listUrl + "/EditForm.aspx?ID=" + item.ID + "&Source=" + source) + "\">Edit</a>");
                    foreach (var action in web.CustomActionsFor(list, item))
                    {
                        var url = action.Url.Replace("~site/", web.ServerRelativeUrl.TrimEnd('/') + "/").Replace("{ListId}", list.ID.ToString("B"))
                                            .Replace("{ItemId}", item.ID.ToString()).Replace("{Source}", source);
                        writer.Write(" | <a href=\"#\" onclick=\"return spMenuAction('" + HttpUtility.JavaScriptStringEncode(url) + "')\">" + HttpUtility.HtmlEncode(action.Title) + "</a>");
                    }
                    writer.Write("</td>");
                }
                writer.Write("</tr>");
            }
            writer.Write("</table>");
            // A menu action's page answers with the URL to go to (its first line), as SharePoint's item menu expects.
            if (mItemLinks)
                writer.Write("<script>function spMenuAction(url){var r=new XMLHttpRequest();r.open('GET',url,true);" +
                             "r.onload=function(){var to=r.responseText.split(/[\\r\\n<]/)[0].trim();location.href=to||location.href;};r.send();return false;}</script>");
        }

        internal static string Format(SPField field, object value, SPList list)
        {
            if (value == null) return "";
            switch (field.TypeAsString)
            {
                case "URL":
                    var url = new SPFieldUrlValue(value.ToString());
                    return "<a href=\"" + HttpUtility.HtmlAttributeEncode(url.Url) + "\">" + HttpUtility.HtmlEncode(url.Description) + "</a>";
                case "Boolean":
                    return (bool)value ? "Yes" : "No";
                case "DateTime":
                    return ((DateTime)value).ToString("g");
                case "User":
                    var text = value.ToString();
                    return HttpUtility.HtmlEncode(text.Substring(text.IndexOf(";#", StringComparison.Ordinal) + 2));
                default:
                    return HttpUtility.HtmlEncode(value.ToString());
            }
        }
    }

    public class UserField : WebControl
    {
        public SPControlMode ControlMode { get; set; }
        public Guid ListId { get; set; }
        public int ItemId { get; set; }
        public string FieldName { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            // ControlMode is ignored, so the value is always shown read-only. SharePoint's
            // UserField shows a people picker in Edit and New mode.
            var list = SPContext.Current.Web.Lists.GetList(ListId, true);
            var item = list.Items.GetItemById(ItemId);
            writer.Write("<span class=\"ms-formbody\">" + ListView.Format(list.Fields[FieldName], item[FieldName], list) + "</span>");
        }
    }

    // _controltemplates/InputFormSection.ascx: a section of a form, its title and description beside its controls.
    public class InputFormSection : UserControl
    {
        public string Title { get; set; }
        public string Description { get; set; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Title { get; set; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Description { get; set; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_InputFormControls { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            var title = new TableCell { CssClass = "ms-sectionheader" };
            if (Template_Title != null) Template_Title.InstantiateIn(title);
            else title.Text = HttpUtility.HtmlEncode(Title);
            var description = new TableCell { CssClass = "ms-descriptiontext" };
            if (Template_Description != null) Template_Description.InstantiateIn(description);
            else description.Text = HttpUtility.HtmlEncode(Description);
            var controls = new TableCell { CssClass = "ms-authoringcontrols" };
            if (Template_InputFormControls != null) Template_InputFormControls.InstantiateIn(controls);
            Controls.Add(new Table { CssClass = "ms-inputformsection", Rows = { new TableRow { Cells = { title } }, new TableRow { Cells = { description } }, new TableRow { Cells = { controls } } } });
        }
    }

    // _controltemplates/InputFormControl.ascx: a label and the control it labels.
    public class InputFormControl : UserControl
    {
        public string LabelText { get; set; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Control { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            if (!string.IsNullOrEmpty(LabelText)) Controls.Add(new Label { CssClass = "ms-authoringcontrols", Text = HttpUtility.HtmlEncode(LabelText) + "<br />" });
            if (Template_Control != null) Template_Control.InstantiateIn(this);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public string Qualifier { get { return ID; } }

        // The stand-in has no web part zones: a hidden web part is not shown, a shown one renders its contents
        // (Mono's WebPart rendering is not implemented), and it builds its controls on load as a zone would.
        public override bool Hidden
        {
            get { return base.Hidden; }
            set { base.Hidden = value; Visible = !value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderContents(writer);
        }
    }

    // Mono's System.Web has no WebPartManager: the stand-in's manager is a plain control holding the page's web parts.
    public class SPWebPartManager : Control
    {
        public ICollection WebParts
        {
            get
            {
                var webParts = new ArrayList();
                foreach (Control control in Controls)
                    if (control is System.Web.UI.WebControls.WebParts.WebPart) webParts.Add(control);
                return webParts;
            }
        }
    }
}
