/*
 * Registers a ribbon tab with four commands through attributes and routes each command ID to its
 * handler: DWG export, IFC export, the licence dialog or the preferences dialog. The ID strings in
 * the attributes must match the ones tested in CanExecuteCommand and ExecuteCommand.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Plugins;

namespace JalvoVan.NwExport.Navisworks
{
    [Plugin("RS.Ribbon", "RIVN",
        DisplayName = "Contoso Software",
        ToolTip = "Contoso Software tools")]
    [Strings("RivenRibbon.name")]
    [RibbonLayout("RivenRibbon.xaml")]
    [RibbonTab("ID_RivenTab", DisplayName = "Contoso Software")]
    [Command("ID_DwgExport",
        DisplayName = "RSXP",
        Icon = "Images\\export16.png",
        LargeIcon = "Images\\export32.png",
        ToolTip = "RSXP - export to DWG\n\n" +
                  "1. Select the items to export in the Selection Tree.\n" +
                  "   (Select nothing to export the whole model.)\n" +
                  "2. Click RSXP and choose where to save the DWG.\n\n" +
                  "Every part becomes its own block, keeping its Navisworks " +
                  "properties as attributes, with layers from the selection " +
                  "tree and colours from the model.\n\n" +
                  "Models on a site grid are moved near the drawing origin " +
                  "so AutoCAD displays them correctly; the offset is written " +
                  "into the DWG and a .offset.csv beside it.")]
    [Command("ID_Licence",
        DisplayName = "Licence",
        Icon = "Images\\licence16.png",
        LargeIcon = "Images\\licence32.png",
        ToolTip = "Licence status, activation and moving to another machine")]
    [Command("ID_Preferences",
        DisplayName = "Preferences",
        Icon = "Images\\prefs16.png",
        LargeIcon = "Images\\prefs32.png",
        ToolTip = "Default export settings (geometry type, loose geometry) used to pre-select the export dialog")]
    [Command("ID_IfcExport",
        DisplayName = "IFC",
        Icon = "Images\\ifc16.png",
        LargeIcon = "Images\\ifc32.png",
        ToolTip = "Export to IFC (IFC4)\n\n" +
                  "1. Select the items to export in the Selection Tree.\n" +
                  "   (Select nothing to export the whole model.)\n" +
                  "2. Click IFC and choose where to save the .ifc file.\n\n" +
                  "Each part is written as a tessellated IfcBuildingElementProxy " +
                  "carrying its Navisworks properties as an IfcPropertySet. " +
                  "Opens in any IFC viewer or BIM tool.")]
    public sealed class RivenRibbon : CommandHandlerPlugin
    {
        // The static constructor runs before the type is first used, so the assembly resolver is
        // in place before any command reaches plugin-folder dependencies.
        static RivenRibbon()
        {
            PluginAssemblyResolver.Install();
        }

        public override CommandState CanExecuteCommand(string name)
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Licence and Preferences stay enabled with no model open; every other ID, unknown
            // ones included, needs an open, non-empty document.
            if (name == "ID_Licence" || name == "ID_Preferences")
                return new CommandState(true);
            return new CommandState(doc != null && !doc.IsClear);
        }

        public override int ExecuteCommand(string name, params string[] parameters)
        {
            // An unknown ID does nothing and still returns 0.
            switch (name)
            {
                case "ID_DwgExport":
                    DwgExportCommand.Run();
                    break;
                case "ID_IfcExport":
                    IfcExportCommand.Run();
                    break;
                case "ID_Licence":
                    // Each dialog is modal, owned by the Navisworks window, and disposed when it
                    // closes.
                    using (var dlg = new LicenseDialog())
                        dlg.ShowDialog(Ui.Owner);
                    break;
                case "ID_Preferences":
                    using (var dlg = new PreferencesDialog())
                        dlg.ShowDialog(Ui.Owner);
                    break;
            }
            return 0;
        }
    }
}
