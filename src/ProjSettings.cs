/*
 * Builds and caches connection settings for the project database and other named data sources,
 * reads site settings from web.config appSettings and the SYS_INI table into application state,
 * and offers helpers for code-word lookups, URL building, message strings and error logging. A
 * connection lookup first checks the ASP.NET cache under a key made of the source name plus a
 * suffix. On a miss it opens the project database named by SystemID, reads the matching SYS_CONN
 * row, builds a connection string and caches it with a one-minute sliding expiration. The
 * SYS_INI-backed properties fill application state lazily: a read that finds its entry empty calls
 * SetProjSetting, which rewrites every entry at once. The word and error-log helpers get their own
 * connections through GetOdbcConnSettings. The cache, application-state, URL and logging members
 * read HttpContext.Current, so they need a live request.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using BaseClass;
using Convert = System.Convert;
using BaseClass.Data;
using BaseClass.Text;
using System.Text.RegularExpressions;
using System.IO;
/// <summary>
/// Every member is static or a nested enum, so the class is used without creating instances.
/// </summary>
public class ProjSettings
{
    #region 連線字串設定      

    /// <summary>
    /// 專案系統
    /// </summary>
    public enum DsnKinds
    {   
        /// <summary>
        /// 專案系統
        /// </summary>
        ProjSystem
    };
  
    // CACHE Odbc連線字串
    static public ConnectionStringSettings GetOdbcConnSettings(DsnKinds kind)
    {
        // Returns ODBC settings for kind, built from SYS_CONN on a cache miss. A non-empty
        // CONN_DSN is used as it stands. Otherwise a SQL Server ODBC string is assembled from the
        // server, database, user and password columns, with "|||" and CONN_FLAG appended after the
        // password. This overload shares its cache entry with the string overload, because
        // DsnKinds.ProjSystem.ToString() and "ProjSystem" give the same key.
        ConnectionStringSettings OdbcConnString;
        string str = "";
        // The cache key is the kind name plus "ODBC". Both an absent entry and an expired one lead
        // to a rebuild.
        if (HttpContext.Current.Cache[kind.ToString() + "ODBC"] == null)
        {
            // The SYS_CONN lookup always runs against the project database named by SystemID,
            // whichever kind is requested.
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string sSql;
                DataTable DT = null;                

                sSql = "";
                sSql += " select";
                sSql += " top 1 CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN,CONN_FLAG";
                sSql += " from SYS_CONN";
                sSql += " where CONN_DSNNAME=?";

                // With ODBC-style ? markers the value binds by position, so this single parameter
                // fills the one marker in the where clause.
                DBParams param = new DBParams();
                param.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                // "top 1" limits the loop to at most one pass. If Query returns false or finds no
                // row, str stays empty and the settings carry an empty connection string, unless
                // the SystemID branch below replaces it.
                if (db.Query(ref DT, sSql, param.ToArray()))
                {
                    foreach (DataRow row in DT.Rows)
                    {
                        str = row["CONN_DSN"].ToString().Trim();

                        if (string.IsNullOrEmpty(str))
                        {
                            // Example: server S1, database D1, user u, password p and flag F give
                            // "Driver={SQL Server};Server=S1;Database=D1;Uid=u;Pwd=p|||F".
                            str = "Driver={SQL Server};" + string.Format("Server={0};Database={1};Uid={2};Pwd={3}|||{4}",
                                   row["CONN_SERVER"].ToString().Trim(),
                                   row["CONN_DATABASE"].ToString().Trim(),
                                   row["CONN_UID"].ToString().Trim(),
                                   row["CONN_PWD"].ToString().Trim(), 
                                   row["CONN_FLAG"].ToString().Trim());
                        }
                    }
                }

                OdbcConnString = new ConnectionStringSettings();
                OdbcConnString.ConnectionString = str;
                OdbcConnString.ProviderName = "System.Data.Odbc";

                // SystemID is "ProjSystemConnectionString", so this test holds whenever the kind
                // name is a substring of it. For DsnKinds.ProjSystem it always holds, and the
                // project database's own connection string and provider replace whatever SYS_CONN
                // produced.
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    OdbcConnString.ConnectionString = db.ConnectionString;
                    OdbcConnString.ProviderName = db.ProviderName;
                }

                // The expiration is sliding, so the entry lives as long as it is read at least
                // once a minute. Changes to SYS_CONN show up only after a full minute without
                // reads.
                HttpContext.Current.Cache.Insert(kind.ToString() + "ODBC", OdbcConnString, null,
                    System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            // While cached, the same settings instance is handed to every caller, so changing its
            // properties changes them for all callers.
            OdbcConnString = (ConnectionStringSettings)HttpContext.Current.Cache[kind.ToString() + "ODBC"];
        }

        return OdbcConnString;
    }
   
    // CACHE Odbc連線字串For業務名稱
    static public ConnectionStringSettings GetOdbcConnSettings(string kind)
    {
        // Works like the DsnKinds overload but accepts any CONN_DSNNAME, so sources not listed in
        // DsnKinds can be reached. ToString() on a string returns it unchanged, and a null kind
        // throws NullReferenceException at the cache lookup.
        ConnectionStringSettings OdbcConnString;
        string str = "";
        if (HttpContext.Current.Cache[kind.ToString() + "ODBC"] == null)
        {
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string sSql;
                DataTable DT = null;

                sSql = "";
                sSql += " select";
                sSql += " top 1 CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN,CONN_FLAG";
                sSql += " from SYS_CONN";
                sSql += " where CONN_DSNNAME=?";

                DBParams param = new DBParams();
                param.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref DT, sSql, param.ToArray()))
                {
                    foreach (DataRow row in DT.Rows)
                    {
                        str = row["CONN_DSN"].ToString().Trim();

                        if (string.IsNullOrEmpty(str))
                        {
                            str = "Driver={SQL Server};" + string.Format("Server={0};Database={1};Uid={2};Pwd={3}|||{4}",
                                   row["CONN_SERVER"].ToString().Trim(),
                                   row["CONN_DATABASE"].ToString().Trim(),
                                   row["CONN_UID"].ToString().Trim(),
                                   row["CONN_PWD"].ToString().Trim(), 
                                   row["CONN_FLAG"].ToString().Trim());
                        }
                    }
                }

                OdbcConnString = new ConnectionStringSettings();
                OdbcConnString.ConnectionString = str;
                OdbcConnString.ProviderName = "System.Data.Odbc";

                // Any kind that is a substring of SystemID, for example "Proj", "System" or an
                // empty string, also takes the project database's own connection string and
                // provider.
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    OdbcConnString.ConnectionString = db.ConnectionString;
                    OdbcConnString.ProviderName = db.ProviderName;
                }

                HttpContext.Current.Cache.Insert(kind.ToString() + "ODBC", OdbcConnString, null,
                    System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            OdbcConnString = (ConnectionStringSettings)HttpContext.Current.Cache[kind.ToString() + "ODBC"];
        }

        return OdbcConnString;
    }

    // CACHE SqlClient連線字串
    static public ConnectionStringSettings GetSqlClientConnSettings(DsnKinds kind)
    {
        // Builds SqlClient-style settings. When CONN_DSN is empty, the string uses Data Source,
        // Initial Catalog, User ID and Password keys, again followed by "|||" and CONN_FLAG. The
        // entry is cached apart from the ODBC one, under kind plus "SqlClient".
        ConnectionStringSettings SqlClientConnString;
        string str = "";
        if (HttpContext.Current.Cache[kind.ToString() + "SqlClient"] == null)
        {
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string sSql;
                DataTable DT = null;

                sSql = "";
                sSql += " select";
                sSql += " top 1 CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN,CONN_FLAG";
                sSql += " from SYS_CONN";
                sSql += " where CONN_DSNNAME=?";

                DBParams param = new DBParams();
                param.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref DT, sSql, param.ToArray()))
                {
                    foreach (DataRow row in DT.Rows)
                    {
                        // A non-empty CONN_DSN is passed through unchanged while the provider is
                        // set to SqlClient, so for this method the column has to hold a string
                        // SqlClient accepts.
                        str = row["CONN_DSN"].ToString().Trim();

                        if (string.IsNullOrEmpty(str))
                        {
                            // Example: server S1, database D1, user u, password p and flag F give
                            // "Data Source=S1;Initial Catalog=D1;User ID=u;Password=p|||F".
                            str = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}|||{4}", 
                                    row["CONN_SERVER"].ToString().Trim(),
                                   row["CONN_DATABASE"].ToString().Trim(), 
                                   row["CONN_UID"].ToString().Trim(),
                                   row["CONN_PWD"].ToString().Trim(), 
                                   row["CONN_FLAG"].ToString().Trim());
                        }
                    }
                }

                SqlClientConnString = new ConnectionStringSettings();
                SqlClientConnString.ConnectionString = str;
                SqlClientConnString.ProviderName = "System.Data.SqlClient";

                // For the project database itself, its ODBC-style connection string is translated
                // into SqlClient keys instead of taking the SYS_CONN result.
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    str = "";
                    // The string is translated one pair at a time. Keys other than Server,
                    // Database, Uid and Pwd, such as Driver, are dropped, and matching is
                    // case-sensitive after trimming. Example: "Driver={SQL
                    // Server};Server=S1;Database=D1;Uid=u;Pwd=a=b" becomes "Data Source=S1;Initial
                    // Catalog=D1;User ID=u;Password=a=b".
                    foreach (string sEntry in db.ConnectionString.Split(';'))
                    {
                        string sKey = sEntry.Split('=')[0].Trim();
                        switch (sKey)
                        {
                            case "Server":
                                // The conditional only decides whether a ';' separator has to
                                // precede the new pair.
                                str = str == "" ? str + "Data Source=" + sEntry.Split('=')[1] :
                                str + ";Data Source=" + sEntry.Split('=')[1];
                                break;
                            case "Database":
                                str = str == "" ? str + "Initial Catalog=" + sEntry.Split('=')[1] :
                                    str + ";Initial Catalog=" + sEntry.Split('=')[1];
                                break;
                            case "Uid":
                                str = str == "" ? str + "User ID=" + sEntry.Split('=')[1] :
                                    str + ";User ID=" + sEntry.Split('=')[1];
                                break;
                            case "Pwd":
                                // Pwd keeps everything after the first '=', so a password that
                                // contains '=' stays whole. The other keys take only the text
                                // between the first and second '='.
                                str = str == "" ? str + "Password=" + sEntry.Substring(sEntry.IndexOf('=') + 1) :
                                    str + ";Password=" + sEntry.Substring(sEntry.IndexOf('=') + 1);
                                break;
                        }
                    }
                    SqlClientConnString.ConnectionString = str;
                    SqlClientConnString.ProviderName = "System.Data.SqlClient";
                }

                HttpContext.Current.Cache.Insert(kind.ToString() + "SqlClient", SqlClientConnString, null,
                    System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            SqlClientConnString = (ConnectionStringSettings)HttpContext.Current.Cache[kind.ToString() + "SqlClient"];
        }

        return SqlClientConnString;
    }

    // CACHE SqlClient連線字串For業務名稱
    static public ConnectionStringSettings GetSqlClientConnSettings(string kind)
    {
        // String-keyed twin of the DsnKinds SqlClient overload. It shares that overload's cache
        // entry for matching names and follows the same substring rule against SystemID.
        ConnectionStringSettings SqlClientConnString;
        string str = "";
        if (HttpContext.Current.Cache[kind.ToString() + "SqlClient"] == null)
        {
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string sSql;
                DataTable DT = null;

                sSql = "";
                sSql += " select";
                sSql += " top 1 CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN,CONN_FLAG";
                sSql += " from SYS_CONN";
                sSql += " where CONN_DSNNAME=?";

                DBParams param = new DBParams();
                param.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref DT, sSql, param.ToArray()))
                {
                    foreach (DataRow row in DT.Rows)
                    {
                        str = row["CONN_DSN"].ToString().Trim();

                        if (string.IsNullOrEmpty(str))
                        {
                            str = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}|||{4}", 
                                    row["CONN_SERVER"].ToString().Trim(),
                                   row["CONN_DATABASE"].ToString().Trim(), 
                                   row["CONN_UID"].ToString().Trim(),
                                   row["CONN_PWD"].ToString().Trim(), 
                                   row["CONN_FLAG"].ToString().Trim());
                        }
                    }
                }

                SqlClientConnString = new ConnectionStringSettings();
                SqlClientConnString.ConnectionString = str;
                SqlClientConnString.ProviderName = "System.Data.SqlClient";

                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    str = "";
                    // Same key-by-key translation as in the DsnKinds overload: Server, Database,
                    // Uid and Pwd are mapped and every other key is dropped.
                    foreach (string sEntry in db.ConnectionString.Split(';'))
                    {
                        string sKey = sEntry.Split('=')[0].Trim();
                        switch (sKey)
                        {
                            case "Server":
                                str = str == "" ? str + "Data Source=" + sEntry.Split('=')[1] :
                                str + ";Data Source=" + sEntry.Split('=')[1];
                                break;
                            case "Database":
                                str = str == "" ? str + "Initial Catalog=" + sEntry.Split('=')[1] :
                                    str + ";Initial Catalog=" + sEntry.Split('=')[1];
                                break;
                            case "Uid":
                                str = str == "" ? str + "User ID=" + sEntry.Split('=')[1] :
                                    str + ";User ID=" + sEntry.Split('=')[1];
                                break;
                            case "Pwd":
                                str = str == "" ? str + "Password=" + sEntry.Substring(sEntry.IndexOf('=') + 1) :
                                    str + ";Password=" + sEntry.Substring(sEntry.IndexOf('=') + 1);
                                break;
                        }
                    }
                    SqlClientConnString.ConnectionString = str;
                    SqlClientConnString.ProviderName = "System.Data.SqlClient";
                }
                
                HttpContext.Current.Cache.Insert(kind.ToString() + "SqlClient", SqlClientConnString, null,
                    System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            SqlClientConnString = (ConnectionStringSettings)HttpContext.Current.Cache[kind.ToString() + "SqlClient"];
        }

        return SqlClientConnString;
    }

    // CACHE Odbc連線字串
    static public ConnectionStringSettings GetOdbcConnSettings(DsnKinds kind, string sPath)
    {
        // Variant for non-ODBC sources. The provider name comes from CONN_PROVIDER, every '~' in
        // CONN_DSN is replaced by sPath, and the entry is cached under kind plus "Other".
        ConnectionStringSettings OdbcConnString;
        string str = "";
        string provider = "";
        // The cache key holds only the kind, so sPath takes effect only when the entry is built.
        // Calls within the sliding window get the string that was made with the earlier path.
        if (HttpContext.Current.Cache[kind.ToString() + "Other"] == null)
        {
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string sSql;
                DataTable DT = null;

                sSql = "";
                sSql += " select";
                // This query has no "top 1" and no CONN_FLAG. If several rows match, the loop
                // leaves the last row's values in str and provider.
                sSql += " CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN, CONN_PROVIDER";
                sSql += " from SYS_CONN";
                sSql += " where CONN_DSNNAME=?";

                DBParams param = new DBParams();
                param.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref DT, sSql, param.ToArray()))
                {
                    foreach (DataRow row in DT.Rows)
                    {
                        // Example: CONN_DSN "File=~/a.mdb" with sPath "D:/web" gives
                        // "File=D:/web/a.mdb".
                        str = row["CONN_DSN"].ToString().Trim().Replace("~", sPath);
                        provider = row["CONN_PROVIDER"].ToString().Trim();

                        if (string.IsNullOrEmpty(str))
                        {
                            // The fallback has no "|||" suffix, and the provider stays whatever
                            // CONN_PROVIDER held.
                            str = "Driver={SQL Server};" + string.Format("Server={0};Database={1};Uid={2};Pwd={3}",
                                   row["CONN_SERVER"].ToString().Trim(),
                                   row["CONN_DATABASE"].ToString().Trim(),
                                   row["CONN_UID"].ToString().Trim(),
                                   row["CONN_PWD"].ToString().Trim());
                        }
                    }
                }

                OdbcConnString = new ConnectionStringSettings();
                OdbcConnString.ConnectionString = str;
                OdbcConnString.ProviderName = provider;

                // Only the connection string is replaced here. The provider name keeps the
                // CONN_PROVIDER value, which is empty when no row was found.
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    OdbcConnString.ConnectionString = db.ConnectionString;
                }

                HttpContext.Current.Cache.Insert(kind.ToString() + "Other", OdbcConnString, null,
                    System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            OdbcConnString = (ConnectionStringSettings)HttpContext.Current.Cache[kind.ToString() + "Other"];
        }

        return OdbcConnString;
    }

    // CACHE Odbc連線字串
    static public ConnectionStringSettings GetOdbcConnSettings(string kind, string sPath)
    {
        // String-keyed twin of the DsnKinds "Other" overload, with the same '~' replacement and
        // the same kind-only cache key.
        ConnectionStringSettings OdbcConnString;
        string str = "";
        string provider = "";
        if (HttpContext.Current.Cache[kind.ToString() + "Other"] == null)
        {
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string sSql;
                DataTable DT = null;

                sSql = "";
                sSql += " select";
                sSql += " CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN, CONN_PROVIDER";
                sSql += " from SYS_CONN";
                sSql += " where CONN_DSNNAME=?";

                DBParams param = new DBParams();
                param.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref DT, sSql, param.ToArray()))
                {
                    foreach (DataRow row in DT.Rows)
                    {
                        str = row["CONN_DSN"].ToString().Trim().Replace("~", sPath);
                        provider = row["CONN_PROVIDER"].ToString().Trim();

                        if (string.IsNullOrEmpty(str))
                        {
                            str = "Driver={SQL Server};" + string.Format("Server={0};Database={1};Uid={2};Pwd={3}",
                                   row["CONN_SERVER"].ToString().Trim(),
                                   row["CONN_DATABASE"].ToString().Trim(),
                                   row["CONN_UID"].ToString().Trim(),
                                   row["CONN_PWD"].ToString().Trim());
                        }
                    }
                }

                OdbcConnString = new ConnectionStringSettings();
                OdbcConnString.ConnectionString = str;
                OdbcConnString.ProviderName = provider;

                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    OdbcConnString.ConnectionString = db.ConnectionString;
                }

                HttpContext.Current.Cache.Insert(kind.ToString() + "Other", OdbcConnString, null,
                    System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            OdbcConnString = (ConnectionStringSettings)HttpContext.Current.Cache[kind.ToString() + "Other"];
        }

        return OdbcConnString;
    }

    #endregion

    #region parameter string
    
    /// <summary>
    /// Name passed to DB.CreateDB for the project database. Connection lookups also test kind names
    /// against it as substrings.
    /// </summary>
    static public string SystemID
    {
        get
        {
            return "ProjSystemConnectionString";
        }
    }

    /// <summary>
    /// Key that ShowInIframe passes to Encryption.AESEncode.
    /// </summary>
    static public string SystemEncryptkey
    {
        get
        {
            return "ProjSystem";
        }
    }

    static public string EOPdfLicense
    {
        get
        {
            return "YOUR_EO_PDF_LICENSE_KEY";
        }
    }

    /// <summary>
    /// Empty when Web_ProjectTitle is missing from appSettings.
    /// </summary>
    static public string SystemProjectTitle
    {
        get
        {
            return GetAppSetting("Web_ProjectTitle", "");
        }
    }

    /// <summary>
    /// Text of the application's virtual path before the first underscore. Example: "/Proj_front"
    /// gives "Proj", and "/Proj" gives "Proj".
    /// </summary>
    static public string SystemProjectName
    {
        get
        {
            return HttpRuntime.AppDomainAppVirtualPath.Substring(1).Split('_')[0];
        }
    }

    /// <summary>
    /// The project name is removed case-insensitively and underscores are dropped, with "admin" as
    /// the default. Example: "/Proj_front" gives "proj_front", then "_front", then "front". "/Proj"
    /// leaves "", which becomes "admin".
    /// </summary>
    static public string SystemKind
    {
        get
        {
            string sKind = HttpRuntime.AppDomainAppVirtualPath.Substring(1).ToLower().Replace(SystemProjectName.ToLower(), "").Replace("_", "");
            return sKind == "" ? "admin" : sKind;
        }
    }

    /// <summary>
    /// Defaults to true when the key is missing. A value other than "true" or "false"
    /// (case-insensitive) makes Convert.ToBoolean throw FormatException.
    /// </summary>
    static public bool ClientDebugMode
    {
        get
        {
            return Convert.ToBoolean(GetAppSetting("Web_ClientDebugMode", "true"));
        }
    }

    /// <summary>
    /// Defaults to the app-relative path "~/Data/Filemanager/" when Web_FileUploadify is missing.
    /// </summary>
    static public string FileUplodifyFolder
    {
        get
        {
            return GetAppSetting("Web_FileUploadify", "~/Data/Filemanager/");
        }
    }

    #endregion

    #region SYS_INI

    /// <summary>
    /// Copies the SYS_INI row whose INI_SYSTYPE equals SystemKind into application state, under
    /// keys named after its columns. When Query returns false, appSettings values with built-in
    /// defaults fill the same keys and the organisation fields become empty strings.
    /// </summary>
    static public void SetProjSetting()
    {
        using (DB db = DB.CreateDB(ProjSettings.SystemID))
        {
            string sSql;
            DataRow DR = null;

            sSql = "";
            sSql += " select";
            sSql += " INI_THEME, INI_JQUERYTHEME, INI_LOGINPAGE,INI_LOGOUTPAGE, INI_ERRORPAGE,  ";
            sSql += " INI_TIMEOUT,INI_ERRORMSG, INI_ORGCNAME, INI_ORGENAME, INI_ORGADD1,  ";
            sSql += " INI_ORGTEL1,INI_ORGADD2, INI_ORGTEL2,INI_COUNTER";
            sSql += " from SYS_INI";
            sSql += " where INI_SYSTYPE=?";

            DBParams param = new DBParams();
            param.Add(new DBParam("@INI_SYSTYPE", SystemKind));

            // INI_SYSTYPE is matched against SystemKind, so each application folder kind, such as
            // "admin" or "front", reads its own row.
            if (db.Query(ref DR, sSql, param.ToArray()))
            {
                SetApplication("INI_THEME", DR["INI_THEME"].ToString());
                SetApplication("INI_JQUERYTHEME", DR["INI_JQUERYTHEME"].ToString());
                SetApplication("INI_LOGINPAGE", DR["INI_LOGINPAGE"].ToString());
                SetApplication("INI_LOGOUTPAGE", DR["INI_LOGOUTPAGE"].ToString());
                SetApplication("INI_ERRORPAGE", DR["INI_ERRORPAGE"].ToString());
                SetApplication("INI_TIMEOUT", DR["INI_TIMEOUT"].ToString());
                SetApplication("INI_ERRORMSG", DR["INI_ERRORMSG"].ToString());
                SetApplication("INI_ORGCNAME", DR["INI_ORGCNAME"].ToString());
                SetApplication("INI_ORGENAME", DR["INI_ORGENAME"].ToString());
                SetApplication("INI_ORGADD1", DR["INI_ORGADD1"].ToString());
                SetApplication("INI_ORGTEL1", DR["INI_ORGTEL1"].ToString());
                SetApplication("INI_ORGADD2", DR["INI_ORGADD2"].ToString());
                SetApplication("INI_ORGTEL2", DR["INI_ORGTEL2"].ToString());
                // Stored as a bool, true only when the column is exactly lowercase "y".
                // GetApplication<bool> casts it back, so storing a string under this key would
                // make that cast throw.
                SetApplication("INI_COUNTER", DR["INI_COUNTER"].ToString() == "y");
            }
            else
            {
                SetApplication("INI_THEME", GetAppSetting("Web_Theme", "Style1"));
                SetApplication("INI_JQUERYTHEME", GetAppSetting("Web_JQueryTheme", "redmond"));
                SetApplication("INI_LOGINPAGE", GetAppSetting("Web_LoginUrl", "~/default.htm"));
                SetApplication("INI_LOGOUTPAGE", GetAppSetting("Web_LogoutUrl", "~/Modules/Main/LogOut.aspx"));
                SetApplication("INI_ERRORPAGE", GetAppSetting("Web_ErrorUrl", "~/Modules/Main/Error.aspx"));
                SetApplication("INI_TIMEOUT", GetAppSetting("Web_Timeout", "20"));
                SetApplication("INI_ERRORMSG", GetAppSetting("Web_ErrorMsg", "執行錯誤：<br/><br/>@<br/><br/>請聯絡系統開發者"));
                SetApplication("INI_ORGCNAME", "");
                SetApplication("INI_ORGENAME", "");
                SetApplication("INI_ORGADD1", "");
                SetApplication("INI_ORGTEL1", "");
                SetApplication("INI_ORGADD2", "");
                SetApplication("INI_ORGTEL2", "");
                // With no SYS_INI row, the counter flag defaults to true.
                SetApplication("INI_COUNTER", true);
            }
        }
    }

    /// <summary>
    /// This is the lazy pattern shared by the properties below. A missing or empty entry calls
    /// SetProjSetting, which reloads every SYS_INI entry, and then the entry is read again. An
    /// entry whose stored value is itself empty, such as a blank INI_ORGTEL2, causes a reload on
    /// each read.
    /// </summary>
    static public string Theme
    {
        get
        {
            if (GetApplication("INI_THEME", "") == "")
            {
                SetProjSetting();
            }
            // Lowercased on every read, so callers get a lowercase theme name whatever case is
            // stored.
            return GetApplication("INI_THEME", "").ToLower();
        }
    }

    static public string JQueryTheme
    {
        get
        {
            if (GetApplication("INI_JQUERYTHEME", "") == "")
            {
                SetProjSetting();
            }
            // Lowercased like Theme.
            return GetApplication("INI_JQUERYTHEME", "").ToLower();
        }
    }

    static public string ErrorMsg
    {
        get
        {
            if (GetApplication("INI_ERRORMSG", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_ERRORMSG", "");
        }
    }

    static public string LoginUrl
    {
        get
        {
            if (GetApplication("INI_LOGINPAGE", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_LOGINPAGE", "");
        }
    }

    static public string LogoutUrl
    {
        get
        {
            if (GetApplication("INI_LOGOUTPAGE", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_LOGOUTPAGE", "");
        }
    }

    static public string ErrorUrl
    {
        get
        {
            if (GetApplication("INI_ERRORPAGE", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_ERRORPAGE", "");
        }
    }

    static public string Timeout
    {
        get
        {
            if (GetApplication("INI_TIMEOUT", "") == "")
            {
                SetProjSetting();
            }
            // Returned as text exactly as stored, whether from SYS_INI or the Web_Timeout default
            // "20".
            return GetApplication("INI_TIMEOUT", "");
        }
    }

    static public bool Counter
    {
        get
        {
            if (GetApplication("INI_COUNTER", true))
            {
                SetProjSetting();
            }
            return GetApplication("INI_COUNTER", true);
        }
    }

    static public string OrgCName
    {
        get
        {
            // The appSettings fallback stores an empty string here, so when no SYS_INI row exists,
            // each read goes back to the database.
            if (GetApplication("INI_ORGCNAME", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_ORGCNAME", "");
        }
    }

    static public string OrgEName
    {
        get
        {
            if (GetApplication("INI_ORGENAME", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_ORGENAME", "");
        }
    }

    static public string OrgAdd1
    {
        get
        {
            if (GetApplication("INI_ORGADD1", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_ORGADD1", "");
        }
    }

    static public string OrgTel1
    {
        get
        {
            if (GetApplication("INI_ORGTEL1", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_ORGTEL1", "");
        }
    }

    static public string OrgAdd2
    {
        get
        {
            if (GetApplication("INI_ORGADD2", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_ORGADD2", "");
        }
    }

    static public string OrgTel2
    {
        get
        {
            if (GetApplication("INI_ORGTEL2", "") == "")
            {
                SetProjSetting();
            }
            return GetApplication("INI_ORGTEL2", "");
        }
    }

    #endregion
  
    #region Web.config & Application method

    /// <summary>
    /// Only a missing key yields defaultValue. A key that is present with an empty value returns
    /// the empty string.
    /// </summary>
    static public string GetAppSetting(string key, string defaultValue)
    {
        string value = WebConfigurationManager.AppSettings[key];
        if (value == null) value = defaultValue;
        return value;
    }

    /// <summary>
    /// Returns nullValue when the entry is absent. Otherwise the stored object is cast to V, which
    /// throws InvalidCastException if a different type was stored under that name. The read takes
    /// no lock.
    /// </summary>
    static V GetApplication<V>(String name, V nullValue)
    {
        if (HttpContext.Current.Application[name] == null)
        {
            return nullValue;
        }
        else
        {
            return (V)HttpContext.Current.Application[name];
        }
    }

    /// <summary>
    /// Application.Lock gives this write exclusive access. Each call takes its own lock, so the
    /// many writes in SetProjSetting are not applied as one unit.
    /// </summary>
    static void SetApplication<V>(String name, V value)
    {        
        HttpContext.Current.Application.Lock();
        HttpContext.Current.Application[name] = value;
        HttpContext.Current.Application.UnLock();
    }

    #endregion

    #region WORD

    /// <summary>
    /// Looks up WD_NAME for a WD_TYPE and WD_CODE pair in the table named by sPrefix plus "_WORD".
    /// A prefix that fails the check below returns an empty string.
    /// </summary>
    static public string GetWordType(string sPrefix, string sType, string sValue)
    {
        string retstr = "";
        // The prefix is concatenated into the SQL as a table name, so it is limited to letters,
        // digits and underscore. A null prefix skips the check and produces the table name
        // "_WORD".
        if (sPrefix != null && !Regex.IsMatch(sPrefix, "^[A-Za-z0-9_]*$"))
        {
            return retstr;
        }
        DBParams param;
        // Uses the cached ProjSystem ODBC settings, which resolve to the project database's own
        // connection string.
        DB db = DB.CreateDB(GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        string sSql = "";

        sSql += " select ";
        sSql += " WD_NAME ";
        sSql += " from " + sPrefix + "_WORD ";
        sSql += " where WD_TYPE=?";
        sSql += " and WD_CODE=? ";

        param = new DBParams();
        param.Add(new DBParam("@WD_TYPE", sType));
        // Parameters are added in the order of the two ? markers, type first and code second.
        param.Add(new DBParam("@WD_CODE", sValue));

        retstr = db.QueryFld<String>(sSql, param.ToArray(), "");
        db.Dispose();

        return retstr;
    }

    /// <summary>
    /// Returns every code of one type, with the columns aliased to value and text and ordered by
    /// WD_ORDER. A rejected prefix returns an empty table with no columns.
    /// </summary>
    static public DataTable GetWordTypeTable(string sPrefix, string sType)
    {
        DataTable ret_DT = new DataTable();
        if (sPrefix != null && !Regex.IsMatch(sPrefix, "^[A-Za-z0-9_]*$"))
        {
            return ret_DT;
        }
        DBParams param;
        DB db = DB.CreateDB(GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        string sSql = "";

        sSql += " select ";
        sSql += " WD_CODE as value , WD_NAME as text";
        sSql += " from " + sPrefix + "_WORD ";
        sSql += " where WD_TYPE=?";
        sSql += " order by WD_ORDER";

        param = new DBParams();
        param.Add(new DBParam("@WD_TYPE", sType));

        db.GetDataTable(ref ret_DT, sSql, param.ToArray());
        db.Dispose();
        return ret_DT;
    }

    #endregion

    #region 網頁相關    

    /// <summary>
    /// Returns sUrl unchanged when its first four characters are "http". Otherwise sUrl is appended
    /// to the first four '/'-separated pieces of the current request URL. Null input, or input of
    /// four characters or fewer, returns "".
    /// </summary>
    static public string ResoveURL(String sUrl, System.Web.UI.Page page)
    {
        if (!string.IsNullOrEmpty(sUrl) && sUrl.Length > 4)
        {
            if (sUrl.Substring(0, 4).Contains("http"))
            {
                return sUrl;
            }
            else
            {
                string rst = "";
                for (int i = 0; i < 4; i++)
                {
                    rst += page.Request.Url.AbsoluteUri.Split('/')[i] + "/";
                }
                return rst + sUrl;
            }
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Same as the page overload, but the request is read from HttpContext.Current.
    /// </summary>
    static public string ResoveURL(String sUrl)
    {
        if (!string.IsNullOrEmpty(sUrl) && sUrl.Length > 4)
        {
            if (sUrl.Substring(0, 4).Contains("http"))
            {
                return sUrl;
            }
            else
            {
                string rst = "";
                for (int i = 0; i < 4; i++)
                {
                    rst += System.Web.HttpContext.Current.Request.Url.AbsoluteUri.Split('/')[i] + "/";
                }
                return rst + sUrl;
            }
        }
        else
        {
            return "";
        }
    }

    static public string ShowInIframe(string sUrl)
    {
        // The URL is encoded by Encryption.AESEncode with SystemEncryptkey and placed in the url
        // query value. The relative path is longer than four characters and doesn't start with
        // "http", so ResoveURL always prefixes it with the request's base.
        string str = string.Format("Common/ShowInIframe.aspx?url={0}", Encryption.AESEncode(sUrl, SystemEncryptkey));
        return ResoveURL(str);
    }

    static public string GenMsgObj(MsgKinds kind, string key, string msg)
    {
        // Builds a JSON-style object string by concatenation, inserting key and msg as given.
        // Example: (error, "k1", "Saved") gives {"type": "error","key": "k1","msg": "Saved"}.
        StringBuilder stb = new StringBuilder();
        stb.Append("{");
        stb.Append("\"type\": \"" + kind.ToString() + "\",");
        stb.Append("\"key\": \"" + key + "\",");
        stb.Append("\"msg\": \"" + msg + "\"");
        stb.Append("}");
        return stb.ToString();
    }    

    static public string GenMsgObj(MsgKinds kind, string msg)
    {
        // Same as the three-argument overload, with an empty key.
        return GenMsgObj(kind, "", msg);
    }

    /// <summary>
    /// Member names become the "type" text through ToString, so renaming a member changes the
    /// emitted string.
    /// </summary>
    public enum MsgKinds
    {
        alert,
        notification,
        warning,
        error,
        information,
        success
    };
    #endregion

    #region 紀錄錯誤

    /// <summary>
    /// Appends an entry to a text log under the application's Data\Log folder. For requests not
    /// coming from the local machine, it also inserts a SYS_ERRORLOG row. A null exception writes
    /// nothing.
    /// </summary>
    static public void WriteErrorLog(System.Exception ex)
    {
        if (ex != null)
        {
            string userId = "";
            // Any exception while reading the current user's id is swallowed, and "unknow" is
            // logged instead.
            try { userId = UserInfo.GetCurrent().login_UserId; } catch { userId = "unknow"; }

            string sLogFilePath = HttpContext.Current.Request.PhysicalApplicationPath + "Data\\Log\\";
            // One file per value of Date.GetCurrentAdDate(); repeated errors with the same value
            // are appended to that file.
            string sLogFileName = "Error" +  Date.GetCurrentAdDate()  + ".log";
            string sLog = "";

            sLog += "    User：" + userId + System.Environment.NewLine;
            sLog += "      IP：" + HttpContext.Current.Request.UserHostAddress + System.Environment.NewLine;
            sLog += "     URL：" + HttpContext.Current.Request.Url.ToString() + System.Environment.NewLine;
            sLog +=  "例外資訊：" + System.Environment.NewLine + ex.Message + System.Environment.NewLine;
            sLog +=  "堆疊追蹤：" + System.Environment.NewLine + ex.StackTrace + System.Environment.NewLine  + System.Environment.NewLine;

            BaseClass.IO.WriteTextFile(sLogFilePath + sLogFileName, sLog, FileMode.Append, true);

            // The database insert is skipped when the client address is IPv4 or IPv6 loopback, or
            // equals the request's host name.
            if (HttpContext.Current.Request.UserHostAddress != "127.0.0.1" && HttpContext.Current.Request.UserHostAddress != "::1" &&
                HttpContext.Current.Request.UserHostAddress != HttpContext.Current.Request.Url.Host)
            {
                // Opens a connection through the cached ProjSystem settings, which resolve to the
                // project database.
                DB db = DB.CreateDB(GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                DBParams param = new DBParams();
                string sInsSql;

                sInsSql = "";
                sInsSql += " insert into SYS_ERRORLOG ( ";
                sInsSql += " EL_SYSTYPE, EL_SN, EL_RESPONSER, EL_NOTE, EL_PHONE, ";
                sInsSql += " EL_DATE, EL_TIME, EL_IP,EL_URL, EL_EXCEPTION,  ";
                sInsSql += " EL_STACKTRACE,EL_UPDDATE, EL_UPDUSER ";
                sInsSql += " ) values (";
                // EL_SN is the highest existing number for this system kind plus one, or 1 when
                // there is none, computed inside the same statement.
                sInsSql += " ?,isnull((select max(EL_SN) from SYS_ERRORLOG where EL_SYSTYPE=?),0)+1,?,?,?,";
                sInsSql += " ?,?,?,?,?,";
                sInsSql += " ?,?,?";
                sInsSql += " ) ; ";

                // SystemKind is added twice because the statement has two ? markers for it.
                // Markers bind in order, so this Add sequence has to match the marker order.
                param.Add(new DBParam("@EL_SYSTYPE", SystemKind));
                param.Add(new DBParam("@EL_SYSTYPE", SystemKind));
                param.Add(new DBParam("@EL_RESPONSER", userId));
                param.Add(new DBParam("@EL_NOTE", ""));
                param.Add(new DBParam("@EL_PHONE", ""));
                param.Add(new DBParam("@EL_DATE", Date.GetCurrentRocDate()));
                param.Add(new DBParam("@EL_TIME", Date.GetCurrentTime()));
                param.Add(new DBParam("@EL_IP", HttpContext.Current.Request.UserHostAddress));
                param.Add(new DBParam("@EL_URL", HttpContext.Current.Request.Url.ToString()));
                param.Add(new DBParam("@EL_EXCEPTION", ex.Message));
                param.Add(new DBParam("@EL_STACKTRACE", ex.StackTrace));
                // Formatting to whole seconds and parsing back drops the fractional seconds from
                // the stored update time.
                param.Add(new DBParam("@EL_UPDDATE", DateTime.Parse(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                param.Add(new DBParam("@EL_UPDUSER", "admin"));
                db.ExecuteSQL(sInsSql, param.ToArray(), true);
                db.Dispose();
            }
        }
    }
    #endregion
}
