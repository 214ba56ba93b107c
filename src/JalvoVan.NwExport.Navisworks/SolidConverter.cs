/*
 * Finds AutoCAD's console through the registry, writes a LISP script beside the DWG that names the
 * watertight blocks, runs the console on the DWG with that script, and turns its exit code and
 * output into a one-line message. The script converts each block in the block editor, then model
 * space, optionally explodes the inserts, and saves over the input DWG. While the conversion runs
 * it rewrites a progress file as "done total", which ReadProgress parses, so a caller can poll
 * progress while Convert is still waiting on the process. Find reads the registry again on every
 * call; nothing is cached.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace JalvoVan.NwExport.Navisworks
{
  // "Convert to solids": drives AutoCAD's console (accoreconsole.exe) over the written DWG. Watertight blocks'
  // meshes become solids, the rest surfaces; optionally every insert is exploded to loose objects that carry
  // its attributes as RIVEN_SOLIDS XDATA. AutoCAD 2022-2024 and 2026 are supported.
  internal static class SolidConverter
  {
    /// <summary>
    /// AutoCAD missing, timing out or failing comes back as a Message, not as an exception.
    /// </summary>
    public sealed class Result
    {
      public string Message;
    }

    // Newest first: AutoCAD 2026, 2024, 2023, 2022.
    private static readonly (string Release, string Year)[] Releases =
      { ("R25.1", "2026"), ("R24.3", "2024"), ("R24.2", "2023"), ("R24.1", "2022") };

    /// <summary>
    /// Reading this property searches the registry each time.
    /// </summary>
    public static bool IsAvailable { get { return Find() != null; } }

    public static string StatusText()
    {
      var found = Find();
      return found != null
        ? "AutoCAD " + found.Value.Year + " found: solid export is available."
        : "AutoCAD 2022-2024 or 2026 was not found on this PC: solid export falls back to mesh.";
    }

    // accoreconsole.exe of the newest supported AutoCAD, from its AcadLocation in the registry.
    private static (string Exe, string Year)? Find()
    {
      // Releases is ordered newest first and the first usable release returns, so with both 2024
      // and 2026 installed, 2026 is used.
      foreach (var (release, year) in Releases)
      {
        try
        {
          // A release key that is missing is skipped. A key that throws when read is caught below,
          // and the search moves on to the next release.
          using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD\" + release))
          {
            if (key == null) continue;
            // Any product subkey under the release counts once its AcadLocation folder holds
            // accoreconsole.exe. The first such subkey wins.
            foreach (var product in key.GetSubKeyNames())
              using (var p = key.OpenSubKey(product))
              {
                var location = p?.GetValue("AcadLocation") as string;
                if (string.IsNullOrEmpty(location)) continue;
                var exe = Path.Combine(location, "accoreconsole.exe");
                if (File.Exists(exe)) return (exe, year);
              }
          }
        }
        catch
        {
          // unreadable key: try the next release
        }
      }
      // Null means no supported release has the console, and callers then keep the meshes.
      return null;
    }

    /// <summary>
    /// blockListPath is read with one block name per line, and those names are converted to solids.
    /// The special name *MODELSPACE* does the same for loose model-space meshes. A cancelled token
    /// kills the process.
    /// </summary>
    public static Result Convert(string dwgPath, string blockListPath, bool explodeToLoose, int timeoutMinutes, string progressPath,
      System.Threading.CancellationToken ct = default)
    {
      var found = Find();
      if (found == null)
        return new Result { Message = "AutoCAD was not found, so the DWG keeps its meshes." };

      // "site.dwg" gives "site.solids.scr". The script is deleted in the finally block whatever
      // happens.
      string script = Path.ChangeExtension(dwgPath, ".solids.scr");
      File.WriteAllText(script, Script(File.ReadAllLines(blockListPath), explodeToLoose, progressPath), Encoding.ASCII);
      try
      {
        // The paths are quoted so that spaces in them survive. /l en-US is passed so that the
        // English command names used in the script apply.
        var psi = new ProcessStartInfo(found.Value.Exe,
          "/i \"" + dwgPath + "\" /s \"" + script + "\" /l en-US")
        {
          UseShellExecute = false,
          CreateNoWindow = true,
          RedirectStandardOutput = true
        };
        // The registration is disposed before the process, so a late cancellation cannot call Kill
        // on a disposed process.
        using (var p = Process.Start(psi))
        using (ct.Register(() => { try { p.Kill(); } catch { } }))   // the export was cancelled: stop AutoCAD
        {
          // Standard output is drained asynchronously before the wait. Otherwise a full output
          // pipe could block the console, and the wait would run into the timeout.
          var output = p.StandardOutput.ReadToEndAsync();
          // The timeout is given in milliseconds: 30 minutes gives 1,800,000.
          if (!p.WaitForExit(timeoutMinutes * 60000))
          {
            // Kill can throw if the process exited in the meantime, and that is ignored.
            try { p.Kill(); } catch { }
            return new Result { Message = "AutoCAD " + found.Value.Year + " did not finish within " + timeoutMinutes +
              " minutes and was stopped; the DWG keeps its meshes." };
          }
          // The untimed wait lets the redirected output finish before output.Result is read.
          p.WaitForExit();
          // accoreconsole writes UTF-16: drop the zero bytes
          var lines = output.Result.Replace("\0", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
          // A failed run reports its exit code and the console's last non-blank line.
          if (p.ExitCode != 0)
            return new Result { Message = "AutoCAD " + found.Value.Year + " stopped with exit code " + p.ExitCode +
              "; the DWG keeps its meshes." + (lines.Count > 0 ? "\n" + lines.Last() : "") };
          // rs:convert prints "RSXP: 12 blocks converted". Substring(5) drops "RSXP:", so the
          // message ends ": 12 blocks converted". With no such line, the message ends with a full
          // stop.
          var summary = lines.LastOrDefault(l => l.StartsWith("RSXP:"));
          return new Result { Message = "AutoCAD " + found.Value.Year + " processed the DWG (exit code 0)" +
            (summary != null ? ": " + summary.Substring(5).Trim() : ".") };
        }
      }
      finally
      {
        try { File.Delete(script); } catch { }
      }
    }

    // (done, total) from the progress file the script writes; (0, 0) while nothing readable is there.
    public static (int Done, int Total) ReadProgress(string progressPath)
    {
      // An unreadable, missing or half-written file gives (0, 0).
      try
      {
        // A null separator splits on any whitespace, which covers the space and the line end that
        // write-line adds. "3 10" gives ("3", "10").
        var parts = File.ReadAllText(progressPath).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None accepts digits only, with no sign or padding.
        if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int done)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int total))
          return (done, total);
      }
      catch
      {
        // not written yet, or being written
      }
      return (0, 0);
    }

    // The AutoCAD script: LISP helpers, then conversion of every block (and of loose model-space meshes),
    // the optional explode, and the save.
    private static string Script(string[] watertight, bool explodeToLoose, string progressPath)
    {
      var sb = new StringBuilder();
      // The path goes through Lisp so that it is a valid LISP string literal.
      sb.AppendLine("(setq rs:prog \"" + Lisp(progressPath) + "\")");
      // Becomes, for example, (setq rs:solid '("RS_Pump_1" "*MODELSPACE*")), a list that member
      // tests against.
      sb.AppendLine("(setq rs:solid '(" + string.Join(" ", watertight.Select(b => "\"" + Lisp(b) + "\"")) + "))");
      // Opening with "w" overwrites the file, so it only ever holds the latest pair.
      sb.AppendLine("(defun rs:progress (done total / f) (if (setq f (open rs:prog \"w\")) (progn (write-line (strcat (itoa done) \" \" (itoa total)) f) (close f))))");
      // polyface meshes to MESH, then watertight ones to solids, whatever is left to surfaces
      sb.AppendLine("(defun rs:mesh (solid / ss) (if (setq ss (ssget \"_X\" '((0 . \"POLYLINE,3DFACE\")))) (command \"_.MESHSMOOTH\" ss \"\")) " +
                    "(if (and solid (setq ss (ssget \"_X\" '((0 . \"MESH\"))))) (command \"_.CONVTOSOLID\" ss \"\")) " +
                    "(if (setq ss (ssget \"_X\" '((0 . \"MESH\")))) (command \"_.CONVTOSURFACE\" ss \"\")))");
      // The pattern "`**" matches names that start with a literal asterisk, so those blocks (model
      // and paper space among them) are left out. reverse restores table order.
      sb.AppendLine("(defun rs:blocks (/ b names) (setq b (tblnext \"BLOCK\" T)) (while b (if (not (wcmatch (cdr (assoc 2 b)) \"`**\")) (setq names (cons (cdr (assoc 2 b)) names))) (setq b (tblnext \"BLOCK\"))) (reverse names))");
      // Each block is opened with -BEDIT, converted as a solid only when its name is in rs:solid,
      // and saved with BCLOSE. Progress is written before the first block and after each one.
      // Model space is converted last, and then the summary line that Convert looks for is
      // printed.
      sb.AppendLine("(defun rs:convert (/ names done) (setq names (rs:blocks) done 0) (rs:progress 0 (length names)) " +
                    "(foreach n names (command \"_.-BEDIT\" n) (rs:mesh (member n rs:solid)) (command \"_.BCLOSE\" \"_S\") (rs:progress (setq done (1+ done)) (length names))) " +
                    "(rs:mesh (member \"*MODELSPACE*\" rs:solid)) (princ (strcat \"\\nRSXP: \" (itoa (length names)) \" blocks converted\")))");
      sb.AppendLine("(rs:convert)");
      if (explodeToLoose)
      {
        // each insert's attributes become XDATA on the loose objects it explodes into
        sb.AppendLine("(defun rs:xdata (ins / e a xd) (setq e (entnext ins)) (while (and e (= (cdr (assoc 0 (setq a (entget e)))) \"ATTRIB\")) (setq xd (cons (cons 1000 (strcat (cdr (assoc 2 a)) \"=\" (cdr (assoc 1 a)))) xd) e (entnext e))) (reverse xd))");
        // The selection set is taken once, before any explode. Inserts produced by exploding
        // nested blocks are therefore not exploded again; they only receive the XDATA. entlast
        // marks where the new entities begin. Every entity after the mark gets the insert's
        // "TAG=value" strings as RIVEN_SOLIDS XDATA, except attribute definitions, which are
        // deleted.
        sb.AppendLine("(defun rs:explode (/ ss i ins xd mark e) (regapp \"RIVEN_SOLIDS\") (setq ss (ssget \"_X\" '((0 . \"INSERT\"))) i 0) " +
                      "(if ss (repeat (sslength ss) (setq ins (ssname ss i) xd (rs:xdata ins) mark (entlast) i (1+ i)) (command \"_.EXPLODE\" ins) " +
                      "(setq e (entnext mark)) (while e (if (= (cdr (assoc 0 (entget e))) \"ATTDEF\") (entdel e) (entmod (append (entget e) (list (list -3 (cons \"RIVEN_SOLIDS\" xd)))))) (setq e (entnext e))))))");
        sb.AppendLine("(rs:explode)");
      }
      // QSAVE saves the result over the DWG that was passed in.
      sb.AppendLine("_.QSAVE");
      return sb.ToString();
    }

    private static string Lisp(string s)
    {
      // Backslashes would start escapes in a LISP string, so they become forward slashes. Quotes
      // are escaped: C:\out\a"b becomes C:/out/a\"b.
      return s.Replace('\\', '/').Replace("\"", "\\\"");
    }
  }
}
