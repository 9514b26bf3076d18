// Stand-in for SharePoint 2007 (Microsoft.SharePoint.WebControls and .WebPartPages): the controls and
// the web part types that NorraNo's pages, controls and web part use. Only the members that NorraNo calls.
using System;
using System.Collections;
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

    public class LayoutsPageBase : Page
    {
    }

    public class DateTimeControl : WebControl
    {
        public DateTime SelectedDate { get; set; } = DateTime.Now;
        public bool AutoPostBack { get; set; }
        public bool DateOnly { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsValid { get { return string.IsNullOrEmpty(ErrorMessage); } }
        public void Validate() { }
    }

    public class PickerEntity
    {
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public string EntityType { get; set; }
        public bool IsResolved { get; set; }
        public Hashtable EntityData { get; } = new Hashtable();
    }

    public class PeopleEditor : WebControl
    {
        public string CommaSeparatedAccounts { get; set; } = "";
        public string ErrorMessage { get; set; }
        public ArrayList ResolvedEntities { get; } = new ArrayList();
        public bool MultiSelect { get; set; }
        public string SelectionSet { get; set; }
    }

    public class ListView : WebControl
    {
        public string ListId { get; set; }
        public string ViewId { get; set; }
    }

    public class UserField : WebControl
    {
        public SPControlMode ControlMode { get; set; }
        public Guid ListId { get; set; }
        public int ItemId { get; set; }
        public string FieldName { get; set; }
    }

    public class InputFormSection : UserControl
    {
        public string Title { get; set; }
        public ITemplate Template_Title { get; set; }
        public ITemplate Template_Description { get; set; }
        public ITemplate Template_InputFormControls { get; set; }
    }

    public class InputFormControl : UserControl
    {
        public string LabelText { get; set; }
        public ITemplate Template_Control { get; set; }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public string Qualifier { get { return ID; } }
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
