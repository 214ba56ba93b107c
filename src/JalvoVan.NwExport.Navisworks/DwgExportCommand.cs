/*
 * Runs the DWG export from the Navisworks ribbon. It checks for an open model and asks AccessGate
 * for permission, then asks for a target file. It builds ExportOptions from Ui.DefaultOptions and
 * the saved RsSettings, and drops solid output to mesh when SolidConverter is unavailable. It
 * exports the current selection, or every root item when nothing is selected, and refuses when
 * visible geometry exceeds the tier cap. ExportRunner.Export does the work under one Navisworks
 * progress dialog, and the result, cancellation or error is reported through Ui.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using JalvoVan.NwExport.Core;

namespace JalvoVan.NwExport.Navisworks
{
    internal static class DwgExportCommand
    {
        public static void Run()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                Ui.Info("Open a model first.");
                return;
            }
            // When AccessGate.Allow returns false, the command stops here without showing a
            // message of its own.
            if (!AccessGate.Allow())
                return;

            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "AutoCAD Drawing (*.dwg)|*.dwg";
                // The default name is the model's file name without its extension; the .dwg filter
                // supplies the extension.
                sfd.FileName = System.IO.Path.GetFileNameWithoutExtension(doc.FileName);
                if (sfd.ShowDialog(Ui.Owner) != DialogResult.OK) return;

                ExportOptions options = Ui.DefaultOptions();
                RsSettings prefs = RsSettings.Load();
                options.ConvertToSolids = prefs.DefaultSolids;
                // Three cases: solid plus loose gives blocks with ExplodeToLoose; loose mesh gives
                // UseBlocks false; anything else keeps blocks.
                if (prefs.DefaultLoose && prefs.DefaultSolids)
                {
                    // Loose solids: one editable solid object per part,
                    // properties as XDATA, no block to shatter.
                    options.UseBlocks = true;
                    options.ExplodeToLoose = true;
                }
                else
                {
                    options.UseBlocks = !prefs.DefaultLoose;
                    options.ExplodeToLoose = false;
                }

                // When solids are wanted but no converter exists, the export falls back to mesh
                // before it starts. The loose-solid setup becomes plain loose mesh (UseBlocks
                // false, no explode), so the loose preference still holds.
                if (options.ConvertToSolids && !SolidConverter.IsAvailable)
                {
                    // Graceful fallback: an export that silently drops to mesh is
                    // the worst of both worlds, so say so before it happens.
                    options.ConvertToSolids = false;
                    if (options.ExplodeToLoose)
                    {
                        options.UseBlocks = false;
                        options.ExplodeToLoose = false;
                    }
                    MessageBox.Show(Ui.Owner,
                        "Solid export needs AutoCAD 2022-2024 or 2026 installed on this PC, " +
                        "which was not found.\n\n" +
                        "RSXP exported as " +
                        (prefs.DefaultLoose ? "individual mesh objects" : "mesh") +
                        " instead.",
                        "RSXP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // An available update only shows a notice; the export carries on either way.
                UpdateChecker.Info update = UpdateChecker.Check();
                if (update.Available)
                {
                    MessageBox.Show(Ui.Owner,
                        "A newer version of RSXP is available (version " + update.Version + ")." +
                        "\n\nYour export will continue as normal. To update when convenient, " +
                        "download the latest from contoso.example/downloads " +
                        "(close Navisworks, then install).",
                        "RSXP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // This same list is the one counted against the cap below and the one passed to
                // ExportRunner.
                var selection = doc.CurrentSelection.SelectedItems.Count > 0
                    ? doc.CurrentSelection.SelectedItems.ToList()
                    : doc.Models.RootItems.ToList();

                // Free tier caps how much of the model one export carries. Decide before opening progress.
                int cap = AccessGate.ObjectCapForExport();
                // int.MaxValue means no cap, so the count is skipped. Otherwise Distinct counts an
                // item once even when both it and its parent are selected. For example, a cap of
                // 100 and 120 visible parts with geometry ends the command before the progress
                // dialog opens.
                if (cap != int.MaxValue)
                {
                    int partCount = selection
                        .SelectMany(item => item.DescendantsAndSelf)
                        .Distinct()
                        .Count(i => i.HasGeometry && !i.IsHidden);
                    if (partCount > cap)
                    {
                        MessageBox.Show(Ui.Owner,
                            "The free version of RSXP exports up to " + cap +
                            " objects at a time. This selection has " + partCount + ".\n\n" +
                            "Select fewer items, or subscribe at contoso.example/rsxp " +
                            "to remove the limit and export the whole model.",
                            "RSXP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                Progress uiProgress = Autodesk.Navisworks.Api.Application
                    .BeginProgress("RSXP", "Exporting...");

                var cts = new System.Threading.CancellationTokenSource();
                try
                {
                    // Both reporters wrap the same Navisworks progress and cancellation source,
                    // one given 0.0/0.5 and the other 0.5/0.5, so the two halves of the dialog are
                    // fed separately.
                    var progress = new SyncUiProgress(uiProgress, 0.0, 0.5, cts);
                    var solidProgress = new SyncUiProgress(uiProgress, 0.5, 0.5, cts);

                    // Each stage replaces the previous sub-operation in the progress dialog.
                    bool subOpen = false;
                    // Each stage ends the open sub-operation before beginning the next, so at most
                    // one is open at a time; subOpen lets the finally block below close the last
                    // one.
                    Action<string> showStage = msg =>
                    {
                        try
                        {
                            if (subOpen)
                                uiProgress.EndSubOperation(false);
                            uiProgress.BeginSubOperation(1.0, msg);
                            subOpen = true;
                        }
                        catch
                        {
                            // progress API can fail on odd UI states, never fail the export
                        }
                    };

                    ExportRunner.Summary summary;
                    try
                    {
                        summary = ExportRunner.Export(
                            doc,
                            selection,
                            sfd.FileName,
                            options,
                            progress,
                            solidProgress,
                            cts.Token,
                            showStage);
                    }
                    finally
                    {
                        // The last stage is closed even when Export throws, so no sub-operation is
                        // left open when EndProgress runs.
                        if (subOpen)
                        {
                            try
                            {
                                uiProgress.EndSubOperation(true);
                            }
                            catch
                            {
                                // never fail the export on the progress UI
                            }
                        }
                    }

                    // This is reached only after Export returns normally, so cancelled or failed
                    // runs are not recorded.
                    AccessGate.RecordOutput();     // once per export
                    // SolidMessage is added only when it is non-null, and OffsetNote adds nothing
                    // for a zero offset.
                    Ui.Info(
                        "Exported " + summary.Instances + " instances using " +
                        summary.Definitions + " block definitions.\n\n" +
                        "Diagnostics: " + System.IO.Path.GetFileName(summary.DiagnosticsPath) +
                        (summary.SolidMessage != null
                            ? "\n\n" + summary.SolidMessage
                            : string.Empty) +
                        Ui.OffsetNote(summary.Offset) +
                        AccessGate.RemainingNote() +
                        UpdateChecker.Note());
                }
                catch (OperationCanceledException)
                {
                    // A cancellation from Export is reported as a plain message rather than
                    // through Ui.Error.
                    Ui.Info("Export cancelled.");
                }
                catch (Exception ex)
                {
                    Ui.Error(ex);
                }
                finally
                {
                    // This runs on success, cancellation and error alike, and pairs with the
                    // BeginProgress above.
                    Autodesk.Navisworks.Api.Application.EndProgress();
                }
            }
        }
    }
}
