/*
 * Exercises helpers that run without the web site: school year and semester arithmetic in Main,
 * image fitting, resizing, compression and cropping in FileManager, Excel export and import in
 * ProjBasePage, and the JSON message builder in ProjSettings. Each test calls the static methods
 * directly and checks exact results, so any change to rounding, formats or text in those helpers
 * shows up here. Images are built in memory with System.Drawing, and Excel files are read back
 * either through ProjBasePage or straight through NPOI's HSSF workbook.
 */
using System.Data;
using System.Drawing;
using System.IO;
using Xunit;

// What needs no site: school year and semester, images, Excel, message objects.
public class CalcTests
{
    [Fact]
    public void SchoolYearAndSemesterFollowTheMonth()
    {
        // The year is the first three digits, or two for a two-digit year. September and August
        // keep the year given, while January and March go back one ("11203" gives "111"). Month 13
        // is not a month, so the result is empty.
        Assert.Equal("112", Main.GetSemYear("11209"));
        Assert.Equal("111", Main.GetSemYear("11203"));
        Assert.Equal("111", Main.GetSemYear("11201"));
        Assert.Equal("99", Main.GetSemYear("9908"));
        Assert.Equal("", Main.GetSemYear("11213"));
        // The semester digit is appended to the school year: September gives semester 1 of 112,
        // January 113 is still semester 1 of 112, and March 112 is semester 2 of 111. Month 00
        // gives an empty string.
        Assert.Equal("1121", Main.GetSemNo("11209"));
        Assert.Equal("1121", Main.GetSemNo("11301"));
        Assert.Equal("1112", Main.GetSemNo("11203"));
        Assert.Equal("", Main.GetSemNo("11200"));
    }

    [Fact]
    public void SemesterStepsRollAcrossYears()
    {
        // Stepping rolls the year: 1112 plus one is 1121, and 1121 minus one is 1112. With type
        // "ym" the year-month 11301 is first turned into 1121 and then stepped to 1122. A step of
        // 0 gives an empty string.
        Assert.Equal("1121", Main.GetSemNo("1112", 1, "basesemno"));
        Assert.Equal("1112", Main.GetSemNo("1121", -1, "basesemno"));
        Assert.Equal("1122", Main.GetSemNo("11301", 1, "ym"));
        Assert.Equal("", Main.GetSemNo("1121", 0, "basesemno"));
        // Any other type steps from the current semester.
        string now = Main.GetSemNo(BaseClass.Date.GetCurrentRocYM());
        // The empty first argument shows that for this type the value passed in is not used.
        Assert.Equal(Main.GetSemNo(now, 2, "basesemno"), Main.GetSemNo("", 2, "now"));
    }

    /// <summary>
    /// The limits are 800 wide and 600 high. For 1000x900, fitting the width gives 800x720, which
    /// is still over 600, so it is scaled again by 600/720 to 666.67 and rounded to 667x600.
    /// </summary>
    [Theory]
    [InlineData(1000, 300, 800, 240)]   // only too wide
    [InlineData(300, 1000, 180, 600)]   // only too tall
    [InlineData(1600, 1000, 800, 500)]  // both, wider
    [InlineData(1000, 900, 667, 600)]   // both, wider, height still over after the width fit
    [InlineData(900, 1200, 450, 600)]   // both, taller
    [InlineData(400, 300, 400, 300)]    // fits
    public void FitsSizeIntoLimits(int w, int h, int ew, int eh)
    {
        // The width and height are passed by ref and overwritten with the fitted size.
        FileManager.GetImgWidthHeight(800, 600, ref w, ref h);
        Assert.Equal(new[] { ew, eh }, new[] { w, h });
    }

