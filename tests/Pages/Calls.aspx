<%@ Page Language="C#" Inherits="ProjBasePage" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%-- A caller page for the tests: runs one call of the App_Code layer, as a page of the site
     would, named by "op", and shows what it gave in #out. --%>
<script runat="server">
    protected override bool IsCheckLogin { get { return false; } }
    string sOut = "";

    string Q(string name) { return Request.QueryString[name] ?? ""; }

    Dictionary<string, string> Pairs(string prefix)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        foreach (string key in Request.QueryString.AllKeys)
            if (key != null && key.StartsWith(prefix)) d[key.Substring(prefix.Length)] = Request.QueryString[key];
        return d;
    }

    void Line(object o) { sOut += o + "\n"; }

    protected void Page_Load(object sender, EventArgs e)
    {
        string sError;
        // An export that showed no message has written its file: the page ends there.
        int iMessages = Header.Controls.Count;
        switch (Q("op"))
        {
            case "postdata":
                DataTable dt = new DataTable();
                foreach (string c in "URL,IDCONTROL,PWDCONTROL,ELEMENT1,VALUE1,ELEMENT2,VALUE2,ELEMENT3,VALUE3,ELEMENT4,VALUE4,ELEMENT5,VALUE5,BTNCONTROL,BTNTYPE,BTNVALUE,DENY,SUCCESS,EXCEPTION".Split(','))
                    dt.Columns.Add("TURL_" + c);
                DataRow dr = dt.NewRow();
                foreach (KeyValuePair<string, string> p in Pairs("TURL_")) dr["TURL_" + p.Key] = p.Value;
                Line(new Main().PostData(Q("id"), Q("pwd"), dr, out sError));
                Line(sError);
                break;
            case "autotrans":
                new Main().doAutoTrans(Q("must") == "1", int.Parse(Q("type")), int.Parse(Q("ym")), out sError);
                Line(sError);
                break;
            case "mail":
                using (Mail mail = new Mail())
                {
                    foreach (string to in Request.QueryString.GetValues("to") ?? new string[0]) mail.addRecipient(to, "收件人");
                    if (Q("att") == "")
                        Line(mail.SendMail(Q("subject"), Q("content")));
                    else
                        Line(mail.SendMail(Q("subject"), Q("content"), new List<string> { Q("att") },
                            new List<System.IO.Stream> { new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(Q("attbody"))) }));
                }
                break;
            case "fileusage":
                Line(new FileManager().updateSYS_FILE(ProjSettings.DsnKinds.ProjSystem, Q("table"), Q("column")));
                break;
            case "conn":
                System.Configuration.ConnectionStringSettings cs;
                switch (Q("kind"))
                {
                    case "odbc": cs = ProjSettings.GetOdbcConnSettings(Q("name")); break;
                    case "odbcsys": cs = ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem); break;
                    case "sql": cs = ProjSettings.GetSqlClientConnSettings(Q("name")); break;
                    case "sqlsys": cs = ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem); break;
                    case "othersys": cs = ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem, Q("path")); break;
                    default: cs = ProjSettings.GetOdbcConnSettings(Q("name"), Q("path")); break;
                }
                Line(cs.ConnectionString);
                Line(cs.ProviderName);
                break;
            case "settings":
                if (Q("reload") == "1") ProjSettings.SetProjSetting();
                foreach (string s in new[] { ProjSettings.Theme, ProjSettings.JQueryTheme, ProjSettings.LoginUrl, ProjSettings.LogoutUrl,
                    ProjSettings.ErrorUrl, ProjSettings.Timeout, ProjSettings.ErrorMsg, ProjSettings.Counter.ToString(), ProjSettings.OrgCName,
                    ProjSettings.OrgEName, ProjSettings.OrgAdd1, ProjSettings.OrgTel1, ProjSettings.OrgAdd2, ProjSettings.OrgTel2,
                    ProjSettings.GetAppSetting("Web_ProjectTitle", "x"), ProjSettings.GetAppSetting("Web_None", "x"), ProjSettings.SystemProjectTitle,
                    ProjSettings.SystemProjectName, ProjSettings.SystemKind, ProjSettings.ClientDebugMode.ToString(), ProjSettings.FileUplodifyFolder })
                    Line(s);
                break;
            case "word":
                Line(ProjSettings.GetWordType(Q("prefix"), Q("type"), Q("code")));
                foreach (DataRow row in ProjSettings.GetWordTypeTable(Q("prefix"), Q("type")).Rows) Line(row["value"] + "=" + row["text"]);
                break;
            case "msg":
                Line(ProjSettings.GenMsgObj(ProjSettings.MsgKinds.error, Q("key"), Q("msg")));
                Line(ProjSettings.ResoveURL(Q("url")));
                Line(ProjSettings.ResoveURL(Q("url"), this));
                break;
            case "error":
                ProjSettings.WriteErrorLog(new Exception(Q("msg")));
                WriteErrorLog(null);
                break;
            case "iframe":
                Line(ProjSettings.ShowInIframe(Q("url")));
                break;
            case "helpers":
                Line(GetQueryString("plain", "none"));
                Line(GetQueryString("n", 0) + 1);
                Line(GetQueryString("aes", "none", true));
                Line(GetQueryString("missing", "none", true));
                Line(UrlEncode(Q("text")));
                Line(UrlDecode(UrlEncode(Q("text"))));
                SetSession("count", GetSession("count", 0) + 1);
                Line(GetSession("count", 0));
                Line(GetOtherProgramUrl("MAIN01"));
                Line(ChkAuthority("MAIN01", Q("grp")));
                Line(GetAuthorityQueryString(Q("grp")));
                Line(ChkTimePermission(DateTime.Now.AddMinutes(int.Parse(Q("minutes"))).ToString("MMddHHmm")));
                Line(ChkTimePermission(DateTime.Now.AddMinutes(62).ToString("MMddHHmm")));
                Line(ChkTimePermission("bad"));
                Line(GetPageAbsoluteThemeRoot());
                Line(GetSysDateTimeString());
                ShowMsgbox("它's \"quoted\"");
                ShowMsgbox("公告", 3);
                ShowBlockUI();
                CloseBlockUI();
                OpenUrl("Modules/Main/Default.aspx");
                Refresh("frameMain");
                SetControl();
                SetDefaultTimeOut();
                ShowSessionSize();
                RegisterStartupScript("start", "var started=1;", true);
                break;
            case "excel":
                DataTable xt = new DataTable("名單");
                xt.Columns.Add("姓名");
                xt.Rows.Add("王小明");
                ExportExcel(Q("name"), xt, this);
                Response.End();
                break;
            case "worddoc":
                ExportWord(Q("file"), Pairs("p_"), this, this);
                break;
            case "crystal":
                DataTable rt = new DataTable();
                rt.Columns.Add("NAME");
                rt.Rows.Add("Row1");
                ExportCrystalReport(Q("file"), Q("name"), rt, Pairs("p_"), Q("mode"), this, this);
                break;
            case "urlpdf":
                ExportUrlPdf(Q("name"), Q("url"), this, this);
                break;
            case "htmlpdf":
                ExportHtmlPdf(Q("name"), "<p>x</p>", docOrientation.Horizontal, 10f, this, this);
                break;
            case "user":
                UserInfo u = UserInfo.GetCurrent();
                Line(u.login_UserId + "|" + u.login_UserName + "|" + u.login_Group + "|" + u.UserId + "|" + u.UserName + "|" + UserInfo.IsLogin);
                Line(UserInfo.GetUserAttr(Q("id"), Q("attr")));
                Line(UserInfo.GetDeptName(Q("dept")));
                Line(UserInfo.GetAttachID(Q("id"), Q("kind")));
                Line(UserInfo.GetRocId(Q("id")));
                Line(UserInfo.SplitGroupName("admin,staff", "g1,g2", "staff"));
                break;
            case "login":
                UserInfo.UserLogin(Q("id"), ProjSettings.SystemKind);
                ProjMasterPage.SetLoginSystem(Q("id"));
                Line(UserInfo.GetCurrent().login_Group + "|" + UserInfo.GetCurrent().UserId + "|" + UserInfo.GetCurrent().login_SysType);
                break;
            case "newid":
                Line(UserInfo.GetNewID(Q("rocid")));
                Line(UserInfo.CreateNewID(Q("rocid"), Pairs("p_")));
                break;
            case "closeid":
                UserInfo.CloseID(Q("id"));
                break;
            case "grant":
                UserInfo.CreateAuthority(Q("id"), Q("pgms"), ProjSettings.SystemKind);
                break;
            case "revoke":
                UserInfo.DeleteAuthority(Q("id"), Q("pgms"), ProjSettings.SystemKind);
                break;
            case "writelog":
                UserInfo.WriteLog();
                break;
            case "stats":
                UserInfo.DoStatistics(Q("id"), Q("type"));
                break;
        }
        if (Q("op").EndsWith("pdf") || Q("op") == "worddoc" || Q("op") == "crystal")
            if (Header.Controls.Count == iMessages) Response.End();
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title></title></head>
<body><form runat="server"><pre id="out"><%= HttpUtility.HtmlEncode(sOut) %></pre></form></body>
</html>
