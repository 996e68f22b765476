/*
 * Sends HTML mail through an SMTP server configured in app settings, and provides file helpers
 * that rebuild the SYS_FILEUSING table and resize, compress and crop images with System.Drawing.
 * Mail collects recipients in two index-aligned lists. Either SendMail overload then validates
 * those recipients along with the subject and body, builds a MailMessage and sends it, returning a
 * status text instead of throwing. FileManager.updateSYS_FILE reads file SNs from one table
 * column, counts them, and rewrites the usage rows and SYS_FILE.FILE_USING flags in one
 * transaction. The image helpers are static and keep no shared state. GetImgWidthHeight computes
 * the target size that resizeImage or compressImage then renders.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net;
using System.Net.Mail;
using BaseClass;
using Convert = System.Convert;
using BaseClass.Data;

/// <summary>
/// SendMail 的摘要說明
/// </summary>
public class Mail : IDisposable
{
    /// <summary>
    /// Parallel lists: entry i of _lstUser is the display name for entry i of _lstEmail. Every add
    /// appends to both so the indices stay aligned. Nothing clears them, so recipients accumulate
    /// across SendMail calls on the same instance.
    /// </summary>
    private List<string> _lstEmail = new List<string>();
    private List<string> _lstUser = new List<string>(); 
    public Mail()
    {
    }
    /// <summary>
    /// Explicit interface implementation with an empty body, so a using block around Mail releases
    /// nothing.
    /// </summary>
    void IDisposable.Dispose()
    {
        // 沒有任何動作
    }
    /// <summary>
    /// 加入mail address/displayname
    /// </summary>
    /// <param name="sEmail"></param>
    public void addRecipient(string sEmail)
    {
        _lstEmail.Add(sEmail);
        // An empty display name is still stored so the two lists keep the same length.
        _lstUser.Add("");
    }
    public void addRecipient(string sEmail, string sUser)
    {
        _lstEmail.Add(sEmail);
        _lstUser.Add(sUser);
    }   
    /// <summary>
    /// 寄送mail
    /// </summary>
    /// <param name="sSubject"></param>
    /// <param name="sContents"></param>
    /// <returns></returns>
    public string SendMail(string sSubject, string sContents)
    {
        // sReturn first gathers validation messages joined by "<br/>", then holds either the
        // success text or an exception message.
        string sReturn = "";
        try
        {
            MailMessage objMail = new MailMessage();
            #region 主旨、收件人、內容檢查
            // With no recipients, the subject and body are still checked so that every problem is
            // reported in one message.
            if (_lstEmail.Count == 0)
            {
                sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<收件人>不得為空";
            }
            else
            {
                for (int i = 0; i < _lstEmail.Count; i++ )
                {
                    // Blank and badly formatted addresses are reported and skipped. Valid ones are
                    // added to To as the loop goes, but any error still aborts the send.
                    if (_lstEmail[i] == "")
                    {
                        sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<收件人>不得為空";
                    }
                    else if (!BaseClass.Validator.CheckEmail(_lstEmail[i]))
                    {
                        sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<信箱>(" + _lstEmail[i] + ")格式不正確";
                    }
                    else
                    {
                        objMail.To.Add(new MailAddress(_lstEmail[i], _lstUser[i]));
                    }
                }
            }           
            if (sSubject == "")
            {
                sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<主旨>不得為空";
            }
            if (sContents == "")
            {
                sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<內容>不得為空";
            }
            // Throwing here sends the combined messages through the catch block, so validation and
            // SMTP failures reach the caller the same way.
            if (sReturn != "")
            {
                throw new Exception(sReturn);
            }
            #endregion
            // The sender address and credentials come from app settings with "" as the fallback. A
            // missing Web_SmtpMail therefore makes the MailAddress constructor throw, and that
            // error is returned as text.
            objMail.From = new MailAddress(ProjSettings.GetAppSetting("Web_SmtpMail", ""), ProjSettings.SystemProjectTitle + "－系統管理者");
            objMail.Subject = sSubject;
            // The body arrives HTML-encoded, so &lt; and &gt; are turned back into tags before it
            // is sent as HTML.
            objMail.Body = sContents.Replace("&lt;", "<").Replace("&gt;", ">");
            objMail.IsBodyHtml = true;
            SmtpClient objSmtp = new SmtpClient();
            objSmtp.Host = ProjSettings.GetAppSetting("Web_SmtpHost", "");
            // SSL is switched on only when the host name contains "gmail" in any letter case.
            // Other hosts keep SmtpClient's default.
            if (objSmtp.Host.ToLower().Contains("gmail"))
            {
                objSmtp.EnableSsl = true;
            }
            objSmtp.Credentials = new NetworkCredential(ProjSettings.GetAppSetting("Web_SmtpUser", ""), ProjSettings.GetAppSetting("Web_SmtpPwd", ""));
            objSmtp.Send(objMail);
            objSmtp.Dispose();
            objMail.Dispose();
            sReturn = "發送成功"; 
        }
        catch (Exception objErr)
        {
            // Every failure, whether validation, configuration or SMTP, comes back as the
            // exception message. Callers tell success apart only by comparing against the success
            // text.
            sReturn = objErr.Message;
        }
        return sReturn;
    }
    /// <summary>
    /// 寄送mail,附件
    /// </summary>
    /// <param name="sSubject">主旨</param>
    /// <param name="sContents">內容</param>
    /// <param name="lstAttName">附件名稱[含附檔名]</param>
    /// <param name="lstStream">附件串流</param>
    /// <returns></returns>
    public string SendMail(string sSubject, string sContents, List<string> lstAttName, List<System.IO.Stream> lstStream)
    {
        // Same validation and send steps as the two-argument overload, plus attachments.
        // lstAttName and lstStream are paired by index, and lstStream needs at least
        // lstAttName.Count entries.
        string sReturn = "";
        try
        {
            MailMessage objMail = new MailMessage();
            #region 主旨、收件人、內容檢查
            if (_lstEmail.Count == 0)
            {
                sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<收件人>不得為空";
            }
            else
            {
                for (int i = 0; i < _lstEmail.Count; i++)
                {
                    if (_lstEmail[i] == "")
                    {
                        sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<收件人>不得為空";
                    }
                    else if (!BaseClass.Validator.CheckEmail(_lstEmail[i]))
                    {
                        sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<信箱>(" + _lstEmail[i] + ")格式不正確";
                    }
                    else
                    {
                        objMail.To.Add(new MailAddress(_lstEmail[i], _lstUser[i]));
                    }
                }
            }
            if (sSubject == "")
            {
                sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<主旨>不得為空";
            }
            if (sContents == "")
            {
                sReturn += (sReturn == "" ? "" : "<br/>") + "發送信件<內容>不得為空";
            }
            if (sReturn != "")
            {
                throw new Exception(sReturn);
            }
            #endregion
            objMail.From = new MailAddress(ProjSettings.GetAppSetting("Web_SmtpMail", ""), ProjSettings.SystemProjectTitle + "－系統管理者");
            objMail.Subject = sSubject;
            objMail.Body = sContents.Replace("&lt;", "<").Replace("&gt;", ">");
            objMail.IsBodyHtml = true;
            //附件
            for (int i = 0; i < lstAttName.Count; i++)
            {
                // Each attachment is sent as application/octet-stream, and the supplied name,
                // including its extension, is what the recipient sees. The streams are read during
                // Send, so they must stay open until then. Disposing the MailMessage also disposes
                // its attachments.
                System.Net.Mime.ContentType objType = new System.Net.Mime.ContentType();
                objType.MediaType = System.Net.Mime.MediaTypeNames.Application.Octet;
                objType.Name = lstAttName[i];
                Attachment objAttach = new Attachment(lstStream[i], objType);
                objMail.Attachments.Add(objAttach);
            }
            SmtpClient objSmtp = new SmtpClient();
            objSmtp.Host = ProjSettings.GetAppSetting("Web_SmtpHost", "");
            if (objSmtp.Host.ToLower().Contains("gmail"))
            {
                objSmtp.EnableSsl = true;
            }
            objSmtp.Credentials = new NetworkCredential(ProjSettings.GetAppSetting("Web_SmtpUser", ""), ProjSettings.GetAppSetting("Web_SmtpPwd", ""));
            objSmtp.Send(objMail);
            objSmtp.Dispose();
            objMail.Dispose();
            sReturn = "發送成功";
        }
        catch (Exception objErr)
        {
            sReturn = objErr.Message;
        }
        return sReturn;
    }
}
/// <summary>
/// 檔案管理共同物件
/// </summary>
public class FileManager
{
    public FileManager()
	{
	}
    /// <summary>
    /// FILE使用紀錄資料表
    /// </summary>
    /// <param name="kind">connection string kind</param>
    /// <param name="sTable">使用的表格名稱</param>
    /// <param name="sColumn">使用的欄位名稱</param>
    /// <returns></returns>
    public string updateSYS_FILE(ProjSettings.DsnKinds kind,string sTable, string sColumn)
    {
        // Rebuilds the SYS_FILEUSING rows for one table/column pair. It reads the file SNs stored
        // in that column from the database named by kind, then writes the usage rows and flags in
        // the ProjSystem database. It returns "success" or the error message.
        DB oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        System.Data.DataTable objTable = new System.Data.DataTable();
        string sSQL;
        string sOldFileNames = "";
        List<string> lstOldFileNames = new List<string>();
        List<int> lstOldFileCount = new List<int>();
        bool bFound;
        string sReturn;
        try
        {
            // 抓取表格中使用的FILE SN
            oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(kind));
            sSQL = "";
            // sTable and sColumn are inserted into the SQL text as given. Each cell may hold a
            // single SN or a comma-separated list of SNs.
            sSQL += " select " + sColumn + " from " + sTable;
            if (oDB.Query(ref objTable, sSQL))
            {
                foreach(System.Data.DataRow oRow in objTable.Rows)
                {
                    // Empty cells are skipped and each non-empty cell is followed by a comma.
                    // Cells "3", "" and "3,7" yield "3,3,7,".
                    sOldFileNames += oRow[sColumn].ToString() == "" ? "" : oRow[sColumn].ToString() + ",";
                }
                if (sOldFileNames.Length > 0)
                {
                    // Removes the trailing comma, so "3,3,7," becomes "3,3,7" before splitting.
                    sOldFileNames = sOldFileNames.Substring(0, sOldFileNames.Length - 1);
                    // Builds the distinct SNs in first-seen order. For "3,3,7" the result is [3,
                    // 7].
                    foreach (string sFile in sOldFileNames.Split(','))
                    {
                        bFound = false;
                        for (int i = 0; i < lstOldFileNames.Count; i++)
                        {
                            if (sFile == lstOldFileNames[i])
                            {
                                bFound = true;
                            }
                        }
                        if (!bFound)
                        {
                            lstOldFileNames.Add(sFile);
                        }
                    }
                    for (int i = 0; i < lstOldFileNames.Count; i++)
                    {
                        // Counts how many times each distinct SN occurs. The list is rewritten as
                        // "'3','3','7'" and each SN is searched as "'SN'", so the quotes keep SN 3
                        // from matching inside 13. The counts for [3, 7] come out as [2, 1].
                        System.Text.RegularExpressions.Regex REObj = new System.Text.RegularExpressions.Regex("'" + lstOldFileNames[i] + "'");
                        lstOldFileCount.Add(REObj.Matches("'" + sOldFileNames.Replace(",", "','") + "'").Count);
                    }
                }
            }
            else if (oDB.Exception != null)
            {
                // A failed query with no recorded exception is not an error. The method then
                // carries on with empty lists.
                throw new System.Exception(oDB.Exception.Message);
            }
            // 更新fileusing資料表
            oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            // The delete, the inserts and the FILE_USING update commit or roll back together.
            oDB.BeginTrans();
            sSQL = "";
            // Removes the existing usage rows for this table/column before reinserting them, so
            // repeated calls do not pile up rows.
            sSQL += " delete from SYS_FILEUSING ";
            sSQL += " where FU_TABLE=?";
            sSQL += " and FU_COLUMN =?";
            BaseClass.Data.DBParams objDelParams = new BaseClass.Data.DBParams();
            objDelParams.Add(new BaseClass.Data.DBParam("@FU_TABLE", sTable));
            objDelParams.Add(new BaseClass.Data.DBParam("@FU_COLUMN", sColumn));

            if (!oDB.ExecuteSQL(sSQL, objDelParams.ToArray()))
            {
                if (oDB.Exception != null)
                {
                    throw new System.Exception(oDB.Exception.Message);
                }
            }
            sSQL = "";
            BaseClass.Data.DBParams objInsParams = new BaseClass.Data.DBParams();
            // All inserts are concatenated into one batch. The parameters are positional, so the
            // seven Adds per SN must stay in the same order as the seven ? placeholders of each
            // statement.
            for (int i = 0; i < lstOldFileNames.Count; i++)
            {
                sSQL += " insert into SYS_FILEUSING ( ";
                sSQL += " FU_SN, FU_DSNKIND, FU_TABLE, FU_COLUMN, FU_COUNT, ";
                sSQL += " FU_UPDDATE, FU_UPDUSER ";
                sSQL += " ) values (";
                sSQL += " ?, ?, ?, ?, ?, ";
                sSQL += " ?, ? ";
                sSQL += " ); ";

                // A non-numeric SN makes Convert.ToInt64 throw. The catch block then rolls the
                // transaction back and returns the message.
                objInsParams.Add(new BaseClass.Data.DBParam("@FU_SN", Convert.ToInt64(lstOldFileNames[i])));
                objInsParams.Add(new BaseClass.Data.DBParam("@FU_DSNKIND", kind.ToString()));
                objInsParams.Add(new BaseClass.Data.DBParam("@FU_TABLE", sTable));
                objInsParams.Add(new BaseClass.Data.DBParam("@FU_COLUMN", sColumn));
                objInsParams.Add(new BaseClass.Data.DBParam("@FU_COUNT", lstOldFileCount[i]));
                // Formatting and parsing the time drops fractions of a second. The stored time is
                // whole seconds.
                objInsParams.Add(new BaseClass.Data.DBParam("@FU_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                objInsParams.Add(new BaseClass.Data.DBParam("@FU_UPDUSER", UserInfo.GetCurrent().login_UserId));
            }
            if (!oDB.ExecuteSQL(sSQL, objInsParams.ToArray()))
            {
                if (oDB.Exception != null)
                {
                    throw new System.Exception(oDB.Exception.Message);
                }
            }
            // Recomputes FILE_USING for every SYS_FILE row, not only this column's files. A file
            // is 'Y' while any usage row from any table references its SN.
            sSQL = " update SYS_FILE set FILE_USING=(case (select count(FU_SN) from SYS_FILEUSING where FU_SN=FILE_SN) when 0 then 'N' else 'Y' end) ";
            if (!oDB.ExecuteSQL(sSQL))
            {
                if (oDB.Exception != null)
                {
                    throw new System.Exception(oDB.Exception.Message);
                }
            }
            oDB.CommitTrans();
            sReturn = "success";
        }
        catch (System.Exception err)
        {
            // Any failure in the query, delete, insert or update rolls back and returns the
            // message instead of throwing.
            oDB.RollbackTrans();
            sReturn = err.Message;
        }
        return sReturn;
    }
    /// <summary>
    /// 取得最適合比例的長寬(無法判斷是否為橫、直式照片)
    /// </summary>
    /// <param name="iMaxWidth">最長的寬度</param>
    /// <param name="iMaxHeight">最高的高度</param>
    /// <param name="imgWidth">原本縮圖片之寬度(取得轉換後寬度數值)</param>
    /// <param name="imgHeight">原本縮圖片之高度(取得轉換後高度數值)</param>
    public static void GetImgWidthHeight(int iMaxWidth, int iMaxHeight, ref int imgWidth, ref int imgHeight)
    {
        int iWidth = 0;
        int iHeight = 0;

        // Fits the image inside iMaxWidth × iMaxHeight while keeping its aspect ratio, and writes
        // the result back through the ref parameters. Each branch scales by the side that is over
        // the limit. Convert.ToInt32 rounds to the nearest integer and breaks ties to even.
        if (imgWidth >= iMaxWidth && imgHeight <= iMaxHeight)
        {
            //width太寬
            iWidth = iMaxWidth;
            // With a 1000×500 image and an 800×600 limit, the height becomes 800/1000×500 = 400,
            // giving 800×400.
            iHeight = Convert.ToInt32(Convert.ToDouble(iWidth) / Convert.ToDouble(imgWidth) * Convert.ToDouble(imgHeight));
        }
        else if (imgWidth <= iMaxWidth && imgHeight >= iMaxHeight)
        {
            //height太長
            iHeight = iMaxHeight;
            iWidth = Convert.ToInt32(Convert.ToDouble(iHeight) / Convert.ToDouble(imgHeight) * Convert.ToDouble(imgWidth));
        }
        else if (imgWidth >= iMaxWidth && imgHeight >= iMaxHeight)
        {
            //width太寬且height太長,由length較長的修正		
            if (imgWidth >= imgHeight)
            {
                iWidth = iMaxWidth;
                iHeight = Convert.ToInt32(Convert.ToDouble(iWidth) / Convert.ToDouble(imgWidth) * Convert.ToDouble(imgHeight));
                // For 1000×900 into 800×600, the first pass gives height 720, which is over 600.
                // The image is refitted to height 600 and width 600/900×1000 ≈ 667.
                if (iHeight >= iMaxHeight)
                {
                    iHeight = iMaxHeight;
                    iWidth = Convert.ToInt32(Convert.ToDouble(iHeight) / Convert.ToDouble(imgHeight) * Convert.ToDouble(imgWidth));
                }
            }
            else
            {
                iHeight = iMaxHeight;
                iWidth = Convert.ToInt32(Convert.ToDouble(iHeight) / Convert.ToDouble(imgHeight) * Convert.ToDouble(imgWidth));
                if (iWidth >= iMaxWidth)
                {
                    iWidth = iMaxWidth;
                    iHeight = Convert.ToInt32(Convert.ToDouble(iWidth) / Convert.ToDouble(imgWidth) * Convert.ToDouble(imgHeight));
                }
            }
        }
        else
        {
            //長寬都未超過指定最大長寬
            iWidth = imgWidth;
            // Images already within both limits keep their size. Sizes are never enlarged.
            iHeight = imgHeight;
        }

        imgWidth = iWidth;
        imgHeight = iHeight;
    }
    /// <summary>
    /// 依固定尺寸的方式縮圖(自動判斷是直式或橫式)
    /// </summary>
    /// <param name="image">原本需要縮圖的圖片</param>
    /// <param name="iFixedSize">固定長寬</param>
    /// <param name="iWidth">最適合比例之寬度</param>
    /// <param name="iHeight">最適合比例之高度</param>
    public static void GetImgWidthHeight(ref System.Drawing.Image image, int iFixedSize, out int iWidth, out int iHeight)
    {
        int iBigWidth = 0;
        int iBigHeight = 0;
        // Convert.ToInt16 throws OverflowException when iFixedSize is above 32767 or below -32768.
        int iSizeCell = System.Convert.ToInt16(iFixedSize);

        // Scales only when either side reaches iFixedSize. The longer side becomes iFixedSize and
        // the other keeps the ratio. For 1200×800 with 400, the height is 400/1200×800 ≈ 266.67,
        // giving 400×267.
        if (image.Width >= iSizeCell || image.Height >= iSizeCell)
        {
            if (image.Width >= image.Height)
            {
                //橫式照片
                iBigWidth = iSizeCell;
                iBigHeight = Convert.ToInt32(Convert.ToDouble(iBigWidth) / Convert.ToDouble(image.Width) * Convert.ToDouble(image.Height));
            }
            else
            {
                //直式照片
                iBigHeight = iSizeCell;
                iBigWidth = Convert.ToInt32(Convert.ToDouble(iBigHeight) / Convert.ToDouble(image.Height) * Convert.ToDouble(image.Width));

            }
        }
        else
        {
            //長寬都未超過指定最大長寬
            iBigHeight = image.Height;
            iBigWidth = image.Width;
        }

        iWidth = iBigWidth;
        iHeight = iBigHeight;
    }
    /// <summary>
    /// 依照指定寬度與高度縮小圖片
    /// </summary>
    /// <param name="image">原本需要縮圖的圖片</param>
    /// <param name="iWidth">要求縮圖後之寬度</param>
    /// <param name="iHeight">要求縮圖後之高度</param>
    /// <returns></returns>
    public static System.IO.MemoryStream resizeImage(ref System.Drawing.Image image, int iWidth, int iHeight)
    {
        // Renders image at exactly iWidth × iHeight as JPEG, trying three methods in turn. The
        // stream is returned positioned at its end, so a reader must reset Position; ToArray works
        // either way.
        System.IO.MemoryStream imgStream = new System.IO.MemoryStream();
        System.Drawing.Bitmap m_bitmap = new System.Drawing.Bitmap(iWidth, iHeight);
        System.Drawing.Graphics graphic = System.Drawing.Graphics.FromImage(m_bitmap);
        // Both variables start as the caller's image, and the finally block disposes them. On the
        // first two paths the image passed in is therefore disposed when this method returns.
        System.Drawing.Image imgScaleAndSharpen = image;
        System.Drawing.Image imgInterpolationHighQualityBicubicOnly = image;
        graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        graphic.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphic.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
        graphic.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        try
        {
            try
            {
                // Scales using the Bitmap(Image, width, height) constructor. If this throws, the
                // catch falls back to drawing onto the pre-made bitmap with the high-quality
                // settings above.
                using (System.Drawing.Bitmap m_resized = new System.Drawing.Bitmap(image, iWidth, iHeight))
                    m_resized.Save(imgStream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            catch
            {
                //當以bitmap的方式存取有問題時，以轉換的方式再做一次(http://support.microsoft.com/kb/319062/zh-cn)
                try
                {
                    graphic.DrawImage(image, 0, 0, iWidth, iHeight);
                    m_bitmap.Save(imgStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                catch
                {
                    // Last fallback: GDI+ thumbnails. Both variables are reassigned, so the
                    // finally block disposes the thumbnails rather than the caller's image.
                    imgScaleAndSharpen = image.GetThumbnailImage(iWidth, iHeight, null, System.IntPtr.Zero);
                    imgInterpolationHighQualityBicubicOnly = image.GetThumbnailImage(iWidth, iHeight, null, System.IntPtr.Zero);
                    imgInterpolationHighQualityBicubicOnly.Save(imgStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
        }
        finally
        {
            m_bitmap.Dispose();
            graphic.Dispose();
            imgScaleAndSharpen.Dispose();
            imgInterpolationHighQualityBicubicOnly.Dispose();
        }
        

        return imgStream;
    }
    /// <summary>
    /// 圖片壓縮
    /// </summary>
    /// <param name="image">原本需要縮圖的圖片</param>
    /// <param name="iWidth">要求縮圖後之寬度</param>
    /// <param name="iHeight">要求縮圖後之高度</param>
    /// <param name="iLevel">壓縮比，1~100，100為最好的品質相對檔案最大</param>
    /// <remarks>
    /// 使用jpeg的方式壓縮
    /// </remarks>
    public static System.IO.MemoryStream compressImage(ref System.Drawing.Image image, int iWidth, int iHeight, int iLevel)
    {
        // Works like resizeImage, but saves through the JPEG encoder with a quality setting.
        // iLevel is passed as the encoder quality, where 100 gives the best image and the largest
        // output.
        System.IO.MemoryStream imgStream = new System.IO.MemoryStream();
        System.Drawing.Bitmap m_bitmap = new System.Drawing.Bitmap(iWidth, iHeight);
        System.Drawing.Graphics graphic = System.Drawing.Graphics.FromImage(m_bitmap);
        System.Drawing.Image imgScaleAndSharpen = image;
        System.Drawing.Image imgInterpolationHighQualityBicubicOnly = image;
        graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        graphic.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphic.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
        graphic.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        //依壓縮比決定壓縮的幅度
        System.Drawing.Imaging.EncoderParameters m_Parameters = new System.Drawing.Imaging.EncoderParameters(1);
        m_Parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, System.Convert.ToInt64(iLevel));//壓縮比

        // The encoder is looked up by MIME type. If no JPEG encoder is installed this is null and
        // the Save calls below fail.
        System.Drawing.Imaging.ImageCodecInfo m_ICI = GetEncoderInfo("image/jpeg");

        try
        {
            try
            {
                using (System.Drawing.Bitmap m_resized = new System.Drawing.Bitmap(image, iWidth, iHeight))
                    m_resized.Save(imgStream, m_ICI, m_Parameters);
            }
            catch
            {
                //當以bitmap的方式存取有問題時，以轉換的方式再做一次(http://support.microsoft.com/kb/319062/zh-cn)
                try
                {
                    graphic.DrawImage(image, 0, 0, iWidth, iHeight);
                    m_bitmap.Save(imgStream, m_ICI, m_Parameters);
                }
                catch
                {
                    // As in resizeImage, only this path replaces the references, so the caller's
                    // image is disposed by the finally block on the first two paths.
                    imgScaleAndSharpen = image.GetThumbnailImage(iWidth, iHeight, null, System.IntPtr.Zero);
                    imgInterpolationHighQualityBicubicOnly = image.GetThumbnailImage(iWidth, iHeight, null, System.IntPtr.Zero);
                    imgInterpolationHighQualityBicubicOnly.Save(imgStream, m_ICI, m_Parameters);
                }
            }
        }
        finally
        {
            m_bitmap.Dispose();
            graphic.Dispose();
            imgScaleAndSharpen.Dispose();
            imgInterpolationHighQualityBicubicOnly.Dispose();
            // The encoder parameters are disposed together with the drawing objects, after
            // whichever save path ran.
            m_Parameters.Dispose();
        }


        return imgStream;
    }
    /// <summary>
    /// 依MIME類型取出圖片編碼格式
    /// </summary>
    /// <param name="mimeType"></param>
    /// <returns></returns>
    private static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(String mimeType)
    {
        int j;
        System.Drawing.Imaging.ImageCodecInfo[] encoders;
        // Linear scan of the installed encoders using an exact, case-sensitive comparison of
        // MimeType. Returns the first match, or null.
        encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
        for (j = 0; j < encoders.Length; ++j)
        {
            if (encoders[j].MimeType == mimeType)
                return encoders[j];
        }
        return null;
    }
    /// <summary>
    /// 圖片裁切
    /// </summary>
    /// <param name="Img"></param>
    /// <param name="Width"></param>
    /// <param name="Height"></param>
    /// <param name="X"></param>
    /// <param name="Y"></param>
    /// <returns></returns>
    public static byte[] crop(byte[] Img, int Width, int Height, int X, int Y)
    {
        try
        {
            // Copies the Width × Height rectangle whose top-left corner is (X, Y) in the source,
            // at 1:1 scale, into a new bitmap of that size. The result is returned as bytes in the
            // source's own format.
            System.IO.MemoryStream ms = new System.IO.MemoryStream(Img);
            using (System.Drawing.Image oldimg = System.Drawing.Image.FromStream(ms))
            {
                // Keeping the source pixel format means indexed-format images fail at
                // Graphics.FromImage, which GDI+ does not allow on indexed bitmaps. That exception
                // propagates to the caller.
                using (System.Drawing.Bitmap newImage = new System.Drawing.Bitmap(Width, Height, oldimg.PixelFormat))
                {
                    // The source DPI is copied only when both values are positive, since
                    // SetResolution would otherwise be given invalid values.
                    if (oldimg.HorizontalResolution > 0 && oldimg.VerticalResolution > 0)
                        newImage.SetResolution(oldimg.HorizontalResolution, oldimg.VerticalResolution);
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newImage))
                    {
                        // 高質量插值法
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        //矩形控制
                        g.DrawImage(oldimg, new System.Drawing.Rectangle(0, 0, Width, Height), X, Y, Width, Height, System.Drawing.GraphicsUnit.Pixel);
                        System.IO.MemoryStream msNew = new System.IO.MemoryStream();
                        // Saving with oldimg.RawFormat keeps a JPEG as JPEG, a PNG as PNG, and so
                        // on.
                        newImage.Save(msNew, oldimg.RawFormat);
                        return msNew.ToArray();
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // Every failure is rethrown to the caller. No status value is returned, unlike the
            // Mail methods.
            throw (ex);
        }
    }         
}
