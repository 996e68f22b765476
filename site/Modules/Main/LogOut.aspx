<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        if (ProjMasterPage.IsLogin)
        {
            UserInfo.DoStatistics(UserInfo.GetCurrent().login_UserId, "logout");
        }
        ProjMasterPage.IsLogin = false;
        Session.Abandon();
        System.Web.Security.FormsAuthentication.SignOut();
        string sTimeout = string.IsNullOrEmpty(Request.QueryString["timeout"]) ? "self" : Request.QueryString["timeout"];
        Response.Redirect(ProjSettings.ResoveURL(ProjSettings.LoginUrl.Replace("~/", "")) + "?timeout=" + Server.UrlEncode(sTimeout));
    }
</script>
