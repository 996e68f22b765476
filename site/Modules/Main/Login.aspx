<%@ Page Language="C#" MasterPageFile="~/SystemMaster.master" Inherits="ProjBasePage" %>
<script runat="server">
    protected override bool IsCheckLogin { get { return false; } }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST") return;
        string sId = (Request.Form["txtid"] ?? "").Trim();
        string sPwd = Request.Form["txtpwd"] ?? "";
        if (sId == "" || sPwd == "")
        {
            ShowMsgbox("請輸入帳號及密碼");
            return;
        }
        BaseClass.Data.DBParams pms = new BaseClass.Data.DBParams();
        pms.Add(new BaseClass.Data.DBParam("@UB_USERID", sId));
        string sStored = Ap_SqlDB.QueryFld<string>(" select UB_PWD from SYS_USERBASE where UB_USERID=?", pms.ToArray(), "");
        if (sStored == "" || sStored != BaseClass.Text.Encryption.AESEncode(sPwd, ProjSettings.SystemEncryptkey))
        {
            ShowMsgbox("帳號或密碼錯誤");
            return;
        }
        UserInfo.UserLogin(sId, ProjSettings.SystemKind);
        ProjMasterPage.SetLoginSystem(sId);
        UserInfo.WriteLog();
        Response.Redirect(GetOtherProgramUrl("MAIN01") + "?first=true");
    }
</script>
<asp:Content ContentPlaceHolderID="Content" runat="server">
    <div id="login">
        帳號 <input type="text" name="txtid" />
        密碼 <input type="password" name="txtpwd" />
        <input type="submit" value="登入" />
    </div>
</asp:Content>
