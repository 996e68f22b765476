/*
 * Checks end to end how the site behaves for a browser. Each test opens fresh Site instances to
 * get separate sessions. Database rows are seeded or removed through Site.Sql, and the test's own
 * grants and announcements are cleaned up in finally blocks, because every test shares one
 * database. Assertions match HTML fragments and redirect targets, then query statistics tables to
 * confirm what the server recorded.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

// Sign-in, pages, master page, sign-out and iframe, through the started site.
public class WebTests
{
    /// <summary>
    /// In these tests, grants for this page are written in SYS_PGMGRP under program id MAIN01.
    /// </summary>
    const string Program = "Modules/Main/Default.aspx";

    [Fact]
    public void SignInChecksThePassword()
    {
        // Starts every run with no SYS_USERATTACH row for demo.
        Site.Sql("delete from SYS_USERATTACH where UA_ID='demo'");
        Site s = new Site();
        Assert.True(s.SignIn("demo", "demo1234"));
        // A successful sign-in lands on the program page with first=true.
        Assert.EndsWith(Program + "?first=true", s.Location);
        string page = s.Get(s.Location);
        Assert.Contains("<p id=\"user\">示範使用者 (demo)</p>", page);
        // Signing in leaves a SYS_COUNT row keyed by today's date in yyyyMMdd form.
        Assert.NotNull(Site.Scalar("select COUNT_TODAYTOTAL from SYS_COUNT where COUNT_DATE=?", DateTime.Now.ToString("yyyyMMdd")));

        Site wrong = new Site();
        Assert.False(wrong.SignIn("demo", "nope"));
        Assert.Contains("newAlert('帳號或密碼錯誤')", wrong.Post("Modules/Main/Login.aspx", "txtid", "demo", "txtpwd", "nope"));
        Assert.Contains("newAlert('帳號或密碼錯誤')", wrong.Post("Modules/Main/Login.aspx", "txtid", "nobody", "txtpwd", "demo1234"));
        // An empty password gets its own alert, separate from the one for a wrong user/password
        // pair.
        Assert.Contains("newAlert('請輸入帳號及密碼')", wrong.Post("Modules/Main/Login.aspx", "txtid", "demo", "txtpwd", ""));
        // This session never signed in, so the gate sends it to sign-out with timeout=out.
        wrong.Get(Program);
        Assert.Contains("LogOut.aspx?timeout=out", wrong.Location);
    }

    [Fact]
    public void LoginGateAndLastUrl()
    {
        Site s = new Site();
        s.Get(Program);
        // Without a session the gate goes to LogOut, then LogOut goes on to Login, and timeout=out
        // is carried through both redirects.
        Assert.Equal(Site.Root + "Modules/Main/LogOut.aspx?timeout=out", s.Location);
        s.Get(s.Location);
        Assert.Equal(Site.Root + "Modules/Main/Login.aspx?timeout=out", s.Location);
        Assert.Contains("case 'out':", s.Get(s.Location));

        // lasturl is passed encrypted with Enc. Its timeout=auto is expected to come back as
        // timeout=out, while x=1 is kept.
        string last = Site.Enc(Site.Root + "Modules/Main/Login.aspx?x=1&timeout=auto");
        s.Get(Program + "?lasturl=" + last);
        Assert.Equal(Site.Root + "Modules/Main/Login.aspx?x=1&timeout=out", s.Location);

        Assert.True(s.SignIn("demo", "demo1234"));
        // Once signed in, lasturl is dropped from the redirect and the rest of the query, y=2, is
        // kept.
        s.Get(Program + "?y=2&lasturl=" + last);
        Assert.Equal(Site.Root + Program + "?y=2", s.Location);
    }

    [Fact]
    public void ProgramAuthorityAndTitle()
    {
        // staffuser is in group staff, which holds no grant for MAIN01 yet.
        Site.AddUser("staffuser", "staff");
        Site s = new Site();
        Assert.True(s.SignIn("staffuser", "pw"));
        string denied = s.Get(Program);
        Assert.Contains("l10n_Common.accessDeny", denied);
        Assert.DoesNotContain("id=\"program\"", denied);

        Site.Sql("insert into SYS_PGMGRP (PG_SYSTYPE, PG_PGMID, PG_GRPID) values ('admin','MAIN01','staff')");
        try
        {
            Site granted = new Site();
            Assert.True(granted.SignIn("staffuser", "pw"));
            string page = granted.Get(Program);
            // \r is removed so the title matches whatever line endings the server writes.
            Assert.Contains("<title>\n\t系統首頁\n</title>", page.Replace("\r", ""));
            Assert.Contains("<h1 id=\"program\">系統首頁</h1>", page);
        }
        finally
        {
            Site.Sql("delete from SYS_PGMGRP where PG_GRPID='staff'");
        }

        // A grant to a group of the user's counts while the group is in force (ROC dates).
        Site.Sql("delete from SYS_GRP where GRP_ID like 'TESTGRP%'");
        Site.Sql("delete from SYS_GRPUSER where GU_GRPID like 'TESTGRP%'");
        // Columns are positional. Both groups have the same start value; TESTGRPOPEN has an empty
        // end, while TESTGRPENDED has an end value.
        Site.Sql("insert into SYS_GRP values ('admin','TESTGRPOPEN',1,'1000101',''), ('admin','TESTGRPENDED',1,'1000101','1100101')");
        Site.Sql("insert into SYS_GRPUSER values ('admin','TESTGRPOPEN','staffuser'), ('admin','TESTGRPENDED','staffuser')");
        try
        {
            // Only the ended group holds a grant at first, so the page is denied. After the open
            // group's grant is added, a new session is let in.
            Site.Sql("insert into SYS_PGMGRP (PG_SYSTYPE, PG_PGMID, PG_GRPID) values ('admin','MAIN01','TESTGRPENDED')");
            Site ended = new Site();
            Assert.True(ended.SignIn("staffuser", "pw"));
            Assert.Contains("l10n_Common.accessDeny", ended.Get(Program));
            Site.Sql("insert into SYS_PGMGRP (PG_SYSTYPE, PG_PGMID, PG_GRPID) values ('admin','MAIN01','TESTGRPOPEN')");
            Site open = new Site();
            Assert.True(open.SignIn("staffuser", "pw"));
            Assert.Contains("<h1 id=\"program\">系統首頁</h1>", open.Get(Program));
        }
        finally
        {
            // Only the grants are removed here; the TESTGRP group rows stay until the deletes at
            // the start of the next run.
            Site.Sql("delete from SYS_PGMGRP where PG_GRPID like 'TESTGRP%'");
        }
    }

    [Fact]
    public void PageHeadScriptsStylesThemesAndCookies()
    {
        // Makes sure a smoothness folder exists in the served copy before the theme list and the
        // smoothness cookie are checked.
        Directory.CreateDirectory(Path.Combine(Site.Dir, "Css/JQueryUI/smoothness"));
        Site s = new Site();
        string head = s.Get("Modules/Main/Login.aspx");
        // With no cookies, the head uses the redmond theme and zh-TW.
        Assert.Contains("RegistScript(\"jqueryuicustom\",\"<script src='" + Site.Root + "Scripts/jquery.ui.custom.js'", head);
        Assert.Contains("href='" + Site.Root + "Css/JQueryUI/redmond/jquery-ui-official.custom.min.css'", head);
        Assert.Contains("'redmond':'redmond'", head);
        Assert.Contains("'smoothness':'smoothness'", head);
        Assert.Contains("project.l10n_Common={'accessDeny':", head);
        Assert.Contains("project.currentLang='zh-TW'", head);

        Uri root = new Uri(Site.Root);
        // The cookies get path /Proj_admin so the container sends them with every request to the
        // site.
        s.Cookies.Add(root, new Cookie("theme", "smoothness", "/Proj_admin"));
        s.Cookies.Add(root, new Cookie("lang", "en-US", "/Proj_admin"));
        head = s.Get("Modules/Main/Login.aspx");
        Assert.Contains("project.currentTheme='smoothness'", head);
        Assert.Contains("Css/JQueryUI/smoothness/jquery-ui-official.custom.min.css", head);
        Assert.Contains("project.currentLang='en-US'", head);

        // Unknown theme and language values fall back to redmond and zh-TW.
        s.Cookies.Add(root, new Cookie("theme", "nosuchtheme", "/Proj_admin"));
        s.Cookies.Add(root, new Cookie("lang", "xx-nowhere", "/Proj_admin"));
        head = s.Get("Modules/Main/Login.aspx");
        Assert.Contains("project.currentTheme='redmond'", head);
        Assert.Contains("project.currentLang='zh-TW'", head);
    }

    /// <summary>
    /// Builds one digit image per character, so "42" becomes 4.gif followed by 2.gif, in the same
    /// form the master page renders its counters.
    /// </summary>
    static string Digits(string n)
    {
        string html = "";
        foreach (char c in n) html += "<img src='" + Site.Root + "Themes/style1/Images/" + c + ".gif' height='15px'/>";
        return html;
    }

    [Fact]
    public void MasterCountersAnnouncementsAndVisitLog()
    {
        // Row 1 is live for two hours with a close time of 3 minutes, and row 2 has already
        // expired.
        Site.Sql("delete from SYS_COMMERCIAL");
        Site.Sql("insert into SYS_COMMERCIAL values ('admin', 1, 't', '公告一', localtimestamp - interval '1 hour', localtimestamp + interval '1 hour', 3)");
        Site.Sql("insert into SYS_COMMERCIAL values ('admin', 2, 't', '已過期', localtimestamp - interval '2 hour', localtimestamp - interval '1 hour', 0)");
        Site.AddUser("adminuser", "administrator");
        try
        {
            // Two sessions for the same user. Only b opens the page, so only b's visit should stay
            // open in SYS_LOG.
            Site a = new Site(), b = new Site();
            Assert.True(a.SignIn("demo", "demo1234"));
            Assert.True(b.SignIn("demo", "demo1234"));
            string page = b.Get(b.Location);
            // Today's counter is read after both sign-ins and compared with the digits b's page
            // shows.
            string today = Site.Scalar("select COUNT_TODAYTOTAL from SYS_COUNT where COUNT_SYSTYPE='admin' and COUNT_DATE=?", DateTime.Now.ToString("yyyyMMdd"));
            Assert.Contains("<span id=\"cntToday\">" + Digits(today) + "</span>", page);
            // The total shown is the largest COUNT_TOTAL across all rows.
            Assert.Contains("<span id=\"cntTotal\">" + Digits(Site.Scalar("select max(COUNT_TOTAL) from SYS_COUNT")) + "</span>", page);
            Assert.Contains("newCommercial(\"公告一\",3);", page);
            Assert.DoesNotContain("已過期", page);
            Assert.Contains("本站需搭配javascript的執行", page);
            Assert.Contains("<input type='hidden' id='hidTimeOutValue' value='20'>", page);
            Assert.Equal("1", Site.Scalar("select count(*) from SYS_LOG where LOG_USERID='demo' and LOG_END is null and LOG_VISITPAGENO='MAIN01'"));

            // Without first=true the page does not show the announcement.
            Assert.DoesNotContain("newCommercial", b.Get(Program));

            // An announcement without a close time closes after the default 5 minutes.
            Site.Sql("update SYS_COMMERCIAL set CM_CLOSEMINUTE=null where CM_SN=1");
            Assert.Contains("newCommercial(\"公告一\",5);", b.Get(Program + "?first=true"));

            Site.Sql("insert into SYS_COMMERCIAL values ('admin', 3, 't', '公告二', localtimestamp - interval '1 hour', localtimestamp + interval '1 hour', 99)");
            // With two live announcements, the page shows one alert with the titles joined by
            // <br/>, in place of newCommercial.
            Assert.Contains("newAlert('公告一<br/>公告二<br/>')", b.Get(Program + "?first=true"));

            Site admin = new Site();
            Assert.True(admin.SignIn("adminuser", "pw"));
            Site.Sql("insert into SYS_PGMGRP (PG_SYSTYPE, PG_PGMID, PG_GRPID) values ('admin','MAIN01','adminuser')");
            // A user in the administrator group is not shown the announcements on its first page.
            Assert.DoesNotContain("公告一", admin.Get(admin.Location));
        }
        finally
        {
            // Clears the announcements and this test's grant even when an assertion failed.
            Site.Sql("delete from SYS_COMMERCIAL");
            Site.Sql("delete from SYS_PGMGRP where PG_GRPID='adminuser'");
        }
    }

    [Fact]
    public void SignOutKeepsStatistics()
    {
        // Resets demo's visit counter so the value checked below counts this run only.
        Site.Sql("delete from SYS_COUNTUSER where CU_USERID='demo'");
        Site s = new Site();
        Assert.True(s.SignIn("demo", "demo1234"));
        s.Get(s.Location);
        // Two page views in a single signed-in session leave CU_VISIT at 1.
        s.Get(Program);
        s.Get("Modules/Main/LogOut.aspx");
        // Signing out yourself redirects with timeout=self, not timeout=out.
        Assert.Equal(Site.Root + "Modules/Main/Login.aspx?timeout=self", s.Location);
        Assert.Equal("1", Site.Scalar("select CU_VISIT from SYS_COUNTUSER where CU_USERID='demo'"));
        Assert.NotNull(Site.Scalar("select CP_VISIT from SYS_COUNTPAGE where CP_PAGENO='MAIN01' and CP_YM=?", DateTime.Now.ToString("yyyyMM")));
        // After sign-out, SYS_LOG holds no rows for demo.
        Assert.Equal("0", Site.Scalar("select count(*) from SYS_LOG where LOG_USERID='demo'"));
        // The session has ended, so the page gate again sends the browser to sign-out with
        // timeout=out.
        s.Get(Program);
        Assert.Contains("timeout=out", s.Location);
    }

    [Fact]
    public void UrlShownInAnIframe()
    {
        Site s = new Site();
        Assert.True(s.SignIn("demo", "demo1234"));
        // The target URL is escaped so its own & stays inside the url parameter. Trim removes the
        // newline the caller page prints after the result.
        string url = s.Call("iframe&url=" + Site.E("http://127.0.0.1:8080/x?a=1&b=2")).Trim();
        Assert.StartsWith(Site.Root + "Common/ShowInIframe.aspx?url=", url);
        // The frame's src shows the original URL again, with & written as &amp; in the HTML.
        Assert.Contains("<iframe id=\"frame\" src=\"http://127.0.0.1:8080/x?a=1&amp;b=2\"", s.Get(url));
    }
}
