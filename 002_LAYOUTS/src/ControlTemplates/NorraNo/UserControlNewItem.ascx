<%@ Control Language="C#" AutoEventWireup="true" Inherits="NorraNo.ControlTemplates.NorraNo.UserControlNewItem, NorraNo" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/InputFormSection.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormControl" Src="~/_controltemplates/InputFormControl.ascx" %>
<%@ Register TagPrefix="NorraNo" TagName="ControlDateTime" Src="~/_controltemplates/NorraNo/ControlDateTime.ascx" %>
<asp:HiddenField ID="hidBtnFieldInsertTemplate" runat="server" />
<asp:HiddenField ID="hidWebRelativeUrl" runat="server" />
<asp:HiddenField ID="hidStaticVariablesGuid" runat="server" />
<asp:Label ID="lblError" runat="server" CssClass="ms-error" />
<asp:Table ID="tblMain" runat="server" CssClass="ms-propertysheet" Width="100%">
  <%-- Display mode --%>
  <asp:TableRow ID="tblRowDisp1" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection4" runat="server" Title="Task">
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="InputFormControl1" runat="server" LabelText="Task name:">
          <Template_Control><asp:Label ID="lblDispTaskName" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <asp:TableRow ID="tblRowDisp2" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection5" runat="server" Title="Workflow, list and list items">
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="crlDispSites" runat="server" LabelText="Site:">
          <Template_Control><asp:Label ID="lblDispSites" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="InputFormControl2" runat="server" LabelText="Workflow:">
          <Template_Control><asp:Label ID="lblDispWorkFlows" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="InputFormControl30" runat="server">
          <Template_Control>
            Always run the last version: <asp:Label ID="lblAlwaysRunLastVersion" runat="server" /><br />
            <asp:Panel ID="pnlDispRunParallel" runat="server"><asp:Label ID="Label3" runat="server" Text="Run in parallel: " /><asp:Label ID="lblRunParallel" runat="server" /></asp:Panel>
            Real-time logging: <asp:Label ID="lblRealTimeLogging" runat="server" />
          </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlDispWorkflowType" runat="server" LabelText="Workflow type:">
          <Template_Control><asp:Label ID="lblDispWorkflowType" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlDispContentType" runat="server" LabelText="Content type:">
          <Template_Control><asp:Label ID="lblDispContentType" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlDispLists" runat="server" LabelText="List:">
          <Template_Control><asp:Label ID="lblDispList" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlDispListView" runat="server" LabelText="View:">
          <Template_Control><asp:Label ID="lblDispListViews" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlDispListItems" runat="server">
          <Template_Control><asp:Label ID="lblDispListItemsType" runat="server" /> <asp:Label ID="lblDispListItemOne" runat="server" /><br /><asp:Label ID="lblDispListItemsQuery" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <asp:TableRow ID="tblRowDisp3EventData" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection6" runat="server" Title="Workflow parameters">
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="InputFormControl3" runat="server">
          <Template_Control><asp:Label ID="lblDispWorkflowEventData" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <asp:TableRow ID="tblRowDisp4" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection7" runat="server" Title="Triggers">
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="crlDispTriggers" runat="server">
          <Template_Control><asp:Label ID="lblDispTriggers" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <asp:TableRow ID="tblRowDisp5" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection8" runat="server" Title="Account">
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="crlDispAccount" runat="server" LabelText="Run workflow as:">
          <Template_Control><asp:Label ID="lblDispUserAccount" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <%-- New and Edit mode --%>
  <asp:TableRow ID="tblRowEdit1" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection1" runat="server" Title="Task">
      <Template_Description><asp:Panel ID="pnlDescriptionTask" runat="server">Name of the scheduled task.</asp:Panel></Template_Description>
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="crlTaskName" runat="server" LabelText="Task name:">
          <Template_Control><asp:TextBox ID="txtTaskName" runat="server" CssClass="ms-input" /> <asp:Label ID="lblTxtTaskNameError" runat="server" CssClass="ms-error" /></Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <asp:TableRow ID="tblRowEdit2" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection10" runat="server" Title="Workflow, list and list items">
      <Template_Description><asp:Panel ID="pnlDescriptionWorkflowListListItem" runat="server">The workflow to start and the list items to start it on.</asp:Panel></Template_Description>
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="crlEditSites" runat="server" LabelText="Site:">
          <Template_Control><asp:DropDownList ID="cmbSites" runat="server" CssClass="ms-input" AutoPostBack="true" OnSelectedIndexChanged="cmbSites_SelectedIndexChanged" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="InputFormControl4" runat="server" LabelText="Workflow:">
          <Template_Control>
            <asp:DropDownList ID="cmbWorkFlowAssociations" runat="server" CssClass="ms-input" AutoPostBack="true" OnSelectedIndexChanged="cmbWorkFlowAssociations_SelectedIndexChanged" />
            <asp:Label ID="lblCmbWorkFlowsError" runat="server" CssClass="ms-error" /><br />
            <asp:CheckBox ID="chkAlwaysRunLastVersion" runat="server" Text="Always run the last version" /><br />
            <asp:Panel ID="pnlEditRunParallel" runat="server"><asp:CheckBox ID="chkRunParallel" runat="server" Text="Run in parallel" /></asp:Panel>
            <asp:CheckBox ID="chkRealTimeLogging" runat="server" Text="Real-time logging" />
          </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlEditWorkflowType" runat="server" LabelText="Workflow type:">
          <Template_Control><asp:Label ID="lblEditWorkflowType" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlEditContentType" runat="server" LabelText="Content type:">
          <Template_Control><asp:Label ID="lblEditContentType" runat="server" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlEditLists" runat="server" LabelText="List:">
          <Template_Control><asp:DropDownList ID="cmbLists" runat="server" CssClass="ms-input" AutoPostBack="true" OnSelectedIndexChanged="cmbLists_SelectedIndexChanged" /> <asp:Label ID="lblCmbListsError" runat="server" CssClass="ms-error" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlEditListView" runat="server" LabelText="View:">
          <Template_Control><asp:DropDownList ID="cmbListViews" runat="server" CssClass="ms-input" AutoPostBack="true" OnSelectedIndexChanged="cmbListViews_SelectedIndexChanged" /> <asp:Label ID="lblCmbListViewsError" runat="server" CssClass="ms-error" /></Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlEditListItems" runat="server" LabelText="List items:">
          <Template_Control>
            <asp:RadioButton ID="rbnListItemsAllItems" runat="server" GroupName="ListItems" Text="All items" AutoPostBack="true" OnCheckedChanged="rbnListItemsCheckedChanged" /><br />
            <asp:RadioButton ID="rbnListItemsAllItemsAndFolders" runat="server" GroupName="ListItems" Text="All items and folders" AutoPostBack="true" OnCheckedChanged="rbnListItemsCheckedChanged" /><br />
            <asp:RadioButton ID="rbnListItemsOne" runat="server" GroupName="ListItems" Text="One item:" AutoPostBack="true" OnCheckedChanged="rbnListItemsCheckedChanged" />
            <asp:Label ID="lblListItemOne" runat="server" />
            <asp:Button ID="btnListItemOneSelect" runat="server" Text="Select..." OnClientClick="NorraNoOpenDialog('PageListItems'); return false;" />
            <asp:Label ID="lblTxtListItemOneError" runat="server" CssClass="ms-error" />
            <asp:Table ID="Table1" runat="server">
              <asp:TableRow><asp:TableCell>
                <asp:RadioButton ID="rbnListItemsQuery" runat="server" GroupName="ListItems" Text="Items selected by CAML query:" AutoPostBack="true" OnCheckedChanged="rbnListItemsCheckedChanged" />
                <asp:Label ID="Label15" runat="server" Text="(the Where element of the query)" />
              </asp:TableCell></asp:TableRow>
              <asp:TableRow><asp:TableCell>
                <asp:Panel ID="pnlListItemsByQuery" runat="server">
                  <asp:TextBox ID="txtListItemsByQuery" runat="server" CssClass="ms-input" TextMode="MultiLine" Rows="6" Columns="60" />
                  <asp:Label ID="lblTxtListItemsByQueryError" runat="server" CssClass="ms-error" /><br />
                  <asp:Label ID="Label12" runat="server" Text="Field:" />
                  <asp:DropDownList ID="cmbFields" runat="server" CssClass="ms-input" />
                  <asp:Button ID="btnFieldInsert" runat="server" Text="Insert" OnClientClick="NorraNoFieldInsert(); return false;" />
                </asp:Panel>
              </asp:TableCell></asp:TableRow>
            </asp:Table>
          </Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <asp:TableRow ID="tblRowEdit3EventData" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection3" runat="server" Title="Workflow parameters">
      <Template_Description><asp:Panel ID="pnlDescriptionEventParameters" runat="server">The parameters the workflow is started with.</asp:Panel></Template_Description>
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="InputFormControl5" runat="server">
          <Template_Control>
            <asp:Button ID="btnSetWorkflowParameters" runat="server" Text="Set parameters..." OnClientClick="NorraNoOpenDialog('PageWorkflowParameters'); return false;" />
            <asp:TextBox ID="txtEventData" runat="server" CssClass="ms-input" TextMode="MultiLine" Rows="6" Columns="60" OnTextChanged="txtEventData_TextChanged" />
          </Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <asp:TableRow ID="tblRowEdit4" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="InputFormSection2" runat="server" Title="Triggers">
      <Template_Description><asp:Panel ID="pnlDescriptionTriggers" runat="server">When the workflow is started.</asp:Panel></Template_Description>
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="crlTriggers1" runat="server">
          <Template_Control>
            <asp:CheckBox ID="chkTaskEnabled" runat="server" Text="Enabled" Checked="true" /><br />
            <asp:DropDownList ID="cmbPeriodicity" runat="server" CssClass="ms-input" AutoPostBack="true" OnSelectedIndexChanged="cmbPeriodicity_SelectedIndexChanged" />
            <asp:Panel ID="pnlRecurTimes" runat="server">
              <asp:Label ID="lblRecurTitle" runat="server" Text="Recur every" />
              <asp:TextBox ID="txtRecurTimes" runat="server" CssClass="ms-input" Text="1" Columns="4" />
              <asp:Label ID="lblRecurType" runat="server" />
              <asp:Label ID="lblTxtRecurTimesError" runat="server" CssClass="ms-error" />
            </asp:Panel>
          </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="crlTriggers2" runat="server">
          <Template_Control>
            <asp:Label ID="lblSelectDateTimesTitle" runat="server" />
            <asp:Panel ID="pnlDaysOfWeek" runat="server" />
            <NorraNo:ControlDateTime ID="crlDateTime" runat="server" />
            <asp:Panel ID="pnlTimes" runat="server">
              <asp:Table ID="Table6" runat="server">
                <asp:TableRow>
                  <asp:TableCell><asp:Button ID="btnAddTime" runat="server" Text="Add" OnClick="btnAddTime_Click" /><br /><asp:Button ID="btnDeleteTime" runat="server" Text="Delete" OnClick="btnDeleteTime_Click" /></asp:TableCell>
                  <asp:TableCell><asp:ListBox ID="lstTimes" runat="server" CssClass="ms-input" Rows="5" Width="200px" /></asp:TableCell>
                </asp:TableRow>
              </asp:Table>
              <asp:Label ID="lblLstTimesError" runat="server" CssClass="ms-error" />
            </asp:Panel>
          </Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <asp:TableRow ID="tblRowEdit5" runat="server"><asp:TableCell>
    <wssuc:InputFormSection ID="crlUserAccount" runat="server" Title="Account">
      <Template_Description><asp:Panel ID="pnlDescriptionAccount" runat="server">The account the workflow is started as.</asp:Panel></Template_Description>
      <Template_InputFormControls>
        <wssuc:InputFormControl ID="crlAccount" runat="server" LabelText="Run workflow as:">
          <Template_Control><SharePoint:PeopleEditor ID="crlPeopleEditor" runat="server" MultiSelect="false" /></Template_Control>
        </wssuc:InputFormControl>
      </Template_InputFormControls>
    </wssuc:InputFormSection>
  </asp:TableCell></asp:TableRow>
  <%-- Buttons --%>
  <asp:TableRow ID="tblRowButtons" runat="server"><asp:TableCell>
    <asp:Table ID="tblUserInfo" runat="server" CssClass="ms-descriptiontext">
      <asp:TableRow><asp:TableCell>
        <asp:Table ID="tblUserInfoCreated" runat="server">
          <asp:TableRow>
            <asp:TableCell><asp:Label ID="Label7" runat="server" Text="Created at" /></asp:TableCell>
            <asp:TableCell><asp:Label ID="lblCreatedAt" runat="server" /></asp:TableCell>
            <asp:TableCell><asp:Label ID="Label10" runat="server" Text="by" /></asp:TableCell>
            <asp:TableCell><asp:Label ID="Label5" runat="server" /><asp:Panel ID="pnlUserCreated" runat="server" /></asp:TableCell>
          </asp:TableRow>
        </asp:Table>
        <asp:Table ID="tblUserInfoModified" runat="server">
          <asp:TableRow>
            <asp:TableCell><asp:Label ID="Label1" runat="server" Text="Last modified at" /></asp:TableCell>
            <asp:TableCell><asp:Label ID="lblModifiedAt" runat="server" /></asp:TableCell>
            <asp:TableCell><asp:Label ID="Label13" runat="server" Text="by" /></asp:TableCell>
            <asp:TableCell><asp:Label ID="Label4" runat="server" /><asp:Panel ID="pnlUserModified" runat="server" /></asp:TableCell>
          </asp:TableRow>
        </asp:Table>
      </asp:TableCell></asp:TableRow>
    </asp:Table>
    <asp:Label ID="lblColumn1Width" runat="server" />
    <asp:Table ID="Table3" runat="server">
      <asp:TableRow><asp:TableCell><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" /></asp:TableCell></asp:TableRow>
    </asp:Table>
  </asp:TableCell></asp:TableRow>
