// Replacement for the maker's BaseClass library, which is not served: only the members that
// the App_Code layer calls, each doing the work its callers rely on. BaseClass.Data is in DB.cs.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace BaseClass
{
    /// <summary>Dates as text: AD "yyyyMMdd", ROC (AD year less 1911) "yyyMMdd".</summary>
    public static class Date
    {
        public static string GetCurrentAdDate() { return DateTime.Now.ToString("yyyyMMdd"); }
        public static string GetCurrentAdYM() { return DateTime.Now.ToString("yyyyMM"); }
        public static string GetCurrentAdDateTime() { return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"); }
        public static string GetCurrentTime() { return DateTime.Now.ToString("HHmmss"); }
        public static string GetCurrentRocDate() { return ToRocDate(DateTime.Now); }
        public static string GetCurrentRocYM() { return ToRocDate(DateTime.Now).Substring(0, 5); }

        /// <summary>Adds days to a ROC date "yyyMMdd" and gives the ROC date.</summary>
        public static string GetAddDays(string rocDate, int days)
        {
            string s = rocDate.PadLeft(7, '0');
            DateTime d = new DateTime(int.Parse(s.Substring(0, 3)) + 1911, int.Parse(s.Substring(3, 2)), int.Parse(s.Substring(5, 2)));
            return ToRocDate(d.AddDays(days));
        }

        static string ToRocDate(DateTime d)
        {
            return (d.Year - 1911).ToString("000") + d.ToString("MMdd");
        }
    }

    public static class Convert
    {
        /// <summary>Converts the value to T, or gives the default when it is null or does not convert.</summary>
        public static T ChangeType<T>(object value, T defaultValue)
        {
            try
            {
                if (value == null || value == DBNull.Value) return defaultValue;
                return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string NullToEmpty(object value)
        {
            return value == null || value == DBNull.Value ? "" : value.ToString();
        }

        public static string ConvDateTimeString(DateTime value)
        {
            return value.ToString("yyyy/MM/dd HH:mm:ss");
        }

        /// <summary>A byte count as text in B, KB, MB or GB.</summary>
        public static string ConvSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int i = 0;
            while (size >= 1024 && i < units.Length - 1)
            {
                size /= 1024;
                i++;
            }
            return size.ToString(i == 0 ? "0" : "0.##") + " " + units[i];
        }
    }

    public static class IO
    {
        /// <summary>Writes text (UTF-8) to a file, creating its folder first when bCreateFolder is set.</summary>
        public static void WriteTextFile(string path, string text, FileMode mode, bool bCreateFolder)
        {
            string dir = Path.GetDirectoryName(path);
            if (bCreateFolder && dir != "" && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            using (FileStream fs = new FileStream(path, mode, FileAccess.Write))
            using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                sw.Write(text);
            }
        }
    }

    public static class Validator
    {
        public static bool CheckEmail(string email)
        {
            return email != null && Regex.IsMatch(email, @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$");
        }
    }

    public static class Html
    {
        /// <summary>Escapes text for a JavaScript string literal in either kind of quote.</summary>
        public static string ConvertJSString(string text, bool bHtmlEncode)
        {
            if (text == null) return "";
            if (bHtmlEncode) text = HttpUtility.HtmlEncode(text);
            return text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("</", "<\\/");
        }
    }
}

namespace BaseClass.Text
{
    /// <summary>
    /// AES-256-CBC with the key and IV derived from the key text, so the same input and key always
    /// give the same Base64 text (stored ciphertext is matched by value).
    /// </summary>
    public static class Encryption
    {
        /// <summary>What a failed decode answers; GetQueryString treats a value holding it as absent.</summary>
        const string InvalidLength = "Base-64 字元陣列的無效長度。";

        public static string AESEncode(string text, string key)
        {
            using (Aes aes = Create(key))
            using (ICryptoTransform enc = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(text ?? "");
                return System.Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string AESDecode(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            try
            {
                using (Aes aes = Create(key))
                using (ICryptoTransform dec = aes.CreateDecryptor())
                {
                    byte[] data = System.Convert.FromBase64String(text);
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch
            {
                return InvalidLength;
            }
        }

        static Aes Create(string key)
        {
            Aes aes = Aes.Create();
            byte[] k = Encoding.UTF8.GetBytes(key ?? "");
            using (SHA256 sha = SHA256.Create()) aes.Key = sha.ComputeHash(k);
            using (MD5 md5 = MD5.Create()) aes.IV = md5.ComputeHash(k);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
