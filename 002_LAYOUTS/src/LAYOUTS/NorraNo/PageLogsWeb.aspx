<%@ Page Language="C#" Inherits="NorraNo.Layouts.NorraNo.PageLogsWeb, NorraNo" %>
<%@ Register TagPrefix="NorraNo" TagName="UserControlLogs" Src="~/_controltemplates/NorraNo/UserControlLogs.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>HarePoint Workflow Scheduler</title></head>
<body>
  <form id="form1" runat="server">
    <h2 class="ms-pagetitle">HarePoint Workflow Scheduler</h2>
    <NorraNo:UserControlLogs ID="UserControlLogs1" runat="server" />
  </form>
</body>
</html>
