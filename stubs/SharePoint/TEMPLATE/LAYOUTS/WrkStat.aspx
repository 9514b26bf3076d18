<%-- Stand-in for SharePoint 2007's workflow status page. --%>
<%@ Page Language="C#" Inherits="Microsoft.SharePoint.StandIn.WorkflowStatusPage, Microsoft.SharePoint" %>
