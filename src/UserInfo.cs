/*
 * Keeps the signed-in user's identity in the ASP.NET session and runs the account, permission and
 * usage-count work around it against the ProjSystem database. UserLogin reads the account through
 * ProjSystem, which appends extra system types from SYS_PGMGRP and SYS_USERATTACH, picks the group
 * with SplitGroupName and resolves a linked ID with GetAttachID. It then passes a row to the
 * constructor, which writes the new instance into Session, where GetCurrent and IsLogin read it
 * back. CreateAuthority and DeleteAuthority expand program IDs to their ancestors with
 * GetRecursiveToParent and rewrite SYS_PGMGRP rows inside a transaction. WriteLog and DoStatistics
 * fold SYS_LOG rows into per-user, per-page and daily counters before deleting them. Each query
 * uses positional ? markers, so its parameters must be added in marker order.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Data;
using Data = BaseClass.Data;

/// <summary>
/// UserInfo 的摘要描述
/// </summary>
[Serializable]
public class UserInfo
{
    #region "public var"
    //登入的使用者資訊
    public string login_UserId { get; private set; }
    public string login_UserName { get; private set; }
    public string login_DeptCode { get; private set; }
    public string login_DeptName { get; private set; }
    /// <summary>
    /// Holds the single group that SplitGroupName picks for the system kind given to UserLogin;
    /// when that kind is not in the type list, the whole comma-separated GROUP value is kept
    /// instead.
    /// </summary>
    public string login_Group { get; private set; }
    /// <summary>
    /// Comma-separated type list from ProjSystem, which may carry types appended from SYS_PGMGRP
    /// and SYS_USERATTACH after the stored UB_SYSTYPE.
    /// </summary>
    public string login_SysType { get; private set; }
    /// <summary>
    /// Not read from the row: the constructor stamps it with BaseClass.Date.GetCurrentAdDateTime()
    /// at construction, for logged-in and placeholder instances alike.
    /// </summary>
    public string login_LoginTime { get; private set; }
    /// <summary>
    /// Taken from the current request's UserHostAddress in the constructor, so it needs an active
    /// HttpContext.
    /// </summary>
    public string login_LoginIP { get; private set; }
    //登入前使用者所具有的資訊
    public string UserId { get; private set; }
    public string UserName { get; private set; }
    public string DeptCode { get; private set; }
    public string DeptName { get; private set; }

    #endregion
    #region "Constructor"
    /// <summary>
    /// Every construction overwrites the session entry, so the newest instance becomes the current
    /// user. The row must expose the ten columns UserLogin defines, by these exact names; a missing
    /// column makes the DataRow indexer throw ArgumentException.
    /// </summary>
    public UserInfo(DataRow drLogin)
        {
            if (drLogin != null)
            {
                // Values are copied with ToString(), so a DBNull cell becomes "", and an empty
                // login_UserId is read by IsLogin as logged out.
                this.login_UserId = drLogin["login_UserId"].ToString();
                this.login_UserName = drLogin["login_UserName"].ToString();
                this.login_DeptCode = drLogin["login_DeptCode"].ToString();
                this.login_DeptName = drLogin["login_DeptName"].ToString();
                this.login_SysType = drLogin["login_SysType"].ToString();
                this.login_Group = drLogin["login_Group"].ToString();
                this.login_LoginTime = BaseClass.Date.GetCurrentAdDateTime();
                // Both branches read HttpContext.Current.Request, so constructing an instance
                // outside a web request throws NullReferenceException.
                this.login_LoginIP = System.Web.HttpContext.Current.Request.UserHostAddress;
                this.UserId = drLogin["UserId"].ToString();
                this.UserName = drLogin["UserName"].ToString();
                this.DeptCode = drLogin["DeptCode"].ToString();
                this.DeptName = drLogin["DeptName"].ToString();
            }
            //假設沒登入，登入前各資訊為空
            else
            {
                // An empty login_UserId is the marker IsLogin tests; the time and IP below are
                // still recorded for the placeholder.
                this.login_UserId = "";
                this.login_UserName = "";
                this.login_DeptCode = "";
                this.login_DeptName = "";
                this.login_SysType = "";
                this.login_Group = "";
                this.login_LoginTime = BaseClass.Date.GetCurrentAdDateTime();
                this.login_LoginIP = System.Web.HttpContext.Current.Request.UserHostAddress;
                this.UserId = "";
                this.UserName = "";
                this.DeptCode = "";
                this.DeptName = "";
            }
            // GetCurrent reads this entry, and UserLogin depends on it by returning GetCurrent()
            // right after construction.
            System.Web.HttpContext.Current.Session[UserInfo.KEY_USERINFO] = this;
        }
    #endregion

    #region "method"

    /// <summary>
    /// 取得目前使用者，若尚未登入則回傳初始無登入的資訊
    /// </summary>
    /// <returns></returns>
    public static UserInfo GetCurrent()
        {
            // A missing entry casts to null; an object of another type stored under the same key
            // would raise InvalidCastException here.
            UserInfo UserInfo = (UserInfo)System.Web.HttpContext.Current.Session[UserInfo.KEY_USERINFO];
            if (UserInfo == null)
            {
                // Constructing the placeholder also stores it in Session, so later calls in the
                // same session find it instead of building another one.
                UserInfo = new UserInfo(null);
            }
            return UserInfo;
        }

    /// <summary>
    /// 取得是否已經登入了
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    public static bool IsLogin
        {
            get
            {
                // True only when the session's user has a non-empty login_UserId; calling it with
                // no session entry also stores a logged-out placeholder through GetCurrent.
                return !string.IsNullOrEmpty(UserInfo.GetCurrent().login_UserId);
            }
        }

    /// <summary>
    /// 使用者登入
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="sysKind"></param>
    /// <returns></returns>
    public static UserInfo UserLogin(string userId, string sysKind)
        {
            // The table only supplies a schema for NewRow; the rows built below are never added to
            // it, and the constructor reads them by these column names.
            DataTable dtLogin = new DataTable();

            dtLogin.Columns.Add("login_UserId", typeof(string));
            dtLogin.Columns.Add("login_UserName", typeof(string));
            dtLogin.Columns.Add("login_DeptCode", typeof(string));
            dtLogin.Columns.Add("login_DeptName", typeof(string));
            dtLogin.Columns.Add("login_SysType", typeof(string));
            dtLogin.Columns.Add("login_Group", typeof(string));
            dtLogin.Columns.Add("UserId", typeof(string));
            dtLogin.Columns.Add("UserName", typeof(string));
            dtLogin.Columns.Add("DeptCode", typeof(string));
            dtLogin.Columns.Add("DeptName", typeof(string));

            DataRow drLogin = null;
            DataRow drNew = null;
            // An empty sNewID means no linked ID exists for this system kind; both branches below
            // test it against "".
            string sNewID = "";

            //取得系統整合帳號使用者資訊
            drLogin = ProjSystem(userId);

            //取得顯示系統使用者所具有附加功能的使用者ID
            sNewID = GetAttachID(userId, sysKind);

            //若為沒附加功能的使用者：登入時-->沒附加功能ID,登入後-->登入者的系統整合帳號
            if (drLogin != null && sNewID == "")
            {
                // Plain case: login_ and display fields come from the same account row, trimmed;
                // only the department name needs an extra SYS_DEPT lookup.
                DataRow drPlain = dtLogin.NewRow();
                drPlain["login_UserId"] = drLogin["USERID"].ToString().Trim();
                drPlain["login_UserName"] = drLogin["NAME"].ToString().Trim();
                drPlain["login_DeptCode"] = drLogin["DEPT"].ToString().Trim();
                drPlain["login_DeptName"] = GetDeptName(drLogin["DEPT"].ToString().Trim());
                drPlain["login_SysType"] = drLogin["SYSTYPE"].ToString().Trim();
                // SYSTYPE and GROUP are passed untrimmed and matched by position. Example: SYSTYPE
                // "staff,lib", GROUP "g1,g2" and sysKind "lib" give "g2"; sysKind "x" gives the
                // whole "g1,g2".
                drPlain["login_Group"] = SplitGroupName(drLogin["SYSTYPE"].ToString(), drLogin["GROUP"].ToString(), sysKind);
                drPlain["UserId"] = drLogin["USERID"].ToString().Trim();
                drPlain["UserName"] = drLogin["NAME"].ToString().Trim();
                drPlain["DeptCode"] = drLogin["DEPT"].ToString().Trim();
                // Reuses the name just looked up rather than querying SYS_DEPT again, since both
                // department codes come from the same DEPT value.
                drPlain["DeptName"] = drPlain["login_DeptName"];
                // The constructor stores the new instance in Session, replacing any earlier user,
                // and GetCurrent below returns that same object.
                UserInfo UserInfo = new UserInfo(drPlain);

                return UserInfo.GetCurrent();
            }

            //若使用者具有附加功能之ID(附加功能，不需再區分顯示系統資訊及登入系統資訊)
            if (drLogin != null && sNewID != "")
            {
                //登入時-->登入系統整合帳號，登入後-->附加功能ID
                DataRow drAttach = dtLogin.NewRow();
                // Linked case: the login_ fields still describe the account that signed in,
                // exactly as in the plain case; only the display fields change.
                drAttach["login_UserId"] = drLogin["USERID"].ToString().Trim();
                drAttach["login_UserName"] = drLogin["NAME"].ToString().Trim();
                drAttach["login_DeptCode"] = drLogin["DEPT"].ToString().Trim();
                drAttach["login_DeptName"] = GetDeptName(drLogin["DEPT"].ToString().Trim());
                drAttach["login_SysType"] = drLogin["SYSTYPE"].ToString().Trim();
                drAttach["login_Group"] = SplitGroupName(drLogin["SYSTYPE"].ToString(), drLogin["GROUP"].ToString(), sysKind);

                // A linked ID with no SYS_USERBASE row shows the signed-in account itself.
                drNew = ProjSystem(sNewID) ?? drLogin;
                drAttach["UserId"] = drNew["USERID"].ToString().Trim();
                drAttach["UserName"] = drNew["NAME"].ToString().Trim();
                drAttach["DeptCode"] = drNew["DEPT"].ToString().Trim();
                // The department name is looked up for the linked account's own DEPT, so it can
                // differ from login_DeptName.
                drAttach["DeptName"] = GetDeptName(drNew["DEPT"].ToString().Trim());
                UserInfo UserInfo = new UserInfo(drAttach);

                return UserInfo.GetCurrent();
            }

            // Reached when the ID has no account row (or its query failed): this leaves the
            // logged-out placeholder in the session.
            new UserInfo(null);
            // Callers see this outcome as IsLogin being false, because the placeholder's
            // login_UserId is empty.
            return UserInfo.GetCurrent();
        }

    /// <summary>
    /// 取得系統整合(SYS_USERBASE)使用者資訊
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static DataRow ProjSystem(string userId)
        {

            // Returns the first SYS_USERBASE row for the ID with two added columns, SYSTYPE and
            // GROUP, holding a merged type list and a group list of matching positions; returns
            // null when no row is found.
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSQL;
            DataTable dtLogin = new DataTable();
            DataRow drLogin = null;

            //取得系統整合帳號使用者資訊
            strSQL = "";
            strSQL += " select ";
            strSQL += " UB_USERID as USERID, UB_NAME as NAME,UB_DEPT as DEPT,";
            strSQL += " UB_SYSTYPE as OLD_TYPE,";
            strSQL += " UB_GROUP as OLD_GROUP";
            strSQL += " from SYS_USERBASE A";
            // The Chinese_Taiwan_Stroke_CS_AS collation makes this ID match case-sensitive, so
            // "abc" and "ABC" are different accounts here, while GetAttachID and the other lookups
            // use the column's own collation.
            strSQL += " where UB_USERID collate Chinese_Taiwan_Stroke_CS_AS=? ";
            Data.DBParams Param1 = new Data.DBParams();
            Param1.Add(new Data.DBParam("@UB_USERID", userId));
            // A failed query is only logged; with no rows the method skips the block below and
            // returns null, which UserLogin treats as an unknown account.
            if (!o_DB.Query(ref dtLogin, strSQL, Param1.ToArray()))
            {
                if (o_DB.Exception != null)
                {
                    ProjSettings.WriteErrorLog(o_DB.Exception);
                }
            }

            //若存在系統整合帳號時
            if (dtLogin.Rows.Count > 0)
            {
                // SYSTYPE and GROUP start as copies of OLD_TYPE and OLD_GROUP and grow below,
                // while OLD_TYPE stays unchanged as the list the duplicate check compares against.
                dtLogin.Columns.Add("SYSTYPE", typeof(string));
                dtLogin.Rows[0]["SYSTYPE"] = "";
                dtLogin.Columns.Add("GROUP", typeof(string));
                dtLogin.Rows[0]["GROUP"] = "";
                dtLogin.Rows[0]["SYSTYPE"] = dtLogin.Rows[0]["OLD_TYPE"].ToString();
                dtLogin.Rows[0]["GROUP"] = dtLogin.Rows[0]["OLD_GROUP"].ToString();
                //組系統類別及附加值
                o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                DataTable dtTmp = null;
                strSQL = "";
                // UNION removes duplicates between the group-grant and attach sources, so a type
                // present in both is appended once. Both markers take the same user ID, once as
                // PG_GRPID and once as UA_ID.
                strSQL += " select PG_SYSTYPE as ADD_SYSTYPE from SYS_PGMGRP where PG_GRPID=?";
                strSQL += " union";
                strSQL += " select UA_SYSTYPE as ADD_SYSTYPE from SYS_USERATTACH where UA_ID=?";
                Data.DBParams Param2 = new Data.DBParams();
                Param2.Add(new Data.DBParam("@PG_GRPID", userId));
                Param2.Add(new Data.DBParam("@UA_ID", userId));
                if (o_DB.Query(ref dtTmp, strSQL, Param2.ToArray()) == true)
                {
                    // Appended types follow the union's row order; SplitGroupName relies only on
                    // SYSTYPE and GROUP keeping the same positions.
                    foreach (DataRow dr in dtTmp.Rows)
                    {
                        if (dtLogin.Rows[0]["OLD_TYPE"].ToString() != "")
                        {
                            // A type already in the original comma list is skipped. With OLD_TYPE
                            // "staff,admin", an added type "adm" is still appended.
                            if (("," + dtLogin.Rows[0]["OLD_TYPE"].ToString() + ",").Contains("," + dr["ADD_SYSTYPE"].ToString() + ",") == false)
                            {
                                dtLogin.Rows[0]["SYSTYPE"] += "," + dr["ADD_SYSTYPE"].ToString();
                                // GROUP gets the type name itself when the user has an attach ID
                                // for that type, otherwise an empty entry. Example: OLD_TYPE
                                // "staff", OLD_GROUP "g1" and an extra "lib" with an attach ID
                                // give SYSTYPE "staff,lib" and GROUP "g1,lib".
                                dtLogin.Rows[0]["GROUP"] += "," + (GetAttachID(userId, dr["ADD_SYSTYPE"].ToString()) != "" ? dr["ADD_SYSTYPE"].ToString() : "");
                            }
                        }

                        // When the stored type is empty, the first extra row starts SYSTYPE and
                        // GROUP and each later one is appended, as above.
                        if (dtLogin.Rows[0]["OLD_TYPE"].ToString() == "")
                        {
                            // bFirst is read from SYSTYPE, not OLD_TYPE, because SYSTYPE already
                            // holds the types appended by earlier rows of this loop.
                            bool bFirst = dtLogin.Rows[0]["SYSTYPE"].ToString() == "";
                            dtLogin.Rows[0]["SYSTYPE"] = (bFirst ? "" : dtLogin.Rows[0]["SYSTYPE"] + ",") + dr["ADD_SYSTYPE"].ToString();
                            dtLogin.Rows[0]["GROUP"] = (bFirst ? "" : dtLogin.Rows[0]["GROUP"] + ",") + (GetAttachID(userId, dr["ADD_SYSTYPE"].ToString()) != "" ? dr["ADD_SYSTYPE"].ToString() : "");
                        }
                    }
                }

                // Only the first row is returned; further rows with the same ID are not read.
                drLogin = dtLogin.Rows[0];
            }

            return drLogin;
        }

    /// <summary>
    /// 取得使用者部門名稱
    /// </summary>
    /// <param name="deptCode"></param>
    /// <returns></returns>
    public static string GetDeptName(string deptCode)
        {
            // One-value lookup of DPT_DEPTNAME in SYS_DEPT; UserLogin calls it once for a plain
            // login and twice for a linked one.
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSQL;
            string strDeptName = "";

            strSQL = "";
            strSQL += " select ";
            strSQL += " DPT_DEPTNAME";
            strSQL += " from SYS_DEPT ";
            strSQL += " where DPT_DEPTCODE=?";
            Data.DBParams Param1 = new Data.DBParams();
            Param1.Add(new Data.DBParam("@DPT_DEPTCODE", deptCode));
            strDeptName = o_DB.QueryFld(strSQL, Param1.ToArray(), "");

            return strDeptName;
        }

    /// <summary>
    ///  切割出系統整合帳號之該系統類別對應之功能角色
    /// </summary>
    /// <param name="userSysKind"></param>
    /// <param name="userGroup"></param>
    /// <param name="sysKind"></param>
    /// <returns></returns>
    public static string SplitGroupName(string userSysKind, string userGroup, string sysKind)
        {
            // The default is the whole userGroup, returned when sysKind matches no entry. Entries
            // are compared exactly and not trimmed one by one, so in "staff, lib" the second item
            // is " lib" and does not match "lib".
            string strGroup = userGroup;
            for (int i = 0; i < userSysKind.Trim().Split(new char[] { ',' }).Length; i++)
            {
                if (userSysKind.Trim().Split(new char[] { ',' })[i] == sysKind)
                {
                    // Takes the group at the same index as the matching type, so userGroup needs
                    // at least i+1 comma entries or the array index throws
                    // IndexOutOfRangeException. Example: types "a,b,c", groups "g1,g2" and sysKind
                    // "c" reach index 2 and throw.
                    strGroup = userGroup.Trim().Split(new char[] { ',' })[i];
                    // The first match wins when a type appears twice in the list.
                    break;
                }
            }
            return strGroup;
        }

    /// <summary>
    /// 取得使用者附加功能的ID
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="sysKind"></param>
    /// <returns></returns>
    public static string GetAttachID(string userId, string sysKind)
        {
            // Returns UA_ATTACHID for the system type and user pair; UserLogin and ProjSystem both
            // treat an empty result as having no linked ID.
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSQL;
            Data.DBParams Param = new Data.DBParams();
            string sNewID = "";

            strSQL = "";
            strSQL += " select ";
            strSQL += " UA_ATTACHID ";
            strSQL += " from SYS_USERATTACH ";
            strSQL += " where UA_SYSTYPE=?";
            strSQL += " and UA_ID=?";
            // Added in marker order: the system type first, then the user ID, as in the where
            // clause.
            Param.Add(new Data.DBParam("@UA_SYSTYPE", sysKind));
            Param.Add(new Data.DBParam("@UA_ID", userId));
            sNewID = o_DB.QueryFld(strSQL, Param.ToArray(), "");

            return sNewID;
        }

    /// <summary>
    /// 取得使用者的加密身分證號碼
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static string GetRocId(string userId)
        {
            // Reads the stored UPF_ROCID, which CreateNewID writes through AESEncode with
            // ProjSettings.SystemEncryptkey, and reverses it with AESDecode using the same key, so
            // both sides depend on that key staying the same.
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSQL;
            Data.DBParams Param = new Data.DBParams();
            string sReturn = "";

            strSQL = "";
            strSQL += " select ";
            strSQL += " UPF_ROCID";
            strSQL += " from SYS_USERPROFILE ";
            strSQL += " where UPF_USERID=?";
            Param.Add(new Data.DBParam("@UPF_USERID", userId));

            sReturn = o_DB.QueryFld(strSQL, Param.ToArray(), "");
            sReturn = BaseClass.Text.Encryption.AESDecode(sReturn, ProjSettings.SystemEncryptkey);
            return sReturn;
        }

    /// <summary>
    /// 取得使用者屬性
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="sAttr"></param>
    /// <returns></returns>
    public static string GetUserAttr(string userId, string sAttr)
        {
            // sAttr must be one of the selected column names, such as "UB_NAME" or "UPF_EMAIL1";
            // any other name makes dr[sAttr] throw, the catch logs it, and "" is returned.
            string strValue = "";
            DataRow dr = null;
            Data.DBParams Param;
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSQL;



            strSQL = "";
            strSQL += " select ";
            strSQL += " UB_USERID, UB_PWD, UB_NAME, UB_DEPT, UB_SYSTYPE, ";
            strSQL += " UB_GROUP, UB_BASETYPE, UB_STARTDATE, UB_ENDDATE, UB_NOTE, ";
            strSQL += " UB_THEME, UB_APPSETTING,";
            strSQL += " UPF_USERID, UPF_GENDER, UPF_BIRTH, UPF_CPHONE, UPF_PHONE,";
            strSQL += " UPF_AREACODE, UPF_ADDR, UPF_EMAIL1,UPF_EMAIL2, UPF_COUNTRY, ";
            strSQL += " UPF_TEACHERTYPE,UPF_EDUCATION";
            strSQL += " from SYS_USERBASE ";
            // The left join keeps an account that has no SYS_USERPROFILE row; its UPF_ columns are
            // then DBNull and read as "" through ToString().
            strSQL += " left join SYS_USERPROFILE  on UPF_USERID=UB_USERID";
            strSQL += " where UB_USERID=?";

            Param = new Data.DBParams();
            Param.Add(new Data.DBParam("@UB_USERID", userId));
            try
            {
                if (!o_DB.Query(ref dr, strSQL, Param.ToArray()))
                {
                    if (o_DB.Exception != null)
                    {
                        // A failed query with an exception is rethrown only so the catch below
                        // logs it; the method still returns "" rather than passing the error on.
                        throw (new Exception(o_DB.Exception.Message));
                    }
                }
                else
                {
                    strValue = dr[sAttr].ToString();
                }
            }
            catch (Exception ex)
            {
                ProjSettings.WriteErrorLog(ex);
            }
            return strValue;
        }

    /// <summary>
    /// 取得登入時的新興訓練單位編碼及新增時使用者預設密碼
    /// </summary>
    /// <param name="rocId"></param>
    /// <returns></returns>
    public static string GetNewID(string rocId)
        {
            // Builds a candidate ID without writing anything: the first character and characters 7
            // to 10 of rocId, then a two-digit sequence. rocId needs at least 10 characters or
            // Substring throws ArgumentOutOfRangeException.
            string sNewId = "";
            //正常處理
            if (sNewId == "")
            {
                string strNewID;
                // Example: rocId "X000012345" gives "X" plus "2345", the prefix "X2345".
                strNewID = rocId.Substring(0, 1) + rocId.Substring(6, 4);

                BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                string strSQL;
                Data.DBParams Param = new Data.DBParams();

                strSQL = "";
                // substring(UB_USERID,6,2) is the sequence after the five-character prefix; the
                // largest one plus one is padded to two digits. With "X234501" and "X234502"
                // stored it yields "03"; with none, max is null, isnull gives 0 and the result is
                // "01"; after "99", 100 is cut to its last two digits, "00".
                strSQL += " select right('00' + CAST((isnull((max(substring(UB_USERID,6,2))),0)+1) as varchar), 2) ";
                strSQL += " from SYS_USERBASE ";
                strSQL += " where UB_USERID like ?";
                // The like pattern is the prefix plus two "_" wildcards, so only seven-character
                // IDs with this prefix are counted.
                Param.Add(new Data.DBParam("@UB_USERID", strNewID + "__"));
                // Nothing is inserted here; CreateNewID repeats the same count right before its
                // own insert.
                strNewID += o_DB.QueryFld(strSQL, Param.ToArray(), "01");
                sNewId = strNewID;
            }
            return sNewId;
        }

    /// <summary>
    /// 建立新的使用者資訊
    /// </summary>
    /// <param name="rocId"></param>
    /// <param name="lstParam"></param>
    /// <returns></returns>
    public static string CreateNewID(string rocId, Dictionary<string, string> lstParam)
        {
            // Resolves an account ID for a person in three steps: reuse an account active today,
            // prefer an existing "passistant" account and reset its dates, and only otherwise
            // insert a new SYS_USERBASE and SYS_USERPROFILE pair. Returns the ID, or "" when the
            // insert fails.
            string sNewId = "";
            if (sNewId == "")
            {
                //有通過檢查
                //檢查是否有已使用者新需求或合併而失效
                BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                string strSQL;
                strSQL = "";
                strSQL += " select ";
                strSQL += " UB_USERID,UB_BASETYPE";
                strSQL += " from SYS_USERBASE ";
                strSQL += " left join SYS_USERPROFILE  on UPF_USERID=UB_USERID";
                // The ROC ID is matched in encrypted form, so rows are found only when AESEncode
                // gives the same text for the same input and key as when the row was written.
                strSQL += " where UPF_ROCID =?";
                strSQL += " and UB_SYSTYPE =?";
                // Both bounds take today's ROC date as an integer, so only accounts with start on
                // or before today and end on or after today count; CloseID's end date of yesterday
                // drops an account from this check. GetCurrentRocDate must return digits or
                // Convert.ToInt32 throws FormatException.
                strSQL += " and (UB_STARTDATE<= ? and UB_ENDDATE >= ?)";
                DataTable dtData = new DataTable();
                Data.DBParams Param = new Data.DBParams();
                Param.Add(new Data.DBParam("@UPF_ROCID", BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey)));
                Param.Add(new Data.DBParam("@UB_SYSTYPE", "staff"));
                Param.Add(new Data.DBParam("@UB_STARTDATE", Convert.ToInt32(BaseClass.Date.GetCurrentRocDate())));
                Param.Add(new Data.DBParam("@UB_ENDDATE", Convert.ToInt32(BaseClass.Date.GetCurrentRocDate())));
                // A failed query leaves sNewId empty and moves on to the second search.
                if (o_DB.Query(ref dtData, strSQL, Param.ToArray()))
                {
                    if (dtData.Rows.Count > 0)
                    {
                        // Each row overwrites sNewId, so the result is the first "passistant" row
                        // if there is one, otherwise the last row returned.
                        foreach (DataRow dr in dtData.Rows)
                        {
                            sNewId = dr["UB_USERID"].ToString();
                            //若已有access產生的帳號
                            if (dr["UB_BASETYPE"].ToString() == "passistant")
                                break;
                        }
                    }
                }
                //檢查是否有為access產生帳號
                strSQL = "";
                strSQL += " select ";
                strSQL += " UB_USERID,UB_BASETYPE";
                strSQL += " from SYS_USERBASE ";
                strSQL += " left join SYS_USERPROFILE  on UPF_USERID=UB_USERID";
                strSQL += " where UPF_ROCID =?";
                // This second search has no date or system type condition, so an expired
                // "passistant" account is found too, and its ID replaces whatever the first search
                // chose.
                strSQL += " and UB_BASETYPE =?";
                Param = new Data.DBParams();
                Param.Add(new Data.DBParam("@UPF_ROCID", BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey)));
                Param.Add(new Data.DBParam("@UB_BASETYPE", "passistant"));
                if (o_DB.Query(ref dtData, strSQL, Param.ToArray()) && dtData.Rows.Count > 0)
                {
                    sNewId = dtData.Rows[0]["UB_USERID"].ToString();
                    strSQL = "";
                    strSQL += " update SYS_USERBASE set ";
                    strSQL += " UB_STARTDATE = ?, UB_ENDDATE = ?, UB_UPDDATE = ?, UB_UPDUSER = ? ";
                    strSQL += " where UB_USERID=? ";
                    Param = new Data.DBParams();
                    // lstParam must contain the "@UB_STARTDATE" and "@UB_ENDDATE" keys or the
                    // indexer throws KeyNotFoundException; these values become the found account's
                    // new date range.
                    Param.Add(new Data.DBParam("@UB_STARTDATE", lstParam["@UB_STARTDATE"]));
                    Param.Add(new Data.DBParam("@UB_ENDDATE", lstParam["@UB_ENDDATE"]));
                    Param.Add(new Data.DBParam("@UB_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                    Param.Add(new Data.DBParam("@UR_UPDUSER", GetCurrent().login_UserId));
                    Param.Add(new Data.DBParam("@UB_USERID", sNewId));
                    // An update failure with an exception leaves this method by throwing, since
                    // there is no catch here, and no ID is returned.
                    if (!o_DB.ExecuteSQL(strSQL, Param.ToArray()))
                    {
                        if (o_DB.Exception != null)
                        {
                            throw (new Exception(o_DB.Exception.Message));
                        }
                    }
                }
            }

            //通過檢查建立新帳號
            if (sNewId == "")
            {
                string strNewID;
                // Same ID scheme as GetNewID, recomputed here so the sequence reflects the rows
                // present just before this insert.
                strNewID = rocId.Substring(0, 1) + rocId.Substring(6, 4);

                BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                string strSQL;
                Data.DBParams Param = new Data.DBParams();

                strSQL = "";
                strSQL += " select right('00' + CAST((isnull((max(substring(UB_USERID,6,2))),0)+1) as varchar), 2) ";
                strSQL += " from SYS_USERBASE ";
                strSQL += " where UB_USERID like ?";
                Param.Add(new Data.DBParam("@UB_USERID", strNewID + "__"));
                strNewID += o_DB.QueryFld(strSQL, Param.ToArray(), "01");

                o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                Param = new Data.DBParams();


                // Both inserts go into one SQL string separated by ";" and run by a single
                // ExecuteSQL, so the 14 SYS_USERBASE parameters must be added before the 21
                // SYS_USERPROFILE ones, each in column order.
                strSQL = "";
                strSQL += " insert into SYS_USERBASE ( ";
                strSQL += " UB_USERID, UB_PWD, UB_NAME, UB_DEPT, UB_SYSTYPE, ";
                strSQL += " UB_GROUP, UB_BASETYPE, UB_STARTDATE, UB_ENDDATE, UB_NOTE, ";
                strSQL += " UB_THEME, UB_APPSETTING, UB_UPDDATE, UB_UPDUSER ";
                strSQL += " ) values (";
                strSQL += " ?,?,?,?,?,";
                strSQL += " ?,?,?,?,?,";
                strSQL += " ?,?,?,?";
                strSQL += " );";
                Param.Add(new Data.DBParam("@UB_USERID", strNewID));
                // The initial UB_PWD is the same encrypted ROC ID that is stored in UPF_ROCID
                // below.
                Param.Add(new Data.DBParam("@UB_PWD", BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey)));
                Param.Add(new Data.DBParam("@UB_NAME", ""));
                Param.Add(new Data.DBParam("@UB_DEPT", ""));
                Param.Add(new Data.DBParam("@UB_SYSTYPE", "staff"));
                Param.Add(new Data.DBParam("@UB_GROUP", ""));
                Param.Add(new Data.DBParam("@UB_BASETYPE", ""));
                Param.Add(new Data.DBParam("@UB_STARTDATE", ""));
                Param.Add(new Data.DBParam("@UB_ENDDATE", ""));
                Param.Add(new Data.DBParam("@UB_NOTE", "UserInfo自動產生帳號" + DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                Param.Add(new Data.DBParam("@UB_THEME", ""));
                Param.Add(new Data.DBParam("@UB_APPSETTING", ""));
                Param.Add(new Data.DBParam("@UB_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                Param.Add(new Data.DBParam("@UR_UPDUSER", GetCurrent().login_UserId));

                strSQL += " insert into SYS_USERPROFILE ( ";
                strSQL += " UPF_USERID, UPF_ROCID, UPF_CARDNO, UPF_GENDER, UPF_BIRTH, ";
                strSQL += " UPF_CPHONE, UPF_PHONE, UPF_HOMECODE, UPF_HOMEADDR, UPF_MAILCODE, ";
                strSQL += " UPF_MAILADDR, UPF_INNEREMAIL, UPF_COMMONEMAIL, UPF_BANKCODE, UPF_BANKBRANCH, ";
                strSQL += " UPF_BANKACTNAME, UPF_BANKACTNO, UPF_COUNTRY, UPF_ENGNAME, UPF_UPDDATE, ";
                strSQL += " UPF_UPDUSER ";
                strSQL += " ) values (";
                strSQL += " ?,?,?,?,?,";
                strSQL += " ?,?,?,?,?,";
                strSQL += " ?,?,?,?,?,";
                strSQL += " ?,?,?,?,?,";
                strSQL += " ?";
                strSQL += " );";
                Param.Add(new Data.DBParam("@UPF_USERID", strNewID));
                Param.Add(new Data.DBParam("@UPF_ROCID", BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey)));
                Param.Add(new Data.DBParam("@UPF_CARDNO", ""));
                // A second character of "2" in rocId stores "0"; any other character stores "1".
                Param.Add(new Data.DBParam("@UPF_GENDER", (rocId.Substring(1, 1) == "2" ? "0" : "1")));
                Param.Add(new Data.DBParam("@UPF_BIRTH", ""));
                Param.Add(new Data.DBParam("@UPF_CPHONE", ""));
                Param.Add(new Data.DBParam("@UPF_PHONE", ""));
                Param.Add(new Data.DBParam("@UPF_HOMECODE", ""));
                Param.Add(new Data.DBParam("@UPF_HOMEADDR", ""));
                Param.Add(new Data.DBParam("@UPF_MAILCODE", ""));
                Param.Add(new Data.DBParam("@UPF_MAILADDR", ""));
                Param.Add(new Data.DBParam("@UPF_INNEREMAIL", ""));
                Param.Add(new Data.DBParam("@UPF_COMMONEMAIL", ""));
                Param.Add(new Data.DBParam("@UPF_BANKCODE", ""));
                Param.Add(new Data.DBParam("@UPF_BANKBRANCH", ""));
                Param.Add(new Data.DBParam("@UPF_BANKACTNAME", ""));
                Param.Add(new Data.DBParam("@UPF_BANKACTNO", ""));
                Param.Add(new Data.DBParam("@UPF_COUNTRY", ""));
                Param.Add(new Data.DBParam("@UPF_ENGNAME", ""));
                Param.Add(new Data.DBParam("@UPF_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                Param.Add(new Data.DBParam("@UPF_UPDUSER", GetCurrent().login_UserId));

                // Any lstParam key equal to a parameter name replaces that default in place, for
                // example "@UB_NAME", "@UPF_CPHONE" or "@UB_STARTDATE"; keys that match no name
                // are ignored and the marker order is unchanged.
                foreach (BaseClass.Data.DBParam obj in Param)
                {
                    foreach (KeyValuePair<string, string> keyVal in lstParam)
                    {
                        if (obj.Name == keyVal.Key)
                        {
                            obj.Value = keyVal.Value.ToString();
                        }
                    }
                }

                // sNewId stays "" when ExecuteSQL reports failure, which is how callers see that
                // no account was created.
                if (o_DB.ExecuteSQL(strSQL, Param.ToArray()))
                {
                    sNewId = strNewID;
                }
            }

            return sNewId;
        }

    /// <summary>
    /// 關閉帳號
    /// </summary>
    /// <param name="userId"></param>
    public static void CloseID(string userId)
        {
            // Ends an account by setting UB_ENDDATE to the day before today's ROC date, so
            // date-range checks such as the first search in CreateNewID stop matching it from
            // today on.
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSQL;
            strSQL = "";
            strSQL += " update SYS_USERBASE ";
            strSQL += " set UB_ENDDATE=?,UB_UPDDATE=?,UB_UPDUSER=? ";
            strSQL += " where UB_USERID= ?";
            Data.DBParams Param = new Data.DBParams();
            Param.Add(new Data.DBParam("@UB_ENDDATE", BaseClass.Date.GetAddDays(BaseClass.Date.GetCurrentRocDate(), -1)));
            Param.Add(new Data.DBParam("@UB_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
            // The current session user is recorded as the updater; with no login this is the
            // placeholder's empty ID.
            Param.Add(new Data.DBParam("@UB_UPDUSER", GetCurrent().login_UserId));
            Param.Add(new Data.DBParam("@UB_USERID", userId));
            o_DB.ExecuteSQL(strSQL, Param.ToArray());
        }

    /// <summary>
    /// 設定使用者節點權限為有
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="ProgramIds"></param>
    /// <param name="sSysKind"></param>
    public static void CreateAuthority(string userId, string ProgramIds, string sSysKind)
        {
            // Grants the listed programs and all their ancestors to one user or group ID for a
            // system type, replacing existing grant rows for exactly those IDs. Example: "P3" with
            // P3 under P2 under P1 becomes "P1,P2,P3".
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSQL;
            Data.DBParams Param = new Data.DBParams();

            DataTable dtCheck = new DataTable();
            string sSplitProgramIds;
            try
            {
                if (ProgramIds == "")
                {
                    // An empty list returns before any transaction starts.
                    return;
                }

                sSplitProgramIds = "";
                //拆分參數中的程式代碼，取得各程式代碼父段到最上層的所有程式代碼
                foreach (string sProgramId in ProgramIds.Split(new Char[] { ',' }))
                {
                    // The accumulator is passed back in, so IDs from every listed program collect
                    // in one string; shared ancestors appear more than once until the distinct
                    // query below.
                    sSplitProgramIds = GetRecursiveToParent(sProgramId, sSysKind, sSplitProgramIds);
                }

                //檢查所有的程式代碼為一般的程式節點或選單節點
                strSQL = "";
                strSQL += " select ";
                strSQL += " distinct(PGM_ID) as PGM_ID";
                strSQL += " from SYS_PGM ";
                strSQL += " where PGM_SYSTYPE=? ";
                dtCheck = new DataTable();
                Param = new Data.DBParams();
                Param.Add(new Data.DBParam("@PGM_SYSTYPE", sSysKind));
                // AddInParams appends one ? per ID after the @PGM_SYSTYPE parameter, matching the
                // marker order in the SQL.
                strSQL += " and PGM_ID in (" + AddInParams(Param, "@PGM_ID", sSplitProgramIds) + ")";
                // Keeps only IDs that exist in SYS_PGM for this system and removes duplicates; if
                // the query fails, the unfiltered list is used as it stands.
                if (o_DB.Query(ref dtCheck, strSQL, Param.ToArray()))
                {
                    sSplitProgramIds = "";
                    foreach (DataRow dr in dtCheck.Rows)
                    {
                        // Each ID is put in front, so the rebuilt list runs in reverse of the
                        // query's row order.
                        sSplitProgramIds = dr["PGM_ID"].ToString() + (sSplitProgramIds == "" ? "" : "," + sSplitProgramIds);
                    }
                }

                // The delete and the inserts share one transaction, so a failed insert rolls back
                // the delete as well.
                o_DB.BeginTrans();

                //刪除目前權限
                strSQL = "";
                strSQL += " delete from SYS_PGMGRP ";
                strSQL += " where PG_SYSTYPE=? ";
                Param = new Data.DBParams();
                Param.Add(new Data.DBParam("@PG_SYSTYPE", sSysKind));
                // Deleting the same IDs first means a program that was already granted ends with
                // one row rather than two.
                strSQL += " and PG_PGMID in (" + AddInParams(Param, "@PG_PGMID", sSplitProgramIds) + ")";
                strSQL += " and PG_GRPID=? ";
                Param.Add(new Data.DBParam("@PG_GRPID", userId));
                if (!o_DB.ExecuteSQL(strSQL, Param.ToArray()))
                {
                    if (o_DB.Exception != null)
                    {
                        throw (new Exception(o_DB.Exception.Message));
                    }
                }

                //設定權限為開放
                strSQL = "";
                strSQL += " insert into SYS_PGMGRP ( ";
                strSQL += " PG_SYSTYPE, PG_PGMID, PG_GRPID, PG_UPDDATE, PG_UPDUSER ";
                strSQL += " ) values (";
                strSQL += " ?,?,?,?,?";
                strSQL += " ) ";
                // Empty entries from the split are skipped, so an empty list inserts nothing.
                foreach (string sProgramId in sSplitProgramIds.Split(new Char[] { ',' }))
                {
                    if (sProgramId != "")
                    {
                        Param = new Data.DBParams();
                        Param.Add(new Data.DBParam("@PG_SYSTYPE", sSysKind));
                        Param.Add(new Data.DBParam("@PG_PGMID", sProgramId));
                        Param.Add(new Data.DBParam("@PG_GRPID", userId));
                        Param.Add(new Data.DBParam("@PG_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                        Param.Add(new Data.DBParam("@PG_UPDUSER", GetCurrent().login_UserId));
                        if (!o_DB.ExecuteSQL(strSQL, Param.ToArray()))
                        {
                            if (o_DB.Exception != null)
                            {
                                throw (new Exception(o_DB.Exception.Message));
                            }
                        }
                    }
                }

                o_DB.CommitTrans();
            }
            catch (Exception ex)
            {
                // Errors are logged and the transaction rolled back; nothing is rethrown to the
                // caller.
                ProjSettings.WriteErrorLog(ex);
                o_DB.RollbackTrans();
            }
        }

    /// <summary>
    /// 刪除使用者節點權限
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="ProgramIds"></param>
    /// <param name="sSysKind"></param>
    public static void DeleteAuthority(string userId, string ProgramIds, string sSysKind)
        {
            // Removes programs from a user's grants while keeping every ancestor still needed by a
            // remaining grant: it computes the kept set, then deletes all of the user's rows for
            // the system and reinserts the kept set in one transaction.
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            string strSQL;
            Data.DBParams Param = new Data.DBParams();

            DataTable dtCheck = new DataTable();
            string sSplitProgramIds;
            string sProgramIds;
            try
            {
                if (ProgramIds == "")
                {
                    return;
                }

                sSplitProgramIds = "";
                //拆分參數中的程式代碼
                //取得各程式代碼父段到最上層的所有程式代碼
                foreach (string sProgramId in ProgramIds.Split(new Char[] { ',' }))
                {
                    // Removed set: each listed program plus its ancestors. Example: grants P1, P2,
                    // P3 and P4, with P3 and P4 under P2 under P1; removing "P4" gives "P1,P2,P4".
                    sSplitProgramIds = GetRecursiveToParent(sProgramId, sSysKind, sSplitProgramIds);
                }

                //檢查目前已設的之權限
                strSQL = "";
                strSQL += " select ";
                strSQL += " distinct(PG_PGMID) as PG_PGMID";
                strSQL += " from SYS_PGMGRP ";
                strSQL += " where PG_SYSTYPE=? ";
                strSQL += " and PG_GRPID=? ";
                dtCheck = new DataTable();
                Param = new Data.DBParams();
                Param.Add(new Data.DBParam("@PG_SYSTYPE", sSysKind));
                Param.Add(new Data.DBParam("@PG_GRPID", userId));
                // Finds current grants outside the removed set; in the example only P3 remains.
                strSQL += " and PG_PGMID not in (" + AddInParams(Param, "@PG_PGMID", sSplitProgramIds) + ")";
                if (o_DB.Query(ref dtCheck, strSQL, Param.ToArray()))
                {
                    sSplitProgramIds = "";
                    foreach (DataRow dr in dtCheck.Rows)
                    {
                        sSplitProgramIds = dr["PG_PGMID"].ToString() + (sSplitProgramIds == "" ? "" : "," + sSplitProgramIds);
                    }

                    sProgramIds = sSplitProgramIds;
                    //計算因刪除後，需留下之節點
                    sSplitProgramIds = "";
                    foreach (string sProgramId in sProgramIds.Split(new Char[] { ',' }))
                    {
                        // Re-expanding the survivors restores the ancestors they still need: P3
                        // gives "P1,P2,P3", so P1 and P2 stay although they were in the removed
                        // set.
                        sSplitProgramIds = GetRecursiveToParent(sProgramId, sSysKind, sSplitProgramIds);
                    }

                    //檢查需留下之節點是否為一般的程式節點或選單節點
                    strSQL = "";
                    strSQL += " select ";
                    strSQL += " distinct(PGM_ID) as PGM_ID";
                    strSQL += " from SYS_PGM ";
                    strSQL += " where PGM_SYSTYPE=? ";
                    dtCheck = new DataTable();
                    Param = new Data.DBParams();
                    Param.Add(new Data.DBParam("@PGM_SYSTYPE", sSysKind));
                    strSQL += " and PGM_ID in (" + AddInParams(Param, "@PGM_ID", sSplitProgramIds) + ")";
                    if (o_DB.Query(ref dtCheck, strSQL, Param.ToArray()))
                    {
                        sSplitProgramIds = "";
                        foreach (DataRow dr in dtCheck.Rows)
                        {
                            sSplitProgramIds = dr["PGM_ID"].ToString() + (sSplitProgramIds == "" ? "" : "," + sSplitProgramIds);
                        }
                    }
                }
                else
                {
                    // If the grants query fails the kept list is empty, and the steps below delete
                    // all of the user's rows for the system and insert none.
                    sSplitProgramIds = "";
                }


                o_DB.BeginTrans();

                //刪除目前權限
                strSQL = "";
                // Unlike CreateAuthority, this deletes every row of the user for the system, not
                // only the listed IDs, so the reinserted kept set becomes the complete grant list.
                strSQL += " delete from SYS_PGMGRP ";
                strSQL += " where PG_SYSTYPE=? ";
                strSQL += " and PG_GRPID=? ";
                Param = new Data.DBParams();
                Param.Add(new Data.DBParam("@PG_SYSTYPE", sSysKind));
                Param.Add(new Data.DBParam("@PG_GRPID", userId));
                if (!o_DB.ExecuteSQL(strSQL, Param.ToArray()))
                {
                    if (o_DB.Exception != null)
                    {
                        throw (new Exception(o_DB.Exception.Message));
                    }
                }

                //設定權限為開放
                strSQL = "";
                strSQL += " insert into SYS_PGMGRP ( ";
                strSQL += " PG_SYSTYPE, PG_PGMID, PG_GRPID, PG_UPDDATE, PG_UPDUSER ";
                strSQL += " ) values (";
                strSQL += " ?,?,?,?,?";
                strSQL += " ) ";
                foreach (string sProgramId in sSplitProgramIds.Split(new Char[] { ',' }))
                {
                    if (sProgramId != "")
                    {
                        Param = new Data.DBParams();
                        Param.Add(new Data.DBParam("@PG_SYSTYPE", sSysKind));
                        Param.Add(new Data.DBParam("@PG_PGMID", sProgramId));
                        Param.Add(new Data.DBParam("@PG_GRPID", userId));
                        Param.Add(new Data.DBParam("@PG_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                        Param.Add(new Data.DBParam("@PG_UPDUSER", GetCurrent().login_UserId));
                        if (!o_DB.ExecuteSQL(strSQL, Param.ToArray()))
                        {
                            if (o_DB.Exception != null)
                            {
                                throw (new Exception(o_DB.Exception.Message));
                            }
                        }
                    }
                }

                o_DB.CommitTrans();
            }
            catch (Exception ex)
            {
                // Errors are logged and the transaction rolled back; the method returns normally
                // either way.
                ProjSettings.WriteErrorLog(ex);
                o_DB.RollbackTrans();
            }
        }

    /// <summary>
    /// 將逗號分隔的程式代碼加入參數，並回傳對應的參數標記
    /// </summary>
    /// <param name="param"></param>
    /// <param name="paramName"></param>
    /// <param name="ids"></param>
    /// <returns></returns>
    private static string AddInParams(Data.DBParams param, string paramName, string ids)
        {
            // Adds one parameter per comma entry, all under the same name, and returns matching
            // markers: "A,B,C" gives "?,?,?". An empty string still yields one "?" bound to "".
            // Callers must place the markers where these parameters fall in the overall Add order.
            string sMarks = "";
            foreach (string sId in ids.Split(new Char[] { ',' }))
            {
                sMarks += (sMarks == "" ? "?" : ",?");
                param.Add(new Data.DBParam(paramName, sId));
            }
            return sMarks;
        }

    /// <summary>
    /// 取得程式代碼的所有父段
    /// </summary>
    /// <param name="ProgramId"></param>
    /// <param name="sSysKind"></param>
    /// <param name="splitProgramIds"></param>
    /// <returns></returns>
    private static string GetRecursiveToParent(string ProgramId, string sSysKind, string splitProgramIds)
        {
            // Prepends ProgramId and then each ancestor to the accumulator, so ancestors end up
            // first. Trace for P3 under P2 under P1 starting from "": "P3", then "P2,P3", then
            // "P1,P2,P3". An ID with no SYS_PGM row leaves the accumulator unchanged. The walk
            // stops only at an empty PGM_PARENT or a missing row, and each level opens its own DB.
            Data.DBParams Param;
            DataTable dt = new DataTable();
            BaseClass.Data.DB o_DB;
            string strSQL;

            o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            strSQL = "";
            strSQL += " select ";
            strSQL += " PGM_ID,PGM_PARENT";
            strSQL += " from SYS_PGM ";
            strSQL += " where PGM_SYSTYPE=?";
            strSQL += " and PGM_ID=?";
            Param = new Data.DBParams();
            Param.Add(new Data.DBParam("@PGM_SYSTYPE", sSysKind));
            Param.Add(new Data.DBParam("@PGM_ID", ProgramId));
            if (o_DB.Query(ref dt, strSQL, Param.ToArray()))
            {
                // If several rows share the ID, the ID is prepended once per row.
                foreach (DataRow dr in dt.Rows)
                {
                    //組結果為父段接子段
                    splitProgramIds = ProgramId + (splitProgramIds == "" ? "" : ("," + splitProgramIds));

                    // The parent value is trimmed before this test and before the recursive call,
                    // so a blank PGM_PARENT ends the walk.
                    if (dr["PGM_PARENT"].ToString().Trim() != "")
                    {
                        //使用遞回取得最上層程式代碼節點
                        splitProgramIds = GetRecursiveToParent(dr["PGM_PARENT"].ToString().Trim(), sSysKind, splitProgramIds);
                    }
                }
            }
            return splitProgramIds;
        }

    /// <summary>
    /// 寫入每日使用日誌(admin執行)
    /// </summary>
    public static void WriteLog()
        {
            // Runs in two phases: first close and fold in log rows that passed the timeout, then
            // rewrite today's SYS_COUNT row with incremented totals.
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            Data.DBParams Param;
            DataRow dr = null;
            DataTable dtTmp;
            string strSQL;
            //逾期未登出(預設60分鐘)
            strSQL = "";
            strSQL += " select  ";
            strSQL += " distinct LOG_USERID";
            strSQL += " from SYS_LOG";
            strSQL += " where LOG_END is null";
            // A row is stale when LOG_START plus ProjSettings.Timeout minutes is before now; with
            // a timeout of 60, a row started at 10:00 and still open at 11:05 qualifies.
            strSQL += " and dateadd(minute, ?, LOG_START)<getdate()";
            strSQL += " and LOG_SYSTYPE=?";
            Param = new Data.DBParams();
            Param.Add(new Data.DBParam("@LOG_TIMEOUT", ProjSettings.Timeout));
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            dtTmp = new DataTable();
            if (o_DB.Query(ref dtTmp, strSQL, Param.ToArray()))
            {
                foreach (DataRow dr1 in dtTmp.Rows)
                {
                    // Each user is listed once: DoStatistics closes every open session of the user
                    // and deletes the user's log rows.
                    DoStatistics(dr1["LOG_USERID"].ToString(), "kick");
                }
            }

            strSQL = "";
            strSQL += " select ";
            // Each subquery falls back when no row exists: MAXONLINE to 1, today's count to 0 and
            // the running total to 0 before the +1.
            strSQL += " isnull((select COUNT_MAXONLINE from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE = ?),1) as MAXONLINE,";
            strSQL += " isnull((select COUNT_TODAYTOTAL from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE = ?),0)+1 as TODAYTOTAL,";
            // TOTAL continues from the newest SYS_COUNT date up to today. Example: no row yet
            // today and yesterday's COUNT_TOTAL of 120 give TOTAL 121 and TODAYTOTAL 1; a second
            // call the same day reads today's row and gives 122 and 2.
            strSQL += " isnull((select COUNT_TOTAL from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE=( select min(COUNT_DATE) from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE in (select max(COUNT_DATE) from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE <= ? ))),0)+1 as TOTAL,";
            // ONLINE counts open SYS_LOG rows for the system, one per row, not per distinct user.
            strSQL += " isnull((select count(LOG_USERID) from SYS_LOG where LOG_SYSTYPE=? and LOG_END is null),0) as ONLINE";
            Param = new Data.DBParams();
            // Nine parameters in marker order; the names repeat because only their order binds
            // them.
            Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
            Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
            Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            dr = null;
            if (o_DB.Query(ref dr, strSQL, Param.ToArray()))
            {
                strSQL = "";
                // Delete and insert run as one batch, so today's row is replaced rather than
                // duplicated; MAXONLINE is copied unchanged here and raised later by DoStatistics.
                strSQL += " delete from SYS_COUNT ";
                strSQL += " where COUNT_SYSTYPE=? ";
                strSQL += " and COUNT_DATE=? ;";
                Param = new Data.DBParams();
                Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                Param.Add(new Data.DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));


                strSQL += " insert into SYS_COUNT ( ";
                strSQL += " COUNT_SYSTYPE,COUNT_DATE,COUNT_MAXONLINE,  COUNT_TODAYTOTAL, COUNT_TOTAL,COUNT_ONLINE ";
                strSQL += " ) values (";
                strSQL += " ?,?,?,?,?,?";
                strSQL += " )";
                Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                Param.Add(new Data.DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
                Param.Add(new Data.DBParam("@COUNT_MAXONLINE", dr["MAXONLINE"].ToString()));
                Param.Add(new Data.DBParam("@COUNT_TODAYTOTAL", dr["TODAYTOTAL"].ToString()));
                Param.Add(new Data.DBParam("@COUNT_TOTAL", dr["TOTAL"].ToString()));
                Param.Add(new Data.DBParam("@COUNT_ONLINE", dr["ONLINE"].ToString()));
                o_DB.ExecuteSQL(strSQL, Param.ToArray(), true);
            }
        }

    /// <summary>
    /// 統計每人登入資訊
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="type"></param>
    public static void DoStatistics(string userId, string type)
        {
            // Folds one user's SYS_LOG rows into SYS_COUNTUSER and SYS_COUNTPAGE, deletes those
            // rows and then refreshes today's online figures. The order matters: rows are closed
            // before totals are computed, and deleted only after both counters have read them, so
            // each row is counted once.
            BaseClass.Data.DB o_DB = Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            Data.DBParams Param = new Data.DBParams();
            DataRow dr = null;
            string strSQL;

            strSQL = "";
            strSQL += " update SYS_LOG set ";
            // A "kick" closes the row at LOG_START plus the timeout, so start 10:00 with a timeout
            // of 60 gives 11:00; any other type closes it at the current server time.
            if (type == "kick")
            {
                //若是因為逾時被登出，則結束時間設最後一次有操作時
                strSQL += " LOG_END=dateadd(minute, ?, LOG_START)";
                // Added first because its marker comes before the LOG_SYSTYPE and LOG_USERID
                // markers.
                Param.Add(new Data.DBParam("@LOG_TIMEOUT", ProjSettings.Timeout));
            }
            else
            {
                strSQL += " LOG_END=getdate()";
            }
            strSQL += " where LOG_SYSTYPE=?";
            strSQL += " and LOG_USERID=?";
            strSQL += " and LOG_END is null";
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@LOG_USERID", userId));
            o_DB.ExecuteSQL(strSQL, Param.ToArray(), true);

            strSQL = "";
            strSQL += " select  ";
            // VISIT adds one per call; PAGE adds the number of the user's log rows; VISITTIME adds
            // the minutes from the earliest LOG_START to the latest LOG_END. Example: stored 3, 40
            // and 100 plus five rows from 09:00 to 09:25 give 4, 45 and 125.
            strSQL += " isnull((select CU_VISIT from SYS_COUNTUSER where CU_SYSTYPE=? and CU_USERID=?),0)+1 as VISIT,";
            strSQL += " isnull((select CU_PAGE from SYS_COUNTUSER where CU_SYSTYPE=? and CU_USERID=?),0)+(select COUNT(*) from SYS_LOG where LOG_SYSTYPE=? and LOG_USERID=?) as PAGE,";
            strSQL += " isnull((select CU_VISITTIME from SYS_COUNTUSER where CU_SYSTYPE=? and CU_USERID=?),0)+(SELECT datediff( minute,(select MIN(LOG_START) from SYS_LOG where LOG_SYSTYPE=? and LOG_USERID=?),(select MAX(LOG_END) from SYS_LOG where LOG_SYSTYPE=? and LOG_USERID=?)))as VISITTIME";
            Param = new Data.DBParams();
            // Twelve parameters, matching the markers of the three columns from left to right.
            Param.Add(new Data.DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@CU_USERID", userId));
            Param.Add(new Data.DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@CU_USERID", userId));
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@LOG_USERID", userId));
            Param.Add(new Data.DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@CU_USERID", userId));
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@LOG_USERID", userId));
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@LOG_USERID", userId));
            dr = null;
            if (o_DB.Query(ref dr, strSQL, Param.ToArray()))
            {
                strSQL = "";
                // Delete then insert replaces the user's counter row instead of updating it, so a
                // user without a row gets one as well.
                strSQL += " delete from SYS_COUNTUSER ";
                strSQL += " where CU_SYSTYPE=? ";
                strSQL += " and CU_USERID=? ;";
                Param = new Data.DBParams();
                Param.Add(new Data.DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
                Param.Add(new Data.DBParam("@CU_USERID", userId));

                strSQL += " insert into SYS_COUNTUSER ( ";
                strSQL += " CU_SYSTYPE, CU_USERID, CU_VISIT, CU_PAGE, CU_VISITTIME, CU_UPDDATE, CU_UPDUSER ";
                strSQL += " ) values (";
                strSQL += " ?,?,?,?,?,?,?";
                strSQL += " ) ";
                Param.Add(new Data.DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
                Param.Add(new Data.DBParam("@CU_USERID", userId));
                Param.Add(new Data.DBParam("@CU_VISIT", dr["VISIT"].ToString()));
                Param.Add(new Data.DBParam("@CU_PAGE", dr["PAGE"].ToString()));
                Param.Add(new Data.DBParam("@CU_VISITTIME", dr["VISITTIME"].ToString()));
                Param.Add(new Data.DBParam("@CU_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                Param.Add(new Data.DBParam("@CU_UPDUSER", "admin"));
                o_DB.ExecuteSQL(strSQL, Param.ToArray(), true);
            }

            strSQL = "";
            strSQL += " select  ";
            strSQL += " distinct(LOG_VISITPAGENO)as PAGENO,";
            // For each page number, this month's stored CP_VISIT plus this user's row count for
            // that page. Example: page 7 stored at 30 this month and visited 4 times in the log
            // gives 34.
            strSQL += " isnull((select CP_VISIT from SYS_COUNTPAGE C where C.CP_SYSTYPE=A.LOG_SYSTYPE and C.CP_YM=? and C.CP_PAGENO=A.LOG_VISITPAGENO),0)+(select count(LOG_VISITPAGENO) from SYS_LOG B where B.LOG_VISITPAGENO=A.LOG_VISITPAGENO and B.LOG_SYSTYPE=A.LOG_SYSTYPE and B.LOG_USERID=A.LOG_USERID GROUP BY LOG_VISITPAGENO ) as VISIT  ";
            strSQL += " from SYS_LOG A ";
            strSQL += " where LOG_SYSTYPE=?";
            strSQL += " and LOG_USERID=?";
            strSQL += " order by LOG_VISITPAGENO";
            Param = new Data.DBParams();
            // The @CP_YM parameter comes first because its marker sits in the select list, before
            // the where clause markers.
            Param.Add(new Data.DBParam("@CP_YM", BaseClass.Date.GetCurrentAdYM()));
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@LOG_USERID", userId));
            DataTable dt = new DataTable();
            if (o_DB.Query(ref dt, strSQL, Param.ToArray()))
            {
                // Each page gets its own delete-and-insert batch; a page with no row for this
                // month starts from 0.
                foreach (DataRow dr1 in dt.Rows)
                {
                    strSQL = "";
                    strSQL += " delete from SYS_COUNTPAGE ";
                    strSQL += " where CP_SYSTYPE=? ";
                    strSQL += " and CP_YM=? ";
                    strSQL += " and CP_PAGENO=? ;";
                    Param = new Data.DBParams();
                    Param.Add(new Data.DBParam("@CP_SYSTYPE", ProjSettings.SystemKind));
                    Param.Add(new Data.DBParam("@CP_YM", BaseClass.Date.GetCurrentAdYM()));
                    Param.Add(new Data.DBParam("@CP_PAGENO", dr1["PAGENO"].ToString()));


                    strSQL += " insert into SYS_COUNTPAGE ( ";
                    strSQL += " CP_SYSTYPE, CP_YM, CP_PAGENO, CP_VISIT, CP_UPDDATE, CP_UPDUSER ";
                    strSQL += " ) values (";
                    strSQL += " ?,?,?,?,?,?";
                    strSQL += " ) ";
                    Param.Add(new Data.DBParam("@CP_SYSTYPE", ProjSettings.SystemKind));
                    Param.Add(new Data.DBParam("@CP_YM", BaseClass.Date.GetCurrentAdYM()));
                    Param.Add(new Data.DBParam("@CP_PAGENO", dr1["PAGENO"].ToString()));
                    Param.Add(new Data.DBParam("@CP_VISIT", dr1["VISIT"].ToString()));
                    Param.Add(new Data.DBParam("@CP_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                    Param.Add(new Data.DBParam("@CP_UPDUSER", "admin"));
                    o_DB.ExecuteSQL(strSQL, Param.ToArray(), true);
                }
            }

            strSQL = "";
            // Removing the user's rows keeps later calls from counting them again in PAGE,
            // VISITTIME and the page totals.
            strSQL += " delete from SYS_LOG ";
            strSQL += " where LOG_SYSTYPE=?";
            strSQL += " and LOG_USERID=?";
            Param = new Data.DBParams();
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@LOG_USERID", userId));
            o_DB.ExecuteSQL(strSQL, Param.ToArray(), true);

            strSQL = "";
            strSQL += " select  ";
            // Runs after the delete, so ONLINE no longer includes this user's rows.
            strSQL += " isnull((select COUNT_MAXONLINE from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE = ?),1) as MAXONLINE,";
            strSQL += " isnull((select count(LOG_USERID) from SYS_LOG where LOG_SYSTYPE=? and LOG_END is null),0) as ONLINE";
            Param = new Data.DBParams();
            Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            Param.Add(new Data.DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
            Param.Add(new Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
            if (o_DB.Query(ref dr, strSQL, Param.ToArray()))
            {
                strSQL = "";
                strSQL += " update SYS_COUNT set";
                strSQL += " COUNT_MAXONLINE=?,COUNT_ONLINE=? ";
                strSQL += " where COUNT_SYSTYPE=? ";
                strSQL += " and COUNT_DATE=? ";
                Param = new Data.DBParams();
                // Keeps the larger of the current count and today's stored maximum: ONLINE 7 with
                // MAXONLINE 5 stores 7. If today has no SYS_COUNT row yet, the update changes
                // nothing.
                Param.Add(new Data.DBParam("@COUNT_MAXONLINE", Convert.ToInt32(dr["ONLINE"].ToString()) > Convert.ToInt32(dr["MAXONLINE"].ToString()) ? Convert.ToInt32(dr["ONLINE"].ToString()) : Convert.ToInt32(dr["MAXONLINE"].ToString())));
                Param.Add(new Data.DBParam("@COUNT_ONLINE", dr["ONLINE"].ToString()));
                Param.Add(new Data.DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
                Param.Add(new Data.DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
                o_DB.ExecuteSQL(strSQL, Param.ToArray(), true);
            }
        }

    #endregion
    #region "Destructor"
    #endregion

    #region "const"
    //登入資訊的 Session 名稱
    const string KEY_USERINFO = "sys_userinfo";
    #endregion
}
