<%@ Control Language="C#" AutoEventWireup="true" Inherits="NorraNo.ControlTemplates.NorraNo.ControlDateTime, NorraNo" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Table ID="Table4" runat="server">
  <asp:TableRow>
    <asp:TableCell ID="tblCellDate" runat="server"><SharePoint:DateTimeControl ID="crlDate" runat="server" DateOnly="true" OnDateChanged="OnDateTimeChanged" /></asp:TableCell>
    <asp:TableCell ID="tblCellMonths" runat="server"><asp:DropDownList ID="cmbMonths" runat="server" CssClass="ms-input" OnSelectedIndexChanged="OnDateTimeChanged" /></asp:TableCell>
    <asp:TableCell ID="tblCellDays" runat="server"><asp:DropDownList ID="cmbDays" runat="server" CssClass="ms-input" OnSelectedIndexChanged="OnDateTimeChanged" /></asp:TableCell>
    <asp:TableCell ID="tblCellHours" runat="server"><asp:DropDownList ID="cmbHours" runat="server" CssClass="ms-input" OnSelectedIndexChanged="OnDateTimeChanged" /></asp:TableCell>
    <asp:TableCell ID="tblCellMinutes" runat="server"><asp:DropDownList ID="cmbMinutes" runat="server" CssClass="ms-input" OnSelectedIndexChanged="OnDateTimeChanged" /></asp:TableCell>
  </asp:TableRow>
</asp:Table>
<asp:Label ID="lblError" runat="server" CssClass="ms-error" />
