using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace JalvoVan.NwExport.Tests
{
    /// <summary>Runs a plug-in command in a host window (under a display) as a user would answer its dialogs.</summary>
    internal static class Host
    {
        /// <summary>
        /// Answers each dialog the command opens with its default button: a save dialog with the given file name.
        /// Returns each dialog's title and message.
        /// </summary>
        public static List<string> Run(Action command, string saveAs)
        {
            var answered = new List<string>();
            using (var window = new Form { ShowInTaskbar = false })
            using (var timer = new Timer { Interval = 100 })
            {
                window.Show();
                Autodesk.Navisworks.Api.Application.Gui.MainWindow = window;
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != window && f.Visible && f.AcceptButton != null);
                    if (dialog == null) return;
                    var name = All(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    if (name != null) name.Text = saveAs;
                    // Mono draws a message box's text itself: it keeps it in a field of the form
                    var message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog);
                    answered.Add(dialog.Text + ": " + message);
                    dialog.AcceptButton.PerformClick();
                };
                timer.Start();
                command();
            }
            return answered;
        }

        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }
}
