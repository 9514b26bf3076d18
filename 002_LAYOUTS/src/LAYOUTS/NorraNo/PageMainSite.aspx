<%@ Page Language="C#" Inherits="NorraNo.Layouts.NorraNo.PageMainSite, NorraNo" %>
<%@ Register TagPrefix="NorraNo" TagName="UserControlMain" Src="~/_controltemplates/NorraNo/UserControlMain.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>HarePoint Workflow Scheduler</title></head>
<body>
  <form id="form1" runat="server">
    <h2 class="ms-pagetitle">HarePoint Workflow Scheduler</h2>
    <NorraNo:UserControlMain ID="UserControlMain1" runat="server" />
  </form>
</body>
</html>
