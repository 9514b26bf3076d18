<%@ Control Language="C#" AutoEventWireup="true" Inherits="NorraNo.ControlTemplates.NorraNo.UserControlListItems, NorraNo" %>
<asp:Table ID="tblWarning" runat="server">
  <asp:TableRow><asp:TableCell><asp:Label ID="lblWarning" runat="server" CssClass="ms-error" /></asp:TableCell></asp:TableRow>
</asp:Table>
<asp:Table ID="Table1" runat="server" CssClass="ms-toolbar">
  <asp:TableRow><asp:TableCell>
    <asp:LinkButton ID="btnFirst" runat="server" Text="First" OnClick="btnFirstClick" /><asp:Label ID="Label2" runat="server" Text=" | " />
    <asp:LinkButton ID="btnPreviuos" runat="server" Text="Previous" OnClick="btnPreviuosClick" />
    <asp:Label ID="lblPageNumber" runat="server" />
    <asp:LinkButton ID="btnNext" runat="server" Text="Next" OnClick="btnNextClick" /><asp:Label ID="Label3" runat="server" Text=" | " />
    <asp:LinkButton ID="btnLast" runat="server" Text="Last" OnClick="btnLastClick" />
  </asp:TableCell></asp:TableRow>
</asp:Table>
<asp:Table ID="tblPageItems" runat="server" CssClass="ms-listviewtable" Width="100%" />
<asp:Button ID="btnSave" runat="server" Text="OK" OnClick="btnSaveClick" /><asp:Label ID="Label1" runat="server" Text=" " /><asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancelClick" />
<script type="text/javascript">
// the item radio buttons (onclick="RadioButton_Clicked(<item id>)"): Page_Load reads __EVENTARGUMENT "radioButtonId=<item id>"
function RadioButton_Clicked(id) {
  <% Page.ClientScript.GetPostBackEventReference(this, ""); %>__doPostBack("__Page", "radioButtonId=" + id);
}
</script>
