using System.IO;
using System.Runtime.CompilerServices;
using AldaLia.PluginManagers;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace AldaLia.Tests
{
    /// <summary>
    /// An XLS server folder: Mir200/Envir/data/cfg_item.xls, cfg_monster.xls, cfg_magic.xls (a header row, then rows),
    /// written and read with NPOI from the Plugins folder, as the program loads it.
    /// </summary>
    public static class XlsServer
    {
        public static string DataDirectory(TestServer server) => Path.Combine(server.Root, "Mir200", "Envir", "data");

        public static void Create(TestServer server)
        {
            NpoiPluginManager.LoadPlugin();
            Write(server);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Write(TestServer server)
        {
            Directory.CreateDirectory(DataDirectory(server));
            WriteBook(server, "cfg_item.xls", new[] { "Idx", "Name", "StdMode", "Attribute", "Price", "Memo" },
                new object[] { 3, "木剑", 5, "3#3#2|3#4#5|3#99#1|", 100, "新手" }, new object[] { 1, "铁剑", 5, "2#3#5|3#4#9|3#99#7|", 300, "精品" });
            WriteBook(server, "cfg_monster.xls", new[] { "IDX", "Name", "Lvl", "Exp", "Attribute", "SPEED" },
                new object[] { 0, "鸡", 1, 3, "3#1#5|", 10 }, new object[] { 1, "鹿", 3, 8, "3#1#20|", 10 });
            WriteBook(server, "cfg_magic.xls", new[] { "MagID", "MagName", "Job", "NeedL1", "L1Train" },
                new object[] { 1, "火球术", 1, 7, 50 });
        }

        private static void WriteBook(TestServer server, string file, string[] header, params object[][] rows)
        {
            var book = new HSSFWorkbook();
            var sheet = book.CreateSheet("Sheet1");
            for (int r = 0; r <= rows.Length; r++)
            {
                var row = sheet.CreateRow(r);
                var values = r == 0 ? header : rows[r - 1];
                for (int c = 0; c < values.Length; c++)
                {
                    if (values[c] is int number) row.CreateCell(c).SetCellValue(number);
                    else row.CreateCell(c).SetCellValue(values[c].ToString());
                }
            }
            using var stream = File.Create(Path.Combine(DataDirectory(server), file));
            book.Write(stream);
        }

        /// <summary>The cell under the header of the first sheet, as text.</summary>
        public static string Cell(TestServer server, string file, int row, string column)
        {
            NpoiPluginManager.LoadPlugin();
            return Read(server, file, row, column);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Read(TestServer server, string file, int row, string column)
        {
            using var stream = File.OpenRead(Path.Combine(DataDirectory(server), file));
            var sheet = new HSSFWorkbook(stream).GetSheetAt(0);
            var header = sheet.GetRow(0);
            for (int c = 0; c < header.LastCellNum; c++)
            {
                if (header.GetCell(c).ToString() == column)
                {
                    return sheet.GetRow(row + 1)?.GetCell(c)?.ToString() ?? "";
                }
            }
            return "";
        }

        public static int RowCount(TestServer server, string file)
        {
            NpoiPluginManager.LoadPlugin();
            return Count(server, file);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Count(TestServer server, string file)
        {
            using var stream = File.OpenRead(Path.Combine(DataDirectory(server), file));
            return new HSSFWorkbook(stream).GetSheetAt(0).LastRowNum;
        }
    }
}
