/*
 * Code-behind for a SharePoint layouts page; it inherits LayoutsPageBase and its Page_Load does
 * nothing.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace NorraNo.Layouts.NorraNo
{
    public class PageMainWeb : LayoutsPageBase
    {
        #region Event Handlers
        protected void Page_Load(object sender, EventArgs e)
        {
        }
        #endregion
    }
}
