<%@ Page Language="C#" Inherits="NorraNo.Layouts.NorraNo.PageWorkflowParametersWeb, NorraNo" %>
<%@ Register TagPrefix="NorraNo" TagName="UserControlWorkflowParameters" Src="~/_controltemplates/NorraNo/UserControlWorkflowParameters.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>HarePoint Workflow Scheduler</title></head>
<body>
  <form id="form1" runat="server">
    <h2 class="ms-pagetitle">Workflow parameters</h2>
    <NorraNo:UserControlWorkflowParameters ID="UserControlMain1" runat="server" />
  </form>
</body>
</html>
