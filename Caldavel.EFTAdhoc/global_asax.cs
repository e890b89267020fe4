namespace ASP
{
    /// <summary>The web site's application class, as Global.asax names it.</summary>
    public class global_asax : System.Web.HttpApplication
    {
    }
}
