using System;
using System.Net;
using System.Net.Http;

namespace JalvoVan.NwExport.Navisworks
{
  // Asks the vendor's version file once per session whether a newer RSXP is out. Any failure means "no update".
  internal static class UpdateChecker
  {
    private const string VersionUrl = "https://www.vendor.example/rsxp/version.txt";

    public sealed class Info
    {
      public bool Available;
      public string Version;
    }

    /// <summary>
    /// This is set before the request, so a failed check is also cached as "no update" and is not
    /// tried again this session.
    /// </summary>
    private static Info _checked;

    public static Info Check()
    {
      if (_checked != null) return _checked;
      _checked = new Info();
      try
      {
        // The |= adds TLS 1.2 to the enabled protocols without turning any off.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // The call blocks its caller, and the 3-second timeout bounds that wait.
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
        {
          var latest = http.GetStringAsync(VersionUrl).GetAwaiter().GetResult().Trim();
          if (System.Version.TryParse(latest, out var v) && v > System.Version.Parse(Current()))
            _checked = new Info { Available = true, Version = latest };
        }
      }
      catch
      {
        // offline, blocked or an odd reply: no update
      }
      return _checked;
    }

    // The plug-in assembly's version, e.g. "2.1.11".
    public static string Current()
    {
      // ToString(3) gives major.minor.build.
      return typeof(UpdateChecker).Assembly.GetName().Version.ToString(3);
    }

    // Appended to the export summary when this session found a newer version.
    public static string Note()
    {
      // This stays empty until Check has run and found a newer version.
      return _checked != null && _checked.Available
        ? "\n\nRSXP " + _checked.Version + " is available (you have " + Current() + ")."
        : string.Empty;
    }
  }
}
