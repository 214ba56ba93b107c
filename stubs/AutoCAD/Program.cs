// STAND-IN for AutoCAD's console (accoreconsole.exe). AutoCAD is a host program and is not rebuilt:
// this one converts nothing.
//   accoreconsole /register          records its folder as AcadLocation of AutoCAD 2026 (HKLM\SOFTWARE\Autodesk\AutoCAD\R25.1)
//   accoreconsole /i <dwg> /s <scr>  echoes the script's lines, as AutoCAD echoes what it runs, and exits 0
using System;
using System.IO;
using Microsoft.Win32;

static class Program
{
    const string ProductKey = @"SOFTWARE\Autodesk\AutoCAD\R25.1\ACAD-9101:409";

    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "/register")
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ProductKey))
                key.SetValue("AcadLocation", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            Console.WriteLine("Registered as AutoCAD 2026.");
            return 0;
        }

        string dwg = null, script = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "/i") dwg = args[i + 1];
            if (args[i] == "/s") script = args[i + 1];
        }
        if (dwg == null || script == null || !File.Exists(dwg) || !File.Exists(script))
        {
            Console.WriteLine("Usage: accoreconsole /i <drawing> /s <script>");
            return 1;
        }
        Console.WriteLine("Opening " + dwg);
        foreach (var line in File.ReadAllLines(script))
            Console.WriteLine("Command: " + line);
        return 0;
    }
}
