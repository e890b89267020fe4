/*
 * An ASP.NET admin page that shows and edits application settings held by a ConfigurationHelper.
 * The settings are split across four placeholder panels: general, advanced, security policy and
 * LDAP. Controls are paired with settings by control ID. LoadSettings copies each setting value
 * into its control, and SaveSettings reverses that, then writes the derived settings (SMTP domain,
 * email filtering lists), persists everything and reloads the panel. Page_Load runs on every
 * request: it reads the help and required-field XML paths and the key list, adds help focus
 * handlers and validators, and fills the general panel on first load. Host names are stored as
 * punycode ASCII and shown as Unicode.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AjaxControlToolkit;
using CaldaVel.SAT.Configuration;
using System.Globalization;
using aspnet = System.Web;
using System.Text;


public partial class _Default : System.Web.UI.Page
{    
    /// <summary>
    /// Every read and write goes through this one helper. SaveSettings assigns values to the
    /// IAppSetting objects that GetSetting returns and then calls _configHelper.SaveSettings with
    /// no arguments, so the save path depends on those objects being the ones this helper writes
    /// out.
    /// </summary>
    private CaldaVel.SAT.Configuration.ConfigurationHelper _configHelper = new CaldaVel.SAT.Configuration.ConfigurationHelper();
    /// <summary>
    /// Many of the control fields below have IDs equal to setting keys. LoadSettings, SaveSettings
    /// and FindChildControls pair controls with settings by that ID, so renaming a control detaches
    /// it from its setting.
    /// </summary>
    protected global::System.Web.UI.WebControls.Image imgConfigurationPages;

	protected global::System.Web.UI.WebControls.LinkButton lBtnGeneral;

	protected global::System.Web.UI.WebControls.LinkButton lBtnAdvanced;

	protected global::System.Web.UI.WebControls.LinkButton lBtnSecurityPolicy;

	protected global::System.Web.UI.WebControls.LinkButton lBtnLDAP;

	protected global::System.Web.UI.WebControls.HyperLink lBtnSendMail;

	protected global::System.Web.UI.WebControls.Image imgSaving;

	protected global::System.Web.UI.WebControls.Image imgSuccess;

	protected global::System.Web.UI.WebControls.Label lblEFTServerIPAddress;

	protected global::System.Web.UI.WebControls.TextBox EFTServerIPAddress;

	protected global::System.Web.UI.WebControls.Label lblEFTServerPort;

	protected global::System.Web.UI.WebControls.TextBox EFTServerPort;

	protected global::System.Web.UI.WebControls.Label lblEFTAdminUsername;

	protected global::System.Web.UI.WebControls.TextBox EFTAdminUsername;

	protected global::System.Web.UI.WebControls.Label lblEFTAdminPassword;

	protected global::System.Web.UI.WebControls.TextBox EFTAdminPassword;

	protected global::System.Web.UI.WebControls.Label lblEFTSite;

	protected global::System.Web.UI.WebControls.TextBox EFTSite;
    
	protected global::System.Web.UI.WebControls.Label lblSettingsLevel;

	protected global::System.Web.UI.WebControls.TextBox SettingsLevel;
    
    protected global::System.Web.UI.WebControls.Label lblSystemEmail;

	protected global::System.Web.UI.WebControls.TextBox SystemEmail;

	protected global::System.Web.UI.WebControls.Label lblAdministratorEmail;

	protected global::System.Web.UI.WebControls.TextBox AdministratorEmail;

	protected global::System.Web.UI.WebControls.Label lblSMTPServer;

	protected global::System.Web.UI.WebControls.TextBox SMTPServer;

	protected global::System.Web.UI.WebControls.Label lblSMTPServerPort;

	protected global::System.Web.UI.WebControls.TextBox SMTPServerPort;

	protected global::System.Web.UI.WebControls.Label lblSMTPAuthenticate;

	protected global::System.Web.UI.WebControls.DropDownList SMTPAuthenticate;

	protected global::System.Web.UI.WebControls.Label lblSMTPDomain;

	protected global::System.Web.UI.WebControls.TextBox SMTPDomain;

	protected global::System.Web.UI.WebControls.Label lblSendUserName;

	protected global::System.Web.UI.WebControls.TextBox SendUserName;

	protected global::System.Web.UI.WebControls.Label lblSendPassword;

	protected global::System.Web.UI.WebControls.TextBox SendPassword;

	protected global::System.Web.UI.WebControls.Label lblLogPath;

	protected global::System.Web.UI.WebControls.TextBox LogPath;

	protected global::System.Web.UI.WebControls.Label lblLogLevel;

	protected global::System.Web.UI.WebControls.DropDownList LogLevel;

	protected global::System.Web.UI.WebControls.Button btnSaveGeneral;

	protected global::System.Web.UI.WebControls.RegularExpressionValidator regExValidatorSystemEmail;

	protected global::AjaxControlToolkit.ValidatorCalloutExtender vceExValidatorEmail;

	protected global::System.Web.UI.WebControls.PlaceHolder phGeneral;

	protected global::System.Web.UI.WebControls.Label lblFileServerHostURL;

	protected global::System.Web.UI.WebControls.TextBox FileServerHostURL;

	protected global::System.Web.UI.WebControls.Label lblWaitForUploadsDurationSecs;

	protected global::System.Web.UI.WebControls.TextBox WaitForUploadsDurationSecs;

	protected global::System.Web.UI.WebControls.Label lblWaitForUploadsDurationSecs2;
    
    protected global::System.Web.UI.WebControls.Label lblURLPattern;
    
    protected global::System.Web.UI.WebControls.TextBox URLPattern;

	protected global::System.Web.UI.WebControls.RadioButtonList EmailTemplateFormat;

	protected global::System.Web.UI.WebControls.CheckBox RemoveImageLogoAttachment;

	protected global::System.Web.UI.WebControls.Button btnSaveAdvanced;

	protected global::System.Web.UI.WebControls.PlaceHolder phAdvanced;

	protected global::System.Web.UI.WebControls.Label lblEmailBehavior;

	protected global::System.Web.UI.WebControls.DropDownList EmailBehavior;

	protected global::System.Web.UI.WebControls.Label lblPasswordEmailOffset;

	protected global::System.Web.UI.WebControls.TextBox PasswordEmailOffset;

	protected global::System.Web.UI.WebControls.Label lblPasswordEmailOffset2;


	/// <summary>
	/// RadioBlackList and RadioWhiteList decide whether SaveSettings stores the
	/// DestinationDomainBox list as the blacklist or as the whitelist.
	/// </summary>
	protected global::System.Web.UI.WebControls.RadioButton RadioBlackList;


    protected global::System.Web.UI.WebControls.RadioButton RadioWhiteList;
    

    /// <summary>
    /// Holds a comma-separated list of destination domains. It is shown in Unicode and stored as
    /// punycode per item.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox DestinationDomainBox;

 
	/// <summary>
	/// Each DefaultPermissionMask_ checkbox maps to one character of the single
	/// DefaultPermissionMask setting. Any control whose ID contains that text resolves to the
	/// shared setting in LoadSettings and SaveSettings.
	/// </summary>
	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_Upload;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_Download;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_Delete;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_Rename;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_Append;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_ShowFilesAndFolders;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_ShowReadOnlyFiles;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_ShowHiddenFiles;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_DeleteFolder;

	protected global::System.Web.UI.WebControls.CheckBox DefaultPermissionMask_CreateFolder;
    
	/// <summary>
	/// The UploadPermissionMask_ checkboxes use the same ID-substring rule and character layout as
	/// the default mask, but for the UploadPermissionMask setting.
	/// </summary>
	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_Upload;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_Download;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_Delete;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_Rename;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_Append;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_ShowFilesAndFolders;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_ShowReadOnlyFiles;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_ShowHiddenFiles;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_DeleteFolder;

	protected global::System.Web.UI.WebControls.CheckBox UploadPermissionMask_CreateFolder;

	protected global::System.Web.UI.WebControls.Label lblExpirydays;

	protected global::System.Web.UI.WebControls.TextBox Expirydays;

	protected global::System.Web.UI.WebControls.Label lblExpirydays2;

	protected global::System.Web.UI.WebControls.Label lblTempUserNameLength;

	protected global::System.Web.UI.WebControls.TextBox TempUserNameLength;

	protected global::System.Web.UI.WebControls.Label lblTempUserNameLength2;

	protected global::System.Web.UI.WebControls.Button btnSaveSecurityPolicy;

	protected global::System.Web.UI.WebControls.PlaceHolder phSecurityPolicy;

	protected global::System.Web.UI.WebControls.CheckBox SetFromFieldWithEmail;

	protected global::System.Web.UI.WebControls.Label lblSetFromFieldWithEmail;
    
    protected global::System.Web.UI.WebControls.CheckBox LockFromField;

	protected global::System.Web.UI.WebControls.Label lblLockFromField;

	protected global::System.Web.UI.WebControls.Label lblAttributes;

	protected global::System.Web.UI.WebControls.TextBox Attributes;

	protected global::System.Web.UI.WebControls.Label lblSearchFilter;

	protected global::System.Web.UI.WebControls.TextBox SearchFilter;

	protected global::System.Web.UI.WebControls.Label lblSenderEmailDisplayAttribute;

	protected global::System.Web.UI.WebControls.TextBox SenderEmailDisplayAttribute;

	protected global::System.Web.UI.WebControls.Label lblScope;

	protected global::System.Web.UI.WebControls.DropDownList Scope;

	protected global::System.Web.UI.WebControls.Button btnSaveLDAP;

	protected global::System.Web.UI.WebControls.PlaceHolder phLDAP;

	protected global::System.Web.UI.WebControls.Image imgContentHelp;

	protected global::System.Web.UI.WebControls.Repeater rptrHelp;

	protected global::System.Web.UI.WebControls.Image imgHelpBottom;

    /// <summary>
    /// Virtual paths of the help and required-field XML files. Both are filled from _configHelper
    /// at the start of Page_Load, before any method that loads them runs.
    /// </summary>
    private string _helpXml = string.Empty;
    private string _requiredFieldsXml = string.Empty;
    /// <summary>
    /// The full setting list from GetSettings, cast to List&lt;IAppSetting&gt;. It stays null until
    /// Page_Load sets it, and FindChildControls and ShowKeysWithoutHelp iterate it.
    /// </summary>
    private List<IAppSetting> _keys = null;

    /// <summary>
    /// Typed access to the request's profile and application instance, casting the values held by
    /// Context.
    /// </summary>
    protected new System.Web.Profile.DefaultProfile Profile {
        get { return ((System.Web.Profile.DefaultProfile)(this.Context.Profile)); }
    }

    protected new ASP.global_asax ApplicationInstance {
        get {
            return ((ASP.global_asax)(this.Context.ApplicationInstance));
        }
    }
    #region private methods
    /// <summary>
    /// Pushes stored values into the direct children of one panel. Controls nested deeper inside
    /// the panel are not visited. The setting is found by a mask substring, then by exact ID, then
    /// by a RadioButton's GroupName. A value is applied only when both the setting's Key and Value
    /// are non-empty. Otherwise the control keeps whatever state it already has.
    /// </summary>
    private void LoadSettings(Control parentControl)
    {
        IAppSetting iAppSetting = null;
        // Only parentControl.Controls is walked, with no recursion, so a setting control must be a
        // direct child of its placeholder to be loaded.
        foreach (Control ctl in parentControl.Controls)
        {
            if (ctl.ID != null)
            {
                // Ten checkboxes share each mask. Each one triggers a full decode of the whole
                // mask string, so the same result is written ten times per mask.
                if (ctl.ID.IndexOf("DefaultPermissionMask")>-1)
                {
                    iAppSetting = _configHelper.GetSetting("DefaultPermissionMask");
                }
                else if (ctl.ID.IndexOf("UploadPermissionMask") >-1)
                {
                    iAppSetting = _configHelper.GetSetting("UploadPermissionMask");
                }
                else
                {
                    iAppSetting = _configHelper.GetSetting(ctl.ID);
                }

                // This fallback lets a radio button whose own ID is not a key take its value from
                // the setting named by its group.
                if (iAppSetting == null && ctl is RadioButton && !string.IsNullOrEmpty(((RadioButton)ctl).GroupName))
                {
                    iAppSetting = _configHelper.GetSetting(((RadioButton)ctl).GroupName);
                }

                // An empty stored value skips the control entirely. It is not cleared, so it shows
                // its markup default or its view-state value.
                if (iAppSetting != null && !string.IsNullOrEmpty(iAppSetting.Value) && !string.IsNullOrEmpty(iAppSetting.Key))
                {
                    // Branch order matters. The two masks come first, then
                    // RemoveImageLogoAttachment, whose checkbox is checked when the setting is
                    // false, mirroring SaveSettings. Only after those does handling go by control
                    // type, so a CheckBox subclass such as RadioButton must be tested before
                    // CheckBox.
                    if (ctl.ID.IndexOf("DefaultPermissionMask")>-1)
                    {
                        // The mask is read by position: 0 upload, 1 download, 2 append, 3 delete,
                        // 4 rename, 6 create folder, 7 delete folder, 8 show files and folders, 9
                        // hidden, 10 read-only. Position 5 is not read. Positions up to 10 are
                        // indexed, so the value must have at least 11 characters. Example:
                        // "xx-xx-xxx--" checks upload, download, delete, rename, create folder,
                        // delete folder and show files and folders.
                        char[] permmask = iAppSetting.Value.ToCharArray();
			            DefaultPermissionMask_Upload.Checked = (permmask[0].ToString() == "x");
			            DefaultPermissionMask_Download.Checked = (permmask[1].ToString() == "x");
			            DefaultPermissionMask_Append.Checked = (permmask[2].ToString() == "x");
			            DefaultPermissionMask_Delete.Checked = (permmask[3].ToString() == "x");
			            DefaultPermissionMask_Rename.Checked = (permmask[4].ToString() == "x");
			            DefaultPermissionMask_CreateFolder.Checked = (permmask[6].ToString() == "x");
			            DefaultPermissionMask_DeleteFolder.Checked = (permmask[7].ToString() == "x");
			            DefaultPermissionMask_ShowFilesAndFolders.Checked = (permmask[8].ToString() == "x");
			            DefaultPermissionMask_ShowHiddenFiles.Checked = (permmask[9].ToString() == "x");
			            DefaultPermissionMask_ShowReadOnlyFiles.Checked = (permmask[10].ToString() == "x");     
                    }
                    else if(ctl.ID.IndexOf("UploadPermissionMask")>-1)
                    {
                        // The same 11-position layout as the default mask, applied to the upload
                        // checkboxes.
                        char[] permmask = iAppSetting.Value.ToCharArray();
			            UploadPermissionMask_Upload.Checked = (permmask[0].ToString() == "x");
			            UploadPermissionMask_Download.Checked = (permmask[1].ToString() == "x");
			            UploadPermissionMask_Append.Checked = (permmask[2].ToString() == "x");
			            UploadPermissionMask_Delete.Checked = (permmask[3].ToString() == "x");
			            UploadPermissionMask_Rename.Checked = (permmask[4].ToString() == "x");
			            UploadPermissionMask_CreateFolder.Checked = (permmask[6].ToString() == "x");
			            UploadPermissionMask_DeleteFolder.Checked = (permmask[7].ToString() == "x");
			            UploadPermissionMask_ShowFilesAndFolders.Checked = (permmask[8].ToString() == "x");
			            UploadPermissionMask_ShowHiddenFiles.Checked = (permmask[9].ToString() == "x");
			            UploadPermissionMask_ShowReadOnlyFiles.Checked = (permmask[10].ToString() == "x");     
                    }
                    else if (ctl.ID.IndexOf("RemoveImageLogoAttachment")>-1)
                    {
                        ((CheckBox)ctl).Checked = !Convert.ToBoolean(iAppSetting.Value);
			        }
			        else
			        {
                        // After ClearSelection, the first item whose Value equals the stored
                        // string exactly, case included, is selected. If none matches, none is
                        // selected.
                        if (ctl is DropDownList)
                        {
                            ((DropDownList)ctl).ClearSelection();
                            foreach (ListItem i in ((DropDownList)ctl).Items)
                            {
                                if (i.Value == iAppSetting.Value)
                                {
                                    i.Selected = true;
                                    break;
                                }
                            }
			            }
						else if (ctl is TextBox)
						{
							((TextBox)ctl).Text = "";
							// The box is cleared first and the text is appended later, so the
							// SendUserName domain prefix set in between survives.
							string text = iAppSetting.Value; // the shown form; the setting keeps its stored value
							if (ctl.ID.IndexOf("SendUserName")>-1)
							{
								string domain = _configHelper.GetSetting("SMTPDomain").Value;
								if (!string.IsNullOrWhiteSpace(domain))
								{
									((TextBox)ctl).Text = domain + "\\";
								}
							}

                            // These four values are stored in punycode and converted to Unicode
                            // for display. The scheme and port are kept as they are.
                            if (ctl.ID == "EFTServerIPAddress" || ctl.ID == "SMTPServer" || ctl.ID == "FileServerHostURL" || ctl.ID == "URLPattern")
                            {
                                //Puny-code check...
                                text = StringFromPunycode(text);
                            }
                            else if (ctl.ID == "DestinationDomainBox")
                            {
                                // Each non-blank comma-separated item is converted on its own, and
                                // the trailing comma is then trimmed. Example: "a.com,,b.com"
                                // displays as "a.com,b.com", because the empty item is dropped.
                                string domainstring = "";
                                // check for single vs multuple domains
                                string[] domains = iAppSetting.Value.Split(Convert.ToChar(","));
                                foreach (string line in domains)
                                {
                                    if (line.Trim().Length > 0)
                                    {
                                        domainstring = domainstring + StringFromPunycode(line) + ",";
                                    }
                                }
                                // remove last comma
                                text = domainstring.Trim(Convert.ToChar(","));
                                    
                            }
                            ((TextBox)ctl).Text += text;
                        }
                        else if (ctl is RadioButton)
                        {

                            // Convert.ToBoolean accepts only "True" or "False" in any case. Any
                            // other text throws and leaves the radio button unchecked.
                            try
                            {
                                ((RadioButton)ctl).Checked = Convert.ToBoolean(iAppSetting.Value);
                            }
                            catch
                            {
                                ((RadioButton)ctl).Checked = false;
                            }
                        }
                        else if (ctl is RadioButtonList)
                        {                            
                            // Items are compared as booleans when both values parse. If either
                            // parse throws, the catch falls back to exact string comparison.
                            // Example: a stored "true" matches an item valued "True", while a
                            // stored "html" matches only an item valued "html".
                            foreach (ListItem i in ((RadioButtonList)ctl).Items)
                            {
                                try
                                {
                                    if (Convert.ToBoolean(i.Value) == Convert.ToBoolean(iAppSetting.Value))
                                    {
                                        i.Selected = true;
                                        break;
                                    }
                                }
                                catch
                                {
                                    if (i.Value == iAppSetting.Value)
                                    {
                                        i.Selected = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (ctl is CheckBox)
                        {
                            ((CheckBox)ctl).Checked = Convert.ToBoolean(iAppSetting.Value);
                        }
                    }
                }
            }
        }
        // This runs after the values are loaded, so the read-only and disabled script reflects the
        // freshly loaded dropdown and checkbox state.
        SetJavascriptAttributes();
    }

    /// <summary>
    /// Walks the entire control tree recursively. For every non-Label control whose ID equals a
    /// setting key, it appends jQuery focus and blur handlers that call ShowHelp and HideHelp with
    /// that key. The help divs they toggle are rendered by rptrHelp_ItemDataBound as help_ plus the
    /// key. Each control is checked against every key, and a match appends once per equal key.
    /// </summary>
    private void FindChildControls(ControlCollection parent, ref string script)
    {
        foreach (Control ctl in parent)
        {
            if (!(ctl is Label) && !string.IsNullOrEmpty(ctl.ID))
            {
                foreach (IAppSetting cs in _keys)
                {
                    if (ctl.ID == cs.Key)
                    {
                        script += "$('#" + ctl.ClientID + "').focus(function() { ShowHelp('" + cs.Key + "'); }).blur(function() { HideHelp('" + cs.Key + "');});";
                    }
                }
            }
            // Labels are skipped for handlers but are still recursed into, like every other
            // control.
            FindChildControls(ctl.Controls, ref script);
        }
    }
    private string StringFromPunycode(string domain)
    {
        string expression = @"^(https?://)?(.*?)(:\d+)?$";
        Regex r = new Regex(expression, RegexOptions.IgnoreCase);
        IdnMapping punycode = new IdnMapping();
        Match m = r.Match(domain);
        string host = m.Groups[2].ToString();
        // The scheme and port groups are put back unchanged around the converted host.
        string retVal = m.Groups[1].ToString() + (host.Length > 0 ? punycode.GetUnicode(host) : host) + m.Groups[3].ToString();
        return retVal;
     }
    /// <summary>
    /// The inverse of StringFromPunycode, used when saving. It uses the same regex, but the host
    /// goes through IdnMapping.GetAscii, so Unicode host names are stored as ASCII.
    /// </summary>
    private string StringToPunycode(string domain)
    {
        string expression = @"^(https?://)?(.*?)(:\d+)?$";
        Regex r = new Regex(expression, RegexOptions.IgnoreCase);
        Match m = r.Match(domain);
        IdnMapping punycode = new IdnMapping();
        string host = m.Groups[2].ToString();
        string retVal = m.Groups[1].ToString() + (host.Length > 0 ? punycode.GetAscii(host) : host) + m.Groups[3].ToString();
        return retVal;
     }
    /// <summary>
    /// Converts each non-blank item of a comma-separated list to punycode and re-joins the items
    /// with commas. The blank check trims the item, but the item itself is converted untrimmed.
    /// </summary>
    private string ListUnicodeToPunycode(string domainlist)
    {
        string domainstring = "";
        // check for single vs multuple domains
        string[] domains = domainlist.Split(Convert.ToChar(","));
        foreach (string line in domains)
        {
            if (line.Trim().Length > 0)
            {
                // The trailing comma is removed after the loop with Trim(','), which also strips
                // any leading commas. Example: "a.com,,b.com," gives "a.com,b.com".
                domainstring = domainstring + StringToPunycode(line) + ",";
            }
        }
        // remove last comma
        return domainstring.Trim(Convert.ToChar(","));
    }
    /// <summary>
    /// Copies control state from one panel's direct children back into the settings. It then
    /// recomputes the SMTP domain and the email filtering settings, persists, reloads the panel and
    /// registers a two-second "saved" alert. Unlike LoadSettings, it overwrites settings whose
    /// current value is empty. It requires only a non-empty Key.
    /// </summary>
    private void SaveSettings(Control parentControl)
    {
        IAppSetting iAppSetting = null;
        IAppSetting useLogFilesSetting = null;
	    string permissionMask=string.Empty;
        foreach (Control ctl in parentControl.Controls)
        {
            if (!string.IsNullOrEmpty(ctl.ID))
            {
			    // The exact-ID lookup runs first, and a mask match replaces its result, so the
			    // mask checkboxes never need their own settings.
			    iAppSetting = _configHelper.GetSetting(ctl.ID);

			    if(ctl.ID.IndexOf("DefaultPermissionMask")>-1)
			    {
                    iAppSetting = _configHelper.GetSetting("DefaultPermissionMask");
                }

			    if(ctl.ID.IndexOf("UploadPermissionMask")>-1)
			    {
                    iAppSetting = _configHelper.GetSetting("UploadPermissionMask");
                }

                if (iAppSetting == null && ctl is RadioButton && !string.IsNullOrEmpty(((RadioButton)ctl).GroupName))
                {
                    iAppSetting = _configHelper.GetSetting(((RadioButton)ctl).GroupName);
                }

                if (iAppSetting != null && !string.IsNullOrEmpty(iAppSetting.Key))
			    {
				    // The mask is rebuilt from all ten checkboxes each time one of them is
				    // visited, always in LoadSettings' order, with position 5 fixed to "-".
				    // Example: only Upload and Download checked gives "xx---------", which is 11
				    // characters.
				    if (iAppSetting.Key == "DefaultPermissionMask")
				    {
					    permissionMask = (DefaultPermissionMask_Upload.Checked)?"x":"-"; 
					    permissionMask += (DefaultPermissionMask_Download.Checked)?"x":"-"; 
					    permissionMask += (DefaultPermissionMask_Append.Checked)?"x":"-"; 
					    permissionMask += (DefaultPermissionMask_Delete.Checked)?"x":"-"; 
					    permissionMask += (DefaultPermissionMask_Rename.Checked)?"x":"-"; 
					    permissionMask += "-";
					    permissionMask += (DefaultPermissionMask_CreateFolder.Checked)?"x":"-";
					    permissionMask += (DefaultPermissionMask_DeleteFolder.Checked)?"x":"-";
					    permissionMask += (DefaultPermissionMask_ShowFilesAndFolders.Checked)?"x":"-";
					    permissionMask += (DefaultPermissionMask_ShowHiddenFiles.Checked)?"x":"-";
					    permissionMask += (DefaultPermissionMask_ShowReadOnlyFiles.Checked)?"x":"-";
					    iAppSetting.Value = permissionMask;
				    }
				    else if (iAppSetting.Key == "UploadPermissionMask")
				    {
					    permissionMask = (UploadPermissionMask_Upload.Checked)?"x":"-"; 
					    permissionMask += (UploadPermissionMask_Download.Checked)?"x":"-"; 
					    permissionMask += (UploadPermissionMask_Append.Checked)?"x":"-"; 
					    permissionMask += (UploadPermissionMask_Delete.Checked)?"x":"-"; 
					    permissionMask += (UploadPermissionMask_Rename.Checked)?"x":"-"; 
					    permissionMask += "-";
					    permissionMask += (UploadPermissionMask_CreateFolder.Checked)?"x":"-";
					    permissionMask += (UploadPermissionMask_DeleteFolder.Checked)?"x":"-";
					    permissionMask += (UploadPermissionMask_ShowFilesAndFolders.Checked)?"x":"-";
					    permissionMask += (UploadPermissionMask_ShowHiddenFiles.Checked)?"x":"-";
					    permissionMask += (UploadPermissionMask_ShowReadOnlyFiles.Checked)?"x":"-";
					    iAppSetting.Value = permissionMask;
				    }
				    else if (iAppSetting.Key == "RemoveImageLogoAttachment")
				    {
					    // The stored value is the inverse of the checkbox, matching the inverted
					    // read in LoadSettings.
					    iAppSetting.Value = (!((CheckBox)ctl).Checked).ToString();
				    }
                    else if (ctl is RadioButton)
                    {
                        // A radio button, including one matched through its GroupName, stores its
                        // own checked state as "True" or "False".
                        iAppSetting.Value = ((RadioButton)ctl).Checked.ToString();
                    }
				    else
				    {
					    if (ctl is TextBox)
					    {
						    // An empty password box leaves the stored value unchanged. Non-empty
						    // text is stored as UTF-8 bytes in Base64. Example: "abc" is stored as
						    // "YWJj".
						    if(ctl.ID == "EFTAdminPassword" || ctl.ID == "SendPassword" || ctl.ID =="DomainAdminPass")
						    {
                                if (((TextBox)ctl).Text != "")
                                {
                                    byte[] data = System.Text.Encoding.UTF8.GetBytes(((TextBox)ctl).Text);
                                    iAppSetting.Value = Convert.ToBase64String(data);
							    }
							}
						    else
						    {
							iAppSetting.Value = ((TextBox)ctl).Text;
							}							
						// Host fields are converted to punycode after the plain text is assigned.
						// The password IDs never reach this test with their encoded value, because
						// they fall in the other branch.
						if (ctl.ID == "EFTServerIPAddress" || ctl.ID == "SMTPServer" || ctl.ID == "FileServerHostURL" || ctl.ID == "URLPattern")
                        {
                          iAppSetting.Value = StringToPunycode(iAppSetting.Value);
                        }
						else if (ctl.ID == "DestinationDomainBox")
                        {
                          // The DestinationDomainBox setting itself is stored as a punycode list.
                          // The filtering block below also derives the whitelist and blacklist
                          // from the same box.
                          iAppSetting.Value = ListUnicodeToPunycode(iAppSetting.Value);
                        }
                    }
					    else if (ctl is CheckBox)
					    {
						    // CheckBox values are stored through bool.ToString as "True" or
						    // "False", which is the form LoadSettings parses back.
						    iAppSetting.Value = ((CheckBox)ctl).Checked.ToString();
					    }
					    else if (ctl is DropDownList)
					    {
						    iAppSetting.Value = ((DropDownList)ctl).SelectedValue;

						    // Saving LogLevel also sets UseLogFiles from the selected index: index
						    // 0 gives "False" and any later item gives "True".
						    // SetJavascriptAttributes makes LogPath read-only when the selected
						    // value is "0".
						    if (iAppSetting.Key == "LogLevel")
						    {
							    useLogFilesSetting = _configHelper.GetSetting("UseLogFiles");
							    useLogFilesSetting.Value = (LogLevel.SelectedIndex > 0).ToString();
						    }
					    }
					    else if(ctl is RadioButtonList)
					    {
						    // When no item is selected, SelectedValue is an empty string, and that
						    // empty string is stored.
						    iAppSetting.Value = ((RadioButtonList)ctl).SelectedValue;
					    }
				    }
			    }
            }
        }

        // split domain from username field
        string strWindowsUsername = SendUserName.Text; 
        // Splits on either slash. The first part becomes SMTPDomain and the last part becomes
        // SendUserName. Example: "corp\mailer" gives domain "corp" and user "mailer". "a\b\c"
        // gives "a" and "c", and "b" is dropped. With no separator, SMTPDomain is cleared. This
        // runs after every panel save, using the SendUserName text held by the control.
        string[] arrWindowsUsername = strWindowsUsername.Split('/','\\');
            
        if (arrWindowsUsername.Length > 1)
		{
			_configHelper.GetSetting("SMTPDomain").Value = arrWindowsUsername[0]; // domain
			_configHelper.GetSetting("SendUserName").Value = arrWindowsUsername[arrWindowsUsername.Length-1]; // username
		}
		else
		{
			_configHelper.GetSetting("SMTPDomain").Value = "";
		}	

      // 
      //  Email Transmission Filtering
      //      
      if (string.IsNullOrEmpty(DestinationDomainBox.Text)|| DestinationDomainBox.Text == "*")
        {
        // Whitelist "*", BlackList blank (NIL) -- no filter
         iAppSetting = _configHelper.GetSetting("EnableEmailFiltering");
         // An empty box or "*" turns filtering off: the whitelist becomes "*" and the blacklist
         // becomes empty.
         iAppSetting.Value = Convert.ToString(false);
         iAppSetting = _configHelper.GetSetting("WhiteListDestinationDomain");
         iAppSetting.Value = "*";
         iAppSetting = _configHelper.GetSetting("BlackListDestinationDomain");
         iAppSetting.Value = "";
        }
       else
        {
        // filter on
         iAppSetting = _configHelper.GetSetting("EnableEmailFiltering");
         // With a list present, filtering is turned on. The list goes to whichever radio is
         // checked, and the other list becomes "*". If neither radio is checked, both lists keep
         // their previous values while filtering is still enabled.
         iAppSetting.Value = Convert.ToString(true);
         // check radio box
         if (RadioBlackList.Checked)
           {
            // Whitelist "*", BlackList recipient list
            iAppSetting = _configHelper.GetSetting("WhiteListDestinationDomain");
            iAppSetting.Value = "*";
            iAppSetting = _configHelper.GetSetting("BlackListDestinationDomain");
            iAppSetting.Value = ListUnicodeToPunycode(DestinationDomainBox.Text);
           }
          else if (RadioWhiteList.Checked)
           {
            // Whitelist recipient list, BlackList "*"
            iAppSetting = _configHelper.GetSetting("WhiteListDestinationDomain");
            iAppSetting.Value = ListUnicodeToPunycode(DestinationDomainBox.Text);
            iAppSetting = _configHelper.GetSetting("BlackListDestinationDomain");
            iAppSetting.Value = "*";
           }
       } 
       
       // The settings are persisted before the reload, so the reload reads the saved values back.
       // Punycode is shown again as Unicode, and SendUserName regains its domain prefix.
       _configHelper.SaveSettings();
       LoadSettings(parentControl);

       // The startup script shows the jqmAlert window on document ready and hides it 2000 ms
       // later.
       string script = "$('#jqmAlert').jqmShow();\n";
       script += "\t setTimeout(\"$('#jqmAlert').jqmHide()\", 2000);\n";
       script = "$(document).ready(function(){\n"+script+"});\n";
       ClientScript.RegisterStartupScript(this.Page.GetType(), "saved", script, true);
       // LoadSettings above already registered the "init" script. ClientScriptManager ignores a
       // second registration with the same type and key, so this call does not add a second copy.
       SetJavascriptAttributes();
    }
    
    /// <summary>
    /// Builds document-ready jQuery that greys out fields whose current server-side values make
    /// them irrelevant. SendUserName and SendPassword are greyed for cdoAnonymous, LogPath for log
    /// level "0", PasswordEmailOffset unless EmailBehavior is "2", "3" or "4", and the LDAP fields
    /// when SetFromFieldWithEmail is unchecked. The client-side onchange handlers set in Page_Load
    /// toggle the same fields afterwards.
    /// </summary>
    private void SetJavascriptAttributes()
    {
        string script = string.Empty;
        if (SMTPAuthenticate.SelectedValue == "cdoAnonymous")
        {
            script += "\t$('#" + SendUserName.ClientID + "').attr('readonly', true).addClass('readOnly');\n";
            script += "\t$('#" + SendUserName.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + SendPassword.ClientID + "').attr('readonly', true).addClass('readOnly');\n";
            script += "\t$('#" + SendPassword.ClientID + "').addClass('readOnly');\n";
        }
        if (LogLevel.SelectedValue == "0")
        {
            script += "\t$('#" + LogPath.ClientID + "').attr('readonly', true).addClass('readOnly');\n";
            script += "\t$('#" + LogPath.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + lblLogPath.ClientID + "').addClass('readOnly');\n";
        }
        if (EmailBehavior.SelectedValue != "2" && EmailBehavior.SelectedValue != "3" && EmailBehavior.SelectedValue != "4")
        {
            script += "\t$('#" + PasswordEmailOffset.ClientID + "').attr('readonly', true).addClass('readOnly');\n";
            script += "\t$('#" + PasswordEmailOffset.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + lblPasswordEmailOffset.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + lblPasswordEmailOffset2.ClientID + "').addClass('readOnly');\n";
        }
        if (!SetFromFieldWithEmail.Checked)
        {
            // These LDAP fields are disabled rather than made read-only. Page_Load sets
            // Form.SubmitDisabledControls, so their values still post back.
            script += "\t$('#" + LockFromField.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
            script += "\t$('#" + lblLockFromField.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + lblAttributes.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + Attributes.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
            script += "\t$('#" + lblSearchFilter.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + SearchFilter.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
            script += "\t$('#" + lblSenderEmailDisplayAttribute.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + SenderEmailDisplayAttribute.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
            script += "\t$('#" + lblScope.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + Scope.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
        }
        script = "$(document).ready(function(){\n" + script + "});\n";
        ClientScript.RegisterStartupScript(this.Page.GetType(), "init", script, true);
    }
    /// <summary>
    /// The help repeater is data-bound only on the first request and is kept by view state on
    /// postbacks. The focus and blur script is rebuilt on every request, because startup scripts
    /// are emitted only for the current response.
    /// </summary>
    private void LoadHelp()
    {
        if (!this.Page.IsPostBack)
        {
            XmlDocument xmlHelp = new XmlDocument();
            xmlHelp.Load(MapPath(ResolveUrl(_helpXml)));
            rptrHelp.DataSource = xmlHelp.SelectNodes("/configItems/item");
            rptrHelp.DataBind();
        }

        string script = string.Empty;
        FindChildControls(this.Controls, ref script);
        script = "$(document).ready(function(){\n" + script + "});\n";
        ClientScript.RegisterStartupScript(this.Page.GetType(), "help", script, true);
    }
    /// <summary>
    /// Lists every setting key that has no /configItems/item node with a matching key attribute.
    /// The list is placed in a jqModal window that opens on document ready. Page_Load calls this
    /// only when the nohelp query string parameter is present. The exists flag is reset after each
    /// key.
    /// </summary>
    private void ShowKeysWithoutHelp()
    {        
        StringBuilder noHelp = new StringBuilder();

        XmlDocument xmlHelp = new XmlDocument();
        xmlHelp.Load(MapPath(ResolveUrl(_helpXml)));

        noHelp.Append("<ul>");
        noHelp.Append("<li style=\"list-style-type:none;padding:0;margin-left:-20px;\"><h2>The following keys do not have help entries:</h2></li>");
        XmlNodeList nodes = xmlHelp.SelectNodes("/configItems/item");
        bool exists = false;        
        foreach (IAppSetting cs in _keys)
        {
            foreach (XmlNode node in nodes)
            {                
                if (cs.Key == node.Attributes["key"].Value)
                {
                    exists = true;
                    break;
                }
            }
            if (!exists)
            {
                noHelp.Append("<li>" + cs.Key + "</li>");
            }
            exists = false;
        }        
        noHelp.Append("</ul>");

        HtmlGenericControl modal = new HtmlGenericControl("div");
        modal.Attributes.Add("class", "jqmWindow exWindow");
        modal.Attributes.Add("id", "exWindow");
        modal.InnerHtml = noHelp.ToString();
        this.Controls.Add(modal);
        // The registration key includes the current tick count, so it is not suppressed as a
        // repeat of an earlier registration.
        this.Page.ClientScript.RegisterStartupScript(((Page)aspnet.HttpContext.Current.Handler).GetType(), "exWindow" + DateTime.Now.Ticks.ToString(), "$(document).ready(function() { $('#exWindow').jqm().jqmShow(); });", true);
        
    }
    /// <summary>
    /// Reads /requiredFields/field nodes and adds a validator for each one to the placeholder named
    /// by its validationGroup attribute. The attribute is matched case-insensitively and rewritten
    /// to the group's canonical casing. A value outside the four cases keeps pHolder and
    /// validationGroup from the previous node, and pHolder is null when that is the first node.
    /// </summary>
    private void LoadRequiredFields()
        {
        string key = string.Empty;
        string validationGroup = string.Empty;
        string message = string.Empty;
        XmlDocument xmlRequiredFields = new XmlDocument();
        xmlRequiredFields.Load(MapPath(ResolveUrl(_requiredFieldsXml)));

        Control pHolder = null;
        foreach (XmlNode node in xmlRequiredFields.SelectNodes("/requiredFields/field"))
            {
            key = node.Attributes["key"].Value;
            validationGroup = node.Attributes["validationGroup"].Value;
            message = node.InnerText;
            switch (validationGroup.ToLower())
                {
                case "general":
                    pHolder = this.phGeneral;
                    validationGroup = "General";
                    break;
                case "advanced":
                    pHolder = this.phAdvanced;
                    validationGroup = "Advanced";
                    break;
                case "securitypolicy":
                    pHolder = this.phSecurityPolicy;
                    validationGroup = "SecurityPolicy";
                    break;
                case "ldap":
                    pHolder = this.phLDAP;
                    validationGroup = "LDAP";
                    break;
			}
            AddRequiredField(pHolder, key, message, validationGroup);
			}
		}

    /// <summary>
    /// Creates a RequiredFieldValidator with ID "rfv" plus the key, targeting the control whose ID
    /// is the key, so the key must resolve to a control in the same naming container. Display is
    /// None, so the message appears only through the ValidatorCalloutExtender, which is linked by
    /// TargetControlID to the validator's ID.
    /// </summary>
    private void AddRequiredField(Control parent, string key, string msg, string validationGroup)
		{
        RequiredFieldValidator validator = new RequiredFieldValidator();
        validator.ID = "rfv" + key;
        validator.ControlToValidate = key;
        validator.ErrorMessage = msg;
        validator.Display = ValidatorDisplay.None;
        validator.ValidationGroup = validationGroup;
        validator.SetFocusOnError = true;

        ValidatorCalloutExtender vce = new ValidatorCalloutExtender();
        vce.ID = "vce" + key;
        vce.TargetControlID = validator.ID;
        vce.CssClass = "validationExtender";
        vce.WarningIconImageUrl = "~/assets/images/warning.gif";
        vce.CloseImageUrl = "~/assets/images/close.gif";
        vce.Width = Unit.Pixel(300);

        parent.Controls.Add(validator);
        parent.Controls.Add(vce);
    }

    #endregion
    #region events

    /// <summary>
    /// Runs on every request in a fixed order. The paths and keys are read first, because LoadHelp,
    /// ShowKeysWithoutHelp and LoadRequiredFields all depend on them. On the first request only,
    /// the general panel is loaded and the client-side handlers are attached.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
        {
        _helpXml = _configHelper.HelpXml;
		_requiredFieldsXml = _configHelper.RequiredFieldsXml;
        _keys =  (List<IAppSetting>)_configHelper.GetSettings();

        // Help handlers are built here before any panel is loaded. FindChildControls walks every
        // control, including hidden panels.
        LoadHelp();

        if (Request.QueryString["nohelp"] != null)
        {
            ShowKeysWithoutHelp();
        }

        // Validators made at run time are made again on every request, post backs included.
        LoadRequiredFields();

        if (!Page.IsPostBack)
        {
            LoadSettings(phGeneral);

            // Only the general save button runs client validation before ShowModal. The other
            // three save buttons open the modal unconditionally.
            btnSaveGeneral.Attributes.Add("onclick", "Page_ClientValidate();if(Page_IsValid){ShowModal();}");
            btnSaveAdvanced.Attributes.Add("onclick", "ShowModal();");
            btnSaveSecurityPolicy.Attributes.Add("onclick", "ShowModal();");
            btnSaveLDAP.Attributes.Add("onclick", "ShowModal();");
            // Each onchange or onclick handler is given the client IDs of the fields it toggles.
            // These are the same fields that SetJavascriptAttributes greys out on the server side.
            SMTPAuthenticate.Attributes.Add("onchange", "SMTPAuthenticate_OnChange(this, '#" + SendUserName.ClientID + "', '#" + lblSendUserName.ClientID + "', '#" + SendPassword.ClientID + "', '#" + lblSendPassword.ClientID + "');");
            LogLevel.Attributes.Add("onchange", "LogLevel_OnChange(this, '#" + LogPath.ClientID + "', '#" + lblLogPath.ClientID + "', 0);");
            EmailBehavior.Attributes.Add("onchange", "EmailBehavior_OnChange(this, '#" + PasswordEmailOffset.ClientID + "', '#" + lblPasswordEmailOffset.ClientID + "', '#" + lblPasswordEmailOffset2.ClientID + "');");
            SetFromFieldWithEmail.Attributes.Add("onclick", "SetFromFieldWithEmail_OnClick(this, '#" + LockFromField.ClientID + "', '#" + Attributes.ClientID + "', '#" + SearchFilter.ClientID + "', '#" + SenderEmailDisplayAttribute.ClientID + "', '#" + Scope.ClientID + "', '#" + lblLockFromField.ClientID + "', '#" + lblAttributes.ClientID + "', '#" + lblSearchFilter.ClientID + "', '#" + lblSenderEmailDisplayAttribute.ClientID + "', '#" + lblScope.ClientID + "');");
        }
        // This lets fields disabled by the startup script, such as the LDAP fields, still submit
        // their values, so SaveSettings reads them.
        Form.SubmitDisabledControls = true;
        }

    /// <summary>
    /// Hides all four panels, then loads and shows the one named by the command argument, compared
    /// case-insensitively. An unknown argument leaves every panel hidden.
    /// </summary>
    protected void navButton_Command(object sender, System.Web.UI.WebControls.CommandEventArgs e)
        {
        phGeneral.Visible = false;
        phAdvanced.Visible = false;
        phSecurityPolicy.Visible = false;
        phLDAP.Visible = false;
        
        switch (e.CommandArgument.ToString().ToLower())
            {
                case "general":
                    LoadSettings(phGeneral);
                    phGeneral.Visible = true;
                    break;
                case "advanced":
                    LoadSettings(phAdvanced);
                    phAdvanced.Visible = true;
                    break;
                case "securitypolicy":
                    LoadSettings(phSecurityPolicy);
                    phSecurityPolicy.Visible = true;
                    break;
                case "ldap":
                    LoadSettings(phLDAP);
                    phLDAP.Visible = true;
                    break;
                default:
                    break;
		}
    }

    /// <summary>
    /// Saves the panel named by the command argument, compared case-insensitively. An unknown
    /// argument saves nothing.
    /// </summary>
    protected void saveButton_Command(object sender, System.Web.UI.WebControls.CommandEventArgs e)
        {
        switch (e.CommandArgument.ToString().ToLower())
            {
                case "general":
                    SaveSettings(phGeneral);
                    break;
                case "advanced":
                    SaveSettings(phAdvanced);
                    break;
                case "securitypolicy":
                    SaveSettings(phSecurityPolicy);
                    break;
                case "ldap":
                    SaveSettings(phLDAP);
                    break;
                default:
                    break;
        }
    }

    /// <summary>
    /// Only Item and AlternatingItem rows are filled, so header and footer templates are skipped.
    /// Each help entry becomes a hidden div whose id is "help_" plus the key attribute, which is
    /// the id that ShowHelp and HideHelp are called with.
    /// </summary>
    protected void rptrHelp_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
        {
            XmlElement elem = (XmlElement)e.Item.DataItem;
            Literal litHelp = (Literal)e.Item.FindControl("litHelp");

            // The element's InnerText is written into the Literal between the opening and closing
            // div tags.
            litHelp.Text = "<div id=\"help_" + elem.GetAttribute("key") + "\" class=\"helpItem\" style=\"display:none\">";
            litHelp.Text += elem.InnerText;
            litHelp.Text += "</div>";
        }
    }
    #endregion
}
