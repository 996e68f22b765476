/*
 * Logs the current user into an external system by posting a login form whose field names, values
 * and result markers come from a configuration DataRow, then judges success by searching the
 * response text for those markers. Placeholders in the configured values are filled with the
 * current user's data, and ASP.NET hidden-field values are scraped from a separate GET of the
 * login page. Static helpers turn a five-digit year-month number into academic-year and semester
 * codes and step a semester code forward or back. doAutoTrans moves one month of OBS_RECORD rows
 * to the next report state inside a transaction and logs each run in OBS_AUTOTRANS.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using BaseClass;
using Convert = System.Convert;

/// <summary>
/// Declares no fields: each method builds its own web request, cookie container or database
/// connection, so calls share no state and need no set order.
/// </summary>
public class Main
{
    #region 連線模組
    /// <summary>
    /// 代Post到目標教務系統，執行登入動作
    /// </summary>
    /// <param name="userId">帳號</param>
    /// <param name="password">密碼</param>
    /// <param name="dr">抽象系統設定</param>
    /// <param name="sException">異常</param>
    /// <returns></returns>
    public bool PostData(string userId, string password, DataRow dr, out string sException)
    {
        // sException starts empty and is filled either by a request error or by the first matching
        // exception marker; callers read it together with the returned flag.
        sException = "";
        string sRead = "";
        bool bSuccess = false;
        // Set only in the catch block, and checked last so that a failed request can never be
        // reported as a login, whatever the markers say.
        bool bRequestFailed = false;

        try
        {
            //cookie容器
            CookieContainer objCookies = new CookieContainer();

            //遠端登入網址
            HttpWebRequest objPostRequest = (HttpWebRequest)WebRequest.Create(ReplaceValue(dr["TURL_URL"].ToString()));

            //目標版面欄位(表單欄位)
            //欄位1+'='+內容1+'&'+欄位2+'='+內容2+'&'+欄位3+'='+內容3+'&'+欄位4+'='+內容4+'&'+欄位5+'='+內容5+'&'+欄位6+'='+內容6
            string sData = "";

            StreamWriter objPS;
            HttpWebResponse objLoginResponse;
            StreamReader objReader ;

            //帳號欄位
            if (dr["TURL_IDCONTROL"].ToString() != "") sData += "&" + dr["TURL_IDCONTROL"].ToString() + "=" + HttpUtility.UrlEncode(userId);
            
            //密碼欄位
            if (dr["TURL_PWDCONTROL"].ToString() != "") sData += "&" + dr["TURL_PWDCONTROL"].ToString() + "=" + HttpUtility.UrlEncode(password);

            //欄位1~5
            if (dr["TURL_ELEMENT1"].ToString() != "") sData += "&" + dr["TURL_ELEMENT1"].ToString() + "=" + HttpUtility.UrlEncode(ReplaceValue(dr["TURL_VALUE1"].ToString(), dr["TURL_URL"].ToString()));
            // Each configured element adds "&name=value" only when its name is non-empty, so "a"
            // and "b" give "&a=1&b=2" before the leading & is stripped. Names go in as written and
            // values are URL-encoded. Values pass through the two-argument ReplaceValue, so
            // @viewstate@ or @eventvalidation@ fetches the configured URL again.
            if (dr["TURL_ELEMENT2"].ToString() != "") sData += "&" + dr["TURL_ELEMENT2"].ToString() + "=" + HttpUtility.UrlEncode(ReplaceValue(dr["TURL_VALUE2"].ToString(), dr["TURL_URL"].ToString()));
            if (dr["TURL_ELEMENT3"].ToString() != "") sData += "&" + dr["TURL_ELEMENT3"].ToString() + "=" + HttpUtility.UrlEncode(ReplaceValue(dr["TURL_VALUE3"].ToString(), dr["TURL_URL"].ToString()));
            if (dr["TURL_ELEMENT4"].ToString() != "") sData += "&" + dr["TURL_ELEMENT4"].ToString() + "=" + HttpUtility.UrlEncode(ReplaceValue(dr["TURL_VALUE4"].ToString(), dr["TURL_URL"].ToString()));
            if (dr["TURL_ELEMENT5"].ToString() != "") sData += "&" + dr["TURL_ELEMENT5"].ToString() + "=" + HttpUtility.UrlEncode(ReplaceValue(dr["TURL_VALUE5"].ToString(), dr["TURL_URL"].ToString()));

            //按鈕欄位
            if (dr["TURL_BTNCONTROL"].ToString() != "")
            {
                // The button type is compared in lower case, so "Image" and "IMAGE" also take the
                // image branch.
                switch (dr["TURL_BTNTYPE"].ToString().ToLower())
                {
                    case "image":
                        // An image button is submitted as click coordinates, name.x and name.y,
                        // both zero, rather than as a name=value pair.
                        sData += "&" + dr["TURL_BTNCONTROL"].ToString() + ".x=0";
                        sData += "&" + dr["TURL_BTNCONTROL"].ToString() + ".y=0";
                        break;
                    default:
                        // Any other button type, including an empty one, sends its configured
                        // value after single-argument placeholder replacement.
                        sData += "&" + dr["TURL_BTNCONTROL"].ToString() + "=" + HttpUtility.UrlEncode(ReplaceValue(dr["TURL_BTNVALUE"].ToString()));
                        break;
                }
            }

            //去除第一個&符號
            if (sData != "") sData = sData.Substring(1);

            objPostRequest.Method = "POST";
            objPostRequest.CookieContainer = objCookies; //引入cookie
            objPostRequest.ContentLength = sData.Length;
            // Without this content type the server would not read the body as form fields.
            objPostRequest.ContentType = "application/x-www-form-urlencoded"; //重要:一定要有此行

            // The body is written and the writer closed before GetResponse, which is what actually
            // sends the request and waits for the reply.
            objPS = new StreamWriter(objPostRequest.GetRequestStream());
            objPS.Write(sData);
            objPS.Flush();
            objPS.Close();

            //送資料到遠端網頁
            objLoginResponse = (HttpWebResponse)objPostRequest.GetResponse();

            //接遠端網頁回應
            objReader = new StreamReader(objLoginResponse.GetResponseStream(), System.Text.Encoding.Default);
            // The whole response is decoded with the system default encoding, and the success,
            // deny and exception markers below are searched for in this text.
            sRead = objReader.ReadToEnd();
            objReader.Close();
            objLoginResponse.Close();
        }
        catch (Exception ex)
        {
            // An error response still holds a connection, so it is closed here. The exception
            // message becomes sRead so the markers are checked against the error text instead.
            if (ex is WebException wex && wex.Response != null) wex.Response.Close();
            sRead = ex.Message;
            sException = ex.Message;
            bRequestFailed = true;
        }

        //初始狀況
        if (dr["TURL_DENY"].ToString() == "" && dr["TURL_SUCCESS"].ToString() == "" && dr["TURL_EXCEPTION"].ToString() == "")
        {
            // With no deny, success or exception marker configured, any completed request counts
            // as success.
            bSuccess = true;
        }

        //比對原始碼是否有拒絕登入字眼
        if (dr["TURL_DENY"].ToString() != "")
        {
            // The deny marker goes through single-argument ReplaceValue, so user placeholders work
            // in it. Its absence means success unless a success marker is also set.
            if (sRead.Contains(ReplaceValue(dr["TURL_DENY"].ToString())))
            {
                bSuccess = false;
            }
            else
            {
                bSuccess = true;
            }
        }

        //比對原始碼是否有成功登入字眼
        if (dr["TURL_SUCCESS"].ToString() != "")
        {
            // When configured, the success marker decides the result, overriding the deny check.
            // With deny "Error" and success "Welcome", a page showing both still counts as
            // success.
            if (sRead.Contains(ReplaceValue(dr["TURL_SUCCESS"].ToString())))
            {
                bSuccess = true;
            }
            else
            {
                bSuccess = false;
            }
        }

        //比對原始碼是否有錯誤字眼
        if (dr["TURL_EXCEPTION"].ToString() != "" && !bSuccess)
        {
            // Exception markers are checked only after a failed login. They are separated by '|',
            // as in "locked|expired", and are matched literally without placeholder replacement.
            foreach (string s in dr["TURL_EXCEPTION"].ToString().Split('|'))
            {
                // Only the first marker found is kept. It is not kept when sException already
                // holds a request error, so the network message wins.
                if (sRead.Contains(s) && sException == "")
                {
                    sException = s;
                }
            }
        }

        //連線失敗時不視為登入成功
        if (bRequestFailed)
        {
            bSuccess = false;
        }

        return bSuccess;
    }

    /// <summary>
    /// 代號轉值
    /// </summary>
    public string ReplaceValue(string sValue)
    {
        // Replaces each supported @...@ token with a value for the user from
        // UserInfo.GetCurrent(). A string without tokens comes back unchanged.
        if (sValue.Contains(@"@userId@"))
            sValue = sValue.Replace(@"@userId@", UserInfo.GetCurrent().UserId);

        if (sValue.Contains(@"@userRocId@"))
            sValue = sValue.Replace(@"@userRocId@", UserInfo.GetRocId(UserInfo.GetCurrent().UserId));

        if (sValue.Contains(@"@userRocIdLast") && UserInfo.GetRocId(UserInfo.GetCurrent().UserId) != "")
        {
            // The digit N of @userRocIdLastN@ is read from the second-to-last character of the
            // whole string, so this works only when that token ends the string. A non-digit there
            // makes Convert.ToInt16 throw.
            int iLast = Convert.ToInt16(sValue.Substring(sValue.Length - 2, 1));
            // With "@userRocIdLast4@" and a 10-character id, iLast is 4 and Substring(6, 4) gives
            // the last four characters. The code counts from position 10 in all cases.
            sValue = sValue.Replace(@"@userRocIdLast" + iLast.ToString() + "@", UserInfo.GetRocId(UserInfo.GetCurrent().UserId).Substring(10 - iLast, iLast));
        }

        if (sValue.Contains(@"@userName@"))
            sValue = sValue.Replace(@"@userName@", UserInfo.GetCurrent().UserName);

        if (sValue.Contains(@"@dept@"))
            sValue = sValue.Replace(@"@dept@", UserInfo.GetCurrent().DeptCode);

        return sValue;
    }

    public string ReplaceValue(string sValue, string sUrl)
    {
        if (sValue.Contains(@"@userId@"))
            sValue = sValue.Replace(@"@userId@", UserInfo.GetCurrent().UserId);

        if (sValue.Contains(@"@userRocId@"))
            sValue = sValue.Replace(@"@userRocId@", UserInfo.GetRocId(UserInfo.GetCurrent().UserId));

        if (sValue.Contains(@"@userRocIdLast") && UserInfo.GetRocId(UserInfo.GetCurrent().UserId) != "")
        {
            int iLast = Convert.ToInt16(sValue.Substring(sValue.Length - 2, 1));
            sValue = sValue.Replace(@"@userRocIdLast" + iLast.ToString() + "@", UserInfo.GetRocId(UserInfo.GetCurrent().UserId).Substring(10 - iLast, iLast));
        }

        if (sValue.Contains(@"@userName@"))
            sValue = sValue.Replace(@"@userName@", UserInfo.GetCurrent().UserName);

        if (sValue.Contains(@"@dept@"))
            sValue = sValue.Replace(@"@dept@", UserInfo.GetCurrent().DeptCode);

        if (sValue.Contains(@"@viewstate@"))
            sValue = sValue.Replace(@"@viewstate@", GetPageInfo("viewstate", ReplaceValue(sUrl)));

        if (sValue.Contains(@"@eventvalidation@"))
            sValue = sValue.Replace(@"@eventvalidation@", GetPageInfo("eventvalidation", ReplaceValue(sUrl)));

        return sValue;
    }

    /// <summary>
    /// Fetches the page with GET and returns the value="..." text from the first line that contains
    /// the marker for sType, ignoring case, and a value attribute. Returns an empty string when no
    /// line matches or sType is unknown. This request uses its own cookie container, separate from
    /// the one the POST uses.
    /// </summary>
    private string GetPageInfo(string sType, string sUrl)
    {
        string sInfo = "";
        CookieContainer objCookies = new CookieContainer();
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUrl);  //請求遠端網址
        request.Method = "GET";
        request.CookieContainer = objCookies;  //引入cookie

        // Errors here are not caught locally. Called from PostData, they reach its catch block and
        // count as a failed request.
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        Stream stream = response.GetResponseStream(); //此時cookie由CookieContainer帶出來了
        StreamReader reader = new StreamReader(stream, System.Text.Encoding.Default);
        string strResponse = reader.ReadToEnd(); //讀取頁面
        reader.Close();
        response.Close();
        int iStart, iEnd;

        switch (sType)
        {
            case "viewstate":
                // Splitting on both CR and LF leaves empty entries between CRLF pairs. Those never
                // match, so they are harmless.
                foreach (string s in strResponse.Split('\r', '\n'))
                {
                    // Any line that contains the word in any letter case counts, so when several
                    // lines qualify, the first one in page order supplies the value.
                    if (s.ToUpper().Contains("VIEWSTATE") && s.Contains("value=\""))
                    {
                        iStart = s.IndexOf("value=\"") + "value=\"".Length;
                        // The value ends at the first double quote after value=", so on <input
                        // value="abc" /> this returns abc.
                        iEnd = s.IndexOf(@"""", iStart);
                        sInfo = s.Substring(iStart, iEnd - iStart);
                        break;
                    }
                }
                break;
            case "eventvalidation":
                foreach (string s in strResponse.Split('\r', '\n'))
                {
                    if (s.ToUpper().Contains("EVENTVALIDATION") && s.Contains("value=\""))
                    {
                        iStart = s.IndexOf("value=\"") + "value=\"".Length;
                        iEnd = s.IndexOf(@"""", iStart);
                        sInfo = s.Substring(iStart, iEnd - iStart);
                        break;
                    }
                }
                break;
            case "ASPNetRecycleSession":
                foreach (string s in strResponse.Split('\r', '\n'))
                {
                    if (s.ToUpper().Contains("ASPNETRECYCLESESSION"))
                    {
                        iStart = s.IndexOf("value=\"") + "value=\"".Length;
                        iEnd = s.IndexOf(@"""", iStart);
                        sInfo = s.Substring(iStart, iEnd - iStart);
                        break;
                    }
                }
                break;
        }

        return sInfo;
    }
    #endregion

    #region 新舊輸入工具共用
    /// <summary>
    /// 取得實際學年度
    /// </summary>
    /// <param name="ym">民國年月份</param>
    /// <returns>實際的學年度</returns>
    public static string GetSemYear(string ym)
    {
        // Padding to five digits keeps the month at positions 3–4: 9901 becomes "09901", which
        // gives year 99 and month 01.
        ym = string.Format("{0:00000}", Convert.ToInt32(ym));
        string e = "";

        // August to December belong to the year as written, while January to July belong to the
        // year before. So 11309 gives "113", and both 11401 and 11403 give "113".
        switch (ym.Substring(3, 2))
        {
            case "08":
            case "09":
            case "10":
            case "11":
            case "12":
                e = int.Parse(ym.Substring(0, 3)).ToString();
                break;
            case "01":
                e = (int.Parse(ym.Substring(0, 3))-1).ToString();
                break;
            case "02":
            case "03":
            case "04":
            case "05":
            case "06":
            case "07":
                e = (int.Parse(ym.Substring(0, 3))-1).ToString();
                break;
        }

        // A month outside 01–12, such as 11300, matches no case and returns an empty string.
        // Non-numeric input throws in Convert.ToInt32.
        return e;
    }

    /// <summary>
    /// 取得實際學年度+學期
    /// </summary>
    /// <param name="ym">民國年月份</param>
    /// <returns>實際的學年度+學期</returns>
    public static string GetSemNo(string ym)
    {
        ym = string.Format("{0:00000}", Convert.ToInt32(ym));
        string e = "";

        // August to January form term 1 and February to July form term 2: 11309 gives "1131",
        // 11401 gives "1131", 11403 gives "1132".
        switch (ym.Substring(3, 2))
        {
            case "08":
            case "09":
            case "10":
            case "11":
            case "12":
                e = int.Parse(ym.Substring(0, 3)).ToString()+"1";
                break;
            case "01":
                e = (int.Parse(ym.Substring(0, 3)) - 1).ToString()+"1";
                break;
            case "02":
            case "03":
            case "04":
            case "05":
            case "06":
            case "07":
                e = (int.Parse(ym.Substring(0, 3)) - 1).ToString()+"2";
                break;
        }

        return e;
    }

    /// <summary>
    /// 取得位移後的學年度+學期
    /// </summary>
    /// <param name="sInput">民國年月份或學年度+學期</param>
    /// <param name="iStep">位移學期數</param>
    /// <param name="sType">輸入類型(ym/basesemno)</param>
    /// <returns>實際的學年度+學期</returns>
    public static string GetSemNo(string sInput, int iStep, string sType)
    {
        //先取得一個當學年度+學期
        string sSemNo = GetSemNo(BaseClass.Date.GetCurrentRocYM());

        // "ym" converts sInput to a semester code, "basesemno" takes it as a code already, and any
        // other type keeps the current semester worked out from today.
        switch (sType)
        {
            case "ym":
                sSemNo = GetSemNo(sInput);
                break;
            case "basesemno":
                sSemNo = sInput;
                break;
        }

        string ret = "";

        int iBaseSemNo=0;
        // A code that is not an integer, or a step of zero, returns an empty string rather than
        // the base code.
        if (int.TryParse(sSemNo, out iBaseSemNo) && iStep != 0)
        {
            if (iStep > 0)
            {
                for (int i = 1; i <= iStep; i++)
                {
                    iBaseSemNo += 1;
                    // Going forward, term 3 does not exist, so 1132 plus one step becomes 1133 and
                    // then rolls to 1141.
                    if (iBaseSemNo % 10 == 3)
                    {
                        iBaseSemNo = ((iBaseSemNo / 10) + 1) * 10 + 1;
                    }
                }
            }
            else
            {                                
                for (int i = -1;  i >= iStep; i--)
                {
                    iBaseSemNo -= 1;
                    // Going back, term 0 does not exist, so 1131 minus one step becomes 1130 and
                    // then rolls to 1122; with a step of -2 the result is 1121.
                    if (iBaseSemNo % 10 == 0)
                    {
                        iBaseSemNo = ((iBaseSemNo / 10)-1) * 10 + 2;
                    }
                }
            }            

            ret = iBaseSemNo.ToString();
        }

        return ret;
    }
    #endregion

    #region 歷程工具頻率轉換
    /// <summary>
    /// Moves one month's OBS_RECORD rows to the next state: type 14 turns initial into process, and
    /// type 26 turns process into finish. Any other type changes nothing. sError is empty on
    /// success and holds the exception message otherwise.
    /// </summary>
    public void doAutoTrans(bool bMustDo, int iType, int iYM, out string sError)
    {
        sError = "";
        BaseClass.Data.DB db = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));

        try
        {
            // The check, the update and the log insert all share this transaction, so a failure at
            // any step rolls all of them back.
            db.BeginTrans();

            //查詢當日是否已經執行過
            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
            sbSQL.Append(" select AT_TRANSDATE from OBS_AUTOTRANS where AT_TRANSDATE=? ");

            BaseClass.Data.DBParams sqlParam = new BaseClass.Data.DBParams();
            sqlParam.Add(new BaseClass.Data.DBParam("@AT_TRANSDATE", BaseClass.Date.GetCurrentAdDate()));

            // The work runs when no OBS_AUTOTRANS row carries today's date or when bMustDo forces
            // it. Each run writes such a row, which blocks a second unforced run on the same day.
            if (!db.Query(sbSQL.ToString(), sqlParam.ToArray()) || bMustDo)
            {
               
                switch (iType)
                {
                    case 14:
                        //找尋到指定日期草稿單
                        sbSQL = new System.Text.StringBuilder();
                        sbSQL.Append(" select ");
                        // Builds one display label per record from its entry date and the
                        // verifier, department and class names. The left joins with isnull keep a
                        // record even when a name is missing.
                        sbSQL.Append(" replace(right(convert(date,dateadd(year,2089 ,cast (REC_ENTERDATE as varchar)),103),9),'-','/')+'-'+isnull(B.UB_NAME,'')+'-'+isnull(F.DPT_DEPTNAME,'')+'-'+isnull(E.DC_CLASSNAME,'') as [TEXT]");
                        sbSQL.Append(" from OBS_RECORD A");
                        sbSQL.Append(" left join SYS_USERBASE B on B.UB_USERID=A.REC_VERIFIER");
                        sbSQL.Append(" left join SYS_DEPTCLASS E on E.DC_VERIFIER=A.REC_VERIFIER and E.DC_DEPTCODE=A.REC_DEPTCODE and E.DC_CLASSCODE=A.REC_CLASSCODE");
                        sbSQL.Append(" left join SYS_DEPT F on F.DPT_DEPTCODE=A.REC_DEPTCODE");
                        // iYM is used as a prefix of REC_ENTERDATE, so 11309 selects every entry
                        // date that starts with those digits.
                        sbSQL.Append(" where REC_ENTERDATE like ?");
                        sbSQL.Append(" and REC_REPSTATE=?");

                        sqlParam = new BaseClass.Data.DBParams();
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_ENTERDATE", iYM + "%"));
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_REPSTATE", "initial"));
                        

                        System.Data.DataTable dtRows = new System.Data.DataTable();
                        // An empty result throws as well, so no state change and no log row are
                        // made for a month that has nothing in the initial state.
                        if (!db.Query(ref dtRows, sbSQL.ToString(), sqlParam.ToArray()))
                        {
                            if (db.Exception != null)
                            {
                                throw new Exception(db.Exception.Message);
                            }
                            else
                            {
                                throw new Exception("無資料可轉換成初稿");
                            }
                        }

                        sbSQL = new System.Text.StringBuilder();
                        sbSQL.Append(" update OBS_RECORD set REC_REPSTATE=?");
                        sbSQL.Append(" where REC_ENTERDATE like ?");
                        sbSQL.Append(" and REC_REPSTATE=?");

                        sqlParam = new BaseClass.Data.DBParams();
                        // The parameters follow the order of the ? markers: new state, month
                        // prefix, then old state.
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_REPSTATE", "process"));
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_ENTERDATE", iYM + "%"));
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_REPSTATE", "initial"));
                        if (!db.ExecuteSQL(sbSQL.ToString(), sqlParam.ToArray()))
                        {
                            if (db.Exception != null)
                            {
                                throw new Exception(db.Exception.Message);
                            }
                        }

                        sbSQL = new System.Text.StringBuilder();
                        sbSQL.Append(" insert into OBS_AUTOTRANS (  ");
                        sbSQL.Append(" AT_SN,AT_TRANSDATE, AT_ACTION, AT_DETAIL, AT_UPDDATE, AT_UPDUSER ");
                        sbSQL.Append(" ) values ( ");
                        // AT_SN is computed inside the insert as the current maximum plus one,
                        // starting at 1 for an empty table.
                        sbSQL.Append(" (select isnull(max(AT_SN),0)+1 from OBS_AUTOTRANS) , ? , ? , ? , ? , ? ");
                        sbSQL.Append(" ) ");

                        sqlParam = new BaseClass.Data.DBParams();
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_TRANSDATE", BaseClass.Date.GetCurrentAdDate()));
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_ACTION", "草稿轉成初稿" + dtRows.Rows.Count + "篇"));
                        // The detail field joins every label found by the select with '@', and the
                        // action text records how many there were.
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_DETAIL", String.Join("@", Array.ConvertAll<DataRow, string>(dtRows.Select(), dr => dr["TEXT"].ToString()))));
                        // Formatting and parsing again drops the fraction of a second from the
                        // timestamp.
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_UPDUSER", UserInfo.GetCurrent().login_UserId));
                        if (!db.ExecuteSQL(sbSQL.ToString(), sqlParam.ToArray()))
                        {
                            if (db.Exception != null)
                            {
                                throw new Exception(db.Exception.Message);
                            }
                        }
                        break;
                    // Type 26 follows the same select, update and log steps for rows in the
                    // process state, and also stamps today's date as the finish date.
                    case 26:
                        //找尋到指定日期初稿單
                        sbSQL = new System.Text.StringBuilder();
                        sbSQL.Append(" select ");
                        sbSQL.Append(" replace(right(convert(date,dateadd(year,2089 ,cast (REC_ENTERDATE as varchar)),103),9),'-','/')+'-'+isnull(B.UB_NAME,'')+'-'+isnull(F.DPT_DEPTNAME,'')+'-'+isnull(E.DC_CLASSNAME,'') as [TEXT]");
                        sbSQL.Append(" from OBS_RECORD A");
                        sbSQL.Append(" left join SYS_USERBASE B on B.UB_USERID=A.REC_VERIFIER");
                        sbSQL.Append(" left join SYS_DEPTCLASS E on E.DC_VERIFIER=A.REC_VERIFIER and E.DC_DEPTCODE=A.REC_DEPTCODE and E.DC_CLASSCODE=A.REC_CLASSCODE");
                        sbSQL.Append(" left join SYS_DEPT F on F.DPT_DEPTCODE=A.REC_DEPTCODE");
                        sbSQL.Append(" where REC_ENTERDATE like ?");
                        sbSQL.Append(" and REC_REPSTATE=?");
                        
                        sqlParam = new BaseClass.Data.DBParams();
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_ENTERDATE", iYM + "%"));
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_REPSTATE", "process"));
                        dtRows = new System.Data.DataTable();
                        
                        if (!db.Query(ref dtRows, sbSQL.ToString(), sqlParam.ToArray()))
                        {
                            if (db.Exception != null)
                            {
                                throw new Exception(db.Exception.Message);
                            }
                            else
                            {
                                throw new Exception("無資料可轉換成完稿");
                            }
                        }

                        sbSQL = new System.Text.StringBuilder();
                        sbSQL.Append(" update OBS_RECORD set REC_REPSTATE=?,REC_FINISHDATE=?");
                        sbSQL.Append(" where REC_ENTERDATE like ?");
                        sbSQL.Append(" and REC_REPSTATE=?");

                        sqlParam = new BaseClass.Data.DBParams();
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_REPSTATE", "finish"));
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_FINISHDATE", BaseClass.Date.GetCurrentAdDate()));
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_ENTERDATE", iYM + "%"));
                        sqlParam.Add(new BaseClass.Data.DBParam("@REC_REPSTATE", "process"));
                        if (!db.ExecuteSQL(sbSQL.ToString(), sqlParam.ToArray()))
                        {
                            if (db.Exception != null)
                            {
                                throw new Exception(db.Exception.Message);
                            }
                        }

                        sbSQL = new System.Text.StringBuilder();
                        sbSQL.Append(" insert into OBS_AUTOTRANS (  ");
                        sbSQL.Append(" AT_SN,AT_TRANSDATE, AT_ACTION, AT_DETAIL, AT_UPDDATE, AT_UPDUSER ");
                        sbSQL.Append(" ) values ( ");
                        sbSQL.Append(" (select isnull(max(AT_SN),0)+1 from OBS_AUTOTRANS) , ? , ? , ? , ? , ? ");
                        sbSQL.Append(" ) ");

                        sqlParam = new BaseClass.Data.DBParams();
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_TRANSDATE", BaseClass.Date.GetCurrentAdDate()));
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_ACTION", "初稿轉成完稿" + dtRows.Rows.Count + "篇"));
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_DETAIL", String.Join("@", Array.ConvertAll<DataRow, string>(dtRows.Select(), dr => dr["TEXT"].ToString()))));
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                        sqlParam.Add(new BaseClass.Data.DBParam("@AT_UPDUSER", UserInfo.GetCurrent().login_UserId));
                        if (!db.ExecuteSQL(sbSQL.ToString(), sqlParam.ToArray()))
                        {
                            if (db.Exception != null)
                            {
                                throw new Exception(db.Exception.Message);
                            }
                        }
                        break;
                }

            }
            // The commit also runs when the work was skipped or the type matched no case, since
            // the transaction is open either way.
            db.CommitTrans();
        }
        catch (Exception ex)
        {
            db.RollbackTrans();
            // A no-data exception ("無資料可轉換…") is returned in sError without being logged. Every
            // other failure is also written to the error log.
            if (ex.Message.Contains("無資料可轉換") == false)
            {
                ProjSettings.WriteErrorLog(ex);
            }
            sError = ex.Message;
        }
    }
    #endregion

   
}