</asp:Table>
<script type="text/javascript">
<%= My.JavaScriptBuilder.FunctionGetCaretPosition() %>
// btnFieldInsert: the field-insert postback with the caret position in txtListItemsByQuery
function NorraNoFieldInsert() {
  var template = document.getElementById("<%= hidBtnFieldInsertTemplate.ClientID %>").value;
  eval(template.replace("{0}", FunctionGetCaretPosition("<%= txtListItemsByQuery.ClientID %>")));
}
// btnListItemOneSelect, btnSetWorkflowParameters: the dialog page of this level under the web; the editor posts back when it closes
function NorraNoOpenDialog(page) {
  var url = document.getElementById("<%= hidWebRelativeUrl.ClientID %>").value + "/_layouts/NorraNo/" + page + "<%= mListsLevel %>.aspx?StaticVariablesGuid="
    + encodeURIComponent(document.getElementById("<%= hidStaticVariablesGuid.ClientID %>").value);
  var dialog = window.open(url, "NorraNoDialog", "width=800,height=600,scrollbars=yes,resizable=yes");
  var timer = window.setInterval(function () {
    if (!dialog || dialog.closed) { window.clearInterval(timer); <%= My.JavaScriptBuilder.CodeDoPostBack() %> }
  }, 500);
}
</script>
