/*
 * Base class for the site's Web Forms pages. It enforces login and per-program authority, fills
 * the page head with shared scripts, styles and localized text, and offers helpers for query
 * strings, session, client scripts and file exports. The page events run in order: OnPreInit
 * redirects when login is missing or a lasturl parameter is present, and OnInit checks SYS_PGMGRP
 * against the user's group list, then loads the program name from SYS_PGM. OnLoad writes one
 * inline script that defines the client functions RegistScript and addLoadEvent, and helpers such
 * as ShowMsgbox depend on them. The static export methods write Excel, Word or PDF output straight
 * into a page's response.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Data.Odbc;
using System.Data;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Reflection;
using System.Threading;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;

using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.HSSF.Util;
using NPOI.HPSF;
using NPOI.SS.Util;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using EO.Pdf;

/// <summary>
/// A subclass opts into the program lookups by carrying ProgramAttribute. A page without it skips
/// both database queries in OnInit and leaves Ap_ProgramName and Ap_ProgramUrl null, but it still
/// gets the login redirect in OnPreInit.
/// </summary>
public abstract class ProjBasePage : System.Web.UI.Page
{
    /// <summary>
    /// Backing field for Ap_SqlDB, null until that property is first read. The error branches in
    /// OnInit read its Exception directly, which works because each of them follows a read of
    /// Ap_SqlDB.
    /// </summary>
    private BaseClass.Data.DB m_SqlDB = null;
    /// <summary>
    /// Runs before any page event. The three flags default to on, and a subclass constructor runs
    /// after this one, so it can switch them off. GetCustomAttributes with inherit true also finds
    /// the attribute on a base page type. If several are found, the last one assigned wins.
    /// </summary>
    public ProjBasePage()
    {
        EnableClientHtmlEncode = true;
        EnableEncryption = true;
        EnableCSS = true;

        foreach (ProgramAttribute pAttribute in this.GetType().GetCustomAttributes(typeof(ProgramAttribute), true))
        {
            this.Ap_ProgramId = pAttribute.ProgramId;
        }
    }

    #region "Property"
    /// <summary>
    /// Key for the SYS_PGMGRP and SYS_PGM lookups in OnInit. When it is null or empty, both lookups
    /// are skipped.
    /// </summary>
    public string Ap_ProgramId { get; set; }
    /// <summary>
    /// Ap_ProgramName and Ap_ProgramUrl are filled by OnInit only when SYS_PGM has a row for the
    /// program.
    /// </summary>
    public string Ap_ProgramName { get; set; }
    public string Ap_ProgramUrl { get; set; }

    /// <summary>
    /// When true, UrlEncode and UrlDecode use AES with ProjSettings.SystemEncryptkey instead of
    /// plain URL encoding. This also decides how GetQueryString reads a parameter when urldecode is
    /// true, as with lasturl in OnPreInit.
    /// </summary>
    protected bool EnableEncryption { get; set; }
    protected bool EnableCSS { get; set; }
    /// <summary>
    /// Read only by RegisterClientHtmlEncodeAndDecode, which emits its scripts only while this is
    /// true.
    /// </summary>
    protected bool EnableClientHtmlEncode { get; set; }
    /// <summary>
    /// Creates one DB object per page instance on first use, for ProjSettings.SystemID. The Error
    /// handler is attached once, at creation, so every failure this object reports reaches
    /// WriteErrorLog.
    /// </summary>
    public BaseClass.Data.DB Ap_SqlDB
    {
        get
        {
            if (m_SqlDB == null)
            {
                m_SqlDB = BaseClass.Data.DB.CreateDB(ProjSettings.SystemID);
                m_SqlDB.Error += new BaseClass.Data.DB.ErrorEventHandler(Ap_SqlDB_Error);
            }
            return m_SqlDB;
        }
    }

    /// <summary>
    /// Routes DB errors to the shared log. OnInit separately checks the false return of
    /// GetDataTable to stop the request.
    /// </summary>
    void Ap_SqlDB_Error(object sender, BaseClass.Data.DBEventArgs e)
    {
        WriteErrorLog(e.Exception);
    }
    #endregion

    #region "Event"
    /// <summary>
    /// Skipped for callbacks, so client callbacks are never redirected. lasturl is read with
    /// urldecode true, so while EnableEncryption is on it must arrive AES-encoded. Every branch
    /// that builds a redirect ends the request inside Response.Redirect, before base.OnPreInit is
    /// reached.
    /// </summary>
    protected override void OnPreInit(EventArgs e)
    {
        if (!IsCallback)
        {
            string sLastUrl = GetQueryString("lasturl", "", true);
            // login
            if (IsCheckLogin)
            {
                // Not logged in: the user is sent to lasturl, or to LogoutUrl when lasturl is
                // absent, always with timeout=out added.
                if (!ProjMasterPage.IsLogin)
                {
                    if (sLastUrl == "")
                    {
                        sLastUrl = LogoutUrl;
                    }

                    string sRedirect = "";
                    string sQueryString = "";
                    List<string> lstQs = new List<string>();

                    // Drops every query pair whose text contains "timeout" so an earlier flag is
                    // not repeated. Example: lasturl "Main.aspx?a=1&timeout=in" becomes
                    // "Main.aspx?a=1&timeout=out". "Main.aspx" with no query becomes
                    // "Main.aspx?timeout=out".
                    if (sLastUrl.Split('?').Length > 1)
                    {
                        foreach (string s in sLastUrl.Split('?')[1].Split('&'))
                        {
                            if (!s.Contains("timeout"))
                            {
                                lstQs.Add(s);
                            }
                        }
                    }

                    lstQs.Add("timeout=out");
                    // Joins the pairs back into a query, with "?" before the first pair and "&"
                    // before each later one.
                    for (int i = 0; i < lstQs.Count; i++)
                    {
                        if (sQueryString == "")
                        {
                            sQueryString = sQueryString + "?" + lstQs[i];
                        }
                        else
                        {
                            sQueryString = sQueryString + "&" + lstQs[i];
                        }
                    }
                    sRedirect = sLastUrl.Split('?')[0] + sQueryString;
                    Response.Redirect(sRedirect);
                }
                else
                {
                    // Logged in with a lasturl parameter: the value of lasturl is ignored here.
                    // The current URL is reloaded without any pair containing "lasturl", so the
                    // redirect happens only once. Example: "List.aspx?id=5&lasturl=xyz" redirects
                    // to "List.aspx?id=5".
                    if (sLastUrl != "")
                    {
                        sLastUrl = Request.Url.ToString();
                        string sRedirect = "";
                        string sQueryString = "";

                        List<string> lstQs = new List<string>();
                        if (Request.Url.ToString().Split('?').Length > 1)
                        {
                            foreach (string s in sLastUrl.Split('?')[1].Split('&'))
                            {
                                if (!s.Contains("lasturl"))
                                {
                                    lstQs.Add(s);
                                }
                            }
                        }
                        for (int i = 0; i < lstQs.Count; i++)
                        {
                            if (sQueryString == "")
                            {
                                sQueryString = sQueryString + "?" + lstQs[i];
                            }
                            else
                            {
                                sQueryString = sQueryString + "&" + lstQs[i];
                            }
                        }
                        sRedirect = sLastUrl.Split('?')[0] + sQueryString;
                        Response.Redirect(sRedirect);
                    }
                }
            }
            else
            {
                // Pages with IsCheckLogin false get the same lasturl stripping, without any login
                // test.
                if (sLastUrl != "")
                {
                    sLastUrl = Request.Url.ToString();
                    string sRedirect = "";
                    string sQueryString = "";

                    List<string> lstQs = new List<string>();
                    if (Request.Url.ToString().Split('?').Length > 1)
                    {
                        foreach (string s in sLastUrl.Split('?')[1].Split('&'))
                        {
                            if (!s.Contains("lasturl"))
                            {
                                lstQs.Add(s);
                            }
                        }
                    }
                    for (int i = 0; i < lstQs.Count; i++)
                    {
                        if (sQueryString == "")
                        {
                            sQueryString = sQueryString + "?" + lstQs[i];
                        }
                        else
                        {
                            sQueryString = sQueryString + "&" + lstQs[i];
                        }
                    }
                    sRedirect = sLastUrl.Split('?')[0] + sQueryString;
                    Response.Redirect(sRedirect);
                }
            }
        }
        // Reached only when no redirect was issued.
        base.OnPreInit(e);
    }

    /// <summary>
    /// Calls base.OnInit first. With a program ID set and login checking on, one of the user's IDs
    /// or groups must be linked to the program in SYS_PGMGRP. Otherwise the response is replaced by
    /// an access-denied region and the request ends. The same DataTable variable then receives the
    /// SYS_PGM row that names the page.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        DataTable dt = null;
        if (!string.IsNullOrEmpty(this.Ap_ProgramId))
        {
            //chk program authority
            if (IsCheckLogin)
            {

                string sSql = "";
                sSql += " select ";
                sSql += " PG_PGMID,PG_GRPID ";
                sSql += " from SYS_PGMGRP";
                sSql += " where PG_SYSTYPE = ?";
                sSql += " and PG_PGMID = ?";
                // The IN list comes pre-quoted from GetAuthorityQueryString, for example
                // 'u01','G1','G2'. Only the system type and the program ID go through ?
                // parameters.
                sSql += " and PG_GRPID in (" + GetAuthorityQueryString("") + ")";
                BaseClass.Data.DBParams pmsPg = new BaseClass.Data.DBParams();
                pmsPg.Add(new BaseClass.Data.DBParam("@PG_SYSTYPE", ProjSettings.SystemKind));
                pmsPg.Add(new BaseClass.Data.DBParam("@PG_PGMID", this.Ap_ProgramId));
                // A false return means the query failed. m_SqlDB is set by then because Ap_SqlDB
                // was just read, so its Exception message can be shown.
                if (this.Ap_SqlDB.GetDataTable(ref dt, sSql, pmsPg.ToArray()))
                {
                    // No matching row means none of the user's IDs or groups is linked to this
                    // program. Response.End stops the request, so OnLoad never runs.
                    if (dt.Rows.Count == 0)
                    {
                        Response.Clear();
                        Response.Write(this.MakeAnErrorRegion("l10n_Common.accessDeny", ""));
                        Response.End();
                        return;
                    }
                }
                else
                {
                    Response.Clear();
                    Response.Write(this.MakeAnErrorRegion("l10n_Common.dbError", m_SqlDB.Exception.Message));
                    Response.End();
                    return;
                }
            }


            // Runs even when IsCheckLogin is false, so pages without login still get their name
            // and title from SYS_PGM.
            string sqlPgm = "";
            sqlPgm += " select ";
            sqlPgm += " PGM_NAME,PGM_URL ";
            sqlPgm += " from SYS_PGM";
            sqlPgm += " where PGM_SYSTYPE = ?";
            sqlPgm += " and PGM_ID = ?";
            BaseClass.Data.DBParams pmsPgm = new BaseClass.Data.DBParams();
            pmsPgm.Add(new BaseClass.Data.DBParam("@PGM_SYSTYPE", ProjSettings.SystemKind));
            pmsPgm.Add(new BaseClass.Data.DBParam("@PGM_ID", this.Ap_ProgramId));

            if (this.Ap_SqlDB.GetDataTable(ref dt, sqlPgm, pmsPgm.ToArray()))
            {
                // If the program is missing from SYS_PGM, the name, URL and Title keep their
                // earlier values.
                if (dt.Rows.Count > 0)
                {
                    this.Ap_ProgramName = dt.Rows[0]["PGM_NAME"].ToString().Trim();
                    this.Ap_ProgramUrl = ProjSettings.ResoveURL(dt.Rows[0]["PGM_URL"].ToString().Trim());
                    this.Title = this.Ap_ProgramName;
                }
            }
            else
            {
                Response.Clear();
                Response.Write(this.MakeAnErrorRegion("l10n_Common.dbError", m_SqlDB.Exception.Message));
                Response.End();
            }

        }
    }

    /// <summary>
    /// Writes into the page head, so the page must have a server-side head element.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        // If the head already holds controls, the new tags go after the first one; otherwise they
        // go at the start. The inline script later goes at idxStart + 1, directly after this meta
        // tag.
        int idxStart = Header.Controls.Count > 0 ? 1 : 0;
        HtmlMeta m = new HtmlMeta();
        m.HttpEquiv = "expires";
        m.Content = "0";
        Header.Controls.AddAt(idxStart, m);

        //可以不需要，當重覆開啟同一頁時，刷新
        Response.Cache.SetNoServerCaching();
        // Together with the expires meta tag and an expiry date in the past, these settings make
        // the browser fetch the page again on every open.
        Response.Cache.SetCacheability(HttpCacheability.NoCache);
        Response.Cache.SetNoStore();
        Response.Cache.SetExpires(new DateTime(1900, 1, 1, 0, 0, 0, 0));


        // Collects one client script. RegistFunc must be appended first, because every later line
        // calls the client RegistScript function it defines. The finished text is inserted as a
        // single inline script right after the expires meta tag.
        StringBuilder sb = new StringBuilder();

        //[Lib]common function                   
        RegistFunc(ref sb);
        //[Lib]common css
        RegistStyle("Css/reset.css", ref sb);
        // With theme "redmond" and debugging enabled, the path is
        // "Css/JQueryUI/redmond/jquery-ui-official.custom.min.css"; otherwise ".min" is left out.
        RegistStyle("Css/JQueryUI/" + GetCurrentTheme() + "/jquery-ui-official.custom" + 
            (HttpContext.Current.IsDebuggingEnabled ? ".min" : "") + ".css", ref sb);
        // After Import.css, a stylesheet sharing the page's path and name is added if one exists
        // on disk. For example, Sys/UserList.aspx also loads Sys/UserList.css.
        RegistStyle("Css/Import.css", ref sb);

        //[individual]individual css for single page
        if (File.Exists(Request.PhysicalPath.Replace(".aspx", ".css")))
            RegistStyle(Request.AppRelativeCurrentExecutionFilePath.Replace("~/", "").Replace(".aspx", ".css"), ref sb);

        // Without debugging, only the js.axd handler with path=script.js is registered. With
        // debugging, the files are registered one by one, with jquery-core before jquery-ui and
        // the plugins after them. A page-specific .js file is appended in both cases.
        if (!HttpContext.Current.IsDebuggingEnabled)
        {
            RegistScript("Scripts/js.axd?path=script.js", ref sb);
        }
        else
        {
            RegistScript("Scripts/jquery-core.min.js", ref sb);
            RegistScript("Scripts/jquery-ui.min.js", ref sb);
            RegistScript("Scripts/jquery.ui.timepicker.js", ref sb);
            RegistScript("Scripts/jquery.ui.datepicker.l10n.js", ref sb);
            RegistScript("Scripts/jquery.ui.timepicker.l10n.js", ref sb);
            RegistScript("Scripts/jquery.ui.pagination.js", ref sb);
            RegistScript("Scripts/jquery.cookie.js", ref sb);
            RegistScript("Scripts/jquery.noty.js", ref sb);
            RegistScript("Scripts/jquery.validate.js", ref sb);
            RegistScript("Scripts/jquery.ui.custom.js", ref sb);
            RegistScript("Scripts/jquery.history.js", ref sb);
        }

        //[individual]individual js for single page
        if (File.Exists(Request.PhysicalPath.Replace(".aspx", ".js")))
            RegistScript(Request.AppRelativeCurrentExecutionFilePath.Replace("~/", "").Replace(".aspx", ".js"), ref sb);

        //[Lib]set form ready script                    
        SetDocReadyScript(ref sb);
        //[Lib]set localized json
        SetLocalizedJSON("Language", ref sb);
        // Localized text: l10n_Language comes from the Localize folder itself, then l10n_Common,
        // then the page's own file from the current language folder. Missing files are skipped.
        SetLocalizedJSON("Common", ref sb);
        SetLocalizedJSON("", ref sb);

        //[Lib]set theme json(for demo site)
        SetThemeJSON(ref sb);

        //final:use document.write to do any independently a process before<html>render
        Page.Header.Controls.AddAt(idxStart + 1, new LiteralControl("<script>\n" + sb.ToString() + "</script>"));

        // Runs last, so a subclass Load handler sees the head already filled and addLoadEvent
        // already registered.
        base.OnLoad(e);
    }

    /// <summary>
    /// Defines the client RegistScript(id, html) only if it does not exist yet. The function does
    /// nothing when an element with that id is present, which prevents duplicates. Once jQuery is
    /// loaded, script tags go after the last head script that has a src and link tags go after the
    /// last head link. Before jQuery loads, it falls back to document.write.
    /// </summary>
    private void RegistFunc(ref StringBuilder sb)
    {
        sb.AppendLine("if(typeof RegistScript !== 'function'){");
        sb.AppendLine("    function RegistScript(id,html){");
        sb.AppendLine("        if(document.getElementById(id)===null){");
        sb.AppendLine("            if(window.jQuery){");
        sb.AppendLine("                if(html.indexOf('script')>-1){");
        sb.AppendLine("                     if($('head>script[src]').length>0){$('head>script[src]:last').after(html);}");
        sb.AppendLine("                     else{$('head').append(html);}");
        sb.AppendLine("                }");
        sb.AppendLine("                else{");
        sb.AppendLine("                     if($('head>link').length>0){$('head>link:last').after(html);}");
        sb.AppendLine("                     else{$('head').append(html);}");
        sb.AppendLine("                }");
        sb.AppendLine("            }else{");
        sb.AppendLine("                document.write(html);");
        sb.AppendLine("            }");
        sb.AppendLine("        }");
        sb.AppendLine("    };");
        sb.AppendLine("}");

        // Loads json2.js only in browsers that have no built-in JSON object.
        sb.AppendLine("if(typeof JSON === 'undefined'){");
        sb.AppendLine("     var s = document.createElement('script');");
        sb.AppendLine("     s.src = '" + ProjSettings.ResoveURL("Scripts/json2.js") + "';");
        sb.AppendLine("     document.getElementsByTagName('head')[0].appendChild(s);");
        sb.AppendLine("}");
    }

    /// <summary>
    /// The id is the file name without folders, hyphens, dots and extension, so "Css/Import.css"
    /// gives "Import". The page name is Request.FilePath stripped the same way, including "aspx".
    /// If the path contains it, "CSS_" is prefixed: UserList.css on UserList.aspx gives
    /// "CSS_UserList", and RegistScript gives "JS_UserList" for UserList.js. Without the prefixes
    /// both ids would be "UserList", and the client would skip the second file as a duplicate.
    /// </summary>
    private void RegistStyle(string sFileName, ref StringBuilder sb)
    {
        //add CSS_ to distinguish from CSS.axd
        string pageName = Regex.Replace(Request.FilePath, "(.*\\/)|(-)|(\\.)|(aspx$)", string.Empty);
        string scriptID = (sFileName.Contains(pageName) ? "CSS_" : "") + Regex.Replace(sFileName, "(.*\\/)|(-)|(\\.)|(css$)|(css\\.axd\\?name\\=)", string.Empty);
        // Uses single quotes so the tag can sit inside the double-quoted JS string argument.
        string scriptHtml = "<link rel='stylesheet' href='" + ProjSettings.ResoveURL(sFileName) + "' id='" + scriptID + "'/>";
        sb.AppendLine("RegistScript(\"" + scriptID + "\",\"" + scriptHtml + "\");");
    }

    /// <summary>
    /// Same id rules as RegistStyle, also removing "js" at the end and "js.axd?path=". For example,
    /// "Scripts/js.axd?path=script.js" gives "script". The closing tag is written as
    /// &lt;\/script&gt; so the browser does not end the surrounding inline script early.
    /// </summary>
    private void RegistScript(string sFileName, ref StringBuilder sb)
    {
        //add JS_ to distinguish from JS.axd
        string pageName = Regex.Replace(Request.FilePath, "(.*\\/)|(-)|(\\.)|(aspx$)", string.Empty);
        string scriptID = (sFileName.Contains(pageName) ? "JS_" : "") + Regex.Replace(sFileName, "(.*\\/)|(-)|(\\.)|(js$)|(js\\.axd\\?path\\=)", string.Empty);
        string scriptHtml = "<script src='" + ProjSettings.ResoveURL(sFileName) + "' id='" + scriptID + "'><\\/script>";
        sb.AppendLine("RegistScript(\"" + scriptID + "\",\"" + scriptHtml + "\");");
    }

    /// <summary>
    /// Registers, under the id SetDocReadyScript, a script that creates the global project object
    /// with the debug flag, theme and language. It also defines addLoadEvent, which chains each new
    /// function after any existing window.onload. SetLocalizedJSON and SetThemeJSON later add
    /// properties to project, and RegisterDocReadyScript calls addLoadEvent.
    /// </summary>
    private void SetDocReadyScript(ref StringBuilder sb)
    {
        StringBuilder sb_js = new StringBuilder(512);
        sb_js.Append("var project={};");
        sb_js.Append("project.debug=" + (HttpContext.Current.IsDebuggingEnabled ? "true" : "false") + ";");
        sb_js.Append("project.currentTheme='" + GetCurrentTheme() + "';");
        // "\\n" here becomes backslash-n in the C# string, which the JS string literal turns into
        // a real line break in the inserted script.
        sb_js.Append("project.currentLang='" + GetCurrentLang() + "';\\n");

        sb_js.Append("function addLoadEvent(func) {\\n");
        sb_js.Append("    var oldfunc = window.onload;\\n");
        sb_js.Append("    if (typeof window.onload !== 'function') {\\n");
        sb_js.Append("        window.onload = func;\\n");
        sb_js.Append("    } else {\\n");
        sb_js.Append("        window.onload = function() {\\n");
        sb_js.Append("            oldfunc();\\n");
        sb_js.Append("            func();\\n");
        sb_js.Append("        }\\n");
        sb_js.Append("    }\\n");
        sb_js.Append("};\\n");

        string scriptHtml = "<script id='SetDocReadyScript'>\\n" + sb_js.ToString() + "<\\/script>";
        sb.AppendLine("RegistScript(\"SetDocReadyScript\",\"" + scriptHtml + "\");");
    }

    /// <summary>
    /// Example: type "Common" with language "zh-TW" reads Localize\zh-TW\l10n_Common.json into
    /// project.l10n_Common. Type "" on UserList.aspx reads l10n_UserList.json. "Language" reads
    /// Localize\l10n_Language.json, outside any language folder.
    /// </summary>
    private void SetLocalizedJSON(string type, ref StringBuilder sb)
    {
        string sCurrentLanguage = GetCurrentLang();
        string sPhysicalPathOfLocalize = Request.PhysicalApplicationPath + @"Localize\" + sCurrentLanguage + @"\";
        string sCurrentJsonName = "l10n_" + (type == "" ? Regex.Replace(Request.FilePath, "(.*\\/)|(-)|(\\.)|(aspx$)", string.Empty) : type);
        string sCurrentFilePath = sPhysicalPathOfLocalize + sCurrentJsonName + ".json";

        if (type == "Language")
        {
            sCurrentFilePath = Request.PhysicalApplicationPath + @"Localize\" + sCurrentJsonName + ".json";
        }

        if (File.Exists(sCurrentFilePath))
        {
            StreamReader sr = new StreamReader(sCurrentFilePath);
            // Line breaks are removed and double quotes turned into single quotes because the JSON
            // text is embedded in a double-quoted JS string argument. An empty file yields {}.
            string sLocalizedText = sr.ReadToEnd().Replace("\r\n", "").Replace("\"", "'").Trim();
            sr.Close();
            string scriptHtml = "<script id='" + sCurrentJsonName + "'>project." + sCurrentJsonName + "=" + (sLocalizedText == "" ? "{}" : sLocalizedText) + ";<\\/script>";
            sb.AppendLine("RegistScript(\"" + sCurrentJsonName + "\",\"" + scriptHtml + "\");");
        }
    }

    /// <summary>
    /// Accepts the theme cookie only when a folder with that name, in any case, exists under
    /// Css\JQueryUI, and returns the cookie text as sent. An empty cookie, a missing folder or an
    /// unknown name gives ProjSettings.JQueryTheme instead. Both the stylesheet path and
    /// project.currentTheme use this value.
    /// </summary>
    private string GetCurrentTheme()
    {
        if (Request.Cookies["theme"] != null)
        {
            string sTheme = Request.Cookies["theme"].Value;
            string sThemeRoot = Request.PhysicalApplicationPath + @"Css\JQueryUI";
            if (!string.IsNullOrEmpty(sTheme) && Directory.Exists(sThemeRoot))
            {
                foreach (string dir in Directory.GetDirectories(sThemeRoot))
                {
                    if (string.Equals(Path.GetFileName(dir), sTheme, StringComparison.OrdinalIgnoreCase))
                        return sTheme;
                }
            }
        }
        return ProjSettings.JQueryTheme;
    }

    /// <summary>
    /// Accepts the lang cookie only when it matches, ignoring case, the name of a culture .NET
    /// knows; otherwise it returns the thread's UI culture name. The result picks the Localize
    /// subfolder and fills project.currentLang.
    /// </summary>
    private string GetCurrentLang()
    {
        string sDefault = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
        if (Request.Cookies["lang"] == null)
            return sDefault;
        string sLang = Request.Cookies["lang"].Value;
        foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.AllCultures))
        {
            if (string.Equals(ci.Name, sLang, StringComparison.OrdinalIgnoreCase))
                return sLang;
        }
        return sDefault;
    }

    /// <summary>
    /// Exposes every folder under Css\JQueryUI as project.JQueryUI, with each name mapped to
    /// itself, for example {'base':'base','redmond':'redmond'}.
    /// </summary>
    private void SetThemeJSON(ref StringBuilder sb)
    {
        string[] themes = Directory.GetDirectories(Request.PhysicalApplicationPath + @"Css\JQueryUI");
        for (int i = 0; i < themes.Length; i++)
        {
            string dir = "'" + Path.GetFileName(themes[i]) + "'";
            themes[i] = dir + ":" + dir;
        }

        string scriptHtml = "<script id='JQueryUI'>project.JQueryUI={" + String.Join(",", themes) + "};<\\/script>";
        sb.AppendLine("RegistScript(\"JQueryUI\",\"" + scriptHtml + "\");");
    }

    /// <summary>
    /// Markup OnInit writes before ending a request. It is a div with an l10n span holding the key,
    /// followed by the raw error text, and a script that calls setPage on the div and then removes
    /// itself. It relies on jQuery and setPage being available on the client.
    /// </summary>
    private string MakeAnErrorRegion(string sL10N, string sError)
    {
        return "<div class='divErrorRegion'><span l10n='" + sL10N + "'></span>" + sError + "</div>" +
            "<script id='scriptErrorRegion'>" +
                "$('.divErrorRegion').setPage();" +
                    "$('#scriptErrorRegion').remove();" +
            "</script>";
    }

    protected override void OnSaveStateComplete(EventArgs e)
    {
        base.OnSaveStateComplete(e);
    }
    /// <summary>
    /// Calls the base handler first, then logs the exception that raised the error.
    /// </summary>
    protected override void OnError(EventArgs e)
    {
        base.OnError(e);
        WriteErrorLog(Server.GetLastError());
    }
    /// <summary>
    /// Public so static helpers that receive the page, such as ExportHtmlPdf, can log through it.
    /// </summary>
    public void WriteErrorLog(Exception ex)
    {
        ProjSettings.WriteErrorLog(ex);

    }
    /// <summary>
    /// A subclass that returns false skips the login redirect in OnPreInit and the SYS_PGMGRP check
    /// in OnInit, but not the SYS_PGM lookup.
    /// </summary>
    protected virtual bool IsCheckLogin
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// An empty setting throws with a message naming the Web_LoginUrl key, so the problem shows at
    /// first use. A "~/" prefix is removed before ResoveURL resolves the address against this page.
    /// </summary>
    public virtual string LoginUrl
    {
        get
        {
            string sValue = ProjSettings.LoginUrl;
            if (string.IsNullOrEmpty(sValue))
            {
                throw new Exception("web.config 尚未設定登入頁面網址 [Web_LoginUrl] 參數");
            }
            return ProjSettings.ResoveURL(sValue.Replace("~/", ""), this.Page);
        }
    }

    /// <summary>
    /// Same rules for the Web_LogoutUrl setting. OnPreInit sends users who are not logged in here
    /// when no lasturl is given.
    /// </summary>
    public virtual string LogoutUrl
    {
        get
        {
            string sValue = ProjSettings.LogoutUrl;
            if (string.IsNullOrEmpty(sValue))
            {
                throw new Exception("web.config 尚未設定登入頁面網址 [Web_LogoutUrl] 參數");
            }
            return ProjSettings.ResoveURL(sValue.Replace("~/", ""), this.Page);
        }
    }

    /// <summary>
    /// Same rules for the Web_ErrorUrl setting.
    /// </summary>
    public virtual String ErrorUrl
    {
        get
        {
            string sValue = ProjSettings.ErrorUrl;
            if (string.IsNullOrEmpty(sValue))
            {
                throw new Exception("web.config 尚未設定錯誤頁面網址 [Web_ErrorUrl] 參數");
            }
            return ProjSettings.ResoveURL(sValue.Replace("~/", ""), this.Page);
        }
    }
    #endregion


    #region "Public Functions"
    /// <summary>
    /// Example: request path "/app/Sys/UserList.aspx" gives "UserList.aspx".
    /// </summary>
    public virtual String GetPageFileName()
    {
        return System.IO.Path.GetFileName(this.Context.Request.Path);
    }
    /// <summary>
    /// Returns the full request URL as sent, including host and query string.
    /// </summary>
    public virtual String GetPageUrl()
    {
        return this.Context.Request.Url.OriginalString;
    }

    /// <summary>
    /// Parses an eight-digit MMddHHmm stamp; with no year in the format, the current year is
    /// assumed. Returns true only when the stamp is within five whole minutes of the server clock
    /// in either direction. Example: at 03-15 12:27, "03151230" gives 3 and true, while "03151240"
    /// gives 13 and false. Text that does not parse gives false.
    /// </summary>
    public static Boolean ChkTimePermission(String Time)
    {
        bool result = false;
        DateTime dtServer;
        if (DateTime.TryParseExact(Time, "MMddHHmm", new CultureInfo("zh-TW"), DateTimeStyles.None, out dtServer))
        {
            DateTime dtNow = System.DateTime.Now;
            int iMinute = (int)new TimeSpan(dtServer.Ticks - dtNow.Ticks).TotalMinutes;
            if (iMinute >= -5 && iMinute <= 5)
            {
                result = true;
            }
        }
        return result;
    }

    //to chk if current login user has authority
    public static Boolean ChkAuthority(String ProgramId, string IDorGroup)
    {
        // Static, so it opens its own ProjSystem connection instead of using Ap_SqlDB. It tests
        // one ID or group directly against SYS_PGMGRP, without expanding a user into groups the
        // way OnInit does. Any count above zero means allowed.
        BaseClass.Data.DB sqlDB = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        string sSql = "";
        sSql += " select ";
        sSql += " count(PG_PGMID) ";
        sSql += " from SYS_PGMGRP";
        sSql += " where PG_SYSTYPE = ?";
        sSql += " and PG_PGMID = ?";
        sSql += " and PG_GRPID =? ";
        BaseClass.Data.DBParams pms = new BaseClass.Data.DBParams();
        pms.Add(new BaseClass.Data.DBParam("@PG_SYSTYPE", ProjSettings.SystemKind));
        pms.Add(new BaseClass.Data.DBParam("@PG_PGMID", ProgramId));
        pms.Add(new BaseClass.Data.DBParam("@PG_GRPID", IDorGroup));
        int iCount = sqlDB.QueryFld<Int32>(sSql, pms.ToArray(), 0);

        if (iCount > 0)
            return true;
        else
            return false;
    }

    //to chk any user has authority
    public static string GetAuthorityQueryString(string sOnlyID)
    {
        // Builds the quoted list for OnInit's IN clause: the user ID, the user's main group and
        // every group from SYS_GRPUSER. With sOnlyID empty, the logged-in user is used and groups
        // are limited to this system type and their validity dates. With an ID given, every
        // SYS_GRPUSER row of that user counts, whatever its type.
        string sQs = "";
        string sKey = "AuthorityQueryString" + sOnlyID;
        // Cached in session under "AuthorityQueryString" plus the ID. Group changes made after the
        // first call are not seen until that session entry is gone.
        if (BaseClass.Convert.NullToEmpty(HttpContext.Current.Session[sKey]) == "")
        {
            //3.login user's group or user's group
            List<string> lstGroups = new List<string>();

            DataTable dt = new DataTable();
            //2.for person login or login by person in person-group list
            if (sOnlyID == "")
            {
                sOnlyID = UserInfo.GetCurrent().login_UserId;
                lstGroups.Add(sOnlyID);
                lstGroups.Add(UserInfo.GetCurrent().login_Group);
                BaseClass.Data.DB sqlDB = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                string sSql = "";
                sSql += " select ";
                sSql += " GU_GRPID";
                sSql += " from SYS_GRPUSER A";
                sSql += " join SYS_GRP B ";
                sSql += " on A.GU_SYSTYPE=B.GRP_SYSTYPE ";
                sSql += " and A.GU_GRPID=B.GRP_ID";
                // GRP_TYPE 0 groups always apply. GRP_TYPE 1 groups apply only when
                // GetCurrentRocDate falls between their start and end values, where an end of 0 or
                // null means open-ended.
                sSql += " and (GRP_TYPE=0 or (GRP_TYPE=1 and isnull(GRP_STARTDATE,0)<= ? and (isnull(GRP_ENDDATE,0)=0 or GRP_ENDDATE>=?)))";
                sSql += " where GU_SYSTYPE = ?";
                sSql += " and GU_USERID = ?";
                BaseClass.Data.DBParams pms = new BaseClass.Data.DBParams();
                pms.Add(new BaseClass.Data.DBParam("@GRP_STARTDATE", BaseClass.Date.GetCurrentRocDate()));
                pms.Add(new BaseClass.Data.DBParam("@GRP_ENDDATE", BaseClass.Date.GetCurrentRocDate()));
                pms.Add(new BaseClass.Data.DBParam("@GU_SYSTYPE", ProjSettings.SystemKind));
                pms.Add(new BaseClass.Data.DBParam("@GU_USERID", sOnlyID));
                if (sqlDB.Query(ref dt, sSql, pms.ToArray()))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        lstGroups.Add(dr["GU_GRPID"].ToString());
                    }
                }
            }
            else
            {
                lstGroups.Add(sOnlyID);
                lstGroups.Add(UserInfo.GetUserAttr(sOnlyID, "UB_GROUP"));
                BaseClass.Data.DB sqlDB = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                string sSql = "";
                sSql += " select ";
                sSql += " GU_GRPID";
                sSql += " from SYS_GRPUSER ";
                sSql += " where GU_USERID = ?";
                BaseClass.Data.DBParams pms = new BaseClass.Data.DBParams();
                pms.Add(new BaseClass.Data.DBParam("@GU_USERID", sOnlyID));
                if (sqlDB.Query(ref dt, sSql, pms.ToArray()))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        lstGroups.Add(dr["GU_GRPID"].ToString());
                    }
                }
            }

            //4.prepare group list
            sQs = "'" + string.Join("','", lstGroups.ConvertAll(g => g == null ? null : g.Replace("'", "''")).ToArray()) + "'";
            // Doubles single quotes inside each ID and wraps every ID in quotes, so [u01, G1, G2]
            // becomes 'u01','G1','G2'. A null main group joins as ''.
            HttpContext.Current.Session[sKey] = sQs;
        }
        else
        {
            sQs = (string)HttpContext.Current.Session[sKey];
        }
        return sQs;
    }

    #endregion

    #region "Protected Functions"
    /// <summary>
    /// Looks up another program's PGM_URL in SYS_PGM for this system type and resolves it against
    /// this page, the same way OnInit does for the current program.
    /// </summary>
    public string GetOtherProgramUrl(String ProgramId)
    {
        string sSql = "";
        sSql += " select ";
        sSql += " PGM_URL ";
        sSql += " from SYS_PGM";
        sSql += " where PGM_SYSTYPE = ?";
        sSql += " and PGM_ID = ?";
        BaseClass.Data.DBParams pms = new BaseClass.Data.DBParams();
        pms.Add(new BaseClass.Data.DBParam("@PGM_SYSTYPE", ProjSettings.SystemKind));
        pms.Add(new BaseClass.Data.DBParam("@PGM_ID", ProgramId));
        return ProjSettings.ResoveURL(this.Ap_SqlDB.QueryFld<string>(sSql, pms.ToArray(), ""), this.Page);
    }
    /// <summary>
    /// Same key that UrlEncode and UrlDecode use.
    /// </summary>
    protected string GetEncryptKey()
    {
        return ProjSettings.SystemEncryptkey;
    }
    public string GetPageAbsoluteThemeRoot()
    {
        return ProjSettings.ResoveURL("Themes/" + ProjSettings.Theme, this.Page);
    }
    public DateTime GetSysDate()
    {
        return DateTime.Now.Date;
    }
    public DateTime GetSysDateTime()
    {
        // The round trip through text drops fractions of a second: 10:15:30.789 becomes 10:15:30.
        return DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
    }
    public string GetSysDateTimeString()
    {
        return BaseClass.Convert.ConvDateTimeString(DateTime.Now);
    }
    public string GetAppSetting(string key)
    {
        return GetAppSetting(key, "");
    }

    /// <summary>
    /// Only a missing key returns defaultValue; a key set to an empty string returns "".
    /// </summary>
    public string GetAppSetting(string key, string defaultValue)
    {
        string value = WebConfigurationManager.AppSettings[key];
        if (value == null)
        {
            return defaultValue;
        }
        else
        {
            return value;
        }
    }

    public V GetQueryString<V>(string name, V defaultValue)
    {
        return GetQueryString(name, defaultValue, false);
    }
    /// <summary>
    /// The value is read from the query string, or on POST through Request[name]. It is decoded or
    /// decrypted, and then converted to V.
    /// </summary>
    public V GetQueryString<V>(string name, V defaultValue, bool urldecode)
    {
        string value = Request.QueryString[name];
        if (Request.HttpMethod == "POST")
        {
            // On POST, Request[name] also searches form fields, cookies and server variables. The
            // literal texts "undefined" and "null" become null, so they fall back to the default.
            value = (Request[name] == "undefined" || Request[name] == "null") ? null : Request[name];
        }
        if (urldecode)
        {
            value = UrlDecode(value);
        }
        else
        {
            if (value != null)
            {
                // "+" is turned into %2b first so Server.UrlDecode keeps it as "+" instead of a
                // space: "a+b" stays "a+b".
                value = value.Replace("+", "%2b"); //+變成%2b
            }
            value = Server.UrlDecode(value);
        }
        // Null, an empty result or one containing the fixed marker text returns defaultValue.
        if (string.IsNullOrEmpty(value) || value.Contains("無效長度"))
        {
            return defaultValue;
        }
        else
        {
            // GetQueryString("id", 0) with "12" gives 12, while "abc" makes Convert.ChangeType
            // throw FormatException.
            return (V)Convert.ChangeType(value, typeof(V));
        }
    }

    /// <summary>
    /// The cast unboxes exactly. A value stored as int and read with a long V throws
    /// InvalidCastException.
    /// </summary>
    public V GetSession<V>(string name, V nullValue)
    {
        if (Session[name] == null)
        {
            return nullValue;
        }
        else
        {
            return (V)Session[name];
        }
    }

    public void SetSession<V>(string name, V value)
    {
        Session[name] = value;
    }

    /// <summary>
    /// Counterpart of UrlEncode. It decrypts with the system key while EnableEncryption is on, and
    /// URL-decodes otherwise.
    /// </summary>
    public string UrlDecode(object text)
    {
        string s = Convert.ToString(text);
        if (this.EnableEncryption)
        {
            if (s != null)
            {
                // Query-string decoding turns "+" into a space, so spaces are changed back to "+"
                // before AESDecode receives the text.
                s = s.Replace(" ", "+");//將空白替換成+
            }
            s = BaseClass.Text.Encryption.AESDecode(s, ProjSettings.SystemEncryptkey);
        }
        else
        {
            s = Server.UrlDecode(s);
        }
        return s;
    }

    /// <summary>
    /// With EnableEncryption on, AES-encodes with the system key, so a value built here reads back
    /// through GetQueryString(name, default, true) or UrlDecode.
    /// </summary>
    public string UrlEncode(object text)
    {
        string s = Convert.ToString(text);
        if (this.EnableEncryption)
        {
            s = BaseClass.Text.Encryption.AESEncode(s, ProjSettings.SystemEncryptkey);
        }
        else
        {
            s = Server.UrlEncode(s);
        }
        return s;
    }

    /// <summary>
    /// On submit, escapes &amp;, &lt; and &gt; in text, hidden and textarea fields, and re-enables
    /// every input so disabled fields post their values. When the page loads, the escapes are
    /// turned back for display. &amp; is replaced first so the ampersands added by the later
    /// replacements are not escaped again.
    /// </summary>
    void RegisterClientHtmlEncodeAndDecode()
    {
        if (EnableClientHtmlEncode)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.AppendLine("$(':text, input:hidden, textarea').each(function() {");
            sb.AppendLine("  var str = $(this).val();");
            sb.AppendLine("  if (str) {");
            sb.AppendLine("    this.value = str.replace(/\\&/g, '&amp;').replace(/\\</g, '&lt;').replace(/\\>/g, '&gt;');");
            sb.AppendLine("  }");
            sb.AppendLine("});");
            sb.AppendLine("$(':input').removeAttr('disabled');");
            this.ClientScript.RegisterOnSubmitStatement(this.GetType(), "Page_RegisterClientHtmlEncode", sb.ToString());

            sb = new StringBuilder(256);
            sb.AppendLine("try{");
            sb.AppendLine("    $(':text, input:hidden, textarea').each(function() {");
            sb.AppendLine("        var str = $(this).val();");
            sb.AppendLine("        if (str) {");
            sb.AppendLine("            this.value = str.replace(/\\&amp;/g, '&').replace(/\\&lt;/g, '<').replace(/\\&gt;/g, '>');");
            sb.AppendLine("        }");
            sb.AppendLine("    });");
            sb.AppendLine("}");
            sb.AppendLine("catch(e){}");

            RegisterDocReadyScript("Page_RegisterClientHtmlDecode", sb.ToString());
        }
    }

    /// <summary>
    /// False when the page has no ScriptManager.
    /// </summary>
    public bool IsInAsyncPostBack
    {
        get
        {
            ScriptManager sm = ScriptManager.GetCurrent(this);
            return (sm != null && sm.IsInAsyncPostBack);
        }
    }

    /// <summary>
    /// During a partial postback the ScriptManager overload is used so the script travels with the
    /// update. On full requests, a key already registered for this page type is left alone, so the
    /// first script kept under a key wins.
    /// </summary>
    public void RegisterStartupScript(string key, string script, bool addScriptTags)
    {
        Type type = this.GetType();
        if (this.IsInAsyncPostBack)
        {
            // ajax generation
            ScriptManager.RegisterStartupScript(this, type, key, script, addScriptTags);
        }
        else
        {
            // normal generation
            if (!ClientScript.IsStartupScriptRegistered(type, key))
            {
                ClientScript.RegisterStartupScript(type, key, script, addScriptTags);
            }
        }
    }
    /// <summary>
    /// Wraps the script in addLoadEvent so it runs on window load after earlier handlers. It needs
    /// the addLoadEvent that OnLoad registers. The key is not used for de-duplication: each call
    /// appends another block at the end of the head, so adding the same script twice runs it twice.
    /// </summary>
    public void RegisterDocReadyScript(string key, string script)
    {
        StringBuilder sb = new StringBuilder(512);
        sb.AppendLine("addLoadEvent(function() {");
        sb.AppendLine(script);
        sb.AppendLine("});");
        this.Page.Header.Controls.Add(new LiteralControl("<script>\n" + sb.ToString() + "</script>\n"));
    }

    /// <summary>
    /// ConvertJSString prepares the message for the single-quoted JS string, and the client
    /// newAlert shows it when the window loads.
    /// </summary>
    public void ShowMsgbox(string message)
    {
        string script = string.Format("newAlert('{0}');return false;", BaseClass.Html.ConvertJSString(message, false));
        this.RegisterDocReadyScript("newAlert", script);
    }
    /// <summary>
    /// Passes the message in double quotes and iTime as a second argument to the client
    /// newCommercial.
    /// </summary>
    public void ShowMsgbox(string message, int iTime)
    {
        string script = string.Format("newCommercial(\"{0}\",{1});", BaseClass.Html.ConvertJSString(message, false), iTime);
        this.RegisterDocReadyScript("newCommercial", script);
    }
    /// <summary>
    /// Both block helpers queue a single client call, showBlockUI or closeBlockUI, for window load.
    /// </summary>
    public void ShowBlockUI()
    {
        string script = "showBlockUI()";
        this.RegisterDocReadyScript("showBlock", script);
    }
    public void CloseBlockUI()
    {
        string script = "closeBlockUI()";
        this.RegisterDocReadyScript("closeBlock", script);
    }
    /// <summary>
    /// Serializes each non-null session item with BinaryFormatter only to measure it. It lists one
    /// line per item with its size, plus the total, in a browser alert. Items whose text contains
    /// "JSON" are shown as "JSON" rather than their content. An item BinaryFormatter cannot
    /// serialize makes Serialize throw.
    /// </summary>
    public void ShowSessionSize()
    {
        StringBuilder sb = new StringBuilder();
        long lBytesPerItem = 0;
        long lBytesTotal = 0;
        BinaryFormatter bf = new BinaryFormatter();

        for (int i = 0; i < Session.Count; i++)
        {
            if (Session[i] != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    bf.Serialize(ms, Session[i]);
                    ms.Flush();
                    lBytesPerItem = ms.Length;
                    lBytesTotal += ms.Length;
                    string val = Session[i].ToString().Contains("JSON") ? "JSON" : Session[i].ToString();
                    // "\\r\\n" is written as a JS escape, giving a line break per item in the
                    // alert.
                    sb.Append(Session.Keys[i] + "：" + val + "(" + BaseClass.Convert.ConvSize(lBytesPerItem) + ")\\r\\n");
                    lBytesPerItem = 0;
                }
            }
        }
        sb.Append("Total：" + BaseClass.Convert.ConvSize(lBytesTotal));
        this.RegisterDocReadyScript("session", "alert(\"" + sb.ToString() + "\");");
    }
    public void OpenUrl(string url)
    {
        OpenUrl(url, "_self");
    }
    /// <summary>
    /// url and target go into single-quoted JS strings as given. window.open returns null when the
    /// browser blocks the popup, and the user then gets a newAlert. A fresh GUID key is passed on
    /// each call.
    /// </summary>
    public void OpenUrl(string url, string target)
    {
        StringBuilder sb = new StringBuilder(512);
        sb.Append(string.Format("var win = window.open('{0}', '{1}');", url, target));
        sb.Append("if (win == null) {");
        sb.Append("  newAlert('彈出式視窗被攔截，<br/>請確保瀏覽器允許彈出式視窗。');");
        sb.Append("}");
        this.RegisterDocReadyScript(System.Guid.NewGuid().ToString(), sb.ToString());
    }
    /// <summary>
    /// Reloads the named frame of the parent window by replacing its location with its own href. It
    /// does nothing when there is no parent or no such frame.
    /// </summary>
    public void Refresh(string frameName)
    {
        string script = "if(parent && parent." + frameName + "){ parent." + frameName + ".location.replace(parent." + frameName + ".location.href);};";
        this.RegisterDocReadyScript(Guid.NewGuid().ToString(), script);
    }
    /// <summary>
    /// The try/catch keeps the page running when setControl or top.divLiverResize is not defined.
    /// </summary>
    public void SetControl()
    {
        StringBuilder sb = new StringBuilder(128);
        sb.AppendLine("try{");
        sb.AppendLine("setControl();");
        sb.AppendLine("top.divLiverResize();");
        sb.AppendLine("}catch(e){}");
        this.RegisterDocReadyScript("SetControl", sb.ToString());
    }

    /// <summary>
    /// ProjSettings.Timeout, in minutes, is passed to the client in milliseconds: 20 gives 1200000.
    /// A value outside the Int16 range makes Convert.ToInt16 throw.
    /// </summary>
    public void SetDefaultTimeOut()
    {
        StringBuilder sb = new StringBuilder(128);
        sb.AppendLine("setDefaultTimeOut(" + (Convert.ToInt16(ProjSettings.Timeout)) * 60 * 1000 + ");");
        this.RegisterDocReadyScript("setDefaultTimeOut", sb.ToString());
    }


    /// <summary>
    /// Builds an .xls workbook in memory with NPOI. Row 0 holds the column names in the header
    /// style, and data starts at row 1 in the wrapping data style. The stream is rewound to
    /// position 0 so callers can read it at once.
    /// </summary>
    public static Stream RenderDataTableToExcel(DataTable SourceTable)
    {
        HSSFWorkbook workbook = new HSSFWorkbook();

        MemoryStream ms = new MemoryStream();


        HSSFSheet sheet;
        // An empty TableName lets NPOI choose the default sheet name.
        if ((SourceTable.TableName != ""))
            sheet = (HSSFSheet)workbook.CreateSheet(SourceTable.TableName);
        else
            sheet = (HSSFSheet)workbook.CreateSheet();


        HSSFFont sheetFont = (HSSFFont)workbook.CreateFont();
        sheetFont.FontName = "微軟正黑體";
        sheetFont.FontHeightInPoints = 12;


        HSSFCellStyle dataCellStyle = (HSSFCellStyle)workbook.CreateCellStyle();
        dataCellStyle.SetFont(sheetFont);
        dataCellStyle.WrapText = true;


        HSSFCellStyle headerCellStyle = (HSSFCellStyle)workbook.CreateCellStyle();
        headerCellStyle.SetFont(sheetFont);
        headerCellStyle.WrapText = true;
        headerCellStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.CenterSelection;
        headerCellStyle.FillForegroundColor = HSSFColor.LightOrange.Index;



        HSSFRow headerRow = (HSSFRow)sheet.CreateRow(0);


        foreach (DataColumn column in SourceTable.Columns)
        {
            headerRow.CreateCell(column.Ordinal).SetCellValue(column.ColumnName);


            headerRow.GetCell(column.Ordinal).CellStyle = headerCellStyle;
        }


        int iRow = 1;
        foreach (DataRow row in SourceTable.Rows)
        {
            HSSFRow dataRow = (HSSFRow)sheet.CreateRow(iRow);
            foreach (DataColumn column in SourceTable.Columns)
            {
                // Only byte values become numeric cells. Every other type, including larger
                // numbers and dates, is written as text. HTML breaks become CRLF, which WrapText
                // shows as line breaks, and &nbsp; becomes a space. DBNull gives an empty cell.
                if (row[column].GetType().Name == "Byte")
                {
                    dataRow.CreateCell(column.Ordinal).SetCellValue(Convert.ToDouble(row[column].ToString()));
                    dataRow.GetCell(column.Ordinal).CellStyle = dataCellStyle;
                    dataRow.GetCell(column.Ordinal).SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                }
                else
                {
                    dataRow.CreateCell(column.Ordinal).SetCellValue(row[column].ToString()
                        .Replace("<br/>", "\r\n").Replace("<br>", "\r\n").Replace("<BR/>", "\r\n").Replace("<BR>", "\r\n").Replace("&nbsp;", " "));

                    dataRow.GetCell(column.Ordinal).CellStyle = dataCellStyle;
                }
            }
            iRow++;
        }
        // Width is the longest value's byte count in the system default encoding, header included,
        // so multi-byte characters widen the column more. Plus 6, times 276, in 1/256 character
        // units, capped at 255 characters. Example: 10 bytes gives 16 × 276 = 4416. From 231
        // bytes, 237 × 276 = 65412 exceeds 65280 and is capped.
        for (int i = 0; i < SourceTable.Columns.Count; i++)
        {
            int wid = System.Text.Encoding.Default.GetBytes(SourceTable.Columns[i].ColumnName).Length;
            for (int j = 0; j < SourceTable.Rows.Count; j++)
            {
                if (System.Text.Encoding.Default.GetBytes(SourceTable.Rows[j][i].ToString()).Length > wid)
                {

                    wid = System.Text.Encoding.Default.GetBytes(SourceTable.Rows[j][i].ToString()).Length;

                }
            }
            sheet.SetColumnWidth(i, Math.Min((wid + 6) * 276, 255 * 256));
        }
        // Row height is in twentieths of a point, so 300 gives 15 pt.
        sheet.DefaultRowHeight = 300;
        workbook.Write(ms);
        ms.Flush();


        ms.Position = 0;

        sheet = null;
        headerRow = null;
        workbook = null;

        return ms;
    }
    /// <summary>
    /// Same layout and width rule as RenderDataTableToExcel, with one sheet per table in DataSet
    /// order. Each table creates its own font and two styles. The workbook is written only after
    /// all sheets are built.
    /// </summary>
    public static Stream RenderDataSetToExcel(DataSet SourceSet)
    {
        HSSFWorkbook workbook = new HSSFWorkbook();
        MemoryStream ms = new MemoryStream();


        foreach (DataTable SourceTable in SourceSet.Tables)
        {

            HSSFSheet sheet;
            if ((SourceTable.TableName != ""))
                sheet = (HSSFSheet)workbook.CreateSheet(SourceTable.TableName);
            else
                sheet = (HSSFSheet)workbook.CreateSheet();


            HSSFFont sheetFont = (HSSFFont)workbook.CreateFont();
            sheetFont.FontName = "微軟正黑體";
            sheetFont.FontHeightInPoints = 12;


            HSSFCellStyle dataCellStyle = (HSSFCellStyle)workbook.CreateCellStyle();
            dataCellStyle.SetFont(sheetFont);
            dataCellStyle.WrapText = true;


            HSSFCellStyle headerCellStyle = (HSSFCellStyle)workbook.CreateCellStyle();
            headerCellStyle.SetFont(sheetFont);
            headerCellStyle.WrapText = true;
            headerCellStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.CenterSelection;
            headerCellStyle.FillForegroundColor = HSSFColor.LightOrange.Index;



            HSSFRow headerRow = (HSSFRow)sheet.CreateRow(0);


            foreach (DataColumn column in SourceTable.Columns)
            {
                headerRow.CreateCell(column.Ordinal).SetCellValue(column.ColumnName);


                headerRow.GetCell(column.Ordinal).CellStyle = headerCellStyle;
            }


            int iRow = 1;
            foreach (DataRow row in SourceTable.Rows)
            {
                HSSFRow dataRow = (HSSFRow)sheet.CreateRow(iRow);

                foreach (DataColumn column in SourceTable.Columns)
                {
                    if (row[column].GetType().Name == "Byte")
                    {
                        dataRow.CreateCell(column.Ordinal).SetCellValue(Convert.ToDouble(row[column].ToString()));

                        dataRow.GetCell(column.Ordinal).CellStyle = dataCellStyle;
                        dataRow.GetCell(column.Ordinal).SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                    }
                    else
                    {
                        dataRow.CreateCell(column.Ordinal).SetCellValue(row[column].ToString()
                            .Replace("<br/>", "\r\n").Replace("<br>", "\r\n").Replace("<BR/>", "\r\n").Replace("<BR>", "\r\n").Replace("&nbsp;", " "));

                        dataRow.GetCell(column.Ordinal).CellStyle = dataCellStyle;
                    }
                }
                iRow++;
            }
            for (int i = 0; i < SourceTable.Columns.Count; i++)
            {
                int wid = System.Text.Encoding.Default.GetBytes(SourceTable.Columns[i].ColumnName).Length;
                for (int j = 0; j < SourceTable.Rows.Count; j++)
                {
                    if (System.Text.Encoding.Default.GetBytes(SourceTable.Rows[j][i].ToString()).Length > wid)
                    {
                        wid = System.Text.Encoding.Default.GetBytes(SourceTable.Rows[j][i].ToString()).Length;
                    }
                }
                sheet.SetColumnWidth(i, Math.Min((wid + 6) * 276, 255 * 256));
            }

            sheet.DefaultRowHeight = 300;

            sheet = null;
            headerRow = null;

        }

        workbook.Write(ms);
        ms.Flush();

        ms.Position = 0;

        workbook = null;

        return ms;
    }
    /// <summary>
    /// FileMode.Create replaces any existing file at FileName.
    /// </summary>
    public static void RenderDataTableToExcel(DataTable SourceTable, string FileName)
    {
        MemoryStream ms = RenderDataTableToExcel(SourceTable) as MemoryStream;
        FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write);
        byte[] data = ms.ToArray();
        fs.Write(data, 0, data.Length);
        fs.Flush();
        fs.Close();

        data = null;
        ms = null;
        fs = null;
    }

    /// <summary>
    /// 傳回Excel中的資料表
    /// </summary>
    /// <param name="ExcelFileStream">檔案資料流</param>
    /// <param name="SheetName">含有資料表的工作表名稱</param>
    /// <param name="HeaderRowIndex">標題行索引值</param>
    /// <returns></returns>
    public static DataTable RenderDataTableFromExcel(Stream ExcelFileStream, string SheetName, int HeaderRowIndex)
    {
        // Reads an .xls stream. The cells of row HeaderRowIndex name the columns and must hold
        // text, since StringCellValue is read. Every later row up to LastRowNum becomes one
        // DataRow of cell text, and a row missing from the sheet becomes an all-empty DataRow. The
        // input stream is closed before returning.
        HSSFWorkbook workbook = new HSSFWorkbook(ExcelFileStream);
        HSSFSheet sheet = (HSSFSheet)workbook.GetSheet(SheetName);
        DataTable table = new DataTable();

        //增加欄位
        HSSFRow headerRow = (HSSFRow)sheet.GetRow(HeaderRowIndex);
        // LastCellNum is one past the last cell index, so header cells A to D give four columns, 0
        // to 3.
        int cellCount = headerRow.LastCellNum;

        for (int j = headerRow.FirstCellNum; j < cellCount; j++)
        {
            DataColumn column = new DataColumn(headerRow.GetCell(j).StringCellValue);
            table.Columns.Add(column);
        }

        for (int i = (HeaderRowIndex + 1); i < sheet.LastRowNum + 1; i++)
        {
            HSSFRow row = (HSSFRow)sheet.GetRow(i);
            DataRow dataRow = table.NewRow();

            if (row != null)
                for (int j = row.FirstCellNum; j < cellCount; j++)
                    if (row.GetCell(j) != null)
                        dataRow[j] = row.GetCell(j).ToString();
            table.Rows.Add(dataRow);
        }

        ExcelFileStream.Close();
        workbook = null;
        sheet = null;

        return table;
    }
    /// <summary>
    /// 傳回Excel中的資料表
    /// </summary>
    /// <param name="ExcelFileStream">檔案資料流</param>
    /// <param name="SheetIndex">含有資料表的工作表索引值</param>
    /// <param name="HeaderRowIndex">標題行索引值</param>
    /// <returns></returns>
    public static DataTable RenderDataTableFromExcel(Stream ExcelFileStream, int SheetIndex, int HeaderRowIndex)
    {

        // Same as the sheet-name overload, but picks the sheet by zero-based index.
        HSSFWorkbook workbook = new HSSFWorkbook(ExcelFileStream);
        HSSFSheet sheet = (HSSFSheet)workbook.GetSheetAt(SheetIndex);
        DataTable table = new DataTable();


        HSSFRow headerRow = (HSSFRow)sheet.GetRow(HeaderRowIndex);

        int cellCount = headerRow.LastCellNum;

        for (int j = headerRow.FirstCellNum; j < cellCount; j++)
        {
            DataColumn column = new DataColumn(headerRow.GetCell(j).StringCellValue);
            table.Columns.Add(column);
        }

        for (int i = (HeaderRowIndex + 1); i < sheet.LastRowNum + 1; i++)
        {
            HSSFRow row = (HSSFRow)sheet.GetRow(i);
            DataRow dataRow = table.NewRow();

            if (row != null)
            {
                for (int j = row.FirstCellNum; j < cellCount; j++)
                {
                    if (row.GetCell(j) != null)
                    {
                        dataRow[j] = row.GetCell(j).ToString();
                    }
                }
            }
            table.Rows.Add(dataRow);
        }


        ExcelFileStream.Close();
        workbook = null;
        sheet = null;

        return table;
    }

    /// <summary>
    /// 匯出為Excel檔案
    /// </summary>
    /// <param name="sFileName">檔名，自動加.xls</param>
    /// <param name="dt">DataTable</param>
    public static void ExportExcel(string sFileName, DataTable dt, Page page)
    {
        // Writes the .xls bytes into the given page's response as an attachment. Any ".xls" in the
        // name is removed and one is appended, so "report" and "report.xls" both give
        // "report.xls". Header encoding is set to big5 for the file name.
        MemoryStream memo = RenderDataTableToExcel(dt) as MemoryStream;
        page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
        page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.Replace(".xls", "") + ".xls\"");

        //MemoryStream利用Workbook的Write方法獲得資料流,並輸出
        page.Response.BinaryWrite(memo.ToArray());
        memo.Close();
        memo.Dispose();
    }
    /// <summary>
    /// 匯出為Excel檔案
    /// </summary>
    /// <param name="sFileName">檔名，自動加.xls</param>
    /// <param name="ds">DataSet</param>
    public static void ExportExcel(string sFileName, DataSet ds, Page page)
    {
        // DataSet variant, with one sheet per table and the same naming rule.
        MemoryStream memo = RenderDataSetToExcel(ds) as MemoryStream;
        page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
        page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.Replace(".xls", "") + ".xls\"");

        //MemoryStream利用Workbook的Write方法獲得資料流,並輸出
        page.Response.BinaryWrite(memo.ToArray());
        memo.Close();
        memo.Dispose();
    }

    /// <summary>
    /// 轉換XML by Word
    /// </summary>
    /// <param name="sFileName">檔名，自動加.doc</param>
    /// <param name="lstParam">參數，顯示於XML中的參數?ex:applydate</param>
    /// <param name="page">this</param>
    /// <param name="bpage">page</param>
    public static void ExportWord(string sFileName, Dictionary<string, string> lstParam, Page page, ProjBasePage bpage)
    {
        // Fills a Word-readable XML template and returns it as a .doc. It writes a copy with each
        // key replaced by its value, opens the copy in Word through interop and saves it as .doc.
        // It then reads the bytes, deletes both temporary files and writes the bytes as an
        // attachment.
        string sPath = "";
        // The timestamp, down to a ten-thousandth of a second, prefixes the temporary files so
        // separate calls write separate files.
        string sTimeStamp = DateTime.Now.ToString("yyyyMMddHHmmssffff");
        string sPathNew = "";
        string sPathDoc = "";

        //設置檔案路徑
        //路徑是指 輸入完整的XML路徑
        try
        {
            sPath = page.Request.PhysicalApplicationPath + @"\" + page.Request.Url.ToString().Split('/')[4] + @"\" + page.Request.Url.ToString().Split('/')[5] + @"\rpt\" + sFileName;

            sPathNew = page.Request.PhysicalApplicationPath + @"\" + page.Request.Url.ToString().Split('/')[4] + @"\" + page.Request.Url.ToString().Split('/')[5] + @"\rpt\" + sTimeStamp + @"_" + sFileName;

            sPathDoc = page.Request.PhysicalApplicationPath + @"\" + page.Request.Url.ToString().Split('/')[4] + @"\" + page.Request.Url.ToString().Split('/')[5] + @"\rpt\" + sTimeStamp + @"_" + sFileName.Replace(".xml", ".doc");
        }
        catch (Exception ex)
        {
            // When the URL has too few segments, the message is shown and the paths stay empty.
            // Opening the empty path then fails and lands in the second catch.
            bpage.ShowMsgbox(ex.Message);
        }
        //讀檔
        try
        {
            //建立XML檔案內容陣列
            string sXMLText = "";

            //讀取XML檔案內容寫入陣列
            System.IO.StreamReader SR = new System.IO.StreamReader(sPath);
            sXMLText = SR.ReadToEnd();

            //如果存在Dictionary的話
            if (lstParam != null)
            {
                // Plain text replacement in dictionary order. Every occurrence of a key anywhere
                // in the template is replaced, so one key that appears inside another key's text
                // can alter it.
                foreach (KeyValuePair<string, string> pair in lstParam)

                    //把XML標記置換為傳入值(Key XML標記  Value Value)
                    sXMLText = sXMLText.Replace(pair.Key, pair.Value.ToString());
            }

            //關檔
            SR.Close();

            //將新檔案的路徑輸入Writer Class要求會有該路徑檔案傳入內容
            object pathNew = sPathNew;

            //開啟Writer Class傳入新檔案的路徑檔名
            System.IO.StreamWriter f = new System.IO.StreamWriter(sPathNew);

            //將新檔案寫入XML內容
            f.Write(sXMLText);

            //關檔
            f.Close();


            //開啟WORD
            Microsoft.Office.Interop.Word._Application wordApp = new Microsoft.Office.Interop.Word.ApplicationClass();

            //將WORD屬性為不可見
            wordApp.Visible = false;

            //將WORD開啟後填入此內容
            object oMissing = System.Reflection.Missing.Value;

            //設置參數讓系統於開啟檔案不會跳出訊息
            object readOnly = false;

            //設置開啟的的WORD檔存在物件
            Microsoft.Office.Interop.Word._Document oDoc = wordApp.Documents.Open(ref pathNew, ref readOnly, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);

            //將XML檔案另存為
            //在據指定格式的新檔案
            object oPathDoc = sPathDoc;
            // wdFormatDocument makes SaveAs write the XML copy out as a binary .doc.
            object oFormatDoc = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatDocument;
            oDoc.SaveAs(ref oPathDoc, ref oFormatDoc, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);



            //關閉新產出的檔案
            oDoc.Close(ref oMissing, ref oMissing, ref oMissing);

            //釋出COM所有實體所佔用的記體
            //程式執行至此處、WORD檔尚未被釋出
            //其中的PROCESS的worker process會浮出
            //需強制釋出否則檔案會被鎖住無法刪除
            wordApp.Quit(ref oMissing, ref oMissing, ref oMissing);

            //釋出WORD所佔用的伺服器資源
            oDoc = null;

            //釋出WORD所佔用的伺服器資源
            wordApp = null;



            //讀取剛剛產出的word檔
            FileStream wordFile = new FileStream(sPathDoc, FileMode.Open);
            // The whole .doc is read into memory before the files are deleted.
            byte[] wordFileBuffer = new byte[wordFile.Length];
            wordFile.Read(wordFileBuffer, 0, Convert.ToInt32(wordFile.Length));
            int len = Convert.ToInt32(wordFile.Length);
            wordFile.Close();
            wordFile.Dispose();


            //刪除先前產生出的暫存XML、WORD檔案
            if (System.IO.File.Exists(sPathNew))
                System.IO.File.Delete(sPathNew);

            if (System.IO.File.Exists(sPathDoc))
                System.IO.File.Delete(sPathDoc);

            //回傳word檔

            //順序要弄好先送檔名和encoding格式才是真正送出去的
            //Encoding.UTF8會導致文字亂碼
            page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
            // The name is lowercased and its .xml or .doc ending is replaced by .doc: "Apply.XML"
            // gives "apply.doc".
            page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.ToLower().Replace(".xml", "").Replace(".doc", "") + ".doc\"");
            // An empty file is sent as a single space.
            if (len == 0)
                page.Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(" "));
            else
                page.Response.BinaryWrite(wordFileBuffer);
        }
        catch (Exception ex)
        {
            // Deletes whichever temporary files exist, then shows the message with backslashes
            // doubled.
            if (System.IO.File.Exists(sPathNew))
                System.IO.File.Delete(sPathNew);

            if (System.IO.File.Exists(sPathDoc))
                System.IO.File.Delete(sPathDoc);

            bpage.ShowMsgbox(ex.Message.Replace("\\", "\\\\"));
        }
    }

    /// <summary>
    /// 匯出為RPT檔
    /// </summary>
    /// <param name="sFileName">檔名</param>
    /// <param name="dt">DataTable</param>
    /// <param name="lstParam">參數</param>
    /// <param name="sOpenMode">開啟模式ex:attach是指另存等</param>
    /// <param name="page">this</param>
    /// <param name="bpage">page</param>
    public void ExportCrystalReport(string sFileName, string sExportFileName, DataTable dt, Dictionary<string, string> lstParam, string sOpenMode, Page page, ProjBasePage bpage)
    {
        // Loads an .rpt from the same rpt folder that ExportWord uses, binds dt and parameters,
        // exports to PDF and writes the bytes into a cleared response. sOpenMode decides the
        // Content-Disposition header and how errors are reported.
        string sPathData = "";

        try
        {
            // Path follows the ExportWord example: {app root}\{segment 4}\{segment
            // 5}\rpt\{sFileName}.
            sPathData = page.Request.PhysicalApplicationPath + @"\" + page.Request.Url.ToString().Split('/')[4] + @"\" + page.Request.Url.ToString().Split('/')[5] + @"\rpt\" + sFileName;
        }
        catch (Exception ex)
        {
            bpage.ShowMsgbox(ex.Message);
        }

        try
        {
            //設計好的CrystalReport RPT
            ReportDocument rpt = new ReportDocument();

            // 把RPT讀入記憶體
            rpt.Load(sPathData);

            if (dt != null)
            {
                //設定報表連線資訊
                rpt.SetDataSource(dt);
            }

            if (lstParam != null)
            {
                foreach (KeyValuePair<string, string> pair in lstParam)

                    //把RPT標記置換為傳入值(Key RPT標記  Value Value)
                    //使用時必須把RPT報表的標記名稱設定為Field 不設定PameterField抓不到資料)
                    rpt.SetParameterValue(pair.Key, pair.Value.ToString());
            }

            //設定傳出為Stream
            Stream streamData = rpt.ExportToStream(ExportFormatType.PortableDocFormat);

            // The buffer is sized from the exported stream's length and filled with a single Read.
            byte[] byteData = new byte[streamData.Length];

            //讀取PDF檔
            streamData.Read(byteData, 0, Convert.ToInt32(streamData.Length));

            int len = Convert.ToInt32(streamData.Length);

            streamData.Close();
            streamData.Dispose();

            page.Response.Clear();

            page.Response.ClearHeaders();

            // With Buffer true, output stays on the server until the end of the request. That lets
            // the Content-Disposition header below be added after BinaryWrite.
            page.Response.Buffer = true;

            //似乎不設定會有檔案別的問題
            page.Response.ContentType = "application/pdf";
            page.Response.HeaderEncoding = Encoding.GetEncoding("big5");

            //送出去PDF的長度
            page.Response.AddHeader("Content-Length", len.ToString());

            if (len == 0)
            {
                page.Response.BinaryWrite(Encoding.UTF8.GetBytes(" "));
            }
            else
            {
                page.Response.BinaryWrite(byteData);
            }

            // "attach" makes the browser download the PDF, while "blank" and "blockUI" ask it to
            // show the PDF inline. In every case ".pdf" is stripped from sExportFileName and
            // appended once. Any other mode sends no Content-Disposition header.
            switch (sOpenMode)
            {
                case "attach":
                    //檔名會自動的設定為Session.ID
                    //故最後格式為 Session.ID + .pdf = 61uvza55nas4jjel014ypi55.pdf
                    //所以將檔名置換為參數
                    page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sExportFileName.Replace(".pdf", "") + ".pdf\"");
                    break;
                case "blank":
                    //檔名會自動的設定為Session.ID
                    //故最後格式為 Session.ID + .pdf = 61uvza55nas4jjel014ypi55.pdf
                    //所以將檔名置換為參數
                    page.Response.AddHeader("Content-Disposition", "inline; filename=\"" + sExportFileName.Replace(".pdf", "") + ".pdf\"");
                    break;
                case "blockUI":
                    //檔名會自動的設定為Session.ID
                    //故最後格式為 Session.ID + .pdf = 61uvza55nas4jjel014ypi55.pdf
                    //所以將檔名置換為參數
                    page.Response.AddHeader("Content-Disposition", "inline; filename=\"" + sExportFileName.Replace(".pdf", "") + ".pdf\"");
                    break;
            }

        }
        catch (Exception ex)
        {
            // For "attach", the message is shown through newAlert and logged. For "blank" and
            // "blockUI", the response is replaced by a table showing the message and ended. Any
            // other mode reports nothing.
            if (sOpenMode == "attach")
            {
                //開檔案
                bpage.ShowMsgbox(ex.Message);
                bpage.WriteErrorLog(ex);
            }
            else if (sOpenMode == "blank" || sOpenMode == "blockUI")
            {
                bpage.WriteErrorLog(ex);
                page.Response.Clear();
                page.Response.Write("<table style='width:100%;height:100%;font-family: 微軟正黑體,Arial;font-size:16px;' ><tr><td style='text-align:center'>" + ex.Message + "</td></tr></table>");
                page.Response.End();
            }
        }
    }

    /// <summary>
    /// Only checks that sUrl contains "http" somewhere. Otherwise the user gets a message and
    /// nothing is written.
    /// </summary>
    public static void ExportUrlPdf(string sFileName, string sUrl, Page page, ProjBasePage bpage)
    {
        if (!sUrl.Contains("http"))
        {
            bpage.ShowMsgbox("網址請加http");
        }
        else
        {
            try
            {
                // The license from settings is added on every call, before the conversion.
                EO.Pdf.Runtime.AddLicense(ProjSettings.EOPdfLicense);
                PdfDocument doc = new PdfDocument();
                MemoryStream ms = new MemoryStream();
                // Output area starts at (0.5, 0.5) and spans 7.5 by 10 in EO.Pdf's page units. The
                // page size is not set here.
                EO.Pdf.HtmlToPdf.Options.OutputArea = new RectangleF(0.5f, 0.5f, 7.5f, 10f);
                EO.Pdf.HtmlToPdf.Options.NoCache = true;
                EO.Pdf.HtmlToPdf.Options.NoLink = true;
                EO.Pdf.HtmlToPdf.ConvertUrl(sUrl, doc);
                doc.Save(ms);
                byte[] cv = ms.ToArray();
                ms.Read(cv, 0, Convert.ToInt32(ms.Length));
                int len = Convert.ToInt32(ms.Length);
                ms.Close();
                ms.Dispose();
                page.Response.Clear();
                page.Response.ClearHeaders();
                page.Response.Buffer = true;
                // Sent as octet-stream with an attachment header, so the browser downloads the
                // file. Content-Length matches the byte count.
                page.Response.ContentType = "application/octet-stream";
                page.Response.HeaderEncoding = Encoding.GetEncoding("big5");
                page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.Replace(".pdf", "") + ".pdf\"");
                page.Response.AddHeader("Content-Length", len.ToString());

                if (len == 0)
                    page.Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(" "));
                else
                    page.Response.BinaryWrite(cv);
            }
            catch (Exception ex)
            {
                bpage.ShowMsgbox(ex.Message);
            }
        }
    }

    /// <summary>
    /// Gets the bytes from GetHtmlPdfContent and writes them as a download into the cleared
    /// response. Any failure, including those rethrown by GetHtmlPdfContent, is shown to the user
    /// and logged.
    /// </summary>
    public static void ExportHtmlPdf(string sFileName, string sText, ProjBasePage.docOrientation docOrien, float fMargin, Page page, ProjBasePage bpage)
    {
        try
        {
            byte[] cv = ProjBasePage.GetHtmlPdfContent(sText, docOrien, fMargin, page);
            int len = cv.Length;
            page.Response.Clear();
            page.Response.ClearHeaders();
            page.Response.Buffer = true;
            page.Response.ContentType = "application/octet-stream";
            page.Response.HeaderEncoding = Encoding.GetEncoding("big5");
            page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.Replace(".pdf", "") + ".pdf\"");
            page.Response.AddHeader("Content-Length", len.ToString());

            if (len == 0)
                page.Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(" "));
            else
                page.Response.BinaryWrite(cv);
        }
        catch (Exception ex)
        {
            bpage.ShowMsgbox(ex.Message);
            bpage.WriteErrorLog(ex);
        }
    }

    /// <summary>
    /// Converts an HTML fragment to an A4 PDF, with the shared stylesheets prepended. fMargin uses
    /// the same units as the A4 size, so margin m on width W leaves an output area W − 2m wide that
    /// starts at m.
    /// </summary>
    public static byte[] GetHtmlPdfContent(string sText, ProjBasePage.docOrientation docOrien, float fMargin, Page page)
    {
        try
        {
            EO.Pdf.Runtime.AddLicense(ProjSettings.EOPdfLicense);
            PdfDocument doc = new PdfDocument();
            MemoryStream ms = new MemoryStream();

            //A4 = 理論上是 210mm*297mm=21.0cm*29.7cm=8.25in*11.22in
            float artWidth = 0;
            float artHeight = 0;

            // Horizontal swaps the A4 width and height to give a landscape page.
            switch (docOrien)
            {
                case docOrientation.Vertical:
                    artWidth = PdfPageSizes.A4.Width;  //595.2
                    artHeight = PdfPageSizes.A4.Height;  //841.8
                    break;
                case docOrientation.Horizontal:
                    artHeight = PdfPageSizes.A4.Width;  //595.2
                    artWidth = PdfPageSizes.A4.Height;  //841.8
                    break;
            }

            HtmlToPdf.Options.PageSize = new SizeF(artWidth, artHeight);


            // The same margin is applied on all four sides of the page.
            HtmlToPdf.Options.OutputArea = new RectangleF(fMargin, fMargin, artWidth - fMargin * 2, artHeight - fMargin * 2);
            HtmlToPdf.Options.NoCache = true;
            HtmlToPdf.Options.NoLink = true;


            string sHeader = "";

            //只有清單表格時，這個設定字型、表格邊寬的高度、表格高度
            sHeader = sHeader + "<link type='text/css' rel='stylesheet' href='" + ProjSettings.ResoveURL("Common/Css/reset.css", page) + "' />";
            sHeader = sHeader + "<link type='text/css' rel='stylesheet' href='" + ProjSettings.ResoveURL("Common/Css/JQueryUI/" + ProjSettings.JQueryTheme + "/jquery-ui-1.8.4.custom.css", page) + "' />";
            sHeader = sHeader + "<link type='text/css' rel='stylesheet' href='" + ProjSettings.ResoveURL("Themes/" + ProjSettings.Theme + "/Css/JQueryUI.css", page) + "' />";
            sHeader = sHeader + "<link type='text/css' rel='stylesheet' href='" + ProjSettings.ResoveURL("Themes/" + ProjSettings.Theme + "/Css/Import.css", page) + "' />";
            // Callers pass markup with "@amp;", "@lt;" and "@gt;" in place of &, < and >. They are
            // restored just before conversion, after the stylesheet links are prepended.
            HtmlToPdf.ConvertHtml(sHeader + sText.Replace("@amp;", "&").Replace("@lt;", "<").Replace("@gt;", ">"), doc);

            doc.Save(ms);

            byte[] cv = ms.ToArray();

            ms.Read(cv, 0, Convert.ToInt32(ms.Length));

            int len = Convert.ToInt32(ms.Length);

            ms.Close();
            ms.Dispose();
            return cv;
        }
        catch
        {
            // Rethrows unchanged, keeping the original stack trace, for ExportHtmlPdf to report.
            throw;
        }
    }


    /// <summary>
    /// Chooses portrait (Vertical) or landscape (Horizontal) A4 in GetHtmlPdfContent.
    /// </summary>
    public enum docOrientation { Vertical, Horizontal }
    #endregion


}
