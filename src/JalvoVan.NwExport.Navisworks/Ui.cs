/*
 * Shared helpers for the plugin commands: message boxes owned by the Navisworks main window,
 * export options seeded from saved settings, and the note that reports a coordinate shift.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using JalvoVan.NwExport.Core;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>Shared UI helpers for the plugin commands.</summary>
    internal static class Ui
    {
        public const string Title = "RSXP";

        public static void Info(string text)
        {
            MessageBox.Show(Owner, text, Title);
        }

        public static void Error(Exception ex)
        {
            MessageBox.Show(Owner, ex.ToString(), "RSXP - error");
        }

        private sealed class NwOwner : IWin32Window
        {
            public IntPtr Handle
            {
                get
                {
                    // The handle is read on every access, so dialogs are always parented to the
                    // current main window.
                    return Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
                }
            }
        }

        public static readonly IWin32Window Owner = new NwOwner();

        /// <summary>Export options with the saved level grouping and output units applied.</summary>
        public static ExportOptions DefaultOptions()
        {
            var options = new ExportOptions
            {
                Format = GeometryFormat.Dwg3DFace,
                Layers = LayerStrategy.FromSelectionTree,
                Color = ColorSource.FromModel,
                UseBlocks = true,
                EnableInstancing = false,
                MinimumItemSize = 0.0,
                Shrinkwrap = ShrinkwrapMode.Off
            };

            // LevelProperty is stored as Category|Property. A value that does not split into
            // exactly two parts, such as a name containing '|', leaves the level fields unset.
            RsSettings settings = RsSettings.Load();
            if (!string.IsNullOrWhiteSpace(settings.LevelProperty))
            {
                string[] parts = settings.LevelProperty.Split('|');
                if (parts.Length == 2)
                {
                    options.LevelCategory = parts[0];
                    options.LevelProperty = parts[1];
                }
            }
            // An empty string means the units are taken from the model.
            options.OverrideUnits = settings.Units ?? "";
            return options;
        }

        /// <summary>
        /// Note appended to the success message when the model sat far from the
        /// DWG/IFC origin and was moved back.
        /// </summary>
        public static string OffsetNote(double[] offset)
        {
            // offset must hold at least three values, and an exact zero shift adds nothing to the
            // message.
            if (offset[0] == 0 && offset[1] == 0 && offset[2] == 0)
            {
                return string.Empty;
            }

            // F0 rounds to whole units, so an X of 12345.6 shows as X=12346.
            return "\n\nModel sat far from the DWG origin (survey/mine grid), so it " +
                   "was shifted by " +
                   string.Format("X={0:F0} Y={1:F0} Z={2:F0}. ", offset[0], offset[1], offset[2]) +
                   "See the red note in the DWG, the .offset.csv, or UCS \"RS_SITE_COORDS\".";
        }
    }
}
