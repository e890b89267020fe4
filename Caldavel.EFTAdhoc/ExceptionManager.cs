/*
 * Reports an exception to the user and to two logs. HandleException builds an HTML list from the
 * exception message, writes the message to the Windows Application event log and appends the full
 * exception text to the file named by the satConfiguration errorLogPath setting. For each log that
 * fails it adds a list item. ShowModalError then puts the list into the current page as a jQuery
 * modal (jqm) window. All members are static, and displaying the window needs
 * HttpContext.Current.Handler to be a Page.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data;
using System.Resources;
using System.Configuration;
using System.IO;
using System.Text;
using System.Security.Permissions;
using System.Diagnostics;

public class ExceptionManager
{
    private ExceptionManager()
    { }

    public static void HandleException(Exception e)
    {
        ResourceManager resource = new ResourceManager("resources.Messages", Assembly.Load("App_GlobalResources"));

        StringBuilder message = new StringBuilder();
        message.Append("<h2>" + resource.GetString("ModalExceptionHeading") + "</h2><ul>");
        message.Append("<li>" + e.Message + "</li>");
        try
        {
            // A failed event log write is not rethrown; its own message is added as a second list
            // item.
            EventLog.WriteEntry("Application", e.Message, System.Diagnostics.EventLogEntryType.Error);
        }
        catch (Exception ex)
        {
            message.Append("<li>" + ex.Message + "</li>");
        }
        try
        {
            // this could throw a lot of exceptions at us, ignore them to avoid an infinite loop
            File.AppendAllText(
                SafeMapPath(new CaldaVel.SAT.Configuration.ConfigurationHelper().ErrorLogPath),
                DateTime.Now.ToString() + "\t\t" + e.ToString() + "\r\n\r\n"
            );
        }
        catch
        {
            // A failure in reading the config, mapping the path or writing the file adds the same
            // resource message.
            message.Append("<li>" + resource.GetString("FileNameSecurityException") + "</li>");
        }
        message.Append("<li class=\"last\"><input type=\"button\" value=\"OK\" onclick=\"javascript:$('#exWindow').jqmHide();return false;\" /></li></ul>");

        ShowModalError(message.ToString());
    }


    private static void ShowModalError(String error)
    {

        // The div gets the id exWindow so that the startup script and the OK button's jqmHide call
        // can find it. The ticks in the script key keep each registration from being dropped as a
        // duplicate of an earlier one.
        HtmlGenericControl jqm = new HtmlGenericControl("div");
        jqm.Attributes.Add("class", "jqmWindow exWindow");
        jqm.Attributes.Add("id", "exWindow");
        jqm.InnerHtml = error;
        ((System.Web.UI.Page)HttpContext.Current.Handler).Controls.Add(jqm);
        ((System.Web.UI.Page)HttpContext.Current.Handler).ClientScript.RegisterStartupScript(((System.Web.UI.Page)HttpContext.Current.Handler).GetType(),
        "exWindow" + DateTime.Now.Ticks.ToString(),
        "$(document).ready(function() { $('#exWindow').jqm({modal:true}).jqmShow(); });",
        true);
    }

    // safely map a virtual path to location on disk
    private static String SafeMapPath(String fileName)
    {
        String filePath = fileName;
        try
        {
            filePath = HttpContext.Current.Request.MapPath(fileName);
        }
        catch
        {
            // If MapPath throws, GetFullPath is tried. Exceptions other than the two caught here
            // pass up to the bare catch in HandleException.
            try
            {
                filePath = Path.GetFullPath(fileName);
            }
            catch (NotSupportedException)
            {
                // don't worry about it
                return fileName;
            }
            catch (System.Security.SecurityException ex)
            {
                // don't worry about it
                ShowModalError(ex.Message);
                return fileName;
            }
        }
        return filePath;
    }

}
