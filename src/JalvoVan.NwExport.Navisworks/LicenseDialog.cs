/*
 * A fixed-size licence window that shows the current licence state and lets the user enter a key
 * to activate, release this machine's seat or open the purchase page. ShowStatus reads the status
 * from the licence manager and switches the controls between two layouts. Licensed locks the key,
 * enables release and shows the seat list when seats were returned; free leaves the key editable
 * and Activate enabled. Both button handlers call the licence manager, report the outcome, then
 * call ShowStatus so the window reflects the new state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalvoVan.NwExport.Navisworks
{
  /// <summary>Activate / deactivate / refresh dialog, plain WinForms.</summary>
  internal sealed class LicenseDialog : Form
  {
    private const string SubscribeUrl = "https://www.vendor.example/rsxp";

    private readonly TextBox _key = new TextBox();
    private readonly Label _status = new Label();
    private readonly Button _activate = new Button();
    private readonly Button _deactivate = new Button();
    private readonly Button _subscribe = new Button();
    private readonly ListView _seats = new ListView();

    public LicenseDialog()
    {
      Text = "RSXP - Licence";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterParent;
      MaximizeBox = MinimizeBox = false;
      ClientSize = new Size(460, 320);
      Font = SystemFonts.MessageBoxFont;

      _status.SetBounds(14, 14, 430, 64);
      Controls.Add(_status);

      _seats.SetBounds(14, 82, 430, 96);
      _seats.View = View.Details;
      _seats.FullRowSelect = true;
      _seats.HeaderStyle = ColumnHeaderStyle.Nonclickable;
      _seats.Columns.Add("Machine", 180);
      _seats.Columns.Add("User", 140);
      _seats.Columns.Add("Last seen", 100);
      _seats.Visible = false;     // shown only once a key is active and the server returns the list
      Controls.Add(_seats);

      var keyLbl = new Label { Text = "Licence key:" };
      keyLbl.SetBounds(14, 188, 90, 22);
      Controls.Add(keyLbl);
      _key.SetBounds(106, 185, 338, 26);
      // Keys typed in lower case are upper-cased as they are entered.
      _key.CharacterCasing = CharacterCasing.Upper;
      Controls.Add(_key);

      var hint = new Label { Text = "No key yet? Click \"Buy a key\" to get one - each key covers 1 machine.",
        ForeColor = SystemColors.GrayText, AutoSize = false };
      hint.SetBounds(106, 215, 338, 30);
      Controls.Add(hint);

      _activate.Text = "Activate";
      _activate.SetBounds(238, 252, 104, 30);
      _activate.Click += OnActivate;
      Controls.Add(_activate);

      _deactivate.Text = "Release seat";
      _deactivate.SetBounds(14, 252, 104, 30);
      _deactivate.Click += OnDeactivate;
      Controls.Add(_deactivate);

      _subscribe.Text = "Buy a key";
      _subscribe.SetBounds(126, 252, 104, 30);
      _subscribe.Click += (s, e) => {
        // If starting the address fails for any reason, the user is told where to go instead.
        try { System.Diagnostics.Process.Start(SubscribeUrl); }
        catch { MessageBox.Show(this, "Open https://www.vendor.example/rsxp in your browser.", "RSXP"); }
      };
      Controls.Add(_subscribe);

      var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
      close.SetBounds(350, 252, 96, 30);
      Controls.Add(close);
      // Escape triggers Close and Enter triggers Activate.
      CancelButton = close;
      AcceptButton = _activate;

      var ver = new Label { Text = "Version " + UpdateChecker.Current(),
        ForeColor = SystemColors.GrayText, AutoSize = false };
      ver.SetBounds(14, 290, 430, 22);
      Controls.Add(ver);
      var update = UpdateChecker.Check();
      // The label changes only when the update check reports a newer version.
      if (update.Available) ver.Text += "   -   version " + update.Version + " is available";

      ShowStatus();
    }

    private void ShowStatus()
    {
      var s = LicenseManager.Check();
      if (s.Licensed)
      {
          // Company and machine lines appear only when present; with MaxMachines 3 and Seats 2 the
          // line reads "Machines: 2 of 3 in use".
          string companyLine = string.IsNullOrEmpty(s.Company) ? "" : s.Company + "\n";
          string machinesLine = s.MaxMachines > 0 ? string.Format("Machines: {0} of {1} in use\n", s.Seats, s.MaxMachines) : "";
          _status.Text = "Licensed" + (string.IsNullOrEmpty(s.Plan) ? "" : " (" + s.Plan + ")") + ".\n" + companyLine + machinesLine + "Key: " + s.Key;
          _seats.Items.Clear();
          // A null seat list leaves the list empty, and the visibility check below then hides it.
          if (s.SeatList != null)
          {
              foreach (var si in s.SeatList)
              {
                  // This machine's row shows "this PC" in bold instead of a date; other rows show
                  // the server's timestamp as day and short month, or blank if it doesn't parse.
                  string lastSeen = si.ThisMachine ? "this PC" : ShortDate(si.LastSeen);
                  var item = new ListViewItem(new[] { si.Machine, si.User, lastSeen });
                  if (si.ThisMachine) item.Font = new Font(_seats.Font, FontStyle.Bold);
                  _seats.Items.Add(item);
              }
          }
          _seats.Visible = _seats.Items.Count > 0;
        _status.ForeColor = Color.FromArgb(0, 110, 0);
        _key.Text = s.Key;
        _deactivate.Enabled = true;     // release this machine's seat so the key can move
        _subscribe.Visible = true;
        // Once licensed, the key box and Activate are locked, so a different key can be entered
        // only after releasing the seat.
        _activate.Enabled = false;
        _key.Enabled = false;
      }
      else
      {
          _seats.Visible = false;
          // A non-empty Message from the licence manager takes precedence over the free-tier text.
          _status.Text = string.IsNullOrEmpty(s.Message)
            ? "Free version - exports limited to " + AccessGate.FreeObjectCap + " objects.\n" +
              "Subscribe and enter your key below to remove the limit."
            : s.Message;
        _status.ForeColor = SystemColors.ControlText;
        _deactivate.Enabled = false;
        _subscribe.Visible = true;
        _activate.Enabled = true;
        _key.Enabled = true;
      }
    }

    private void OnActivate(object sender, EventArgs e)
    {
      // Surrounding spaces are trimmed, and an empty key stops before any server call.
      var key = _key.Text.Trim();
      if (key.Length == 0) { MessageBox.Show(this, "Enter your licence key first.", "RSXP"); return; }
      // Activate is disabled and the wait cursor shown during the blocking call; the finally
      // restores both and refreshes the view even if Activate throws.
      _activate.Enabled = false;
      Cursor = Cursors.WaitCursor;
      try
      {
        var s = LicenseManager.Activate(key);
        if (s.Licensed) MessageBox.Show(this, "Activated. Thanks!", "RSXP");
        else MessageBox.Show(this, string.IsNullOrEmpty(s.Message)
          ? "Could not reach the licence server. Check your internet connection and try again." : s.Message, "RSXP");
      }
      finally { Cursor = Cursors.Default; _activate.Enabled = true; ShowStatus(); }
    }

    // "2026-06-20T03:40:04Z" -> "20 Jun".
    private static string ShortDate(string iso)
    {
      DateTime dt;
      // TryParse uses the current culture, and the value is converted to local time before
      // formatting; unparsable input gives an empty cell.
      if (!DateTime.TryParse(iso, out dt)) return "";
      return dt.ToLocalTime().ToString("d MMM");
    }

    private void OnDeactivate(object sender, EventArgs e)
    {
      // Any answer but Yes cancels without contacting the server.
      if (MessageBox.Show(this,
            "Release this licence from this machine so you can use it on another?\n\n" +
            "RSXP will stop working here until you activate again. Your key stays the same - just enter it on the other machine.",
            "RSXP", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      Cursor = Cursors.WaitCursor;
      bool done;
      // The finally only resets the cursor; if Deactivate throws, the exception propagates and the
      // message and refresh below are skipped.
      try { done = LicenseManager.Deactivate(); }
      finally { Cursor = Cursors.Default; }
      if (done) MessageBox.Show(this, "Released. You can now activate this licence on another machine.", "RSXP");
      else MessageBox.Show(this, "Could not reach the licence server to release this machine. Check your internet connection and try again.", "RSXP");
      ShowStatus();
    }
  }
}
