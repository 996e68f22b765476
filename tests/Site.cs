/*
 * Drives the running site over HTTP for the tests, and reads and seeds its PostgreSQL database
 * over ODBC. Each Site instance owns one HttpClient. Its cookie container carries the session
 * across Get, Post and Call. The last response is kept in Last so that Location, Disposition and
 * SignIn can inspect it after a request. The static helpers Sql, Scalar and AddUser open a new
 * connection on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A browser on the started site (scripts/test.sh serves a copy of it with the tests' caller
/// page at Tests/Calls/Calls.aspx), and the database behind it.
/// </summary>
public class Site
{
    public const string Root = "http://127.0.0.1:8080/Proj_admin/";
    public const string Calls = Root + "Tests/Calls/Calls.aspx?op=";
    public static readonly string Dir = Environment.GetEnvironmentVariable("SITE_DIR") ?? "/tmp/proj-site";
    const string ConnectionString = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=proj;Uid=proj;Pwd=proj";

    public readonly CookieContainer Cookies = new CookieContainer();
    readonly HttpClient m_Client;
    public HttpResponseMessage Last;

    public Site()
    {
        // Redirects are not followed, so SignIn can see the 302 status itself and Location reads
        // the redirect target from the response.
        m_Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false });
    }

    public string Get(string url)
    {
        // Relative paths get Root in front, while absolute ones, such as a Location value, pass
        // through unchanged.
        Last = m_Client.GetAsync(url.StartsWith("http") ? url : Root + url).Result;
        return Last.Content.ReadAsStringAsync().Result;
    }

    public string Post(string url, params string[] fields)
    {
        List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
        // Fields are given as name/value pairs, so Post(url, "txtid", "demo", "txtpwd", "x") sends
        // two fields; an odd count throws at fields[i + 1].
        for (int i = 0; i < fields.Length; i += 2) form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
        Last = m_Client.PostAsync(Root + url, new FormUrlEncodedContent(form)).Result;
        return Last.Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// Gives an empty string when the last response did not redirect.
    /// </summary>
    public string Location { get { return Last.Headers.Location == null ? "" : Last.Headers.Location.ToString(); } }

    /// <summary>
    /// GetValues throws if the response has no Content-Disposition header.
    /// </summary>
    public string Disposition { get { return string.Join("", Last.Content.Headers.GetValues("Content-Disposition")); } }

    /// <summary>Runs one op of the caller page and gives what it showed.</summary>
    public string Call(string opAndQuery)
    {
        string html = Get(Calls + opAndQuery);
        // The lazy, single-line match takes the first out block even when it spans lines. When
        // there is no such block, Call returns the whole page, so a failing assertion shows what
        // came back.
        Match m = Regex.Match(html, "<pre id=\"out\">(.*?)</pre>", RegexOptions.Singleline);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : html;
    }

    public string[] Lines(string opAndQuery)
    {
        string c = Call(opAndQuery);
        // Only one trailing newline is dropped, so "a\nb\n" gives ["a", "b"] and not a trailing
        // empty entry.
        return (c.EndsWith("\n") ? c.Substring(0, c.Length - 1) : c).Split('\n');
    }

    /// <summary>Signs in through the sign-in page; true when it sent the user on.</summary>
    public bool SignIn(string id, string pwd)
    {
        Post("Modules/Main/Login.aspx", "txtid", id, "txtpwd", pwd);
        // Success is judged only by the 302 status; a page returned with 200 counts as a failure.
        return Last.StatusCode == HttpStatusCode.Found;
    }

    public static string E(string s) { return Uri.EscapeDataString(s); }

    /// <summary>AESEncode with the system key, as the site stores passwords and IDs and passes values.</summary>
    public static string Enc(string s) { return BaseClass.Text.Encryption.AESEncode(s, "ProjSystem"); }

    public static DataTable Sql(string sql, params object[] args)
    {
        using (OdbcConnection conn = new OdbcConnection(ConnectionString))
        using (OdbcCommand cmd = new OdbcCommand(sql, conn))
        {
            // Arguments fill the ? placeholders by position, and null becomes DBNull.
            foreach (object a in args) cmd.Parameters.Add(new OdbcParameter { Value = a ?? DBNull.Value });
            conn.Open();
            DataTable dt = new DataTable();
            // Statements without results also pass through Fill and come back as an empty table.
            new OdbcDataAdapter(cmd).Fill(dt);
            return dt;
        }
    }

    public static string Scalar(string sql, params object[] args)
    {
        DataTable dt = Sql(sql, args);
        // Returns null when there are no rows. A DB null value gives "", because DBNull.ToString()
        // returns an empty string.
        return dt.Rows.Count == 0 ? null : dt.Rows[0][0].ToString();
    }

    /// <summary>A user of system kind admin whose password is "pw".</summary>
    public static void AddUser(string id, string group)
    {
        // Deleting first lets AddUser run again for the same id without making a duplicate row.
        Sql("delete from SYS_USERBASE where UB_USERID=?", id);
        Sql("insert into SYS_USERBASE (UB_USERID, UB_PWD, UB_NAME, UB_DEPT, UB_SYSTYPE, UB_GROUP) values (?,?,?,?,?,?)",
            id, Enc("pw"), "使用者" + id, "D01", "admin", group);
    }

    public static string ErrorLogText()
    {
        // Reads today's error log file under Dir, or gives "" when it does not exist yet.
        string file = Path.Combine(Dir, "Data/Log/Error" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }
}
