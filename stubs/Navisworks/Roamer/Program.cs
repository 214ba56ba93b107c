// STAND-IN for Navisworks, the host program, doing the host's part and no more: it opens the XML model file
// named on its command line (none: no document), loads each plug-in from Plugins\<name>\<name>.dll as
// Navisworks does, shows one button per [Command] of each [Plugin] CommandHandlerPlugin, enabled by
// CanExecuteCommand, and runs ExecuteCommand on a click. Its window is Application.Gui.MainWindow.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Controls;
using Autodesk.Navisworks.Api.Plugins;
using Nw = Autodesk.Navisworks.Api;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        if (args.Length > 0)
        {
            var control = new DocumentControl();
            if (!control.Document.TryOpenFile(args[0]))
            {
                Console.Error.WriteLine("Cannot open " + args[0]);
                return 1;
            }
            control.SetAsMainDocument();
        }

        var form = new Form
        {
            Text = "Navisworks stand-in - " + (args.Length > 0 ? Path.GetFileName(args[0]) : "no document"),
            ClientSize = new Size(520, 150)
        };
        var ribbon = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        form.Controls.Add(ribbon);
        Nw.Application.Gui.MainWindow = form;

        var buttons = new System.Collections.Generic.List<(Button Button, CommandHandlerPlugin Plugin, string Id)>();
        // The enabled state of the buttons is asked for only at start-up and after each click, not
        // when the document or the selection changes as it is in Navisworks, and ExecuteCommand's
        // return value is dropped.
        Action refresh = () => buttons.ForEach(b => b.Button.Enabled = b.Plugin.CanExecuteCommand(b.Id).IsEnabled);

        string plugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
        foreach (var dir in Directory.Exists(plugins) ? Directory.GetDirectories(plugins) : new string[0])
        {
            string dll = Path.Combine(dir, Path.GetFileName(dir) + ".dll");
            if (!File.Exists(dll)) continue;
            foreach (var type in Assembly.LoadFrom(dll).GetTypes()
                         .Where(t => typeof(CommandHandlerPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<PluginAttribute>() != null))
            {
                var plugin = (CommandHandlerPlugin)Activator.CreateInstance(type);
                // Only the first RibbonTab's display name labels the plug-in's buttons; the
                // RibbonLayout file, from which Navisworks builds its ribbon tabs and panels, is
                // never read here.
                var tab = type.GetCustomAttributes<RibbonTabAttribute>().FirstOrDefault();
                ribbon.Controls.Add(new Label { Text = tab?.DisplayName ?? type.Name, AutoSize = true, Margin = new Padding(4, 30, 8, 0) });
                foreach (var command in type.GetCustomAttributes<CommandAttribute>())
                {
                    var button = new Button { Text = command.DisplayName ?? command.Id, Size = new Size(90, 70),
                                              TextImageRelation = TextImageRelation.ImageAboveText };
                    string icon = command.LargeIcon == null ? null : Path.Combine(dir, command.LargeIcon.Replace('\\', Path.DirectorySeparatorChar));
                    if (icon != null && File.Exists(icon)) button.Image = Image.FromFile(icon);
                    new ToolTip().SetToolTip(button, command.ToolTip);
                    string id = command.Id;
                    button.Click += (s, e) => { plugin.ExecuteCommand(id); refresh(); };
                    buttons.Add((button, plugin, id));
                    ribbon.Controls.Add(button);
                }
            }
        }
        refresh();
        Application.Run(form);
        return 0;
    }
}
