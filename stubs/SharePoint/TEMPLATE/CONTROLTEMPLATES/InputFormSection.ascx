<%-- Stand-in for SharePoint 2007's InputFormSection control template: the layout is built by the class. --%>
<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.InputFormSection, Microsoft.SharePoint" %>
