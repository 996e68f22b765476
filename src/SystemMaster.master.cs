/*
 * Provides a shared base for the site's master pages. It tracks the login flag in session state
 * and reads and writes visit statistics in the SYS_COUNT and SYS_LOG tables. It builds HTML
 * fragments (counter digit images, banner paths, noscript help, footer) and registers client
 * scripts. OnLoad first registers the addLoadEvent helper and then the login-message script, which
 * calls that helper inside the browser's onload chain. VisitPageLog, GetTotal and
 * ShowCommercialMsg each open their own connection to the ProjSystem data source.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using BaseClass.Data;
using System.Web;
using System.Text;
using System.IO;
using System.Data;
using System.Web.Security;



/// <summary>
/// Abstract, so a concrete master page must derive from it; several members cast this.Page to
/// ProjBasePage and need the content page to be of that type.
/// </summary>
public abstract class ProjMasterPage : System.Web.UI.MasterPage
{
    #region 登入判斷

    /// <summary>
    /// Session key under which the boolean login flag is stored for the current user session.
    /// </summary>
    private const string KEY_ISLOGIN = "sys_loginpage_islogin";

    /// <summary>
    /// Static, so it reads the session of the request on the current thread rather than any
    /// instance state.
    /// </summary>
    public static bool IsLogin
    {
        get
        {
            // A missing entry is stored as false first, so the cast on the next line never meets
            // null; this getter needs a live HttpContext and session.
            if (HttpContext.Current.Session[KEY_ISLOGIN] == null) { HttpContext.Current.Session[KEY_ISLOGIN] = false; }
            return (bool)HttpContext.Current.Session[KEY_ISLOGIN];
        }
        set
        {
            // When there is no current request the assignment is silently skipped.
            if (HttpContext.Current != null) { HttpContext.Current.Session[KEY_ISLOGIN] = value; }
        }
    }

    public static void SetLoginSystem(string userId)
    {
        // Session timeout in minutes comes from ProjSettings.Timeout, with 20 passed as the
        // fallback value for the conversion.
        HttpContext.Current.Session.Timeout = BaseClass.Convert.ChangeType<int>(ProjSettings.Timeout, 20);
        IsLogin = true;
        // Passing false issues a non-persistent forms-authentication cookie, so it is dropped when
        // the browser session ends.
        FormsAuthentication.SetAuthCookie(userId, false);
    }


    #endregion
    /// <summary>
    /// 取得瀏覽人數
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public String GetTotal(String type)
    {
        // Each case below fills dbparams in the same order as the ? placeholders in its SQL,
        // because ODBC binds by position, not by the parameter names.
        DBParams dbparams;
        DB objDB;
        string sSql, sReturn;
        int iDayofWeek, iToMonday, iTosunday;
        string beginDate, endDate;
        try
        {
            objDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            sReturn = "";
            // An unrecognised type matches no case and returns the empty string set above.
            switch (type)
            {
                // Online count stored in today's SYS_COUNT row for this system kind.
                case "online": //上線人數
                    sSql = "";
                    sSql += " select ";
                    sSql += " COUNT_ONLINE ";
                    sSql += " from SYS_COUNT ";
                    sSql += " where COUNT_SYSTYPE=? ";
                    sSql += " and COUNT_DATE=?";

                    dbparams = new DBParams();
                    dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                    dbparams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
                    // A missing row also yields the default "0", and a "0" result is shown as "1",
                    // so the display never reads zero.
                    sReturn = (objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") != "0") ? objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") : "1";
                    break;
                // Running total for today's row; same "0" to "1" rule as above.
                case "today": //本日人數
                    sSql = "";
                    sSql += " select ";
                    sSql += " COUNT_TODAYTOTAL ";
                    sSql += " from SYS_COUNT ";
                    sSql += " where COUNT_SYSTYPE=? ";
                    sSql += " and COUNT_DATE=?";

                    dbparams = new DBParams();
                    dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                    dbparams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
                    sReturn = (objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") != "0") ? objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") : "1";
                    break;
                // DayOfWeek counts Sunday as 0, so the range runs from this week's Sunday to its
                // Saturday; on a Wednesday (3) it spans today minus 3 days to today plus 3 days.
                case "week": //本週人數
                    iDayofWeek = Convert.ToInt32(DateTime.Now.DayOfWeek);
                    iToMonday = 0 - iDayofWeek;
                    iTosunday = 6 - iDayofWeek;
                    beginDate = DateTime.Now.AddDays(iToMonday).Date.ToString("yyyyMMdd");
                    endDate = DateTime.Now.AddDays(iTosunday).Date.ToString("yyyyMMdd");

                    sSql = "";
                    sSql += " select ";
                    // isnull turns an empty range into 0, which the line further down reports as
                    // "1".
                    sSql += " isnull(sum(COUNT_TODAYTOTAL),0) ";
                    sSql += " from SYS_COUNT ";
                    sSql += " where COUNT_SYSTYPE=? ";
                    sSql += " and COUNT_DATE>=?";
                    sSql += " and COUNT_DATE<=?";

                    dbparams = new DBParams();
                    dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                    dbparams.Add(new DBParam("@COUNT_DATE", Convert.ToInt32(beginDate)));
                    dbparams.Add(new DBParam("@COUNT_DATE", endDate));
                    sReturn = (objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") != "0") ? objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") : "1";
                    break;
                // Covers the current month by comparing COUNT_DATE with yyyyMM01 and yyyyMM31 as
                // numbers, so any day of the month falls inside whatever the month's length.
                case "month": //本月人數
                    sSql = "";
                    sSql += " select ";
                    sSql += " isnull(sum(COUNT_TODAYTOTAL),0) ";
                    sSql += " from SYS_COUNT ";
                    sSql += " where COUNT_SYSTYPE=? ";
                    sSql += " and COUNT_DATE>=?";
                    sSql += " and COUNT_DATE<=?";

                    dbparams = new DBParams();
                    dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                    dbparams.Add(new DBParam("@COUNT_DATE", Convert.ToInt32(BaseClass.Date.GetCurrentAdYM() + "01")));
                    dbparams.Add(new DBParam("@COUNT_DATE", Convert.ToInt32(BaseClass.Date.GetCurrentAdYM() + "31")));
                    sReturn = (objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") != "0") ? objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") : "1";
                    break;
                // The inner select finds the latest COUNT_DATE on or before today for this system,
                // and min() then picks that single date, so COUNT_TOTAL comes from the most recent
                // existing row.
                case "total": //累計人數
                    sSql = "";
                    sSql += " select ";
                    sSql += " COUNT_TOTAL ";
                    sSql += " from SYS_COUNT ";
                    sSql += " where COUNT_SYSTYPE=? ";
                    sSql += " and COUNT_DATE=( select min(COUNT_DATE) from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE in (select max(COUNT_DATE) from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE <= ? ))";

                    // The system kind is added three times because it fills three separate
                    // placeholders in the nested query.
                    dbparams = new DBParams();
                    dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                    dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                    dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                    dbparams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
                    sReturn = (objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") != "0") ? objDB.QueryFld<string>(sSql, dbparams.ToArray(), "0") : "1";
                    break;
            }
            return sReturn;
        }
        catch (Exception ex)
        {
            // Any database error is logged and turned into an empty string, so the caller renders
            // nothing instead of failing the page.
            ProjSettings.WriteErrorLog(ex);
            return "";
        }
    }

    /// <summary>
    /// Turns a number string into one digit image per character; for example "105" gives 1.gif,
    /// 0.gif, 5.gif from the theme's Images folder.
    /// </summary>
    protected string ShowCounter(string theValue)
    {
        string result = "";
        for (int i = 0; i < theValue.Length; i++)
        {
            switch (theValue.Substring(i, 1))
            {
                case "1":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/1.gif' height='15px'/>";
                    break;
                case "2":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/2.gif' height='15px'/>";
                    break;
                case "3":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/3.gif' height='15px'/>";
                    break;
                case "4":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/4.gif' height='15px'/>";
                    break;
                case "5":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/5.gif' height='15px'/>";
                    break;
                case "6":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/6.gif' height='15px'/>";
                    break;
                case "7":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/7.gif' height='15px'/>";
                    break;
                case "8":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/8.gif' height='15px'/>";
                    break;
                case "9":
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/9.gif' height='15px'/>";
                    break;
                // Every character that is not 1 to 9, including "0" and any non-digit, renders as
                // 0.gif.
                default:
                    result = result + "<img src='" + this.GetAbsoluteThemeRoot() + "/Images/0.gif' height='15px'/>";
                    break;
            }
        }
        return result;
    }


    /// <summary>
    /// Shows the active commercial messages in a message box, but only when the query string has
    /// first=true and the current user's group is not administrator.
    /// </summary>
    protected void ShowCommercialMsg(string sSysKind, string sDateTime)
    {
        // Cast without a null check, so the content page must derive from ProjBasePage.
        ProjBasePage page = this.Page as ProjBasePage;
        if (page.GetQueryString<string>("first", "") == "true" && UserInfo.GetCurrent().login_Group != "administrator")
        {
            string strMsg = "";
            // Default auto-close time in minutes, used when the stored CM_CLOSEMINUTE is blank or
            // 0.
            int nCloseMinute = 5;
            DataTable dt = new DataTable();
            DBParams dbparams;
            DB objDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSql = "";

            #region 廣告訊息

            strSql = "";
            strSql += " select ";
            strSql += " CM_SYSTYPE, CM_SN, CM_TITLE, CM_TEXT, CM_BDATETIME, ";
            strSql += " CM_EDATETIME, CM_CLOSEMINUTE";
            strSql += " from SYS_COMMERCIAL ";
            // A message is active when sDateTime lies between CM_BDATETIME and CM_EDATETIME
            // inclusive; the values are compared in whatever form the caller passes.
            strSql += " where CM_SYSTYPE = ?";
            strSql += " and CM_BDATETIME <= ? ";
            strSql += " and CM_EDATETIME >= ?";
            strSql += " order by CM_SN";
            dbparams = new DBParams();
            dbparams.Add(new DBParam("@CM_SYSTYPE", sSysKind));
            dbparams.Add(new DBParam("@CM_BDATETIME", sDateTime));
            dbparams.Add(new DBParam("@CM_EDATETIME", sDateTime));

            // If the query fails nothing is shown, and no message is raised.
            if (objDB.Query(ref dt, strSql, dbparams.ToArray()))
            {
                if (dt.Rows.Count == 0)
                {
                    return;
                }

                // With a single active message its own close time is used; 99 shows the box with
                // no auto-close time.
                if (dt.Rows.Count == 1)
                {
                    nCloseMinute = (dt.Rows[0]["CM_CLOSEMINUTE"].ToString() == "" || dt.Rows[0]["CM_CLOSEMINUTE"].ToString() == "0") ? nCloseMinute : Convert.ToInt16(dt.Rows[0]["CM_CLOSEMINUTE"].ToString());
                    if (nCloseMinute == 99)
                    {
                        page.ShowMsgbox(dt.Rows[0]["CM_TEXT"].ToString());
                    }
                    else
                    {
                        page.ShowMsgbox(dt.Rows[0]["CM_TEXT"].ToString(), nCloseMinute);
                    }
                    return;
                }
                else
                {
                    // Several messages are joined with <br/> in CM_SN order into one box.
                    foreach (DataRow dr in dt.Rows)
                    {
                        strMsg += dr["CM_TEXT"] + "<br/>";
                    }

                    // For several messages the close time is the largest CM_CLOSEMINUTE among
                    // them; a result of 0 keeps the default of 5, and 99 again means no auto-close
                    // time.
                    strSql = "";
                    strSql += " select ";
                    strSql += " max(CM_CLOSEMINUTE) ";
                    strSql += " from SYS_COMMERCIAL ";
                    strSql += " where CM_SYSTYPE = ?";
                    strSql += " and CM_BDATETIME <= ? ";
                    strSql += " and CM_EDATETIME >= ?";
                    dbparams = new DBParams();
                    dbparams.Add(new DBParam("@CM_SYSTYPE", sSysKind));
                    dbparams.Add(new DBParam("@CM_BDATETIME", sDateTime));
                    dbparams.Add(new DBParam("@CM_EDATETIME", sDateTime));
                    int i;
                    i = objDB.QueryFld(strSql, dbparams.ToArray(), 0);
                    nCloseMinute = (i == 0) ? nCloseMinute : i;
                    if (nCloseMinute == 99)
                    {
                        page.ShowMsgbox(strMsg);
                    }
                    else
                    {
                        page.ShowMsgbox(strMsg, nCloseMinute);
                    }
                }
            }

            #endregion
        }
        return;
    }


    /// <summary>
    /// Marked Pure: it only builds a URL and changes no state.
    /// </summary>
    [System.Diagnostics.Contracts.Pure]
    public string GetAbsoluteThemeRoot()
    {
        // Builds the theme root from "Themes/" plus the configured theme name; ShowCounter uses it
        // for every digit image.
        return ProjSettings.ResoveURL("Themes/" + ProjSettings.Theme,this.Page);
    }

    public string GetBannerAmount()
    {
        // Counts files whose names start with "BannerTop" in the current theme's Images folder on
        // disk.
        string[] strBanner = System.IO.Directory.GetFiles(Request.PhysicalApplicationPath + "Themes/" + ProjSettings.Theme + "/Images", "BannerTop" + "*");
        return strBanner.Length.ToString();
    }

    public string GetBanner(string sType)
    {
        return GetBanner(sType, this.Page);
    }

    /// <summary>
    /// The "systemKind" case returns an empty string for every system kind, so the other cases
    /// resolve to the plain "Banner" folder; for example "path" gives the client URL of
    /// ~/Common/Images/Banner/banner@.jpg.
    /// </summary>
    public static string GetBanner(string sType, Page page)
    {
        string strReturn = "";
        String[] strBanner;
        switch (sType)
        {
            case "path":
                strReturn = page.ResolveClientUrl("~/Common/Images/Banner" + GetBanner("systemKind", page) + "/banner@.jpg");
                break;
            case "folderAmount":
                // Counts subfolders of Common/Images whose names start with "Banner".
                strBanner = System.IO.Directory.GetDirectories(page.Request.PhysicalApplicationPath + "Common/Images", "Banner" + "*");
                strReturn = strBanner.Length.ToString();
                break;
            case "bannerAmount":
                // The banner folder is created when missing, so counting its files does not fail
                // on a new install; this does write to disk.
                if (!System.IO.Directory.Exists(page.Request.PhysicalApplicationPath + "Common/Images/Banner" + GetBanner("systemKind", page)))
                {
                    System.IO.Directory.CreateDirectory(page.Request.PhysicalApplicationPath + "Common/Images/Banner" + GetBanner("systemKind", page));
                }
                strBanner = System.IO.Directory.GetFiles(page.Request.PhysicalApplicationPath + "Common/Images/Banner" + GetBanner("systemKind", page), "banner" + "*");
                strReturn = strBanner.Length.ToString();
                break;
            case "systemKind":
                switch (ProjSettings.SystemKind)
                {
                    case "admin":
                        strReturn = "";
                        break;
                    default:
                        strReturn = "";
                        break;
                }
                break;
            default:
                // Unknown types return an empty string.
                strReturn = "";
                break;
        }
        return strReturn;
    }



    /// <summary>
    /// Static HTML for browsers with scripting off: a row of browser icons linking to anchors trIE
    /// to trOpera, each followed by a screenshot, with back links to tableTop.
    /// </summary>
    public static string GetNoscriptHTML()
    {
        System.Text.StringBuilder stbResult = new System.Text.StringBuilder(1024);
        stbResult.AppendLine("<noscript>");
        stbResult.AppendLine("<table style='width: 100%;background-color:#FFF' id='tableTop'><tr><td><table style='width: 955px;margin:auto;position:relative;'>");
        stbResult.AppendLine("<tr><td colspan='3' style='text-align: center'>本站需搭配javascript的執行，請設定所使用的瀏覽器至少能允許本站運行javascript！</td></tr>");
        stbResult.AppendLine("<tr><td colspan='3'><table style='width: 100%'><tr>");
        // Image paths are relative and go up two levels from the page URL, so they resolve only
        // for pages at that depth.
        stbResult.AppendLine("<td style='text-align: center'><a href='#trIE'><img src='../../Common/Images/noscript/compatible_ie.gif' alt='IE' style='border: 0px' /></a></td>");
        stbResult.AppendLine("<td style='text-align: center'><a href='#trFirefox'><img src='../../Common/Images/noscript/compatible_firefox.gif' alt='Firefox' style='border: 0px' /></a></td>");
        stbResult.AppendLine("<td style='text-align: center'><a href='#trChrome'><img src='../../Common/Images/noscript/compatible_chrome.gif' alt='Chrome' style='border: 0px' /></a></td>");
        stbResult.AppendLine("<td style='text-align: center'><a href='#trSafari'><img src='../../Common/Images/noscript/compatible_safari.gif' alt='Safari' style='border: 0px' /></a></td>");
        stbResult.AppendLine("<td style='text-align: center'><a href='#trOpera'><img src='../../Common/Images/noscript/compatible_opera.gif' alt='Opera' style='border: 0px' /></a></td>");
        stbResult.AppendLine("</tr></table></td></tr>");
        stbResult.AppendLine("<tr id='trIE'><td style='text-align: left'>Windows Internet Explorer</td></tr><tr><td><img src='../../Common/Images/noscript/IE_STEP.jpg' alt='IE_STEP' style='border: 2px solid #3399FF;width: 955px' /></td></tr>");
        stbResult.AppendLine("<tr id='trFirefox'><td style='text-align: left'><table style='width: 100%'><tr><td>Mozilla Firefox</td><td style='text-align: right'><a href='#tableTop'>回到上方</a></td></tr></table></td></tr><tr><td><img src='../../Common/Images/noscript/FireFox_STEP.jpg' alt='Firefox_STEP' style='border: 2px solid #3399FF;width: 955px' /></td></tr>");
        stbResult.AppendLine("<tr id='trChrome'><td style='text-align: left'><table style='width: 100%'><tr><td>Google Chrome</td><td style='text-align: right'><a href='#tableTop'>回到上方</a></td></tr></table></td></tr><tr><td><img src='../../Common/Images/noscript/Chrome_STEP.jpg' alt='Chrome_STEP' style='border: 2px solid #3399FF;width: 955px' /></td></tr>");
        stbResult.AppendLine("<tr id='trSafari'><td style='text-align: left'><table style='width: 100%'><tr><td>Apple Safari</td><td style='text-align: right'><a href='#tableTop'>回到上方</a></td></tr></table></td></tr><tr><td><img src='../../Common/Images/noscript/Safari_STEP.jpg' alt='Safari_STEP' style='border: 2px solid #3399FF;width: 955px' /></td></tr>");
        stbResult.AppendLine("<tr id='trOpera'><td style='text-align: left'><table style='width: 100%'><tr><td>Opera</td><td style='text-align: right'><a href='#tableTop'>回到上方</a></td></tr></table></td></tr><tr><td><img src='../../Common/Images/noscript/Opera_STEP.jpg' alt='Opera_STEP' style='border: 2px solid #3399FF;width: 955px' /></td></tr>");
        stbResult.AppendLine("</table></td></tr></table>");
        stbResult.AppendLine("</noscript>");
        return stbResult.ToString();
    }

    public string GetFooterHTML()
    {
        System.Text.StringBuilder stbResult = new System.Text.StringBuilder(1024);
        // Hidden field that gives client script the configured session timeout value.
        stbResult.AppendLine("<input type='hidden' id='hidTimeOutValue' value='" + ProjSettings.Timeout + "'>");
        stbResult.AppendLine("<table style='width: 600px; text-align: left;margin:auto;' >");
        stbResult.AppendLine("<tr><td style='text-align: center; padding-bottom:8px' colspan='2'>Copyright © 2012 LORVORA KD Laboratory. All rights reserved.</td></tr>");
        stbResult.AppendLine("</table>");
        return stbResult.ToString();
    }



    public string GetMasterPage()
    {
        return Page.MasterPageFile;
    }

    /// <summary>
    /// Records the current page visit in SYS_LOG and refreshes today's online counts in SYS_COUNT;
    /// any failure is logged and ignored so page rendering continues.
    /// </summary>
    protected void VisitPageLog()
    {
        //記錄維護
        try
        {
            // Cast without a null check; Ap_ProgramId is read from the content page, which must
            // derive from ProjBasePage.
            ProjBasePage page = this.Page as ProjBasePage;
            DBParams dbparams;
            DB objDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string sql = "";
            sql += " select ";
            sql += " LOG_VISITPAGENO ";
            sql += " from SYS_LOG ";
            sql += " where LOG_SYSTYPE=?";
            sql += " and LOG_USERID=?";
            // An open visit is a row for this user and system with no LOG_END.
            sql += " and LOG_END is null";

            dbparams = new DBParams();
            dbparams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            dbparams.Add(new DBParam("@LOG_USERID", UserInfo.GetCurrent().login_UserId));
            // With no open row the default is an empty string, so the else branch runs unless the
            // page id is also empty; a matching page id means a reload of the same page.
            if (objDB.QueryFld(sql, dbparams.ToArray(), "") == page.Ap_ProgramId)
            {
                sql = "";
                sql += " update SYS_LOG set ";
                sql += " LOG_START=?";
                sql += " where LOG_SYSTYPE=?";
                sql += " and LOG_USERID=?";
                sql += " and LOG_END is null";

                dbparams = new DBParams();
                // Formatting Now and parsing it back drops the fractional seconds from the stored
                // time.
                dbparams.Add(new DBParam("@LOG_START", DateTime.Parse(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                dbparams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
                dbparams.Add(new DBParam("@LOG_USERID", UserInfo.GetCurrent().login_UserId));
                // Same page as the open visit: only its start time is moved to now.
                objDB.ExecuteSQL(sql, dbparams.ToArray(), true);
            }
            else
            {
                sql = "";
                sql += " update SYS_LOG set ";
                sql += " LOG_END=?";
                sql += " where LOG_SYSTYPE=?";
                sql += " and LOG_USERID=?";
                // A different page: every open row, whether LOG_END is null or 0, is closed at the
                // current time before the new visit is inserted.
                sql += " and (LOG_END=0 or LOG_END is null)";

                dbparams = new DBParams();
                dbparams.Add(new DBParam("@LOG_END", DateTime.Parse(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                dbparams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
                dbparams.Add(new DBParam("@LOG_USERID", UserInfo.GetCurrent().login_UserId));
                objDB.ExecuteSQL(sql, dbparams.ToArray(), true);

                sql = "";
                sql += " insert into SYS_LOG ( ";
                sql += " LOG_SYSTYPE, LOG_USERID,LOG_VISITPAGENO, LOG_START,LOG_IP   ";
                sql += " ) values (";
                sql += " ?,?,?,?,?";
                sql += " )";
                dbparams = new DBParams();
                dbparams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
                dbparams.Add(new DBParam("@LOG_USERID", UserInfo.GetCurrent().login_UserId));
                dbparams.Add(new DBParam("@LOG_VISITPAGENO", page.Ap_ProgramId));
                // The new row has no LOG_END, so it counts as open for the next call and for the
                // online count below.
                dbparams.Add(new DBParam("@LOG_START", DateTime.Parse(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                dbparams.Add(new DBParam("@LOG_IP", UserInfo.GetCurrent().login_LoginIP));
                objDB.ExecuteSQL(sql, dbparams.ToArray(), true);
            }

            #region 取得目前在線人數

            sql = "";
            sql += " select  ";
            // Today's stored maximum defaults to 1 when there is no row, and the online figure
            // counts every open SYS_LOG row of this system across all users.
            sql += " isnull((select COUNT_MAXONLINE from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE = ?),1) as MAXONLINE,";
            sql += " isnull((select count(LOG_USERID) from SYS_LOG where LOG_SYSTYPE=? and LOG_END is null),0) as ONLINE";
            dbparams = new DBParams();
            dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            dbparams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
            dbparams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            DataTable oDataTable = null;
            // The select has no FROM clause, so it yields one row and Rows[0] exists whenever the
            // query succeeds.
            if (objDB.Query(ref oDataTable, sql, dbparams.ToArray()))
            {
                sql = "";
                sql += " update SYS_COUNT set";
                sql += " COUNT_MAXONLINE=?,COUNT_ONLINE=? ";
                sql += " where COUNT_SYSTYPE=? ";
                sql += " and COUNT_DATE=? ";
                dbparams = new DBParams();
                // Keeps the larger of the live and stored figures; for example 9 online against a
                // stored maximum of 7 writes 9.
                dbparams.Add(new DBParam("@COUNT_MAXONLINE", (Convert.ToInt32(oDataTable.Rows[0]["ONLINE"].ToString()) > Convert.ToInt32(oDataTable.Rows[0]["MAXONLINE"].ToString())) ? Convert.ToInt32(oDataTable.Rows[0]["ONLINE"].ToString()) : Convert.ToInt32(oDataTable.Rows[0]["MAXONLINE"].ToString())));
                dbparams.Add(new DBParam("@COUNT_ONLINE", oDataTable.Rows[0]["ONLINE"].ToString()));
                dbparams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                dbparams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
                // The update touches only an existing row for today; if none exists nothing is
                // written.
                objDB.ExecuteSQL(sql, dbparams.ToArray(), true);
            }

            #endregion 取得人數
        }
        catch (Exception Ex)
        {
            ProjSettings.WriteErrorLog(Ex);
		}
	}

    /// <summary>
    /// Builds the login-page client check and registers it under the key LoginPage_Check through
    /// RegisterDocReadyScript.
    /// </summary>
    protected void RegisterClientScript()
    {
        System.Text.StringBuilder stbJavascript = new System.Text.StringBuilder(1024);

        // Reloads the whole window when the page is inside a frame; the return here is valid only
        // because RegisterDocReadyScript wraps this text in a function.
        stbJavascript.AppendLine("if (self != top) {");
        stbJavascript.AppendLine("  top.location.href = window.location.href;");
        stbJavascript.AppendLine("  return;");
        stbJavascript.AppendLine("}");
        stbJavascript.AppendLine("var sMsg='';");
        // The timeout query value auto, self or out selects the message shown; any other value
        // shows nothing.
        stbJavascript.AppendLine("switch (getParameter('timeout')){");
        stbJavascript.AppendLine("  case 'auto':");
        stbJavascript.AppendLine("      sMsg='系統逾時<br/>請重新登入系統';");
        stbJavascript.AppendLine("      break;");
        stbJavascript.AppendLine("  case 'self':");
        stbJavascript.AppendLine("      sMsg='您已成功登出系統';");
        stbJavascript.AppendLine("      break;");
        stbJavascript.AppendLine("  case 'out':");
        stbJavascript.AppendLine("      sMsg='請先登入系統';");
        stbJavascript.AppendLine("      break;");
        stbJavascript.AppendLine("}");
        // The alert is delayed 500 ms and skipped when isDialogOpen reports an open dialog.
        stbJavascript.AppendLine("if(sMsg!='')setTimeout(function() {if(!isDialogOpen())newAlert(sMsg);},500);");
        RegisterDocReadyScript("LoginPage_Check", stbJavascript.ToString());
    }

    protected string GetEncryptKey()
    {
        return ProjSettings.SystemEncryptkey;
    }


    /// <summary>
    /// Returns the current URL with any txtid or txtpwd query parameters removed. The first
    /// parameter carries the leading "?", so it is replaced by a bare "?". Later ones are removed
    /// together with their leading "&amp;".
    /// </summary>
    protected string RedirectPageUrl()
    {
        //輸出編碼前
        string _url = this.Request.Url.ToString();
        if (this.Request.Url.Query != "")
        {
            foreach (string s in this.Request.Url.Query.Split('&'))
            {
                if (s.Contains("?txtid") || s.Contains("?txtpwd"))
                {
                    // A segment carrying the leading "?" is replaced by a bare "?"; for example
                    // "?txtid=a&b=2" becomes "?&b=2".
                    _url = _url.Replace(s, "?");
                }
                else if (s.Contains("txtid") || s.Contains("txtpwd"))
                {
                    _url = _url.Replace("&" + s, "").Replace("&" + s, "");
                }
            }
        }

        return _url;
    }


    /// <summary>
    /// addLoadEvent is registered as a client script block, which ASP.NET renders before startup
    /// scripts, so the script registered next can call it.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        SetDocReadyScript();
        RegisterClientScript();
        base.OnLoad(e);
    }

    /// <summary>
    /// 攔截RegisterStartupScript
    /// </summary>
    public void RegisterStartupScript(string key, string script, bool addScriptTags)
    {
        System.Type type = this.GetType();
        // Keyed by this master page's runtime type and the key; a second registration with the
        // same key is ignored, so the first script wins.
        if (!(Page.ClientScript.IsStartupScriptRegistered(type, key)))
        {
            Page.ClientScript.RegisterStartupScript(type, key, script, addScriptTags);
        }
    }


    /// <summary>
    /// 攔截RegisterStartupScript
    /// </summary>
    public void RegisterDocReadyScript(string key, string script)
    {
        System.Type type = this.GetType();
        // Shares the startup-script key space with RegisterStartupScript, so the two methods must
        // not reuse each other's keys.
        if (!(Page.ClientScript.IsStartupScriptRegistered(type, key)))
        {
            System.Text.StringBuilder stb = new StringBuilder(512);
            // Wrapping the script in a function passed to addLoadEvent delays it until
            // window.onload and lets a top-level return end it early.
            stb.AppendLine("addLoadEvent(function() {");
            stb.AppendLine(script);
            stb.AppendLine("});");
            Page.ClientScript.RegisterStartupScript(type, key, stb.ToString(), true);
        }
    }

    /// <summary>
    /// 因為iframe內頁面可能只有panel的JavaScript，而不包含Body所以無法使用OnLoad事件。
    /// 恐怕以後會用到在window.onload的地方，所以導出onLoad的function，並用addLoadEvent泛型化，避免overwrite Onload Event
    /// </summary>
    public void SetDocReadyScript()
    {
        // The generated addLoadEvent chains handlers: if window.onload already holds a function,
        // the new handler runs after it instead of replacing it.
        System.Text.StringBuilder stb = new StringBuilder(512);
        stb.AppendLine("function addLoadEvent(func) {");
        stb.AppendLine("    var oldfunc = window.onload;");
        stb.AppendLine("    if (typeof window.onload != 'function') {");
        stb.AppendLine("        window.onload = func;");
        stb.AppendLine("    } else {");
        stb.AppendLine("        window.onload = function() {");
        stb.AppendLine("            oldfunc();");
        stb.AppendLine("            func();");
        stb.AppendLine("        }");
        stb.AppendLine("    }");
        stb.AppendLine("};");
        // Registered on every load under the same key; ASP.NET ignores repeats, so the helper is
        // emitted once per page.
        this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "addLoadEvent", stb.ToString(), true);
    }

}
