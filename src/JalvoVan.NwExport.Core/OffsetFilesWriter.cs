using System.Globalization;
using System.IO;

namespace JalvoVan.NwExport.Core
{
    /// <summary>
    /// When the model was moved near the origin, writes beside the DWG the offset
    /// (&lt;name&gt;.offset.csv) and an AutoCAD script (&lt;name&gt;.scr) that moves everything back.
    /// </summary>
    public static class OffsetFilesWriter
    {
        public static void Write(string dwgPath, double[] offset, string sourceFile, string units)
        {
            // A zero offset means there is nothing to move back, so neither file is written.
            if (offset[0] == 0 && offset[1] == 0 && offset[2] == 0) return;

            // the DWG may be written under a temporary name first; the files sit beside the final one
            if (dwgPath.EndsWith(".rstmp")) dwgPath = dwgPath.Substring(0, dwgPath.Length - ".rstmp".Length);
            string x = F(offset[0]), y = F(offset[1]), z = F(offset[2]);

            // The source file is quoted with inner quotes doubled, as CSV requires; null becomes
            // an empty field. Units is written as given.
            File.WriteAllText(Path.ChangeExtension(dwgPath, ".offset.csv"),
                "SourceFile,Units,X,Y,Z\r\n" +
                "\"" + (sourceFile ?? string.Empty).Replace("\"", "\"\"") + "\"," + units + "," + x + "," + y + "," + z + "\r\n");

            // MOVE everything from 0,0,0 to the offset: back to the true site coordinates
            File.WriteAllText(Path.ChangeExtension(dwgPath, ".scr"),
                "_.UCS _W\r\n_.MOVE _ALL\r\n\r\n0,0,0\r\n" + x + "," + y + "," + z + "\r\n_.ZOOM _E\r\n");
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, so the commas stay separators. At most
        /// six decimals, trailing zeros dropped: 12.5 gives "12.5", 1/3 gives "0.333333".
        /// </summary>
        static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
