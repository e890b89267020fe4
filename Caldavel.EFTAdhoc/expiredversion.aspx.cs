/*
 * Sets one label's text on page load to a trial-mode notice naming a limit of 10 transactions; the
 * wording depends only on the name of the first query-string key, never its value.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public class ExpiredVersion : System.Web.UI.Page
{
    protected Label lblTechError;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString.Count > 0)
        {
            // Only the first key is tested, case-sensitively, so "?op=1" gets the sent-but-expired
            // wording while "?x=1&op=1" or "?OP=1" gets the generic notice.
            if (Request.QueryString.Keys.Get(0) == "op")
            {
                // The Label writes Text without encoding, so the br tag renders as a line break.
                lblTechError.Text = "Your message has been sent succesfully! However, the application has been expired, Caldavel Ad Hoc Transfer Module is in Trial Mode, which limits the application to "
                    + 10 + " transactions.   <br />Please contact sales or support for assistance.";
            }
            else
            {
                lblTechError.Text = "Caldavel Ad Hoc Transfer Module is in Trial Mode, which limits the application to " + 10
                    + " transactions.   <br />&nbsp;Please contact sales or support for assistance.";
            }
        }
        else
        {
            // With no query string, the text matches the non-"op" branch.
            lblTechError.Text = "Caldavel Ad Hoc Transfer Module is in Trial Mode, which limits the application to " + 10
                   + " transactions.   <br />&nbsp;Please contact sales or support for assistance.";
        }
    }
}
