// STAND-IN for the ACadSharp package (not served here). Writing real DWG would outgrow every caller, so
// DwgWriter.Write lists the document as plain text: units, layers, text styles, blocks with their
// entities, model-space entities with layer, colour, placement and attribute values, UCSs, XDATA.
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;

namespace ACadSharp.IO
{
    public static class DwgWriter
    {
        public static void Write(string path, CadDocument doc)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ACADSHARP STAND-IN LISTING " + doc.Version);
            sb.AppendLine("UNITS " + doc.Header.InsUnits);
            foreach (var l in doc.Layers) sb.AppendLine("LAYER " + l.Name + " color=" + l.Color);
            foreach (var s in doc.TextStyles) sb.AppendLine("STYLE " + s.Name + " font=" + s.Filename);
            foreach (var a in doc.AppIds) sb.AppendLine("APPID " + a.Name);
            foreach (var b in doc.BlockRecords)
            {
                sb.AppendLine("BLOCK " + b.Name + (b.IsExplodable ? " explodable" : ""));
                foreach (var e in b.Entities) List(sb, "  ", e);
                sb.AppendLine("ENDBLK");
            }
            sb.AppendLine("MODELSPACE");
            foreach (var e in doc.Entities)
            {
                List(sb, "  ", e);
                if (e is Insert ins)
                    foreach (var att in ins.Attributes) sb.AppendLine("    " + att.Describe());
            }
            foreach (var u in doc.UCSs) sb.AppendLine("UCS " + u.Name + " origin " + u.Origin + " x " + u.XAxis + " y " + u.YAxis);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        static void List(StringBuilder sb, string indent, Entity e)
        {
            sb.AppendLine(indent + e.Describe() + " layer=" + (e.Layer?.Name ?? "0") + " color=" + e.Color);
            foreach (var x in e.ExtendedData)
                sb.AppendLine(indent + "  XDATA " + x.Key.Name + ": " + string.Join(" | ", x.Value.Select(r => r.Describe())));
        }
    }
}
