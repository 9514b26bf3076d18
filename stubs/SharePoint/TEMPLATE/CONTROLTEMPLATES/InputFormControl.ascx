<%-- Stand-in for SharePoint 2007's InputFormControl control template: the layout is built by the class. --%>
<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.InputFormControl, Microsoft.SharePoint" %>
