/*
 * Handles the IFC export command: it checks for an open model, asks for the output path, shows a
 * notice if a newer version exists, and uses the current selection or else every model root.
 * Before any work it counts visible geometry items against the object cap and stops with a message
 * if the count is over. It then extracts the model under the host's progress bar and writes IFC to
 * a temporary file that replaces the target only on success. Finally it reports the parts exported
 * and any offset applied.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Controls;
using JalvoVan.NwExport.Core;
using Application = Autodesk.Navisworks.Api.Application;

namespace JalvoVan.NwExport.Navisworks
{
  // "Export IFC" — the IFC twin of "Export DWG": same extractor, same object cap, no convert-to-solids.
  internal static class IfcExportCommand
  {
    public static void Run()
    {
      var doc = Application.ActiveDocument;
      if (doc == null || doc.IsClear) { Ui.Info("Open a model first."); return; }
      if (!AccessGate.Allow()) return;

      using (var dlg = new SaveFileDialog { Filter = "IFC file (*.ifc)|*.ifc",
        FileName = Path.GetFileNameWithoutExtension(doc.FileName) })
      {
        if (dlg.ShowDialog(Ui.Owner) != DialogResult.OK) return;

        var options = Ui.DefaultOptions();
        var update = UpdateChecker.Check();
        if (update.Available)
        {
          MessageBox.Show(Ui.Owner,
            "A newer version of RSXP is available (version " + update.Version + ").\n\n" +
            "Your export will continue as normal. To update when convenient, download the latest from " +
            "vendor.example/downloads (close Navisworks, then install).",
            "RSXP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        // An empty selection means the whole model is exported, so the cap check below counts
        // every root.
        var selected = doc.CurrentSelection.SelectedItems.Count > 0
          ? doc.CurrentSelection.SelectedItems.ToList()
          : doc.Models.RootItems.ToList();

        // ---- Object cap (free tier), enforced up front.
        int cap = AccessGate.ObjectCapForExport();
        // int.MaxValue stands for unlimited, so subscribers skip the count entirely.
        if (cap != int.MaxValue)
        {
          // Distinct drops items reached twice through overlapping roots, such as a selected
          // parent and its child. Only visible items with geometry count, so 25 geometry items of
          // which 5 are hidden pass a cap of 20.
          int visibleGeometry = selected
            .SelectMany(r => r.DescendantsAndSelf)
            .Distinct()
            .Count(i => i.HasGeometry && !i.IsHidden);
          if (visibleGeometry > cap)
          {
            MessageBox.Show(Ui.Owner,
              string.Format("The free version of RSXP exports up to {0} objects at a time. ", cap) +
              string.Format("This selection has {0}.\n\n", visibleGeometry) +
              "Select fewer items, or subscribe at vendor.example/rsxp to remove the limit " +
              "and export the whole model.",
              "RSXP", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
          }
        }

        var prog = Application.BeginProgress("RSXP", "Exporting to IFC...");
        var cts = new CancellationTokenSource();
        try
        {
          var sync = new SyncUiProgress(prog, 0, 1, cts);
          var model = new ModelExtractor(options).Extract(doc, selected, sync, cts.Token);
          cts.Token.ThrowIfCancellationRequested();

          // Same swap as the DWG path: the existing file is deleted and replaced only after Write
          // returns, and the finally removes any leftover temporary file.
          string tmp = dlg.FileName + ".rstmp";
          var writer = new IfcWriter(options);
          try
          {
            writer.Write(model, tmp);
            if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);
            File.Move(tmp, dlg.FileName);
          }
          finally { if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } } }

          AccessGate.RecordOutput();
          string offsetNote = Ui.OffsetNote(writer.AppliedOffset);
          Ui.Info(string.Format("Exported {0} parts to IFC.\n\n", model.Instances.Count) +
            Path.GetFileName(dlg.FileName) + offsetNote + AccessGate.RemainingNote() + UpdateChecker.Note());
        }
        catch (OperationCanceledException) { Ui.Info("Export cancelled."); }
        catch (Exception ex) { Ui.Error(ex); }
        finally { Application.EndProgress(); }
      }
    }
  }
}