    [Fact]
    public void FitsImageIntoFixedSize()
    {
        // For a fixed size of 500, the longer side becomes 500 and the other keeps the ratio:
        // 1000x800 gives 500x400. Pictures already smaller than that are not enlarged.
        int w, h;
        Image landscape = new Bitmap(1000, 800);
        FileManager.GetImgWidthHeight(ref landscape, 500, out w, out h);
        Assert.Equal(new[] { 500, 400 }, new[] { w, h });
        Image portrait = new Bitmap(800, 1000);
        FileManager.GetImgWidthHeight(ref portrait, 500, out w, out h);
        Assert.Equal(new[] { 400, 500 }, new[] { w, h });
        Image small = new Bitmap(100, 50);
        FileManager.GetImgWidthHeight(ref small, 500, out w, out h);
        Assert.Equal(new[] { 100, 50 }, new[] { w, h });
    }

    /// <summary>
    /// The left half is white and the right half, x from 100 to 199, is red, so a crop that starts
    /// at x 120 lies wholly in red.
    /// </summary>
    static Image Drawn()
    {
        Bitmap bmp = new Bitmap(200, 100);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.FillRectangle(Brushes.Red, 100, 0, 100, 100);
        }
        return bmp;
    }

    [Fact]
    public void ResizesCompressesAndCrops()
    {
        Image img = Drawn();
        MemoryStream resized = FileManager.resizeImage(ref img, 50, 25);
        resized.Position = 0;
        using (Image r = Image.FromStream(resized))
            Assert.Equal(new Size(50, 25), r.Size);
        // The resized JPEG gives no resolution; "resize, then crop" must still give a picture.
        using (Bitmap c = new Bitmap(new MemoryStream(FileManager.crop(resized.ToArray(), 20, 10, 5, 5))))
            Assert.Equal(new Size(20, 10), c.Size);

        // A fresh picture is drawn before each compression, so both calls start from the same
        // input.
        img = Drawn();
        MemoryStream best = FileManager.compressImage(ref img, 100, 50, 100);
        img = Drawn();
        // Quality 1 against quality 100 must give a smaller stream, while the pixel size stays
        // 100x50.
        MemoryStream worst = FileManager.compressImage(ref img, 100, 50, 1);
        Assert.True(worst.Length < best.Length);
        worst.Position = 0;
        using (Image c = Image.FromStream(worst))
            Assert.Equal(new Size(100, 50), c.Size);

        MemoryStream png = new MemoryStream();
        Drawn().Save(png, System.Drawing.Imaging.ImageFormat.Png);
        // The arguments are width 50, height 40, x 120 and y 10, so the region covers x 120 to 169
        // and y 10 to 49, inside the red half. That is why the pixel at (25,20) must be red.
        byte[] cropped = FileManager.crop(png.ToArray(), 50, 40, 120, 10);
        using (Bitmap c = new Bitmap(new MemoryStream(cropped)))
        {
            Assert.Equal(new Size(50, 40), c.Size);
            Assert.Equal(Color.Red.ToArgb(), c.GetPixel(25, 20).ToArgb());
        }
    }

    /// <summary>
    /// The Name values carry HTML markup, and 200 fits a byte column, so the export's handling of
    /// both can be checked.
    /// </summary>
    static DataTable Table(string name)
    {
        DataTable dt = new DataTable(name);
        dt.Columns.Add("Name", typeof(string));
        dt.Columns.Add("Score", typeof(byte));
        dt.Rows.Add("甲<br/>乙", (byte)7);
        dt.Rows.Add("丙&nbsp;丁", (byte)200);
        return dt;
    }

    [Fact]
    public void TableAndSetGoToXlsAndBack()
    {
        // On the way back, the markup in the text is turned into CRLF and a plain space, and
        // numbers are read back as strings ("200").
        Stream xls = ProjBasePage.RenderDataTableToExcel(Table("List"));
        DataTable back = ProjBasePage.RenderDataTableFromExcel(xls, "List", 0);
        Assert.Equal(new[] { "Name", "Score" }, new[] { back.Columns[0].ColumnName, back.Columns[1].ColumnName });
        Assert.Equal("甲\r\n乙", back.Rows[0][0]);
        Assert.Equal("丙 丁", back.Rows[1][0]);
        Assert.Equal("200", back.Rows[1][1]);

        xls = ProjBasePage.RenderDataTableToExcel(Table("List"));
        var book = new NPOI.HSSF.UserModel.HSSFWorkbook(xls);
        // The byte column has to be written as a numeric cell, not as text.
        Assert.Equal(NPOI.SS.UserModel.CellType.Numeric, book.GetSheet("List").GetRow(1).GetCell(1).CellType);

        DataSet ds = new DataSet();
        ds.Tables.Add(Table("A"));
        ds.Tables.Add(Table("B"));
        // The sheet is chosen by index, so 1 gives the second table, with the header on row 0.
        DataTable second = ProjBasePage.RenderDataTableFromExcel(ProjBasePage.RenderDataSetToExcel(ds), 1, 0);
        Assert.Equal(2, second.Rows.Count);
        Assert.Equal("7", second.Rows[0][1]);

        // A cell over 255 characters still exports; a header below a title row, a missing row and
        // an empty cell read back.
        DataTable wide = Table("W");
        wide.Rows[0][0] = new string('x', 300);
        Assert.Equal(300, ProjBasePage.RenderDataTableFromExcel(ProjBasePage.RenderDataTableToExcel(wide), "W", 0).Rows[0][0].ToString().Length);
        // The sheet is built by hand: a title on row 0, headers on row 1, no row 2, and a data row
        // 3 with no cell 1. Reading with header row 1 gives two rows, and the second holds DBNull
        // where the cell is missing.
        var titled = new NPOI.HSSF.UserModel.HSSFWorkbook();
        var sheet = titled.CreateSheet("T");
        sheet.CreateRow(0).CreateCell(0).SetCellValue("標題");
        var header = sheet.CreateRow(1);
        foreach (int c in new[] { 0, 1, 2 }) header.CreateCell(c).SetCellValue("H" + c);
        var data = sheet.CreateRow(3);
        data.CreateCell(0).SetCellValue("a");
        data.CreateCell(2).SetCellValue("c");
        MemoryStream xlsT = new MemoryStream();
        titled.Write(xlsT);
        DataTable t = ProjBasePage.RenderDataTableFromExcel(new MemoryStream(xlsT.ToArray()), "T", 1);
        Assert.Equal("H0", t.Columns[0].ColumnName);
        Assert.Equal(2, t.Rows.Count);
        Assert.Equal(new object[] { "a", System.DBNull.Value, "c" }, t.Rows[1].ItemArray);
        // The same sheet chosen by index 0 instead of by name gives the same row count.
        Assert.Equal(2, ProjBasePage.RenderDataTableFromExcel(new MemoryStream(xlsT.ToArray()), 0, 1).Rows.Count);

        // The overload with a path writes to a unique temporary file, which is read back and then
        // deleted.
        string file = Path.Combine(Path.GetTempPath(), "excel-" + System.Guid.NewGuid() + ".xls");
        ProjBasePage.RenderDataTableToExcel(Table("F"), file);
        Assert.Equal(2, ProjBasePage.RenderDataTableFromExcel(File.OpenRead(file), 0, 0).Rows.Count);
        File.Delete(file);
    }

    [Fact]
    public void MessageObjectIsJson()
    {
        // The kind's name goes into "type". The overload without a key writes an empty "key".
        Assert.Equal("{\"type\": \"warning\",\"key\": \"k1\",\"msg\": \"text\"}",
            ProjSettings.GenMsgObj(ProjSettings.MsgKinds.warning, "k1", "text"));
        Assert.Equal("{\"type\": \"success\",\"key\": \"\",\"msg\": \"ok\"}",
            ProjSettings.GenMsgObj(ProjSettings.MsgKinds.success, "ok"));
    }
}
