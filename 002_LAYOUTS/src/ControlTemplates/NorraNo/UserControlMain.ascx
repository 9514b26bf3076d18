<%@ Control Language="C#" AutoEventWireup="true" Inherits="NorraNo.ControlTemplates.NorraNo.UserControlMain, NorraNo" %>
<asp:HiddenField ID="hidWebRelativeUrl" runat="server" />
<asp:Table ID="tblWarning" runat="server" CssClass="ms-informationbar" Visible="false">
  <asp:TableRow><asp:TableCell><asp:Label ID="lblWarning" runat="server" CssClass="ms-error" /></asp:TableCell></asp:TableRow>
</asp:Table>
<asp:Table ID="tblMain" runat="server" CssClass="ms-propertysheet">
  <asp:TableRow><asp:TableCell ColumnSpan="2" CssClass="ms-sectionheader">Tasks</asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Total</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:Label ID="lblTasksInfoTotal" runat="server" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Started</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:Label ID="lblTasksInfoStarted" runat="server" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Restarted</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:Label ID="lblTasksInfoRestarted" runat="server" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Error</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:Label ID="lblTasksInfoError" runat="server" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Completed</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:Label ID="lblTasksInfoCompleted" runat="server" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell ColumnSpan="2"><asp:Button ID="btnViewAllTasks" runat="server" Text="View all tasks" OnClick="btnViewAllTasks_Click" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell ColumnSpan="2" CssClass="ms-sectionheader">Logs</asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Lines written today</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:Label ID="lblLogInfoLinesToday" runat="server" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Log level</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:DropDownList ID="cmbLogLevel" runat="server" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Days to keep</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:TextBox ID="txtMaximumDays" runat="server" /> <asp:Label ID="lblTxtMaximumDaysError" runat="server" CssClass="ms-error" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Lines to keep</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:TextBox ID="txtMaximumLines" runat="server" /> <asp:Label ID="lblTxtMaximumLinesError" runat="server" CssClass="ms-error" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell ColumnSpan="2" CssClass="ms-sectionheader">Actions</asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Workflows started in parallel</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:TextBox ID="txtWorkflowsCountInParallel" runat="server" /> <asp:Label ID="lblWorkflowsCountInParallelError" runat="server" CssClass="ms-error" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell CssClass="ms-formlabel">Delay between workflows (ms)</asp:TableCell><asp:TableCell CssClass="ms-formbody"><asp:TextBox ID="txtDelayBetweenRunningWorkflows" runat="server" /> <asp:Label ID="lblDelayBetweenRunningWorkflowsError" runat="server" CssClass="ms-error" /></asp:TableCell></asp:TableRow>
  <asp:TableRow><asp:TableCell ColumnSpan="2"><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" /></asp:TableCell></asp:TableRow>
</asp:Table>
