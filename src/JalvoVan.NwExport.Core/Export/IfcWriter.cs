using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace JalvoVan.NwExport.Core
{
  /// <summary>
  /// Coordination-view IFC4 SPF writer for the RSXP Navisworks->IFC path.
  ///
  /// Every element is an IfcBuildingElementProxy carrying a single
  /// IfcTriangulatedFaceSet shape (no Boolean/CSG - always triangulated
  /// faces), belonging to the Navisworks folder structure.
  ///
  /// The file is a complete, self-consistent project (one IfcProject ->
  /// IfcSite -> IfcBuilding) so it can be opened on its own.
  ///
  /// Element attributes are written as a single "Navisworks" property set
  /// of text values per element.
  /// </summary>
  public sealed class IfcWriter
  {
    private readonly ExportOptions _opt;
    private int _id;
    /// <summary>
    /// 0 means the dimensional exponents have not been written yet; ids start at 1, so no entity
    /// ever has id 0.
    /// </summary>
    private int _dimLength;
    /// <summary>
    /// Holds the whole DATA section; the header is composed only after all entities exist.
    /// </summary>
    private readonly StringBuilder _sb = new StringBuilder();

    /// <summary>
    /// The world offset (double[3]) the writer subtracted from every vertex
    /// when <see cref="ExportOptions.RelocateNearOrigin"/> was true. Zero
    /// when relocation was off or no instances were present.
    /// </summary>
    public double[] AppliedOffset { get; private set; } = new double[3];

    public IfcWriter(ExportOptions opt) { _opt = opt; }

    /// <summary>
    /// Ids are 1-based and consecutive in emission order, so later lines may reference any earlier
    /// id.
    /// </summary>
    private int Next() { return ++_id; }

    // Invariant-culture, trimmed, and scientific-notation-free: IFC coordinates
    // are plain decimals with a point, whole numbers too (REAL). Short threshold avoids giant 16-digit doubles.
    private static string F(double d)
    {
      // Examples: 2 → "2.0", 1234.5 → "1234.5", 0.1234567 → "0.123457". Magnitudes below 0.0000005
      // round to zero.
      return d.ToString("0.0#####", CultureInfo.InvariantCulture);
    }

    // IfcPropertySingleValue is a single-line scalar; an embedded newline
    // yields a malformed half-string line the IFC SPF parser chokes on.
    // Characters outside printable ASCII are replaced with a space rather
    // than escaped. Preserves the file's ASCII constraint.
    private static string S(string s)
    {
      // Null and empty both become the empty SPF string ''.
      if (string.IsNullOrEmpty(s)) return "''";

      var sb = new StringBuilder("'");
      foreach (char ch in s)
      {
        // SPF escapes a quote by doubling it, so O'Brien is written as 'O''Brien'.
        if (ch == '\'') sb.Append("''");
        else if (ch < 0x20 || ch > 0x7E) sb.Append(' '); // replace non-printables incl \n \t \r
        else sb.Append(ch);
      }
      sb.Append("'");
      return sb.ToString();
    }

    // 22-char GlobalId built from the bits of a fresh GUID using the IFC
    // 64-character alphabet.
    private static string Guid22()
    {
      Guid g = Guid.NewGuid();
      byte[] b = g.ToByteArray();
      string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
      var sb = new StringBuilder();
      int acc = 0, bits = 0;
      // The 16 GUID bytes give 128 bits: 21 full 6-bit characters plus one character from the last
      // 2 bits shifted left, so exactly 22 characters.
      foreach (byte B in b)
      {
        // acc is never masked, but only its low pending bits (at most 13) are ever read, so bits
        // shifted out of the top do not matter.
        acc = (acc << 8) | B;
        bits += 8;
        while (bits >= 6)
        {
          bits -= 6;
          sb.Append(chars[(acc >> bits) & 63]);
        }
      }
      if (bits > 0) sb.Append(chars[(acc << (6 - bits)) & 63]);
      var s = sb.ToString();
      return s.Length < 22 ? s.PadRight(22, '0') : s.Substring(0, 22);
    }

    private void L(int id, string body)
    {
      // Every entity is one line of the form "#id=BODY;" ending in LF.
      _sb.Append('#').Append(id).Append('=').Append(body).Append(';').Append('\n');
    }

    private static string ParentPath(string p)
    {
      // "A/B/C" has parent "A/B"; a path without '/' has parent "".
      int i = p.LastIndexOf('/');
      return i < 0 ? "" : p.Substring(0, i);
    }
    private static string LastSeg(string p)
    {
      int i = p.LastIndexOf('/');
      string s = i < 0 ? p : p.Substring(i + 1);
      // A blank last segment is named "(unnamed)".
      return string.IsNullOrWhiteSpace(s) ? "(unnamed)" : s;
    }

    // Normalise a '/'-joined element path: drop empty segments AND surrounding
    // whitespace from each segment, so '//' and/or spaces around the separators
    // can't collapse into a '' key and emit an orphan IfcElementAssembly.
    // An all-blank path collapses to the same '' level key the top-level
    // "leaves with no containing assembly" case uses.
    private static string NormalisePath(string p)
    {
      if (string.IsNullOrEmpty(p)) return "";
      // For example, " A // B /C " becomes "A/B/C".
      var parts = p.Split('/');
      var kept = new List<string>(parts.Length);
      foreach (var seg in parts)
        if (!string.IsNullOrWhiteSpace(seg)) kept.Add(seg.Trim());
      return string.Join("/", kept);
    }

    /// <summary>
    /// Emit IfcElementAssembly nodes for every path prefix present, then wire
    /// each parent to its direct children (assemblies or leaves) via
    /// IfcRelAggregates. Returns the ids of top-level assemblies plus the leaf
    /// ids that have no assembly parent so the caller can attach them directly
    /// to the spatial structure by containment.
    /// </summary>
    private List<int> EmitTree(Dictionary<string, List<int>> leavesByParent,
                               int ownerHist, int bldgPlace)
    {
      // All path prefixes that must exist as assemblies (every ancestor of a
      // leaf-bearing path), excluding "" (that level is the storey itself).
      var prefixes = new HashSet<string>();
      // A parent key "A/B/C" adds "A/B/C", "A/B" and "A".
      foreach (var key in leavesByParent.Keys)
      {
        if (key.Length == 0) continue;
        string cur = key;
        while (cur.Length > 0) { prefixes.Add(cur); cur = ParentPath(cur); }
      }

      // Emit an IfcElementAssembly for each prefix (ordering is not
      // required - ids are resolved by table, not bottom-up).
      var asmId = new Dictionary<string, int>();
      foreach (var path in prefixes)
      {
        int id = Next();
        L(id, "IFCELEMENTASSEMBLY(" + S(Guid22()) + ",#" + ownerHist + "," +
              S(LastSeg(path)) + ",$,$,#" + bldgPlace + ",$,$,$,.NOTDEFINED.)");
        asmId[path] = id;
      }

      // Wire assembly -> assembly children and assembly -> leaf children.
      foreach (var path in prefixes)
      {
        // Each assembly and each non-root leaf appears in exactly one aggregation: the one of its
        // direct parent path.
        var members = new List<int>();
        foreach (var child in prefixes)
          if (ParentPath(child) == path) members.Add(asmId[child]);
        if (leavesByParent.TryGetValue(path, out var l)) members.AddRange(l);
        if (members.Count == 0) continue;

        var mb = new StringBuilder();
        for (int i = 0; i < members.Count; i++)
        {
          if (i > 0) mb.Append(',');
          mb.Append('#').Append(members[i]);
        }
        int rel = Next();
        L(rel, "IFCRELAGGREGATES(" + S(Guid22()) + ",#" + ownerHist +
              ",$,$,#" + asmId[path] + ",(" + mb + "))");
      }

      // Roots: prefixes whose parent is "" plus leaves filed under "".
      var roots = new List<int>();
      foreach (var path in prefixes)
        if (ParentPath(path).Length == 0) roots.Add(asmId[path]);
      // Leaves with no folder path become roots, to be contained directly rather than aggregated.
      if (leavesByParent.TryGetValue("", out var top)) roots.AddRange(top);
      return roots;
    }

    // Emits the length unit for the declared project units: meters,
    // centimeters, millimeters, inches, feet. Inches and feet become a
    // conversion-based unit over millimetres. Unknown/empty falls back to
    // millimeters.
    private int EmitLengthUnit(string units)
    {
      string u = (units ?? "").Trim().ToLowerInvariant();
      switch (u)
      {
        case "centimeters":
        {
          int iu = Next();
          L(iu, "IFCSIUNIT(*,.LENGTHUNIT.,.CENTI.,.METRE.)");
          return iu;
        }
        case "meters":
        {
          int iu = Next();
          L(iu, "IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.)");
          return iu;
        }
        case "inches":
        case "feet":
        {
          // For example, inches declare a unit "INCH" equal to 25.4 mm, and coordinates stay in
          // inches.
          double millimetresPerUnit = u == "inches" ? 25.4 : 304.8;
          string label = u == "inches" ? "INCH" : "FOOT";

          int mUnit = Next();
          L(mUnit, "IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)");

          int measure = Next();
          L(measure, "IFCMEASUREWITHUNIT(IFCLENGTHMEASURE(" + F(millimetresPerUnit) + "),#" + mUnit + ")");

          int conv = Next();
          L(conv, "IFCCONVERSIONBASEDUNIT(#" + DimLength() + ",.LENGTHUNIT.,"
                + S(label) + ",#" + measure + ")");
          return conv;
        }
        default: // "millimeters", empty, or anything unrecognised
        {
          int iu = Next();
          L(iu, "IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)");
          return iu;
        }
      }
    }

    // Length has dimension exponents (1,0,0,0,0,0,0); required by the
    // conversion-based unit's dimensional binding.
    private int DimLength()
    {
      // Written at most once per writer, on the first conversion-based unit.
      if (_dimLength == 0)
      {
        _dimLength = Next();
        L(_dimLength, "IFCDIMENSIONALEXPONENTS(1,0,0,0,0,0,0)");
      }
      return _dimLength;
    }

    public void Write(ExportModel model, string path)
    {
      // --- Relocate-to-origin pass ---
      // Navisworks models can sit at large world coordinates. Subtract the
      // model-wide minimum (floored to a multiple of 1000) from every vertex
      // and expose it through AppliedOffset.
      if (_opt.RelocateNearOrigin && model.Instances.Count > 0)
      {
        // This scans every transformed vertex, including meshes later skipped as degenerate, so
        // every relocated coordinate is at least 0. A minimum X of 123456.7 gives an offset of
        // 123000; -250 gives -1000.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        foreach (var inst in model.Instances)
          foreach (var lv in inst.Definition.Vertices)
          {
            var w = TransformDecomposer.Apply(inst.LocalToWorld, lv);
            if (w[0] < minX) minX = w[0];
            if (w[1] < minY) minY = w[1];
            if (w[2] < minZ) minZ = w[2];
          }
        AppliedOffset = new double[]
        {
          Math.Floor(minX / 1000) * 1000,
          Math.Floor(minY / 1000) * 1000,
          Math.Floor(minZ / 1000) * 1000,
        };
      }

      // Vertices are written unscaled, so an override changes only the unit they are declared in.
      string units = !string.IsNullOrWhiteSpace(_opt.OverrideUnits)
        ? _opt.OverrideUnits : (model.Units ?? "");
      int lenUnit = EmitLengthUnit(units);

      // Area, volume and angle stay SI whatever the length unit is.
      int areaUnit = Next();
      L(areaUnit, "IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.)");
      int volUnit = Next();
      L(volUnit, "IFCSIUNIT(*,.VOLUMEUNIT.,$,.CUBIC_METRE.)");
      int angUnit = Next();
      L(angUnit, "IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.)");
      int unitAsg = Next();
      L(unitAsg, "IFCUNITASSIGNMENT((#" + lenUnit + ",#" + areaUnit + ",#" + volUnit + ",#" + angUnit + "))");

      int origin = Next();
      L(origin, "IFCCARTESIANPOINT((0.,0.,0.))");
      int zDir = Next();
      L(zDir, "IFCDIRECTION((0.,0.,1.))");
      int xDir = Next();
      L(xDir, "IFCDIRECTION((1.,0.,0.))");
      int worldAxis = Next();
      L(worldAxis, "IFCAXIS2PLACEMENT3D(#" + origin + ",#" + zDir + ",#" + xDir + ")");

      int ctx = Next();
      // A 3D context with 1e-5 precision, placed at the world axis that every placement in the
      // file reuses.
      L(ctx, "IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#" + worldAxis + ",$)");

      int person = Next();
      L(person, "IFCPERSON($,$,'Example Org',$,$,$,$,$)");
      int org = Next();
      L(org, "IFCORGANIZATION($,'Example Org',$,$,$)");
      int personOrg = Next();
      L(personOrg, "IFCPERSONANDORGANIZATION(#" + person + ",#" + org + ",$)");
      int appOrg = Next();
      L(appOrg, "IFCORGANIZATION($,'Example Org',$,$,$)");
      int app = Next();
      L(app, "IFCAPPLICATION(#" + appOrg + ",'2.1.11','RSXP','RSXP')");
      // The owner history's creation date is written in Unix seconds.
      int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      int ownerHist = Next();
      L(ownerHist, "IFCOWNERHISTORY(#" + personOrg + ",#" + app + ",$,.ADDED.,$,$,$," + now + ")");

      // Project -> Site -> Building spine. Per-element placements are
      // relative to the Building placement, so the site/building chain
      // stays at identity.
      int projPlace = Next();
      // Site, building, storey and element placements all reuse the identity axis, so vertices
      // written in relocated world coordinates need no further transform.
      L(projPlace, "IFCLOCALPLACEMENT($,#" + worldAxis + ")");

      int project = Next();
      L(project, "IFCPROJECT(" + S(Guid22()) + ",#" + ownerHist + "," + S("RSXP Export") +
            ",$,$,$,$,(#" + ctx + "),#" + unitAsg + ")");
      int site = Next();
      L(site, "IFCSITE(" + S(Guid22()) + ",#" + ownerHist + "," + S("Site") +
            ",$,$,#" + projPlace + ",$,$,.ELEMENT.,$,$,$,$,$)");
      int sitePlace = Next();
      L(sitePlace, "IFCLOCALPLACEMENT(#" + projPlace + ",#" + worldAxis + ")");
      int building = Next();
      L(building, "IFCBUILDING(" + S(Guid22()) + ",#" + ownerHist + "," + S("Building") +
            ",$,$,#" + sitePlace + ",$,$,.ELEMENT.,$,$,$)");
      L(Next(), "IFCRELAGGREGATES(" + S(Guid22()) + ",#" + ownerHist + ",$,$,#" + project +
            ",(#" + site + "))");
      L(Next(), "IFCRELAGGREGATES(" + S(Guid22()) + ",#" + ownerHist + ",$,$,#" + site +
            ",(#" + building + "))");

      // Group instances by Navisworks level, then by folder path within that
      // level. The tree becomes the storeys with IfcElementAssembly nodes for
      // intermediate path prefixes under the building.
      var byColor = new Dictionary<int, int>();
      // level -> path -> leaf element ids
      var byLevel = new Dictionary<string, Dictionary<string, List<int>>>();

      foreach (var inst in model.Instances)
      {
        var defn = inst.Definition;
        var verts = defn.Vertices;
        var tris = defn.Triangles;
        // Skipped meshes produce no element and are filed nowhere.
        if (verts.Count < 3 || tris.Count < 1) continue; // skip degenerate meshes

        var ptXs = new StringBuilder();
        for (int i = 0; i < verts.Count; i++)
        {
          var w = TransformDecomposer.Apply(inst.LocalToWorld, verts[i]);
          if (i > 0) ptXs.Append(',');
          // Relocation is subtracted after the instance transform, in source units.
          ptXs.Append('(').Append(F(w[0] - AppliedOffset[0])).Append(',')
             .Append(F(w[1] - AppliedOffset[1])).Append(',')
             .Append(F(w[2] - AppliedOffset[2])).Append(')');
        }
        int ptList = Next();
        L(ptList, "IFCCARTESIANPOINTLIST3D((" + ptXs + "))");

        var idxs = new StringBuilder();
        bool first = true;
        foreach (var t in tris)
        {
          // Index entries shorter than three are dropped. IFC indices are 1-based, so vertex 0 is
          // written as 1.
          if (t.Length < 3) continue;
          if (!first) idxs.Append(',');
          idxs.Append('(').Append(t[0] + 1).Append(',').Append(t[1] + 1).Append(',').Append(t[2] + 1).Append(')');
          first = false;
        }
        int faceSet = Next();
        L(faceSet, "IFCTRIANGULATEDFACESET(#" + ptList + ",$,$,(" + idxs + "),$)");

        // Colour styling. Cache per distinct colour; SurfaceStyle per colour.
        int colourKey = (inst.Color.R << 16) | (inst.Color.G << 8) | inst.Color.B;
        if (!byColor.TryGetValue(colourKey, out int styleId))
        {
          int rgb = Next();
          // Channels are written as fractions of 255: 128 → 0.501961.
          L(rgb, "IFCCOLOURRGB($," + F(inst.Color.R / 255.0) + "," +
                F(inst.Color.G / 255.0) + "," + F(inst.Color.B / 255.0) + ")");
          int shading = Next();
          L(shading, "IFCSURFACESTYLESHADING(#" + rgb + ",$)");
          styleId = Next();
          L(styleId, "IFCSURFACESTYLE($,.BOTH.,(#" + shading + "))");
          byColor[colourKey] = styleId;
        }
        L(Next(), "IFCSTYLEDITEM(#" + faceSet + ",(#" + styleId + "),$)");

        int shape = Next();
        L(shape, "IFCSHAPEREPRESENTATION(#" + ctx + ",'Body','Tessellation',(#" + faceSet + "))");
        int defShape = Next();
        L(defShape, "IFCPRODUCTDEFINITIONSHAPE($,$,(#" + shape + "))");
        int elemPlace = Next();
        // Identity placement relative to the site, because the vertices already carry the full
        // world transform.
        L(elemPlace, "IFCLOCALPLACEMENT(#" + sitePlace + ",#" + worldAxis + ")");

        string name = string.IsNullOrWhiteSpace(inst.DisplayName) ? "(unnamed)" : inst.DisplayName;
        int element = Next();
        L(element, "IFCBUILDINGELEMENTPROXY(" + S(Guid22()) + ",#" + ownerHist + "," + S(name) +
              ",$,$,#" + elemPlace + ",#" + defShape + ",$,$)");

        // File the element under its storey and its full folder path.
        string level = inst.Level ?? "";
        string parent = ParentPath(NormalisePath(inst.ItemPath ?? ""));
        if (!byLevel.TryGetValue(level, out var byParent))
        {
          byParent = new Dictionary<string, List<int>>();
          byLevel[level] = byParent;
        }
        if (!byParent.TryGetValue(parent, out var bucket))
        {
          bucket = new List<int>();
          byParent[parent] = bucket;
        }
        bucket.Add(element);

        // Attribute PropertySet - one IfcRelDefinesByProperties per element.
        if (inst.Attributes.Count > 0)
        {
          var propIds = new List<int>();
          // Each attribute becomes one IFCTEXT property, so numeric values are written as text
          // too.
          foreach (var kv in inst.Attributes)
          {
            int pid = Next();
            L(pid, "IFCPROPERTYSINGLEVALUE(" + S(kv.Key) + ",$,IFCTEXT(" + S(kv.Value) + "),$)");
            propIds.Add(pid);
          }
          var pidsJoined = new StringBuilder();
          for (int i = 0; i < propIds.Count; i++)
          {
            if (i > 0) pidsJoined.Append(',');
            pidsJoined.Append('#').Append(propIds[i]);
          }
          int pset = Next();
          L(pset, "IFCPROPERTYSET(" + S(Guid22()) + ",#" + ownerHist + "," +
                S("Navisworks") + ",$,(" + pidsJoined + "))");
          L(Next(), "IFCRELDEFINESBYPROPERTIES(" + S(Guid22()) + ",#" + ownerHist +
                ",$,$,(#" + element + "),#" + pset + ")");
        }
      }

      // Emit storeys + tree, wiring everything into the building.
      bool hasNamedLevels = false;
      // One named level is enough to switch to storeys; elements without a level then go to a
      // storey called "(no level)".
      foreach (var lvl in byLevel.Keys)
      {
        if (lvl.Length > 0) { hasNamedLevels = true; break; }
      }

      if (!hasNamedLevels)
      {
        // No named levels: contain everything directly in the building.
        var flat = byLevel.TryGetValue("", out var only) ? only : new Dictionary<string, List<int>>();
        var roots = EmitTree(flat, ownerHist, sitePlace);
        Contain(roots, building, ownerHist);
      }
      else
      {
        var storeyIds = new List<int>();
        foreach (var kv in byLevel)
        {
          string levelName = kv.Key.Length == 0 ? "(no level)" : kv.Key;
          int lp = Next();
          L(lp, "IFCLOCALPLACEMENT(#" + sitePlace + ",#" + worldAxis + ")");
          int storey = Next();
          L(storey, "IFCBUILDINGSTOREY(" + S(Guid22()) + ",#" + ownerHist + "," + S(levelName) +
                ",$,$,#" + lp + ",$,$,.ELEMENT.,$)");
          storeyIds.Add(storey);
          var roots = EmitTree(kv.Value, ownerHist, sitePlace);
          Contain(roots, storey, ownerHist);
        }
        if (storeyIds.Count > 0)
        {
          var sb = new StringBuilder();
          for (int i = 0; i < storeyIds.Count; i++)
          {
            if (i > 0) sb.Append(',');
            sb.Append('#').Append(storeyIds[i]);
          }
          int rel = Next();
          L(rel, "IFCRELAGGREGATES(" + S(Guid22()) + ",#" + ownerHist + ",$,$,#" + building +
                ",(" + sb + "))");
        }
      }

      // --- file envelope ---
      string fname = Path.GetFileName(path);
      // The FILE_NAME timestamp is UTC, written without an offset.
      string ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
      var head = new StringBuilder();
      head.Append("ISO-10303-21;\n");
      head.Append("HEADER;\n");
      head.Append("FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');\n");
      head.Append("FILE_NAME(" + S(fname) + "," + S(ts) + ",(''),(''),'RSXP','RSXP 2.1.11','');\n");
      head.Append("FILE_SCHEMA(('IFC4'));\n");
      head.Append("ENDSEC;\n");
      head.Append("DATA;\n");

      string tail = "ENDSEC;\nEND-ISO-10303-21;\n";

      // Write header, data and tail (BOM-free UTF8).
      using (var outF = new StreamWriter(path, false, new UTF8Encoding(false)))
      {
        // Nothing reaches disk until every entity has been built, so an exception thrown earlier
        // leaves no partial file.
        outF.Write(head.ToString());
        outF.Write(_sb.ToString());
        outF.Write(tail);
      }
    }

    /// <summary>
    /// Emit IfcRelContainedInSpatialStructure for a set of direct children.
    /// Skipped when the set is empty.
    /// </summary>
    private void Contain(List<int> elements, int structure, int ownerHist)
    {
      if (elements == null || elements.Count == 0) return;
      var sb = new StringBuilder();
      for (int i = 0; i < elements.Count; i++)
      {
        if (i > 0) sb.Append(',');
        sb.Append('#').Append(elements[i]);
      }
      int rel = Next();
      L(rel, "IFCRELCONTAINEDINSPATIALSTRUCTURE(" + S(Guid22()) + ",#" + ownerHist +
            ",$,$,(" + sb + "),#" + structure + ")");
    }
  }
}
