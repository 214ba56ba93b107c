/*
 * Runs one DWG export: it extracts the chosen items into a model, writes it to a temporary file
 * beside the target, swaps that into place and writes a diagnostics CSV next to it. It can then
 * hand the finished DWG to a solid converter on a worker task. Cancellation is checked between
 * stages and throws, and temporary files are removed in finally blocks whether the run succeeds or
 * not. The write progress reporter is reused for the conversion stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.Navisworks.Api;
using JalvoVan.NwExport.Core;

namespace JalvoVan.NwExport.Navisworks
{
  // One export run, end to end. It throws on cancel / failure and lets the caller own the UI.
  internal static class ExportRunner
  {
    public sealed class Summary
    {
      public int Instances;
      public int Definitions;
      public double[] Offset = new double[3];
      public string DiagnosticsPath;
      public string SolidMessage;   // set when "Convert to solids" ran
    }

    public static Summary Export(Document doc, IEnumerable<ModelItem> roots, string outputPath,
      ExportOptions options, IProgress<(int, int)> extract, IProgress<(int, int)> write,
      CancellationToken ct, Action<string> status = null)
    {
      var model = new ModelExtractor(options).Extract(doc, roots, extract, ct);
      ct.ThrowIfCancellationRequested();

      // Writing to the path plus ".rstmp" first means an existing output is replaced only after
      // the writer finishes; a failed or cancelled write leaves the old file in place.
      string tmp = outputPath + ".rstmp";
      var writer = new DwgWriter(options);
      try
      {
        writer.Write(model, tmp, write, ct);
        ct.ThrowIfCancellationRequested();
        if (File.Exists(outputPath)) File.Delete(outputPath);
        File.Move(tmp, outputPath);
      }
      finally
      {
        if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
      }

      // ChangeExtension turns "plant.dwg" into "plant.diagnostics.csv".
      var diag = Path.ChangeExtension(outputPath, ".diagnostics.csv");
      DiagnosticsWriter.Write(model, diag);

      // Convert to solids.
      string solidMessage = null;
      if (options.ConvertToSolids)
      {
        ct.ThrowIfCancellationRequested();
        if (status != null) status(string.Format("Converting {0} parts to solids/surfaces (AutoCAD)...", model.Instances.Count));
        string listPath = Path.ChangeExtension(outputPath, ".solidblocks.txt");
        string progPath = Path.ChangeExtension(outputPath, ".solidprogress.txt");
        // The converter gets the watertight block names through this list file and reports
        // progress through progPath; deleting any old progress file first keeps stale numbers from
        // showing.
        File.WriteAllLines(listPath, writer.WatertightBlocks);
        try { File.Delete(progPath); } catch { }
        try
        {
          SolidConverter.Result conv = null;
          var task = System.Threading.Tasks.Task.Run(() => conv =
            SolidConverter.Convert(outputPath, listPath, options.ExplodeToLoose, 60, progPath, ct));
          // Poll the converter's progress file so the bar fills instead of sitting still, then snap to 100 at the end.
          while (!task.Wait(300, ct))
          {
            // Wait returns false every 300 ms until the task ends, and throws if the token is
            // cancelled; each pass forwards the progress file's counts only once a total is known.
            var p = SolidConverter.ReadProgress(progPath);
            if (p.Total > 0 && write != null) write.Report((p.Done, p.Total));
          }
          if (write != null) write.Report((1, 1));
          // conv is assigned inside the task, which has finished by this point.
          solidMessage = conv.Message + string.Format("\n({0} of {1} parts were watertight enough to attempt as solids; the rest become surfaces.)",
            writer.WatertightBlocks.Count, model.Instances.Count);
        }
        finally
        {
          try { File.Delete(listPath); } catch { }
          try { File.Delete(progPath); } catch { }
        }
      }

      return new Summary { Instances = model.Instances.Count, Definitions = model.Definitions.Count,
        Offset = writer.AppliedOffset, DiagnosticsPath = diag, SolidMessage = solidMessage };
    }
  }
}
