// Stand-in for SharePoint 2007's list pages, at SharePoint's own URLs and without redirecting or rewriting them:
// <web>/<list folder>/AllItems.aspx (the default view: items, New, and per item View, Edit and the item menu's custom
// actions), NewForm.aspx, EditForm.aspx?ID=n and DispForm.aspx?ID=n (SharePoint's list form web part and the web
// parts that the list's schema names for the form, in an SPWebPartManager). Also the workflow status page WrkStat.aspx.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint.StandIn
{
    internal class ListPagesPathProvider : VirtualPathProvider
    {
        private static readonly string[] mPages = { "AllItems.aspx", "NewForm.aspx", "EditForm.aspx", "DispForm.aspx" };

        // The list whose folder holds the server-relative path.
        internal static SPList FindList(SPWeb web, string path)
        {
            var relative = web.WebRelative(path);
            return web.Lists.Cast<SPList>().FirstOrDefault(it => relative.Equals(it.RootFolderUrl, StringComparison.OrdinalIgnoreCase)
                                                                 || relative.StartsWith(it.RootFolderUrl + "/", StringComparison.OrdinalIgnoreCase));
        }

        private static string ListPage(string virtualPath)
        {
            var path = HttpUtility.UrlDecode(VirtualPathUtility.ToAbsolute(virtualPath));
            var page = mPages.FirstOrDefault(it => path.EndsWith("/" + it, StringComparison.OrdinalIgnoreCase));
            var web = page == null ? null : HostModule.FindWeb(path);
            return web == null || FindList(web, path) == null ? null : page;
        }

        public override bool FileExists(string virtualPath) { return ListPage(virtualPath) != null || Previous.FileExists(virtualPath); }

        public override VirtualFile GetFile(string virtualPath)
        {
            var page = ListPage(virtualPath);
            if (page == null) return Previous.GetFile(virtualPath);
            return new PageFile(virtualPath, page == "AllItems.aspx" ? typeof(ListViewPage) : typeof(ListFormPage));
        }

        public override CacheDependency GetCacheDependency(string virtualPath, IEnumerable virtualPathDependencies, DateTime utcStart)
        {
            return ListPage(virtualPath) != null ? null : Previous.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart);
        }

        private class PageFile : VirtualFile
        {
            private readonly Type mPageType;
            public PageFile(string virtualPath, Type pageType) : base(virtualPath) { mPageType = pageType; }
            public override Stream Open()
            {
                return new MemoryStream(Encoding.UTF8.GetBytes("<%@ Page Language=\"C#\" Inherits=\"" + mPageType.FullName + ", Microsoft.SharePoint\" %>"));
            }
        }
    }

    // A page of the stand-in: html, head and body around a server form.
    public abstract class StandInPage : Page
    {
        protected HtmlForm mForm;

        protected void Build(string title, string heading)
        {
            Controls.Add(new LiteralControl("<!DOCTYPE html><html><head><title>" + HttpUtility.HtmlEncode(title) + "</title></head><body class=\"ms-main\">"));
            mForm = new HtmlForm { ID = "aspnetForm" };
            Controls.Add(mForm);
            Controls.Add(new LiteralControl("</body></html>"));
            mForm.Controls.Add(new LiteralControl("<h2 class=\"ms-pagetitle\">" + HttpUtility.HtmlEncode(heading) + "</h2>"));
        }

        protected static string ListUrl(SPList list) { return list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + list.RootFolderUrl; }
    }

    public class ListViewPage : StandInPage
    {
        protected override void OnInit(EventArgs e)
        {
            var web = SPContext.Current.Web;
            var list = ListPagesPathProvider.FindList(web, HttpUtility.UrlDecode(Request.Path));
            Build(list.Title, web.Title + ": " + list.Title);
            mForm.Controls.Add(new LiteralControl("<p><a href=\"" + HttpUtility.HtmlAttributeEncode(ListUrl(list) + "/NewForm.aspx?Source=" + HttpUtility.UrlEncode(Request.Url.AbsoluteUri)) + "\">New</a></p>"));
            mForm.Controls.Add(new ListView { ListId = list.ID.ToString("B"), ViewId = list.DefaultView.ID.ToString("B"), mItemLinks = true });
            base.OnInit(e);
        }
    }

    public class ListFormPage : StandInPage
    {
        protected override void OnInit(EventArgs e)
        {
            var web = SPContext.Current.Web;
            var path = HttpUtility.UrlDecode(Request.Path);
            var list = ListPagesPathProvider.FindList(web, path);
            var formUrl = path.Substring(path.LastIndexOf('/') + 1);
            Build(list.Title, list.Title + ": " + formUrl.Replace("Form.aspx", ""));
            var manager = new SPWebPartManager { ID = "WebPartManager" };
            mForm.Controls.Add(manager);
            manager.Controls.Add(new ListFormWebPart(list, formUrl) { ID = "ListFormWebPart" });
            string[][] webParts;
            if (list.mFormWebParts.TryGetValue(formUrl, out webParts))
                for (var i = 0; i < webParts.Length; i++)
                {
                    var webPart = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(Type.GetType(webParts[i][1] + ", " + webParts[i][0], true));
                    webPart.ID = "WebPart" + i;
                    manager.Controls.Add(webPart);
                }
            base.OnInit(e);
        }
    }

    // SharePoint's list form web part: the item's fields to read (DispForm) or to fill (NewForm, EditForm).
    internal class ListFormWebPart : WebPartPages.WebPart
    {
        private readonly SPList mList;
        private readonly string mFormUrl;
        private SPListItem mItem;
        private readonly System.Collections.Generic.Dictionary<string, WebControl> mInputs = new System.Collections.Generic.Dictionary<string, WebControl>();

        internal ListFormWebPart(SPList list, string formUrl) { mList = list; mFormUrl = formUrl; }

        private bool IsDisplay { get { return mFormUrl.Equals("DispForm.aspx", StringComparison.OrdinalIgnoreCase); } }

        private SPField[] Fields
        {
            get
            {
                return mList.Fields.Cast<SPField>().Where(it => !it.Hidden && (!it.ReadOnlyField || IsDisplay) && it.InternalName != "LinkTitle" && it.InternalName != "ContentType").ToArray();
            }
        }

        protected override void CreateChildControls()
        {
            int id;
            mItem = int.TryParse(Page.Request.QueryString["ID"], out id) ? mList.Items.Cast<SPListItem>().Concat(mList.Folders.Cast<SPListItem>()).FirstOrDefault(it => it.ID == id) : null;
            if (mItem == null && !mFormUrl.Equals("NewForm.aspx", StringComparison.OrdinalIgnoreCase))
            {
                Controls.Add(new LiteralControl("<p class=\"ms-error\">The item does not exist.</p>"));
                return;
            }
            var table = new Table { CssClass = "ms-formtable" };
            foreach (var field in Fields)
            {
                var value = mItem == null ? null : mItem[field.InternalName];
                Control input;
                // Outside DispForm each field gets a plain text box or check box, whereas
                // SharePoint renders a control suited to the field's type, such as a date picker
                // or a choice drop-down.
                if (IsDisplay) input = new LiteralControl(ListView.Format(field, value, mList));
                else if (field.TypeAsString == "Boolean") input = mInputs[field.InternalName] = new CheckBox { ID = "fld_" + field.InternalName, Checked = value is bool && (bool)value };
                else input = mInputs[field.InternalName] = new TextBox { ID = "fld_" + field.InternalName, Text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm") : Convert.ToString(value) };
                table.Rows.Add(new TableRow { Cells = { new TableCell { CssClass = "ms-formlabel", Text = HttpUtility.HtmlEncode(field.Title) }, new TableCell { CssClass = "ms-formbody", Controls = { input } } } });
            }
            Controls.Add(table);
            if (!IsDisplay)
            {
                var save = new Button { ID = "btnSave", Text = "Save" };
                save.Click += (sender, e) => Save();
                Controls.Add(save);
            }
            Controls.Add(new LiteralControl(" <a href=\"" + HttpUtility.HtmlAttributeEncode(ReturnUrl()) + "\">" + (IsDisplay ? "Close" : "Cancel") + "</a>"));
        }

        private string ReturnUrl()
        {
            return Page.Request.QueryString["Source"] ?? mList.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + mList.RootFolderUrl + "/AllItems.aspx";
        }

        private void Save()
        {
            // Values are stored without any required-field check, while SharePoint's form refuses
            // to save an item whose required field is empty.
            var item = mItem ?? mList.Items.Add();
            foreach (var input in mInputs)
                item[input.Key] = input.Value is CheckBox ? (object)((CheckBox)input.Value).Checked : ((TextBox)input.Value).Text;
            item.Update();
            Page.Response.Redirect(ReturnUrl(), false);
        }
    }

    // SharePoint's workflow status page (_layouts/WrkStat.aspx?List=…&WorkflowInstanceID=…).
    public class WorkflowStatusPage : StandInPage
    {
        protected override void OnInit(EventArgs e)
        {
            Guid instanceId;
            var workflow = Guid.TryParse(Request.QueryString["WorkflowInstanceID"], out instanceId) ? SPWorkflowManager.Find(instanceId) : null;
            Build("Workflow Status", "Workflow Status");
            if (workflow == null)
                mForm.Controls.Add(new LiteralControl("<p class=\"ms-error\">The workflow instance does not exist.</p>"));
            else
            {
                var association = workflow.ParentList.WorkflowAssociations.Cast<SPWorkflowAssociation>()
                    .Concat(workflow.ParentList.ContentTypes.Cast<SPContentType>().SelectMany(it => it.WorkflowAssociations.Cast<SPWorkflowAssociation>()))
                    .FirstOrDefault(it => it.Id == workflow.AssociationId);
                // Only these five facts are shown, whereas SharePoint's workflow status page also
                // lists the workflow's tasks and its history.
                mForm.Controls.Add(new LiteralControl("<table class=\"ms-formtable\">" +
                    Row("Workflow", association == null ? "" : association.Name) +
                    Row("Item", workflow.ParentList.Title + ": " + Convert.ToString(workflow.ParentItem["Title"])) +
                    Row("Started", workflow.Created.ToString("g")) +
                    Row("Status", workflow.InternalState.ToString()) +
                    Row("Initiation data", workflow.AssociationData) + "</table>"));
            }
            base.OnInit(e);
        }

        private static string Row(string label, string value)
        {
            return "<tr><td class=\"ms-formlabel\">" + label + "</td><td class=\"ms-formbody\">" + HttpUtility.HtmlEncode(value ?? "") + "</td></tr>";
        }
    }
}
