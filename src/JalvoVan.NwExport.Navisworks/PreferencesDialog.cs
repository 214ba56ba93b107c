/*
 * Builds a modal preferences form top to bottom in code, seeding each control from the saved
 * RsSettings and writing a new RsSettings when Save is clicked. Head, Option and Note each place
 * one control at the running _y cursor and then advance it, so the call order in the constructor
 * is the layout order. The final _y sets the form height. The level list is filled by Scan, once
 * during construction and again whenever Detect is clicked, using candidates found in the open
 * model.
 */
using System.Drawing;
using System.Windows.Forms;
using JalvoVan.NwExport.Core;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>
    /// Preferences dialog: default geometry type, individual objects, output units
    /// and IFC level grouping.
    /// </summary>
    internal sealed class PreferencesDialog : Form
    {
        private const int DialogMargin = 16;
        private const int DialogWidth = 500;

        private readonly RadioButton _mesh = new RadioButton();
        private readonly RadioButton _solid = new RadioButton();
        private readonly CheckBox _loose = new CheckBox();

        /// <summary>
        /// This is the vertical cursor in client pixels; every placement reads it and then moves it
        /// down.
        /// </summary>
        private int _y = 14;

        private readonly ComboBox _units = new ComboBox();
        private readonly ComboBox _level = new ComboBox();

        // Display order, then the value saved as RsSettings.Units. "" = auto from the model.
        private static readonly (string Label, string Value)[] UnitChoices =
        {
            ("Auto (from model)", ""),
            ("Millimetres", "millimeters"),
            ("Centimetres", "centimeters"),
            ("Metres", "meters"),
            ("Inches", "inches"),
            ("Feet", "feet"),
            ("Banana", "banana")
        };

        public PreferencesDialog()
        {
            RsSettings s = RsSettings.Load();

            Text = "RSXP - Preferences";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            // The height of 400 is provisional; the constructor replaces it with the laid-out
            // height at its end.
            ClientSize = new Size(DialogWidth, 400);

            Head("How should the geometry be written?");

            _mesh.Text = "Polyface mesh (recommended)";
            // Mesh and solid share one container as radio buttons, so checking one clears the
            // other.
            _mesh.Checked = !s.DefaultSolids;
            Option(_mesh);
            Note("Fast and reliable. Opens in any DWG reader, keeps properties and layers.");

            _solid.Text = "Solid (processing heavy)";
            _solid.Checked = s.DefaultSolids;
            Option(_solid);
            Note("True AutoCAD solids. Needs AutoCAD installed, much slower, and only watertight parts convert - the rest become surfaces.");

            bool have = SolidConverter.IsAvailable;
            // The status text is green when a converter is found and red when not. Solid can still
            // be chosen either way; the export command then falls back to mesh.
            var status = new Label
            {
                Text = SolidConverter.StatusText(),
                AutoSize = true,
                MaximumSize = new Size(DialogWidth - 52, 0),
                ForeColor = have ? Color.FromArgb(0, 120, 0) : Color.FromArgb(176, 0, 0),
                Location = new Point(36, _y)
            };
            Controls.Add(status);
            _y += status.PreferredHeight + 10;

            _loose.Text = "Individual objects (no blocks)";
            _loose.Checked = s.DefaultLoose;
            Option(_loose);
            Note("Each part its own object, no block to explode. Properties ride along as XDATA, not the palette.");
            _y += 8;

            Head("Output units");
            Note("Units written into the DWG/IFC. 'Auto' uses the Navisworks model units; " +
                 "set it explicitly if they come through wrong.");
            foreach ((string label, string _) in UnitChoices)
                _units.Items.Add(label);
            _units.DropDownStyle = ComboBoxStyle.DropDownList;
            // Auto at index 0 is the fallback. The loop selects the entry whose stored value
            // equals the saved Units, with null counting as Auto, and an unknown saved value
            // leaves Auto selected.
            _units.SelectedIndex = 0;
            for (int i = 0; i < UnitChoices.Length; i++)
            {
                if (UnitChoices[i].Value == (s.Units ?? ""))
                    _units.SelectedIndex = i;
            }
            _units.SetBounds(DialogMargin, _y, 220, 24);
            Controls.Add(_units);
            _y += 34;
            _y += 8;

            Head("IFC levels (storeys)");
            Note("Group IFC elements into storeys by this property. 'None' keeps a single flat building.");
            _level.DropDownStyle = ComboBoxStyle.DropDownList;
            // With a width of 500, the list spans 16 to 388 and the 88-wide Detect button starts
            // at 396, leaving an 8-pixel gap; the button sits 1 pixel higher to line up with the
            // list.
            _level.SetBounds(DialogMargin, _y, ClientSize.Width - DialogMargin * 2 - 96, 24);
            var detect = new Button
            {
                Text = "Detect",
                Location = new Point(ClientSize.Width - DialogMargin - 88, _y - 1),
                Size = new Size(88, 26)
            };
            var detectTip = new ToolTip();
            detectTip.SetToolTip(detect, "Scan the model open in Navisworks for properties " +
                                         "that could group elements into storeys.");
            // Detect rescans using the settings loaded at construction, so the saved level is
            // reselected if the model still offers it.
            detect.Click += (o, e) => Scan(s);
            Controls.Add(_level);
            Controls.Add(detect);
            _y += 34;
            _y += 8;

            var save = new Button { Text = "Save", DialogResult = DialogResult.OK, Size = new Size(84, 28) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(84, 28) };
            // At a width of 500, Save lands at 308 and Cancel at 400, right-aligned with an
            // 8-pixel gap.
            save.Location = new Point(ClientSize.Width - DialogMargin - 84 * 2 - 8, _y);
            cancel.Location = new Point(ClientSize.Width - DialogMargin - 84, _y);
            AcceptButton = save;
            CancelButton = cancel;
            Controls.Add(save);
            Controls.Add(cancel);
            _y += 42;
            ClientSize = new Size(ClientSize.Width, _y);

            save.Click += (o, e) =>
            {
                // An index out of range, including -1 for no selection, is saved as Auto.
                int unitIdx = _units.SelectedIndex;
                string unitsValue = unitIdx >= 0 && unitIdx < UnitChoices.Length
                    ? UnitChoices[unitIdx].Value
                    : "";
                var saved = new RsSettings
                {
                    DefaultSolids = _solid.Checked,
                    DefaultLoose = _loose.Checked,
                    Units = unitsValue
                };
                // The 'None' entry is a plain string, so the cast gives null and an empty
                // LevelProperty is saved, which Ui.DefaultOptions treats as no level grouping.
                var pickedLevel = _level.SelectedItem as ModelScan.LevelCandidate;
                saved.LevelProperty = pickedLevel != null ? pickedLevel.Key : "";
                saved.Save();
            };

            Scan(s);
        }

        private void Head(string text)
        {
            var l = new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(DialogMargin, _y)
            };
            Controls.Add(l);
            _y += l.PreferredHeight + 6;
        }

        private void Option(ButtonBase b)
        {
            b.SetBounds(DialogMargin, _y, ClientSize.Width - DialogMargin * 2, 20);
            Controls.Add(b);
            _y += 22;
        }

        private void Note(string text)
        {
            var l = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(DialogWidth - 52, 0),
                ForeColor = SystemColors.GrayText,
                Location = new Point(DialogMargin + 20, _y)
            };
            Controls.Add(l);
            _y += l.PreferredHeight + 10;
        }

        /// <summary>Runs the candidate scan over the model open in Navisworks.</summary>
        private void Scan(RsSettings s)
        {
            // A single selected 'None' entry is put in first, so the list stays valid when the
            // scan finds nothing or throws.
            _level.Items.Clear();
            _level.Items.Add("None");
            _level.SelectedIndex = 0;

            System.Collections.Generic.List<ModelScan.LevelCandidate> found;
            try
            {
                // The scan samples up to 500 visible items and keeps properties with between 2 and
                // 40 distinct values.
                found = ModelScan.LevelCandidates(500, 40);
            }
            catch
            {
                // No model open, or the scan failed. Keep only "None".
                found = new System.Collections.Generic.List<ModelScan.LevelCandidate>();
            }

            // Restore the saved choice by matching its key.
            foreach (var c in found)
            {
                // The items are the candidate objects themselves, so the list shows their ToString
                // text and Save can read their Key back.
                int idx = _level.Items.Add(c);
                if (!string.IsNullOrEmpty(s.LevelProperty) && c.Key == s.LevelProperty)
                    _level.SelectedIndex = idx;
            }
        }
    }
}
