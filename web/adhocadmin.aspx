<%@ Page Language="C#" Inherits="_Default" %>
<%@ Register Assembly="AjaxControlToolkit" Namespace="AjaxControlToolkit" TagPrefix="ajax" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Ad Hoc Transfer Module - Configuration</title>
  <link rel="stylesheet" href="assets/admin.css" />
  <script src="node_modules/jquery/dist/jquery.min.js"></script>
  <script src="node_modules/jqmodal/jqModal.js"></script>
  <script src="assets/admin.js"></script>
</head>
<body>
<form id="form1" runat="server">
<div id="nav">
  <asp:Image ID="imgConfigurationPages" runat="server" ImageUrl="~/assets/images/config.gif" AlternateText="Configuration" />
  <asp:LinkButton ID="lBtnGeneral" runat="server" Text="General" OnCommand="navButton_Command" CommandArgument="general" CausesValidation="false" />
  <asp:LinkButton ID="lBtnAdvanced" runat="server" Text="Advanced" OnCommand="navButton_Command" CommandArgument="advanced" CausesValidation="false" />
  <asp:LinkButton ID="lBtnSecurityPolicy" runat="server" Text="Security Policy" OnCommand="navButton_Command" CommandArgument="securitypolicy" CausesValidation="false" />
  <asp:LinkButton ID="lBtnLDAP" runat="server" Text="LDAP" OnCommand="navButton_Command" CommandArgument="ldap" CausesValidation="false" />
  <asp:HyperLink ID="lBtnSendMail" runat="server" NavigateUrl="mailto:support@example.com" Text="Contact support" />
