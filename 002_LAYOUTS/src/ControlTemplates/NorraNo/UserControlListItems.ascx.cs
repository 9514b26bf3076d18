/*
 * Lets the user pick one item of a SharePoint list in a dialog. On the first request it finds the
 * list and view chosen in the calling UserControlNewItem, splits the view's items into pages of
 * mItemsOnPage, and preselects the item that control already holds. Page state lives on the
 * instance registered with mStaticVariables under the ViewState, and the wrapper properties below
 * read and write it there, so later postbacks see the same pages and selection. Setting
 * mCurrentPage clears the selection. Setting mSelectedListItem moves to the item's page, calls
 * FillControls to build the table and pager, then checks the matching radio button. Save writes
 * the chosen ID back to the calling control and closes the dialog, while Cancel only closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace NorraNo.ControlTemplates.NorraNo
{
    public class UserControlListItems : My.UserControlWithCheckRightsAndAdditionalProperties
    {
        /// <summary>
        /// Page size used when splitting the view's items; for example, 60 items give pages of 25,
        /// 25 and 10.
        /// </summary>
        private const int mItemsOnPage = 25;

        /// <summary>
        /// Holds the instance registered in Page_Load on the first request, so the wrapper
        /// properties reach the same field values on each postback.
        /// </summary>
        private static My.AspStaticVariablesManager<UserControlListItems> mStaticVariables = new My.AspStaticVariablesManager<UserControlListItems>();

        private SPList Int_SpList;
        /// <summary>
        /// Keyed by page number from 1 up with no gaps. Each entry pairs an item with its radio
        /// button and table row, and the last two are filled in only when FillControls builds that
        /// page.
        /// </summary>
        private Dictionary<int, My.ValuesGroup<SPListItem, RadioButton, TableRow>[]> Int_ItemsRadioButtonsTableRows = 
            new Dictionary<int, My.ValuesGroup<SPListItem, RadioButton, TableRow>[]>();
        /// <summary>
        /// Starts at 1 so the first page is shown before any paging button is used.
        /// </summary>
        private int Int_CurrentPage = 1;
        private SPListItem Int_SelectedListItem = null;

        protected System.Web.UI.WebControls.Table tblWarning;
        protected System.Web.UI.WebControls.Label lblWarning;
        protected System.Web.UI.WebControls.Table Table1;
        protected System.Web.UI.WebControls.Table tblPageItems;
        protected System.Web.UI.WebControls.LinkButton btnFirst;
        protected System.Web.UI.WebControls.Label Label2;
        protected System.Web.UI.WebControls.LinkButton btnPreviuos;
        protected System.Web.UI.WebControls.Label lblPageNumber;
        protected System.Web.UI.WebControls.LinkButton btnNext;
        protected System.Web.UI.WebControls.Label Label3;
        protected System.Web.UI.WebControls.LinkButton btnLast;
        protected System.Web.UI.WebControls.Button btnSave;
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.Button btnCancel;

        /// <summary>
        /// Reads and writes the field of the instance that mStaticVariables returns for this
        /// ViewState; the other wrappers below work the same way.
        /// </summary>
        private SPList mSpList
        {
            get
            {
                return mStaticVariables.GetVariables(ViewState).Int_SpList;
            }
            set
            {
                mStaticVariables.GetVariables(ViewState).Int_SpList = value;
            }
        }
        private Dictionary<int, My.ValuesGroup<SPListItem, RadioButton, TableRow>[]> mItemsRadioButtonsTableRowsByPages
        {
            get
            {
                return mStaticVariables.GetVariables(ViewState).Int_ItemsRadioButtonsTableRows;
            }
            set
            {
                mStaticVariables.GetVariables(ViewState).Int_ItemsRadioButtonsTableRows = value;
            }
        }
        private int mCurrentPage
        {
            get
            {
                return mStaticVariables.GetVariables(ViewState).Int_CurrentPage;
            }
            // Any page change drops the selection, and assigning null to the selection also
            // rebuilds the controls and unchecks the current page's radio buttons.
            set
            {
                mStaticVariables.GetVariables(ViewState).Int_CurrentPage = value;
                mSelectedListItem = null;
            }
        }
        private My.ValuesGroup<SPListItem, RadioButton, TableRow>[] mItemsRadioButtonsTableRowsOnCurrentPage
        {
            get
            {
                // Throws KeyNotFoundException if mCurrentPage has no page; Page_Load adds at least
                // page 1, so the default value is valid.
                return mItemsRadioButtonsTableRowsByPages[mCurrentPage];
            }
        }
        private SPListItem[] mListItemsOnCurrentPage
        {
            get
            {
                return (from it in mItemsRadioButtonsTableRowsOnCurrentPage select it.mVal1).ToArray();
            }
        }
        private TableRow[] mListItemsTableRowsOnCurrentPage
        {
            get
            {
                return (from it in mItemsRadioButtonsTableRowsOnCurrentPage select it.mVal3).ToArray();
            }
        }
        private RadioButton[] mListItemsRadioButtonsOnCurrentPage
        {
            get
            {
                return (from it in mItemsRadioButtonsTableRowsOnCurrentPage select it.mVal2).ToArray();
            }
        }
        private SPListItem mSelectedListItem
        {
            get
            {
                return mStaticVariables.GetVariables(ViewState).Int_SelectedListItem;
            }
            // Searches every page for the item by ID; for example, an ID found at position 3 of
            // page 2 gives pageNumber 2 and itemIndexOnPage 3. A null value, or an ID found on no
            // page, leaves the current page as it is.
            set
            {
                var tryItemIndexesOnPages = value == null ? null :
                    (from it in mItemsRadioButtonsTableRowsByPages
                     select new { it, tryItemIndexOnPage = (from it2 in it.Value select it2.mVal1.ID).ToList().IndexOf(value.ID) } into a
                     where a.tryItemIndexOnPage >= 0
                     select new { pageNumber = a.it.Key, itemIndexOnPage = a.tryItemIndexOnPage }).FirstOrDefault();

                if (tryItemIndexesOnPages != null)
                {
                    // Changing page clears the stored selection, so the new value must be stored
                    // after this step.
                    mCurrentPage = tryItemIndexesOnPages.pageNumber;
                }
                mStaticVariables.GetVariables(ViewState).Int_SelectedListItem = value;
                // Builds the table if it has no rows yet and refreshes the pager, which also fills
                // in the radio buttons that the loop below reads.
                FillControls();

                Array.ForEach(mListItemsRadioButtonsOnCurrentPage, (RadioButton radioButton) =>
                {
                    radioButton.Checked = false;
                });
                if (tryItemIndexesOnPages != null)
                {
                    // The index from the search matches the radio button order because both come
                    // from the same page array.
                    mListItemsRadioButtonsOnCurrentPage[tryItemIndexesOnPages.itemIndexOnPage].Checked = true;
                }
            }
        }
        private UserControlNewItem UserControlNewItemCurrent
        {
            get
            {
                // Finds the calling UserControlNewItem through the StaticVariablesGuid page
                // parameter; the list, view and selected ID come from it, and the chosen ID goes
                // back to it.
                return UserControlNewItem.mStaticVariables.GetVariables(My.Shared.GetPageParams(Request)["StaticVariablesGuid"]).Current;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                My.Shared.FixAspForm(this);
                // Registration has to come before any wrapper property is used, since all of them
                // go through mStaticVariables.
                mStaticVariables.SetVariables(ViewState, this);

                var workFlowInfos = My.Shared.GetWorkFlowInfos(UserControlNewItemCurrent.mSelectedWeb);

                // Picks the list whose ID matches the calling control's selected list; if none
                // matches, mSpList stays null.
                mSpList = (from it in workFlowInfos where ((it.mSPList != null) && (it.mSPList.ID == UserControlNewItemCurrent.mSelectedListId)) 
                          select it.mSPList).FirstOrDefault();

                var spQuery = UserControlNewItemCurrent.mSelectedListView;
                var spListItems = (from it in My.Shared.GetListItems(mSpList, spQuery, null, null, true) select it).ToArray();

                int index = 0;
                My.Shared.GetShowedListFieldIds(mSpList);
                // The page index starts at 1 and the loop stops at the first empty slice, so 60
                // items make pages 1 to 3 and no page 4.
                while (true)
                {
                    index++;
                    var list = spListItems.Skip((index - 1) * mItemsOnPage).Take(mItemsOnPage).ToArray();
                    if (list.Length == 0) break;

                    var mItemsRadioButtonsTableRows = (from spListItem in list
                                                       select new My.ValuesGroup<SPListItem, RadioButton, TableRow> 
                                                       { mVal1 = spListItem }).ToArray();

                    mItemsRadioButtonsTableRowsByPages.Add(index, mItemsRadioButtonsTableRows);
                }
                // An empty view still gets an empty page 1, so current-page lookups and the "Page
                // 1 of 1" label keep working.
                if (mItemsRadioButtonsTableRowsByPages.Count == 0)
                {
                    mItemsRadioButtonsTableRowsByPages.Add(1, new My.ValuesGroup<SPListItem, RadioButton, TableRow>[0]);
                }
                var selectedItemID = UserControlNewItemCurrent.mSelectedListItemId;
                if (selectedItemID != null)
                {
                    var selectedListItemId = (int)UserControlNewItemCurrent.mSelectedListItemId;
                    // The setter moves to the item's page and checks its radio button; an ID not
                    // in the view yields null, which leaves page 1 with nothing selected.
                    mSelectedListItem = (from it in spListItems where it.ID == selectedListItemId select it).SingleOrDefault();
                }
                else mCurrentPage = 1;
            }
            // Runs on every request, so a warning set by Save lasts for one response only.
            lblWarning.Text = "";
            var pageParams = My.Shared.GetPageParams(Request);
            // The event argument is read as key=value; for example, "radioButtonId=42" calls
            // RadioButton_Clicked with "42". Any other key, or text that does not split into
            // exactly two parts, is ignored.
            if (pageParams.Keys.Contains("__EVENTARGUMENT"))
            {
                var splitted = pageParams["__EVENTARGUMENT"].Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                if (splitted.Length == 2)
                {
                    var key = splitted[0];
                    var value = splitted[1];
                    switch (key)
                    {
                        case "radioButtonId":
                            RadioButton_Clicked(value);
                            break;
                    }
                }
            }
        }
        protected void btnFirstClick(Object sender, EventArgs e)
        {
            mCurrentPage = 1;
        }
        protected void btnPreviuosClick(Object sender, EventArgs e)
        {
            if (mCurrentPage > 1) mCurrentPage--;
        }
        protected void btnNextClick(Object sender, EventArgs e)
        {
            if (mCurrentPage < mItemsRadioButtonsTableRowsByPages.Count) mCurrentPage++;
        }
        protected void btnLastClick(Object sender, EventArgs e)
        {
            // Page keys run from 1 to Count with no gaps, so Count is the last page.
            mCurrentPage = mItemsRadioButtonsTableRowsByPages.Count;
        }
        private void FillControls()
        {
            // Table rows are not kept between requests, so the table is built on the first call in
            // each request and later calls only refresh the pager.
            if (tblPageItems.Rows.Count == 0)
            {
                var showedFieldsIds = My.Shared.GetShowedListFieldIds(mSpList);

                TableHeaderRow tableHeaderRow = new TableHeaderRow()
                {
                    Height = new Unit(10, UnitType.Pixel)
                };
                // The empty first header cell sits above the radio button column.
                tableHeaderRow.Cells.Add(new TableHeaderCell()
                {
                    Height = new Unit(10, UnitType.Pixel),
                    Controls = { new System.Web.UI.WebControls.Label() { Width = new Unit(25, UnitType.Pixel) } }
                });
                // Columns share the width equally by integer division, so 3 fields give 33% each;
                // with no fields the select yields no cells and the division never runs.
                tableHeaderRow.Cells.AddRange((from it in showedFieldsIds select new TableHeaderCell()
                {
                    Text = SPHttpUtility.HtmlEncode(mSpList.Fields[it].Title),
                    Width = new Unit((100 / showedFieldsIds.Length), UnitType.Percentage)
                }).ToArray());

                Array.ForEach(mItemsRadioButtonsTableRowsOnCurrentPage, pair =>
                {
                    SPListItem spListItem = pair.mVal1;
                    TableRow tableRow = new TableRow();
                    RadioButton radioButton = new RadioButton()
                    {
                        ID = "rbnListItem" + spListItem.ID,
                        GroupName = "grp1"
                    };
                    // The click runs a page script with the item ID and returns false, so the
                    // browser does not check the button itself; the checked state is set on the
                    // server by the mSelectedListItem setter.
                    radioButton.Attributes["onclick"] = "RadioButton_Clicked(" + spListItem.ID +");return false;";

                    tableRow.Cells.Add(new TableCell()
                    {
                        Controls = { radioButton }
                    });
                    tableRow.Cells.AddRange((from showedFieldsId in showedFieldsIds select new TableCell()
                    {
                        Text = SPHttpUtility.HtmlEncode(My.Shared.ToString(spListItem[showedFieldsId])),
                    }).ToArray());

                    // Stores the controls on the shared pair so the setter and the current-page
                    // accessors can reach them.
                    pair.mVal2 = radioButton;
                    pair.mVal3 = tableRow;
                });

                tblPageItems.Rows.Add(tableHeaderRow);
                tblPageItems.Rows.AddRange((from it in mListItemsTableRowsOnCurrentPage select it).ToArray());
            }

            // On page 1 of 3, First and Previous are disabled and Next and Last are enabled; with
            // a single page all four are disabled.
            btnFirst.Enabled = (btnPreviuos.Enabled = mCurrentPage > 1);
            btnNext.Enabled = (btnLast.Enabled = mCurrentPage < mItemsRadioButtonsTableRowsByPages.Count);
            lblPageNumber.Text = string.Format("Page {0} of {1}", mCurrentPage, mItemsRadioButtonsTableRowsByPages.Count);
        }
        protected void RadioButton_Clicked(string listItemId)
        {
            // Matches only items on the current page, comparing IDs as strings; when nothing
            // matches, the selection is cleared.
            mSelectedListItem = (from it in mListItemsOnCurrentPage where it.ID.ToString() == listItemId 
                                select it).FirstOrDefault();
        }
        protected void btnSaveClick(object sender, EventArgs e)
        {
            if (mSelectedListItem == null)
            {
                lblWarning.Text = "Item not selected.";
                // Assigning the value to itself reruns the setter, which rebuilds the table and
                // rechecks the selected button for this response.
                mSelectedListItem = mSelectedListItem;
                return;
            }
            // The calling control receives the ID before the dialog closes.
            UserControlNewItemCurrent.mSelectedListItemId = mSelectedListItem.ID;
            Close();
        }
        protected void btnCancelClick(object sender, EventArgs e)
        {
            Close();
        }
        private void Close()
        {
            // Registers the close script as a startup script, so the dialog closes once this
            // response loads.
            My.JavaScriptBuilder.SetStartupScript(this, Page, My.JavaScriptBuilder.CodeDoCloseDialog());
        }
    }
}
