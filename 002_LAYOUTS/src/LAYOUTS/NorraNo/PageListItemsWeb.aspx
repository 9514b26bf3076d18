<%@ Page Language="C#" Inherits="NorraNo.Layouts.NorraNo.PageListItemsWeb, NorraNo" %>
<%@ Register TagPrefix="NorraNo" TagName="UserControlListItems" Src="~/_controltemplates/NorraNo/UserControlListItems.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>HarePoint Workflow Scheduler</title></head>
<body>
  <form id="form1" runat="server">
    <h2 class="ms-pagetitle">Select list item</h2>
    <NorraNo:UserControlListItems ID="UserControlListItems1" runat="server" />
  </form>
</body>
</html>
