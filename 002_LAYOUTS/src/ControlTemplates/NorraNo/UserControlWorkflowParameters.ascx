<%@ Control Language="C#" AutoEventWireup="true" Inherits="NorraNo.ControlTemplates.NorraNo.UserControlWorkflowParameters, NorraNo" %>
<asp:Table ID="Table1" runat="server" Width="100%">
  <asp:TableRow><asp:TableCell><asp:Table ID="tblPageItems" runat="server" CssClass="ms-propertysheet" Width="100%" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell><asp:Button ID="btnSave" runat="server" Text="OK" OnClick="btnSave_Click" /><asp:Label ID="Label1" runat="server" Text=" " /><asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" /></asp:TableCell></asp:TableRow>
</asp:Table>