</div>
<div id="content">
<asp:PlaceHolder ID="phGeneral" runat="server"><table>
<tr><td><asp:Label ID="lblEFTServerIPAddress" runat="server" AssociatedControlID="EFTServerIPAddress" Text="EFT Server address" /></td><td>
<asp:TextBox ID="EFTServerIPAddress" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblEFTServerPort" runat="server" AssociatedControlID="EFTServerPort" Text="EFT Server port" /></td><td>
<asp:TextBox ID="EFTServerPort" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblEFTAdminUsername" runat="server" AssociatedControlID="EFTAdminUsername" Text="Admin user" /></td><td>
<asp:TextBox ID="EFTAdminUsername" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblEFTAdminPassword" runat="server" AssociatedControlID="EFTAdminPassword" Text="Admin password" /></td><td>
<asp:TextBox ID="EFTAdminPassword" runat="server" TextMode="Password" />
</td></tr>
<tr><td><asp:Label ID="lblEFTSite" runat="server" AssociatedControlID="EFTSite" Text="Site" /></td><td>
<asp:TextBox ID="EFTSite" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSettingsLevel" runat="server" AssociatedControlID="SettingsLevel" Text="Settings level" /></td><td>
<asp:TextBox ID="SettingsLevel" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSystemEmail" runat="server" AssociatedControlID="SystemEmail" Text="System email" /></td><td>
<asp:TextBox ID="SystemEmail" runat="server" />
</td></tr>
<tr><td></td><td>
<asp:RegularExpressionValidator ID="regExValidatorSystemEmail" runat="server" ControlToValidate="SystemEmail" ValidationGroup="General" Display="None" ErrorMessage="Enter a valid email address." ValidationExpression="^[^@\s]+@[^@\s]+\.[^@\s]+$" />
<ajax:ValidatorCalloutExtender ID="vceExValidatorEmail" runat="server" TargetControlID="regExValidatorSystemEmail" CssClass="validationExtender" WarningIconImageUrl="~/assets/images/warning.gif" CloseImageUrl="~/assets/images/close.gif" />
</td></tr>
<tr><td><asp:Label ID="lblAdministratorEmail" runat="server" AssociatedControlID="AdministratorEmail" Text="Administrator email" /></td><td>
<asp:TextBox ID="AdministratorEmail" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSMTPServer" runat="server" AssociatedControlID="SMTPServer" Text="SMTP server" /></td><td>
<asp:TextBox ID="SMTPServer" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSMTPServerPort" runat="server" AssociatedControlID="SMTPServerPort" Text="SMTP port" /></td><td>
<asp:TextBox ID="SMTPServerPort" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSMTPAuthenticate" runat="server" AssociatedControlID="SMTPAuthenticate" Text="SMTP authentication" /></td><td>
<asp:DropDownList ID="SMTPAuthenticate" runat="server"><asp:ListItem Value="cdoAnonymous" Text="Anonymous" /><asp:ListItem Value="cdoBasic" Text="Basic" /><asp:ListItem Value="cdoNTLM" Text="NTLM" /></asp:DropDownList>
</td></tr>
<tr><td><asp:Label ID="lblSMTPDomain" runat="server" AssociatedControlID="SMTPDomain" Text="SMTP domain" /></td><td>
<asp:TextBox ID="SMTPDomain" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSendUserName" runat="server" AssociatedControlID="SendUserName" Text="SMTP user" /></td><td>
<asp:TextBox ID="SendUserName" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSendPassword" runat="server" AssociatedControlID="SendPassword" Text="SMTP password" /></td><td>
<asp:TextBox ID="SendPassword" runat="server" TextMode="Password" />
</td></tr>
<tr><td><asp:Label ID="lblLogPath" runat="server" AssociatedControlID="LogPath" Text="Log file" /></td><td>
<asp:TextBox ID="LogPath" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblLogLevel" runat="server" AssociatedControlID="LogLevel" Text="Log level" /></td><td>
<asp:DropDownList ID="LogLevel" runat="server"><asp:ListItem Value="0" Text="Off" /><asp:ListItem Value="1" Text="Errors" /><asp:ListItem Value="2" Text="Warnings" /><asp:ListItem Value="3" Text="Information" /><asp:ListItem Value="4" Text="Verbose" /></asp:DropDownList>
</td></tr>
<tr><td></td><td>
<asp:Button ID="btnSaveGeneral" runat="server" Text="Save" ValidationGroup="General" OnCommand="saveButton_Command" CommandArgument="general" />
</td></tr>
</table></asp:PlaceHolder>
<asp:PlaceHolder ID="phAdvanced" runat="server" Visible="false"><table>
<tr><td><asp:Label ID="lblFileServerHostURL" runat="server" AssociatedControlID="FileServerHostURL" Text="File server URL" /></td><td>
<asp:TextBox ID="FileServerHostURL" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblWaitForUploadsDurationSecs" runat="server" AssociatedControlID="WaitForUploadsDurationSecs" Text="Wait for uploads" /></td><td>
<asp:TextBox ID="WaitForUploadsDurationSecs" runat="server" />
<asp:Label ID="lblWaitForUploadsDurationSecs2" runat="server" Text="seconds" /></td></tr>
<tr><td><asp:Label ID="lblURLPattern" runat="server" AssociatedControlID="URLPattern" Text="URL pattern" /></td><td>
<asp:TextBox ID="URLPattern" runat="server" />
</td></tr>
<tr><td>Email format</td><td>
<asp:RadioButtonList ID="EmailTemplateFormat" runat="server"><asp:ListItem Value="True" Text="HTML" /><asp:ListItem Value="False" Text="Plain text" /></asp:RadioButtonList>
</td></tr>
<tr><td colspan="2">
<asp:CheckBox ID="RemoveImageLogoAttachment" runat="server" Text="Attach the logo image" />
</td></tr>
<tr><td><asp:Label ID="lblEmailBehavior" runat="server" AssociatedControlID="EmailBehavior" Text="Email behavior" /></td><td>
<asp:DropDownList ID="EmailBehavior" runat="server"><asp:ListItem Value="0" Text="Link only" /><asp:ListItem Value="1" Text="Credentials in the invitation" /><asp:ListItem Value="2" Text="Password apart to the recipients" /><asp:ListItem Value="3" Text="Password apart to the sender" /><asp:ListItem Value="4" Text="Password apart to both" /></asp:DropDownList>
</td></tr>
<tr><td><asp:Label ID="lblPasswordEmailOffset" runat="server" AssociatedControlID="PasswordEmailOffset" Text="Password email delay" /></td><td>
<asp:TextBox ID="PasswordEmailOffset" runat="server" />
<asp:Label ID="lblPasswordEmailOffset2" runat="server" Text="seconds" /></td></tr>
<tr><td>Email filtering</td><td>
<asp:RadioButton ID="RadioWhiteList" runat="server" GroupName="DomainList" Text="Allow only these domains" />
<asp:RadioButton ID="RadioBlackList" runat="server" GroupName="DomainList" Text="Block these domains" />
</td></tr>
<tr><td>Domains (comma separated)</td><td>
<asp:TextBox ID="DestinationDomainBox" runat="server" TextMode="MultiLine" />
</td></tr>
<tr><td></td><td>
<asp:Button ID="btnSaveAdvanced" runat="server" Text="Save" ValidationGroup="Advanced" OnCommand="saveButton_Command" CommandArgument="advanced" />
</td></tr>
</table></asp:PlaceHolder>
<asp:PlaceHolder ID="phSecurityPolicy" runat="server" Visible="false"><table>
<tr><td>Default permissions</td><td>
<asp:CheckBox ID="DefaultPermissionMask_Upload" runat="server" Text="Upload" />
<asp:CheckBox ID="DefaultPermissionMask_Download" runat="server" Text="Download" />
<asp:CheckBox ID="DefaultPermissionMask_Append" runat="server" Text="Append" />
<asp:CheckBox ID="DefaultPermissionMask_Delete" runat="server" Text="Delete" />
<asp:CheckBox ID="DefaultPermissionMask_Rename" runat="server" Text="Rename" />
<asp:CheckBox ID="DefaultPermissionMask_CreateFolder" runat="server" Text="Create folders" />
<asp:CheckBox ID="DefaultPermissionMask_DeleteFolder" runat="server" Text="Delete folders" />
<asp:CheckBox ID="DefaultPermissionMask_ShowFilesAndFolders" runat="server" Text="List files and folders" />
<asp:CheckBox ID="DefaultPermissionMask_ShowHiddenFiles" runat="server" Text="Show hidden" />
<asp:CheckBox ID="DefaultPermissionMask_ShowReadOnlyFiles" runat="server" Text="Show read-only" />
</td></tr><tr><td>Upload permissions</td><td>
<asp:CheckBox ID="UploadPermissionMask_Upload" runat="server" Text="Upload" />
<asp:CheckBox ID="UploadPermissionMask_Download" runat="server" Text="Download" />
<asp:CheckBox ID="UploadPermissionMask_Append" runat="server" Text="Append" />
<asp:CheckBox ID="UploadPermissionMask_Delete" runat="server" Text="Delete" />
<asp:CheckBox ID="UploadPermissionMask_Rename" runat="server" Text="Rename" />
<asp:CheckBox ID="UploadPermissionMask_CreateFolder" runat="server" Text="Create folders" />
<asp:CheckBox ID="UploadPermissionMask_DeleteFolder" runat="server" Text="Delete folders" />
<asp:CheckBox ID="UploadPermissionMask_ShowFilesAndFolders" runat="server" Text="List files and folders" />
<asp:CheckBox ID="UploadPermissionMask_ShowHiddenFiles" runat="server" Text="Show hidden" />
<asp:CheckBox ID="UploadPermissionMask_ShowReadOnlyFiles" runat="server" Text="Show read-only" />
</td></tr>
<tr><td><asp:Label ID="lblExpirydays" runat="server" AssociatedControlID="Expirydays" Text="Account expires after" /></td><td>
<asp:TextBox ID="Expirydays" runat="server" />
<asp:Label ID="lblExpirydays2" runat="server" Text="days" /></td></tr>
<tr><td><asp:Label ID="lblTempUserNameLength" runat="server" AssociatedControlID="TempUserNameLength" Text="User name length" /></td><td>
<asp:TextBox ID="TempUserNameLength" runat="server" />
<asp:Label ID="lblTempUserNameLength2" runat="server" Text="characters" /></td></tr>
<tr><td></td><td>
<asp:Button ID="btnSaveSecurityPolicy" runat="server" Text="Save" ValidationGroup="SecurityPolicy" OnCommand="saveButton_Command" CommandArgument="securitypolicy" />
</td></tr>
</table></asp:PlaceHolder>
<asp:PlaceHolder ID="phLDAP" runat="server" Visible="false"><table>
<tr><td colspan="2">
<asp:CheckBox ID="SetFromFieldWithEmail" runat="server" />
<asp:Label ID="lblSetFromFieldWithEmail" runat="server" AssociatedControlID="SetFromFieldWithEmail" Text="Fill the From field from the directory" /></td></tr>
<tr><td colspan="2">
<asp:CheckBox ID="LockFromField" runat="server" />
<asp:Label ID="lblLockFromField" runat="server" AssociatedControlID="LockFromField" Text="Lock the From field" /></td></tr>
<tr><td><asp:Label ID="lblAttributes" runat="server" AssociatedControlID="Attributes" Text="Attributes" /></td><td>
<asp:TextBox ID="Attributes" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSearchFilter" runat="server" AssociatedControlID="SearchFilter" Text="Search filter" /></td><td>
<asp:TextBox ID="SearchFilter" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblSenderEmailDisplayAttribute" runat="server" AssociatedControlID="SenderEmailDisplayAttribute" Text="Display attribute" /></td><td>
<asp:TextBox ID="SenderEmailDisplayAttribute" runat="server" />
</td></tr>
<tr><td><asp:Label ID="lblScope" runat="server" AssociatedControlID="Scope" Text="Scope" /></td><td>
<asp:DropDownList ID="Scope" runat="server"><asp:ListItem Value="Base" Text="Base" /><asp:ListItem Value="OneLevel" Text="One level" /><asp:ListItem Value="Subtree" Text="Subtree" /></asp:DropDownList>
</td></tr>
<tr><td></td><td>
<asp:Button ID="btnSaveLDAP" runat="server" Text="Save" ValidationGroup="LDAP" OnCommand="saveButton_Command" CommandArgument="ldap" />
</td></tr>
</table></asp:PlaceHolder>
</div>
<div id="help">
  <asp:Image ID="imgContentHelp" runat="server" ImageUrl="~/assets/images/help.gif" AlternateText="Help" />
  <asp:Repeater ID="rptrHelp" runat="server" OnItemDataBound="rptrHelp_ItemDataBound">
    <ItemTemplate><asp:Literal ID="litHelp" runat="server" /></ItemTemplate>
  </asp:Repeater>
  <asp:Image ID="imgHelpBottom" runat="server" ImageUrl="~/assets/images/help_bottom.gif" AlternateText="" />
</div>
<div id="jqmSaving" class="jqmWindow"><asp:Image ID="imgSaving" runat="server" ImageUrl="~/assets/images/saving.gif" AlternateText="Saving..." /> Saving...</div>
<div id="jqmAlert" class="jqmWindow"><asp:Image ID="imgSuccess" runat="server" ImageUrl="~/assets/images/success.gif" AlternateText="" /> Settings saved.</div>
</form>
</body>
</html>
