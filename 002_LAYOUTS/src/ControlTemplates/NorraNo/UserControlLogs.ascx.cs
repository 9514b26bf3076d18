/*
 * Shows the log list filtered by a date range and a page size. Each filter change replaces the
 * current user's own view on that list with one built from the chosen dates, then binds the
 * ListView to the new view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace NorraNo.ControlTemplates.NorraNo
{
    public class UserControlLogs : My.UserControlWithCheckRightsAndAdditionalProperties
    {
        protected System.Web.UI.WebControls.Table Table4;
        protected System.Web.UI.WebControls.Table Table1;
        protected System.Web.UI.WebControls.Label Label1;
        protected Microsoft.SharePoint.WebControls.DateTimeControl dtpFilterDateFrom;
        protected System.Web.UI.WebControls.Label Label5;
        protected Microsoft.SharePoint.WebControls.DateTimeControl dtpFilterDateTo;
        protected System.Web.UI.WebControls.Label Label4;
        protected System.Web.UI.WebControls.DropDownList cmbItemsPerPage;
        protected Microsoft.SharePoint.WebControls.ListView ltvItems;

        /// <summary>
        /// Parses the visible text of the selected option, so "All" fails to parse and gives 0,
        /// which FilterChanged treats as no paging.
        /// </summary>
        private int mLinesPerPage
        {
            get
            {
                int mItemsPerPage = 0;
                if (cmbItemsPerPage.SelectedItem != null)
                {
                    int.TryParse(cmbItemsPerPage.SelectedItem.Text, out mItemsPerPage);
                }
                return mItemsPerPage;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                dtpFilterDateFrom.SelectedDate = dtpFilterDateTo.SelectedDate = DateTime.Now;

                // The value 0 stands for showing every entry, and its option text becomes "All".
                var items = new[] { 10, 20, 30, 40, 50, 0 };

                My.Shared.GetList(mSPWebCurrent, My.Consts.ListLogs.mTitle(mListsLevel));
                cmbItemsPerPage.Items.Clear();
                cmbItemsPerPage.Items.AddRange((from it in items select new ListItem(it == 0 ? "All" : it.ToString(), it.ToString())).ToArray());
                cmbItemsPerPage.SelectedIndex = 0;
                // Builds the first view for today's date with 10 lines per page.
                FilterChanged(null, null);
            }
        }
        protected void FilterChanged(object sender, EventArgs e)
        {
            var spList = My.Shared.GetList(mSPWebCurrent, My.Consts.ListLogs.mTitle(mListsLevel));
            // Each user's filter has a view of its own.
            var viewTitle = "currentFilter" + mSPWebCurrent.CurrentUser.ID;
            // Removes only non-default views carrying this user's title, so the list's default
            // view is kept.
            var viewsToDelete = (from it in spList.Views.Cast<SPView>() where !it.DefaultView && it.Title == viewTitle select it).ToArray();
            for (int i = 0; i < viewsToDelete.Length; i++)
            {
                spList.Views.Delete(viewsToDelete[i].ID);
            }
            My.Threading.Update(spList);
            int itemsPerPage = mLinesPerPage;

            // Filters the stored tick column, newest first, from midnight of the from-date to
            // midnight after the to-date; when both dates are the same day, the range covers that
            // whole day.
            var query = string.Format("<OrderBy><FieldRef Name=\"{0}\" Ascending=\"FALSE\"/></OrderBy><Where><And><Geq><FieldRef Name=\"{0}\"/><Value Type=\"Number\">{1}</Value></Geq><Leq><FieldRef Name=\"{0}\"/><Value Type=\"Number\">{2}</Value></Leq></And></Where>",
                My.Consts.ListLogs.mColumnDateTimeTicks, dtpFilterDateFrom.SelectedDate.Date.Ticks, dtpFilterDateTo.SelectedDate.Date.AddDays(1).Ticks);

            // Reuses the default view's fields; a page size of 0 is passed as the row limit with
            // paging turned off.
            SPView filteredSPView = spList.Views.Add(viewTitle, spList.DefaultView.ViewFields.ToStringCollection(), query, (uint)itemsPerPage, (itemsPerPage != 0), false);
            My.Threading.Update(filteredSPView);
            My.Threading.Update(spList);

            ltvItems.ListId = spList.ID.ToString();
            ltvItems.ViewId = filteredSPView.ID.ToString();
            // Points the ListView at the new view by list ID and view ID before binding.
            ltvItems.DataBind();

            My.JavaScriptBuilder.SetStartupScript(this, Page, My.JavaScriptBuilder.CodeDoPostBack());
        }
    }
}
