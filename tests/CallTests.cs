/*
 * Drives a running copy of the site through its test caller page: each test seeds database rows
 * with Site.Sql, makes calls as a Site session, and checks the reply lines, the produced documents
 * and the rows left behind. The tests share one database, the mail folder and the error log, so
 * each first deletes the rows it is about to insert and checks its own rows by key or by a fresh
 * Guid. Target plays a remote system on loopback port 18091 for the proxy sign-in, and
 * GetFrom127002 sends a request from a second loopback address so that the site treats it as
 * remote.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The calls that the site's pages make, each through the caller page on the started site.
public class CallTests
{
    /// <summary>A target system on loopback that keeps its connections alive, as a web server does: its sign-in
    /// page carries the viewstate fields, and a post gets Reply.</summary>
    class Target : IDisposable
    {
        /// <summary>
        /// The listener is stopped in Dispose, and that makes GetContext throw and ends the serving
        /// thread.
        /// </summary>
        readonly HttpListener m_Listener = new HttpListener();
        public readonly string Url;
        /// <summary>
        /// Reply, Posted and PostedQuery are shared with the serving thread: the test sets Reply
        /// before a call and reads the other two after the call has returned.
        /// </summary>
        public string Reply = "";
        public string Posted = "";
        public string PostedQuery = "";

        public Target(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            // A background thread, so an open listener cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = m_Listener.GetContext(); } catch { return; }
                string text = "<form>\n<input type=\"hidden\" name=\"__VIEWSTATE\" id=\"__VIEWSTATE\" value=\"VS/1+2=\" />\n" +
                    "<input type=\"hidden\" name=\"__EVENTVALIDATION\" id=\"__EVENTVALIDATION\" value=\"EV9\" />\n</form>";
                // A GET gets the form with the two hidden fields. A POST stores its body and query
                // string and is answered with Reply.
                if (c.Request.HttpMethod == "POST")
                {
                    Posted = new StreamReader(c.Request.InputStream).ReadToEnd();
                    PostedQuery = c.Request.Url.Query;
                    text = Reply;
                }
                byte[] b = Encoding.UTF8.GetBytes(text);
                // The length is set so that the reply can end without closing a kept-alive
                // connection.
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        public void Dispose() { m_Listener.Close(); }
    }

    [Fact]
    public void ProxySignInPostsTheFormAndReadsTheReply()
    {
        // A demo profile with an encrypted ID number is needed, because the form fills @userRocId@
        // and @userRocIdLast4@ from it.
        Site.Sql("delete from SYS_USERATTACH where UA_ID='demo'");
        Site.Sql("delete from SYS_USERPROFILE where UPF_USERID='demo'");
        Site.Sql("insert into SYS_USERPROFILE (UPF_USERID, UPF_ROCID) values ('demo', ?)", Site.Enc("A123456789"));
        Site s = new Site();
        s.Call("login&id=demo");
        using (Target t = new Target(18091))
        {
            // The placeholders are filled from the signed-in user and from the GET of the target
            // page: @viewstate@ and @eventvalidation@ come from its hidden fields. The button of
            // type image posts btn.x=0 and btn.y=0.
            string form = "postdata&id=u1&pwd=" + Site.E("p&w") + "&TURL_URL=" + Site.E(t.Url + "login?u=@userId@") +
                "&TURL_IDCONTROL=uid&TURL_PWDCONTROL=pwd&TURL_ELEMENT1=__VIEWSTATE&TURL_VALUE1=@viewstate@" +
                "&TURL_ELEMENT2=__EVENTVALIDATION&TURL_VALUE2=@eventvalidation@&TURL_ELEMENT3=who&TURL_VALUE3=@userName@-@dept@" +
                "&TURL_ELEMENT4=rocid&TURL_VALUE4=@userRocId@&TURL_ELEMENT5=last&TURL_VALUE5=@userRocIdLast4@" +
                "&TURL_BTNCONTROL=btn&TURL_BTNTYPE=image&TURL_EXCEPTION=" + Site.E("帳號鎖定|系統維護");
            t.Reply = "歡迎";
            Assert.Equal(new[] { "True", "" }, s.Lines(form + "&TURL_DENY=" + Site.E("密碼錯誤")));
            // @userId@ in the URL becomes the signed-in "demo", not the posted account "u1".
            Assert.Equal("?u=demo", t.PostedQuery);
            Assert.Equal("uid=u1&pwd=p%26w&__VIEWSTATE=VS%2f1%2b2%3d&__EVENTVALIDATION=EV9&who=" +
                System.Web.HttpUtility.UrlEncode("示範使用者-D01") + "&rocid=A123456789&last=6789&btn.x=0&btn.y=0", t.Posted);

            t.Reply = "帳號鎖定：密碼錯誤";
            // The reply contains the deny text, so the result is False. The second line is the
            // exception phrase found in the reply, "帳號鎖定".
            Assert.Equal(new[] { "False", "帳號鎖定" }, s.Lines(form + "&TURL_DENY=" + Site.E("密碼錯誤")));

            t.Reply = "歡迎光臨";
            string plain = "postdata&id=u2&pwd=p&TURL_URL=" + Site.E(t.Url) + "&TURL_IDCONTROL=uid&TURL_BTNCONTROL=go&TURL_BTNVALUE=" + Site.E("登入 @userId@");
            // The success text "歡迎" is in the reply "歡迎光臨", so the result is True. The button
            // value's placeholder is filled before it is URL-encoded.
            Assert.Equal(new[] { "True", "" }, s.Lines(plain + "&TURL_SUCCESS=" + Site.E("歡迎")));
            Assert.Equal("uid=u2&go=%e7%99%bb%e5%85%a5+demo", t.Posted);
            Assert.Equal(new[] { "False", "" }, s.Lines(plain + "&TURL_SUCCESS=" + Site.E("成功")));
            // With no success text given, a reply that does not fail counts as success.
            Assert.Equal(new[] { "True", "" }, s.Lines(plain));
        }
        // Nothing listens on 18092, so the call fails with a non-empty message instead of
        // throwing.
        string[] down = s.Lines("postdata&id=u1&pwd=p&TURL_URL=" + Site.E("http://127.0.0.1:18092/login") + "&TURL_IDCONTROL=uid");
        Assert.Equal("False", down[0]);
        Assert.NotEqual("", down[1]);
    }

    static string State(string date) { return Site.Scalar("select REC_REPSTATE from OBS_RECORD where REC_ENTERDATE=?", date); }

    [Fact]
    public void RecordStageTransitionWithItsLog()
    {
        Site.Sql("delete from OBS_RECORD where REC_ENTERDATE like '1999%'");
        Site.Sql("delete from SYS_DEPT where DPT_DEPTCODE='D01'");
        Site.Sql("delete from SYS_DEPTCLASS where DC_VERIFIER='demo'");
        Site.Sql("insert into SYS_DEPT values ('D01', '國文科')");
        Site.Sql("insert into SYS_DEPTCLASS values ('demo', 'D01', 'C1', '一年一班')");
        // Two January records and one from February. The second January record has a verifier,
        // department and class that match nothing.
        Site.Sql("insert into OBS_RECORD (REC_ENTERDATE, REC_REPSTATE, REC_VERIFIER, REC_DEPTCODE, REC_CLASSCODE) values " +
            "('19990105','initial','demo','D01','C1'), ('19990120','initial','nobody','D09','C9'), ('19990201','initial','demo','D01','C1')");
        Site s = new Site();
        s.Call("login&id=demo");
        const string last = "select AT_ACTION || ' ' || AT_DETAIL || ' ' || AT_UPDUSER from OBS_AUTOTRANS order by AT_SN desc limit 1";

        // Type 14 with must=1 moves every 'initial' record of January to 'process', whatever its
        // verifier, and leaves February alone. The log line counts two records and lists each
        // one's ROC date (1999 - 1911 = 88) with user, department and class, which are empty for
        // the unmatched record.
        Assert.Equal("", s.Call("autotrans&type=14&ym=199901&must=1").Trim());
        Assert.Equal(new[] { "process", "process", "initial" }, new[] { State("19990105"), State("19990120"), State("19990201") });
        Assert.Equal("草稿轉成初稿2篇 088/01/05-示範使用者-國文科-一年一班@088/01/20--- demo", Site.Scalar(last));

        // Type 26 moves 'process' to 'finish' and stamps today's date as the finish date.
        Assert.Equal("", s.Call("autotrans&type=26&ym=199901&must=1").Trim());
        Assert.Equal("finish", State("19990105"));
        Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Site.Scalar("select REC_FINISHDATE from OBS_RECORD where REC_ENTERDATE='19990120'"));
        Assert.StartsWith("初稿轉成完稿2篇 ", Site.Scalar(last));

        string count = Site.Scalar("select count(*) from OBS_AUTOTRANS");
        // A month with no data answers with a message, and the log check shows that this message
        // is not written to the error log.
        Assert.Equal("無資料可轉換成初稿", s.Call("autotrans&type=14&ym=199903&must=1").Trim());
        Assert.Equal("無資料可轉換成完稿", s.Call("autotrans&type=26&ym=199903&must=1").Trim());
        Assert.DoesNotContain("無資料可轉換", Site.ErrorLogText());
        // Today has run already, so without bMustDo nothing moves.
        Assert.Equal("", s.Call("autotrans&type=14&ym=199902&must=0").Trim());
        Assert.Equal("initial", State("19990201"));
        // Neither the no-data calls nor the call that did nothing added a log row.
        Assert.Equal(count, Site.Scalar("select count(*) from OBS_AUTOTRANS"));
    }

    /// <summary>
    /// Looks for the mail file whose Subject header matches. It returns null when there is none,
    /// and the assertions that follow then fail.
    /// </summary>
    static string Received(string subject)
    {
        foreach (string f in Directory.GetFiles("/tmp/proj-run/mail/new"))
        {
            string m = File.ReadAllText(f);
            if (m.Contains("Subject: " + subject)) return m;
        }
        return null;
    }

    [Fact]
    public void MailIsSentAndValidated()
    {
        Site s = new Site();
        string subject = "mail-" + Guid.NewGuid().ToString("N");
        // The content arrives HTML-escaped and is sent unescaped. The recipient's display name is
        // sent Q-encoded, and the sender is system@localhost.
        Assert.Equal("發送成功", s.Call("mail&to=a@example.com&subject=" + subject + "&content=" + Site.E("&lt;b&gt;bold&lt;/b&gt;")).Trim());
        string m = Received(subject);
        Assert.Contains("To: \"=?utf-8?Q?=E6=94=B6=E4=BB=B6=E4=BA=BA?=\" <a@example.com>", m);
        Assert.Contains("<system@localhost>", m);
        Assert.Contains("<b>bold</b>", m);

        // Repeated "to" parameters all become recipients, and the attachment's name and encoded
        // body appear in the message.
        Assert.Equal("發送成功", s.Call("mail&to=a@example.com&to=b@example.com&subject=" + subject + "att&content=c&att=a.txt&attbody=hello").Trim());
        m = Received(subject + "att");
        Assert.Contains("b@example.com", m);
        Assert.Contains("name=a.txt", m);
        Assert.Contains("aGVsbG8=", m);

        // Every check runs and the messages are joined with <br/>: an empty recipient, a malformed
        // address, an empty subject and empty content.
        Assert.Equal("發送信件<收件人>不得為空<br/>發送信件<信箱>(bad@)格式不正確<br/>發送信件<主旨>不得為空<br/>發送信件<內容>不得為空",
            s.Call("mail&to=&to=bad@&subject=&content=").Trim());
        Assert.Equal("發送信件<收件人>不得為空", s.Call("mail&subject=s&content=c&att=a.txt").Trim());
    }

    [Fact]
    public void FileUsageIsRecounted()
    {
        Site.Sql("drop table if exists TST_DOC");
        Site.Sql("create table TST_DOC (DOC_FILES varchar(100))");
        // The rows list file numbers separated by commas. 9003 appears twice, while the empty and
        // the null rows list none.
        Site.Sql("insert into TST_DOC values ('9003,9005'), ('9003'), (''), (null)");
        Site.Sql("delete from SYS_FILE where FILE_SN between 9000 and 9999");
        Site.Sql("insert into SYS_FILE values (9003,'N'), (9005,'N'), (9007,'Y')");
        Site s = new Site();
        const string usage = "select string_agg(FU_SN || ':' || FU_COUNT || ':' || FU_DSNKIND, ',' order by FU_SN) from SYS_FILEUSING where FU_TABLE='TST_DOC'";
        const string flags = "select string_agg(FILE_USING, '' order by FILE_SN) from SYS_FILE where FILE_SN between 9000 and 9999";

        // 9003 is counted twice and 9005 once. Each file's using flag is set from the new count,
        // so 9007, flagged 'Y' but unused, becomes 'N'.
        Assert.Equal("success", s.Call("fileusage&table=TST_DOC&column=DOC_FILES").Trim());
        Assert.Equal("9003:2:ProjSystem,9005:1:ProjSystem", Site.Scalar(usage));
        Assert.Equal("YYN", Site.Scalar(flags));

        Site.Sql("insert into TST_DOC values ('x')");
        // An entry that is not a number stops the recount with the parse error text, and the usage
        // rows from before are kept.
        Assert.Equal("Input string was not in a correct format.", s.Call("fileusage&table=TST_DOC&column=DOC_FILES").Trim());
        Assert.Equal("9003:2:ProjSystem,9005:1:ProjSystem", Site.Scalar(usage));
        // A table that can't be read is an error too, and the usage stays.
        Site.Sql("alter table TST_DOC rename to TST_GONE");
        // PostgreSQL folds the unquoted table name, so the error names tst_doc in lower case.
        Assert.Contains("tst_doc", s.Call("fileusage&table=TST_DOC&column=DOC_FILES"));
        Site.Sql("alter table TST_GONE rename to TST_DOC");
        Assert.Equal("9003:2:ProjSystem,9005:1:ProjSystem", Site.Scalar(usage));
        Assert.Equal("YYN", Site.Scalar(flags));

        Site.Sql("update TST_DOC set DOC_FILES=null");
        // When no row lists a file, the usage rows are removed and every flag goes to 'N'.
        Assert.Equal("success", s.Call("fileusage&table=TST_DOC&column=DOC_FILES").Trim());
        Assert.Equal("", Site.Scalar(usage));
        Assert.Equal("NNN", Site.Scalar(flags));
    }

    /// <summary>
    /// The connection string that the system kinds are expected to read from the site's
    /// configuration.
    /// </summary>
    const string WebConfigConn = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=proj;Uid=proj;Pwd=proj";

    [Fact]
    public void ConnectionsAndSettings()
    {
        Site.Sql("delete from SYS_CONN");
        Site.Sql("insert into SYS_CONN (CONN_DSNNAME, CONN_DSN) values ('DSN1', 'Driver=X;Server=s')");
        Site.Sql("insert into SYS_CONN values ('COLS', 's1', 'd1', 'u1', 'p1', '', 'Y', 'ignored')");
        Site.Sql("insert into SYS_CONN (CONN_DSNNAME, CONN_DSN, CONN_PROVIDER) values ('OTHER', 'Data Source=~/db.mdb', 'System.Data.OleDb')");
        Site s = new Site();
        // A row with only CONN_DSN is returned as it stands. A row with server, database, user and
        // password columns gets a connection string built for the kind asked, ending in "|||Y"
        // from the row's column.
        Assert.Equal(new[] { "Driver=X;Server=s", "System.Data.Odbc" }, s.Lines("conn&kind=odbc&name=DSN1"));
        Assert.Equal(new[] { "Driver={SQL Server};Server=s1;Database=d1;Uid=u1;Pwd=p1|||Y", "System.Data.Odbc" }, s.Lines("conn&kind=odbc&name=COLS"));
        Assert.Equal(new[] { "Data Source=s1;Initial Catalog=d1;User ID=u1;Password=p1|||Y", "System.Data.SqlClient" }, s.Lines("conn&kind=sql&name=COLS"));
        // With kind other, '~' in the stored string is replaced by the path that is passed.
        Assert.Equal(new[] { "Data Source=/srv/db.mdb", "System.Data.OleDb" }, s.Lines("conn&kind=other&name=OTHER&path=/srv"));
        // An unknown name gives an empty string, but the provider for the kind is still returned.
        Assert.Equal(new[] { "", "System.Data.Odbc" }, s.Lines("conn&kind=odbc&name=NONE"));
        Assert.Equal(new[] { WebConfigConn, "System.Data.Odbc" }, s.Lines("conn&kind=odbcsys"));
        Assert.Equal(new[] { "Data Source=127.0.0.1;Initial Catalog=proj;User ID=proj;Password=proj", "System.Data.SqlClient" }, s.Lines("conn&kind=sqlsys"));
        Assert.Equal(new[] { WebConfigConn, "" }, s.Lines("conn&kind=othersys&path=/srv"));

        Site.Sql("delete from SYS_INI");
        Site.Sql("insert into SYS_INI values ('admin', 'Style2', 'Smoothness', '~/a.aspx', '~/b.aspx', '~/c.aspx', '30', 'err', '學校', 'School', 'addr1', 'tel1', 'addr2', 'tel2', 'n')");
        Site.Sql("insert into SYS_INI (INI_SYSTYPE, INI_THEME) values ('other', 'x')");
        // The rows are deleted in finally, so the second reload and any later test see the
        // defaults.
        try
        {
            Assert.Equal(new[] { "style2", "smoothness", "~/a.aspx", "~/b.aspx", "~/c.aspx", "30", "err", "False", "學校", "School",
                "addr1", "tel1", "addr2", "tel2", "校務紀錄系統", "x", "校務紀錄系統", "Proj", "admin", "True", "~/Data/Filemanager/" },
                s.Lines("settings&reload=1"));
        }
        finally
        {
            Site.Sql("delete from SYS_INI");
        }
        // With no SYS_INI rows, every setting falls back to its default, such as style1, redmond,
        // a timeout of 20 and the default error text.
        Assert.Equal(new[] { "style1", "redmond", "~/Modules/Main/Login.aspx", "~/Modules/Main/LogOut.aspx", "~/Modules/Main/Error.aspx",
            "20", "執行錯誤：<br/><br/>@<br/><br/>請聯絡系統開發者", "True", "", "", "", "", "", "", "校務紀錄系統", "x", "校務紀錄系統",
            "Proj", "admin", "True", "~/Data/Filemanager/" }, s.Lines("settings&reload=1"));
    }

    [Fact]
    public void WordLists()
    {
        Site.Sql("delete from SYS_WORD where WD_TYPE='GENDER'");
        Site.Sql("insert into SYS_WORD values ('GENDER', '1', '男', 2), ('GENDER', '0', '女', 1)");
        Site s = new Site();
        // The first line is the description of the code asked for, followed by every
        // code=description pair in the order of the sort column, so 女 (sort 1) comes first.
        Assert.Equal(new[] { "男", "0=女", "1=男" }, s.Lines("word&prefix=SYS&type=GENDER&code=1"));
        Assert.Equal(new[] { "", "0=女", "1=男" }, s.Lines("word&prefix=SYS&type=GENDER&code=9"));
        // A prefix holding SQL, or naming a table that does not exist, gives one empty line and no
        // list.
        Assert.Equal(new[] { "" }, s.Lines("word&prefix=" + Site.E("SYS_WORD where 1=1;--") + "&type=GENDER&code=1"));
        Assert.Equal(new[] { "" }, s.Lines("word&prefix=NOPE&type=GENDER&code=1"));
    }

    [Fact]
    public void MessageObjectsAndUrls()
    {
        Site s = new Site();
        // With no type the message kind is error. A relative URL is resolved under the site root.
        Assert.Equal(new[] { "{\"type\": \"error\",\"key\": \"k\",\"msg\": \"m\"}", Site.Root + "Modules/a.aspx", Site.Root + "Modules/a.aspx" },
            s.Lines("msg&key=k&msg=m&url=Modules/a.aspx"));
        Assert.Equal("https://x.example/a", s.Lines("msg&url=" + Site.E("https://x.example/a"))[1]);
        Assert.Equal("", s.Lines("msg&url=abcd")[1]);
    }

    /// <summary>A GET from another loopback address, which the site takes for a request that is not local.</summary>
    static void GetFrom127002(string pathAndQuery)
    {
        using (TcpClient c = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
        {
            c.Connect("127.0.0.1", 8080);
            NetworkStream ns = c.GetStream();
            byte[] req = Encoding.ASCII.GetBytes("GET /Proj_admin/" + pathAndQuery + " HTTP/1.0\r\nHost: 127.0.0.1:8080\r\n\r\n");
            ns.Write(req, 0, req.Length);
            new StreamReader(ns).ReadToEnd();
        }
    }

    [Fact]
    public void ErrorLogFileAndTable()
    {
        Site s = new Site();
        string local = "error-" + Guid.NewGuid().ToString("N");
        s.Call("error&msg=" + local);
        // A local request is written only to the log file, not to SYS_ERRORLOG.
        Assert.Contains("例外資訊：" + Environment.NewLine + local, Site.ErrorLogText());
        Assert.Equal("0", Site.Scalar("select count(*) from SYS_ERRORLOG where EL_EXCEPTION=?", local));

        string remote = "error-" + Guid.NewGuid().ToString("N");
        GetFrom127002("Tests/Calls/Calls.aspx?op=error&msg=" + remote);
        Assert.Contains(remote, Site.ErrorLogText());
        // The remote request adds a table row whose date is the Gregorian year minus 1911 followed
        // by MMdd.
        Assert.Equal("admin|127.0.0.2|admin|" + (DateTime.Now.Year - 1911) + DateTime.Now.ToString("MMdd"),
            Site.Scalar("select EL_SYSTYPE || '|' || EL_IP || '|' || EL_UPDUSER || '|' || EL_DATE from SYS_ERRORLOG where EL_EXCEPTION=?", remote));
        // The new row must have the largest serial number.
        Assert.Equal(Site.Scalar("select max(EL_SN) from SYS_ERRORLOG"), Site.Scalar("select EL_SN from SYS_ERRORLOG where EL_EXCEPTION=?", remote));
    }

    [Fact]
    public void PageHelpers()
    {
        Site s = new Site();
        s.Call("login&id=demo");
        string aes = Site.Enc("a b+c");
        // The page is fetched with grp=demo and minutes=3, and the lines are fetched separately
        // with grp=nobody and minutes=9, which is why the page and the lines differ in group and
        // timing.
        string page = s.Get(Site.Calls + "helpers&plain=a+b%2Bc&n=41&aes=" + aes + "&text=" + Site.E("hello 世界") + "&grp=demo&minutes=3");
        string[] lines = s.Lines("helpers&plain=a+b%2Bc&n=41&aes=" + aes + "&text=" + Site.E("hello 世界") + "&grp=nobody&minutes=9");
        // "a+b%2Bc" decodes to "a b+c", n 41 comes back as 42, and the AES value decrypts to the
        // same text.
        Assert.Equal(new[] { "a b+c", "42", "a b+c", "none", Site.Enc("hello 世界"), "hello 世界", "2", Site.Root + "Modules/Main/Default.aspx", "False" }, lines.Take(9));
        Assert.Equal("'nobody',''", lines[9]);
        Assert.Equal(new[] { "False", "False", "False", Site.Root + "Themes/style1" }, lines.Skip(10).Take(4));
        Assert.Contains("newAlert('它\\'s \\\"quoted\\\"');return false;", page);
        Assert.Contains("newCommercial(\"公告\",3);", page);
        Assert.Contains("showBlockUI()", page);
        Assert.Contains("closeBlockUI()", page);
        Assert.Contains("var win = window.open('Modules/Main/Default.aspx', '_self');", page);
        Assert.Contains("parent.frameMain.location.replace(parent.frameMain.location.href)", page);
        Assert.Contains("setControl();", page);
        // 1200000 milliseconds is 20 minutes.
        Assert.Contains("setDefaultTimeOut(1200000);", page);
        Assert.Contains("alert(\"sys_userinfo：UserInfo(", page);
        Assert.Contains("var started=1;", page);
        Assert.Contains("<pre id=\"out\">a b+c\n42\na b+c\nnone\n", page);
        Assert.Contains("\nTrue\n'demo','manager'", page.Replace("&#39;", "'"));
        Assert.Contains("\nTrue\nFalse\nFalse\n", page);
    }

    [Fact]
    public void ExcelToTheResponse()
    {
        Site s = new Site();
        s.Get(Site.Calls + "excel&name=" + Site.E("名單"));
        string disposition = s.Disposition;
        // The file name is sent in Big5 bytes, while HttpClient reads headers as Latin-1 (28591).
        // Turning the text back into bytes and decoding them as Big5 recovers the name.
        Assert.Equal("attachment; filename=\"名單.xls\"", Encoding.GetEncoding("big5").GetString(Encoding.GetEncoding(28591).GetBytes(disposition)));
        // The sheet is named after the name parameter.
        System.Data.DataTable dt = ProjBasePage.RenderDataTableFromExcel(s.Last.Content.ReadAsStreamAsync().Result, "名單", 0);
        Assert.Equal("姓名", dt.Columns[0].ColumnName);
        Assert.Equal("王小明", dt.Rows[0][0]);
    }

    [Fact]
    public void WordFromAnXmlTemplate()
    {
        Site s = new Site();
        // Each p_ parameter fills its placeholder in the XML template.
        string doc = s.Get(Site.Calls + "worddoc&file=letter.xml&p_applydate=2026/12/14&p_applicant=" + Site.E("王小明"));
        Assert.Contains("<w:t>申請日期：2026/12/14，申請人：王小明</w:t>", doc);
        Assert.EndsWith("</w:document>\n", doc);
        Assert.Equal("attachment; filename=\"letter.doc\"", s.Disposition);
        // Only the two templates may be in the folder, so a generated document must not be left
        // behind there.
        Assert.Equal(new[] { "letter.xml", "report.rpt" }, Directory.GetFiles(Path.Combine(Site.Dir, "Tests/Calls/rpt")).Select(Path.GetFileName).OrderBy(f => f));

        // A missing template gives an alert naming the file instead of a document.
        string missing = s.Get(Site.Calls + "worddoc&file=missing.xml");
        Assert.Contains("missing.xml", missing);
        Assert.Contains("newAlert(", missing);
    }

    [Fact]
    public void CrystalReportExport()
    {
        Site s = new Site();
        string pdf = s.Get(Site.Calls + "crystal&file=report.rpt&name=Scores&mode=attach&p_title=T1");
        Assert.Equal("application/pdf", s.Last.Content.Headers.ContentType.MediaType);
        Assert.Equal("attachment; filename=\"Scores.pdf\"", s.Disposition);
        Assert.StartsWith("%PDF-1.4", pdf);
        // The stub engine's PDF lists the report name, each parameter as name=value, and each row.
        Assert.Contains("(report) ' (title=T1) ' (Row1) '", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
        // A name that already ends in .pdf is not given a second extension. The modes blank and
        // blockUI give an inline disposition.
        s.Get(Site.Calls + "crystal&file=report.rpt&name=Scores.pdf&mode=blank");
        Assert.Equal("inline; filename=\"Scores.pdf\"", s.Disposition);
        s.Get(Site.Calls + "crystal&file=report.rpt&name=Scores&mode=blockUI");
        Assert.Equal("inline; filename=\"Scores.pdf\"", s.Disposition);

        // A missing report ends in an alert with mode attach, a full-size table holding the
        // message with mode blank, and an error log entry.
        string attach = s.Get(Site.Calls + "crystal&file=missing.rpt&name=x&mode=attach");
        Assert.Contains("newAlert('Load report failed:", attach);
        string blank = s.Get(Site.Calls + "crystal&file=missing.rpt&name=x&mode=blank");
        Assert.StartsWith("<table style='width:100%;height:100%;", blank);
        Assert.Contains("missing.rpt</td></tr></table>", blank);
        Assert.Contains("missing.rpt", Site.ErrorLogText());
    }

    [Fact]
    public void PdfEndsBehindTheLicenceCheck()
    {
        Site s = new Site();
        // A URL without http is refused before any conversion. A proper URL gets as far as the PDF
        // library's licence check.
        Assert.Contains("newAlert('網址請加http')", s.Get(Site.Calls + "urlpdf&name=a&url=www.example.com"));
        Assert.Contains("newAlert('EO.Pdf: the license key is not valid.')", s.Get(Site.Calls + "urlpdf&name=a&url=" + Site.E(Site.Root)));
        Assert.Contains("newAlert(", s.Get(Site.Calls + "htmlpdf&name=a"));
    }

    [Fact]
    public void UserAccounts()
    {
        Site.Sql("delete from SYS_USERATTACH");
        Site.Sql("delete from SYS_USERBASE where UB_USERID like 'Z6789%' or UB_USERID in ('att1')");
        Site.Sql("delete from SYS_USERPROFILE where UPF_USERID like 'Z6789%' or UPF_USERID='demo'");
        Site.Sql("insert into SYS_USERPROFILE (UPF_USERID, UPF_ROCID, UPF_EMAIL1) values ('demo', ?, 'demo@example.com')", Site.Enc("A123456789"));
        Site.Sql("insert into SYS_USERATTACH values ('admin', 'demo', 'att1'), ('staff', 'demo', 'att1')");
        Site.AddUser("att1", "t");
        try
        {
            // The attach rows are cleared in finally because the other tests expect the demo user
            // to have none.
            Attached();
        }
        finally
        {
            Site.Sql("delete from SYS_USERATTACH");
        }
    }

    static void Attached()
    {
        Site s = new Site();
        // Before any sign-in the user line has empty fields and False.
        Assert.Equal(new[] { "|||||False" }, s.Lines("user").Take(1));
        // With an attach ID the shown user is the attached one.
        Assert.Equal("manager|att1|admin,staff", s.Call("login&id=demo").Trim());
        Assert.Equal("admin,staff", Site.Scalar("select string_agg(UA_SYSTYPE, ',' order by UA_SYSTYPE) from SYS_USERATTACH where UA_ID='demo'"));
        Assert.Equal(new[] { "demo|示範使用者|manager|att1|使用者att1|True", "demo@example.com", "", "att1", "A123456789", "g2" },
            s.Lines("user&id=demo&attr=UPF_EMAIL1&dept=NONE&kind=admin"));
        Assert.Equal("", s.Lines("user&id=nobody&attr=UB_NAME")[1]);
        // An ID with no account signs no one in.
        Site other = new Site();
        // An ID with no account gives empty group, attach and types.
        Assert.Equal("||", other.Call("login&id=nobody").Trim());
        Assert.Equal("|||||False", other.Lines("user")[0]);
        // With no stored type, every type from grants and attach rows is kept, each with its group.
        Site.Sql("insert into SYS_USERBASE (UB_USERID, UB_NAME, UB_SYSTYPE, UB_GROUP) values ('Z67890', 'n', '', '')");
        Site.Sql("insert into SYS_PGMGRP (PG_SYSTYPE, PG_PGMID, PG_GRPID) values ('admin', 'MAIN01', 'Z67890'), ('staff', 'MAIN01', 'Z67890')");
        Site.Sql("insert into SYS_USERATTACH values ('teach', 'Z67890', 'att1')");
        string[] login = other.Call("login&id=Z67890").Trim().Split('|');
        // The grants are removed right after sign-in so that other tests do not see them.
        Site.Sql("delete from SYS_PGMGRP where PG_GRPID='Z67890'");
        Assert.Equal(new[] { "admin", "staff", "teach" }, login[2].Split(',').OrderBy(t => t));
        Assert.Equal("", login[0]);

        // The new account's ID is built from the ID number, and the p_@ parameters set the named
        // columns. The reply gives the new ID and the ID in use.
        Assert.Equal(new[] { "Z678901", "Z678901" }, s.Lines("newid&rocid=Z223456789&p_@UB_NAME=" + Site.E("新人") + "&p_@UPF_BIRTH=0800101"));
        Assert.Equal("新人|staff|0|0800101|demo", Site.Scalar("select UB_NAME || '|' || UB_SYSTYPE || '|' || UPF_GENDER || '|' || UPF_BIRTH || '|' || UB_UPDUSER from SYS_USERBASE join SYS_USERPROFILE on UPF_USERID=UB_USERID where UB_USERID='Z678901'"));
        // The password is the encrypted ID number.
        Assert.Equal(Site.Enc("Z223456789"), Site.Scalar("select UB_PWD from SYS_USERBASE where UB_USERID='Z678901'"));
        // The first account has no dates, so it is not active and a second one is made.
        Assert.Equal(new[] { "Z678902", "Z678902" }, s.Lines("newid&rocid=Z223456789"));
        // An active account of the same ID number is found again.
        Site.Sql("update SYS_USERBASE set UB_STARTDATE='0010101', UB_ENDDATE='9991231' where UB_USERID='Z678902'");
        Assert.Equal(new[] { "Z678903", "Z678902" }, s.Lines("newid&rocid=Z223456789"));
        // A passistant account wins and takes the given dates.
        Site.Sql("update SYS_USERBASE set UB_BASETYPE='passistant' where UB_USERID='Z678901'");
        Assert.Equal("Z678901", s.Lines("newid&rocid=Z223456789&p_@UB_STARTDATE=1150101&p_@UB_ENDDATE=1151231")[1]);
        Assert.Equal("1150101-1151231", Site.Scalar("select UB_STARTDATE || '-' || UB_ENDDATE from SYS_USERBASE where UB_USERID='Z678901'"));

        s.Call("closeid&id=Z678902");
        // Closing an account sets its end date to yesterday in ROC form.
        Assert.Equal(BaseClass.Date.GetAddDays(BaseClass.Date.GetCurrentRocDate(), -1), Site.Scalar("select UB_ENDDATE from SYS_USERBASE where UB_USERID='Z678902'"));
    }

    static string Grants(string user)
    {
        // The IDs are sorted and joined with commas, and coalesce gives an empty string when there
        // are no grants.
        return Site.Scalar("select coalesce(string_agg(PG_PGMID, ',' order by PG_PGMID), '') from SYS_PGMGRP where PG_GRPID=?", user);
    }

    [Fact]
    public void GrantsAndRevokesWithParents()
    {
        Site.Sql("delete from SYS_PGM where PGM_ID in ('ROOT','MENU1','P1','P2')");
        Site.Sql("delete from SYS_PGMGRP where PG_GRPID='u17'");
        Site.Sql("insert into SYS_PGM values ('admin','ROOT','根','',''), ('admin','MENU1','選單','','ROOT'), ('admin','P1','程式一','P1.aspx','MENU1'), ('admin','P2','程式二','P2.aspx','MENU1')");
        Site s = new Site();
        s.Call("login&id=demo");
        // Granting P1 also grants its parents MENU1 and ROOT, and records the signed-in user as
        // the updater.
        s.Call("grant&id=u17&pgms=P1");
        Assert.Equal("MENU1,P1,ROOT", Grants("u17"));
        Assert.Equal("demo", Site.Scalar("select min(PG_UPDUSER) from SYS_PGMGRP where PG_GRPID='u17'"));
        // The unknown NOPE is skipped, and an empty list changes nothing.
        s.Call("grant&id=u17&pgms=P2,NOPE");
        Assert.Equal("MENU1,P1,P2,ROOT", Grants("u17"));
        s.Call("grant&id=u17&pgms=");
        Assert.Equal("MENU1,P1,P2,ROOT", Grants("u17"));
        // MENU1 and ROOT stay while P2 still sits under them. Revoking P2, the last child, removes
        // them too.
        s.Call("revoke&id=u17&pgms=P1");
        Assert.Equal("MENU1,P2,ROOT", Grants("u17"));
        s.Call("revoke&id=u17&pgms=P2");
        Assert.Equal("", Grants("u17"));
    }

    [Fact]
    public void UsageStatistics()
    {
        Site.Sql("delete from SYS_LOG where LOG_USERID in ('u18','u19')");
        Site.Sql("delete from SYS_COUNTUSER where CU_USERID in ('u18','u19')");
        // u18's rows started 30, 50 and 45 minutes ago, and only the one from 50 minutes ago has
        // an end. u19 started 5 minutes ago.
        Site.Sql("insert into SYS_LOG values ('admin','u18','P1',localtimestamp - interval '30 minutes',null,'1.2.3.4'), " +
            "('admin','u18','P2',localtimestamp - interval '50 minutes',localtimestamp - interval '40 minutes','1.2.3.4'), " +
            "('admin','u18','P3',localtimestamp - interval '45 minutes',null,'1.2.3.4'), " +
            "('admin','u19','P1',localtimestamp - interval '5 minutes',null,'1.2.3.4')");
        string today = DateTime.Now.ToString("yyyyMMdd"), ym = DateTime.Now.ToString("yyyyMM");
        Site.Sql("delete from SYS_COUNTPAGE where CP_PAGENO in ('P1','P2')");
        // There may be no SYS_COUNT row for today yet, and then 0 is the base.
        string before = Site.Scalar("select COUNT_TODAYTOTAL from SYS_COUNT where COUNT_DATE=?", today) ?? "0";
        Site s = new Site();

        s.Call("writelog");
        // u18 timed out twice (20 minutes): closed at start + 20, counted once, and its log rows removed.
        Assert.Equal("1|3|40", Site.Scalar("select CU_VISIT || '|' || CU_PAGE || '|' || CU_VISITTIME from SYS_COUNTUSER where CU_USERID='u18'"));
        Assert.Equal("0", Site.Scalar("select count(*) from SYS_LOG where LOG_USERID='u18'"));
        // u19's row is only 5 minutes old, so it has not timed out and is kept.
        Assert.Equal("1", Site.Scalar("select count(*) from SYS_LOG where LOG_USERID='u19'"));
        // u18's closed session adds one to today's total.
        Assert.Equal((int.Parse(before) + 1).ToString(), Site.Scalar("select COUNT_TODAYTOTAL from SYS_COUNT where COUNT_DATE=?", today));

        s.Call("stats&id=u19&type=logout");
        Assert.Equal("1|1|5", Site.Scalar("select CU_VISIT || '|' || CU_PAGE || '|' || CU_VISITTIME from SYS_COUNTUSER where CU_USERID='u19'"));
        // P1 counts u18 and u19, and P2 counts u18 alone.
        Assert.Equal("P1:2,P2:1", Site.Scalar("select string_agg(CP_PAGENO || ':' || CP_VISIT, ',' order by CP_PAGENO) from SYS_COUNTPAGE where CP_YM=? and CP_PAGENO in ('P1','P2')", ym));
        // Again with no log rows left: one more visit, no more pages.
        s.Call("stats&id=u19&type=logout");
        Assert.Equal("2|1", Site.Scalar("select CU_VISIT || '|' || CU_PAGE from SYS_COUNTUSER where CU_USERID='u19'"));
    }
}
