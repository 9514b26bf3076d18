<%@ Control Language="C#" AutoEventWireup="true" Inherits="NorraNo.ControlTemplates.NorraNo.UserControlLogs, NorraNo" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Table ID="Table1" runat="server" CssClass="ms-toolbar">
  <asp:TableRow>
    <asp:TableCell><asp:Label ID="Label1" runat="server" Text="From" /></asp:TableCell>
    <asp:TableCell><SharePoint:DateTimeControl ID="dtpFilterDateFrom" runat="server" DateOnly="true" AutoPostBack="true" OnDateChanged="FilterChanged" /></asp:TableCell>
    <asp:TableCell><asp:Label ID="Label5" runat="server" Text="To" /></asp:TableCell>
    <asp:TableCell><SharePoint:DateTimeControl ID="dtpFilterDateTo" runat="server" DateOnly="true" AutoPostBack="true" OnDateChanged="FilterChanged" /></asp:TableCell>
    <asp:TableCell><asp:Label ID="Label4" runat="server" Text="Lines per page" /></asp:TableCell>
    <asp:TableCell><asp:DropDownList ID="cmbItemsPerPage" runat="server" AutoPostBack="true" OnSelectedIndexChanged="FilterChanged" /></asp:TableCell>
  </asp:TableRow>
</asp:Table>
<asp:Table ID="Table4" runat="server" Width="100%">
  <asp:TableRow><asp:TableCell><SharePoint:ListView ID="ltvItems" runat="server" /></asp:TableCell></asp:TableRow>
</asp:Table>
