// Stand-in for the Crystal Reports engine, which can't be had here: it loads a report file by
// path and exports a one-page PDF that lists the report's name, its parameters and its rows.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        PortableDocFormat
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    using CrystalDecisions.Shared;

    public class ReportDocument
    {
        string m_Name;
        DataTable m_Data;
        readonly List<string> m_Params = new List<string>();

        public void Load(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Load report failed: " + path, path);
            m_Name = Path.GetFileNameWithoutExtension(path);
        }

        public void SetDataSource(DataTable dt)
        {
            m_Data = dt;
        }

        public void SetParameterValue(string name, object value)
        {
            m_Params.Add(name + "=" + value);
        }

        /// <summary>
        /// The format argument is ignored: this stub always returns the same text-listing PDF,
        /// while the real ReportDocument exports in the format asked for.
        /// </summary>
        public Stream ExportToStream(ExportFormatType format)
        {
            if (m_Name == null) throw new InvalidOperationException("Load report failed: no report loaded");
            List<string> lines = new List<string> { m_Name };
            lines.AddRange(m_Params);
            if (m_Data != null)
                foreach (DataRow row in m_Data.Rows)
                    lines.Add(string.Join(" | ", Array.ConvertAll(row.ItemArray, o => o.ToString())));
            return new MemoryStream(Pdf(lines));
        }

        /// <summary>A one-page PDF of text lines in Helvetica.</summary>
        static byte[] Pdf(List<string> lines)
        {
            StringBuilder text = new StringBuilder("BT /F1 12 Tf 50 800 Td 14 TL");
            foreach (string line in lines)
                text.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
            text.Append(" ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.UTF8.GetByteCount(text.ToString()) + " >>\nstream\n" + text + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            MemoryStream ms = new MemoryStream();
            List<long> offsets = new List<long>();
            Action<string> write = s => { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); };
            write("%PDF-1.4\n");
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(ms.Position);
                write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            long xref = ms.Position;
            write("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) write(o.ToString("0000000000") + " 00000 n \n");
            write("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return ms.ToArray();
        }
    }
}
