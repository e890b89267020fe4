// Stand-in for AjaxControlToolkit's ValidatorCalloutExtender (not served): a plain callout box that
// shows the target validator's message beside the page while that validator fails on the client.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
   public class ValidatorCalloutExtender : Control
   {
      private const string HookScript =
         "(function(){var u=window.ValidatorUpdateDisplay;window.ValidatorUpdateDisplay=function(v,valid){if(u)u(v,valid);" +
         "if(arguments.length<2)valid=v.isvalid;var c=document.getElementById('callout_'+v.id);if(c)c.style.display=valid?'none':'block';};})();";

      public string TargetControlID { get; set; }
      public string CssClass { get; set; }
      public string WarningIconImageUrl { get; set; }
      public string CloseImageUrl { get; set; }
      public Unit Width { get; set; }

      protected override void OnPreRender(System.EventArgs e)
      {
         base.OnPreRender(e);
         // Registers its hook through Page.ClientScript, so it works without a ScriptManager on
         // the page, unlike the toolkit's extender, which throws when there is none.
         Page.ClientScript.RegisterStartupScript(typeof(ValidatorCalloutExtender), "callout", HookScript, true);
      }

      protected override void Render(HtmlTextWriter writer)
      {
         var validator = (BaseValidator)NamingContainer.FindControl(TargetControlID);
         writer.Write("<div id=\"callout_" + validator.ClientID + "\" class=\"" + CssClass + "\" style=\"display:none;width:" + Width + "\">");
         writer.Write("<img src=\"" + ResolveUrl(WarningIconImageUrl) + "\" alt=\"\" /> " + validator.ErrorMessage);
         writer.Write(" <img src=\"" + ResolveUrl(CloseImageUrl) + "\" alt=\"close\" onclick=\"this.parentNode.style.display='none'\" /></div>");
      }
   }
}
