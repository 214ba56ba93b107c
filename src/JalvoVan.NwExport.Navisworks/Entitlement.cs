/*
 * Decides whether the signed-in Autodesk account may use the add-in by asking the App Store's
 * entitlement web service, and keeps the answer in an encrypted file for each Windows user. Check
 * drives the flow: it reads the sign-in id and loads the cache. A positive cached answer for the
 * same user that is under a day old returns at once; otherwise the store is queried and its answer
 * saved. When the store can't be reached, a positive cached answer up to thirty days old still
 * counts, and only failing that is the result Offline.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Navisworks.Api;

namespace JalvoVan.NwExport.Navisworks
{
  /// <summary>
  /// Is the signed-in Autodesk account entitled to RSXP right now? Verified against the Autodesk App Store.
  /// The result is cached per account through Windows DPAPI, with a recheck interval and a grace window
  /// for offline use.
  /// </summary>
  internal static class Entitlement
  {
    public const string AppId = "YOUR_APP_STORE_APP_ID";
    private const string StoreUrl =
      "https://apps.autodesk.com/NAVIS/en/Detail/Index?id=" + AppId;

    /// <summary>
    /// A positive cached answer younger than this skips the network entirely.
    /// </summary>
    private static readonly TimeSpan RecheckAfter = TimeSpan.FromHours(24);
    /// <summary>
    /// Used only when the store gives no answer: a positive check made 29 days ago still grants
    /// access offline, one made 31 days ago does not.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

    public enum Status { Licensed, NotSignedIn, NotEntitled, Offline }

    /// <summary>
    /// Ok is true only for Licensed; the non-Licensed results built in Check carry a Message meant
    /// for the user.
    /// </summary>
    public struct Result
    {
      public Status Status;
      public string Message;
      public bool Ok { get { return Status == Status.Licensed; } }
    }

    public static Result Check()
    {
      var userId = SafeSignInUserId();
      if (string.IsNullOrEmpty(userId))
      {
        return new Result { Status = Status.NotSignedIn,
          Message = "Sign in to your Autodesk account (top-right of the Navisworks window) to use RSXP." };
      }

      var cache = Cache.Load();
      // The cache holds a single account, so after an account switch it is ignored and the store
      // is queried.
      bool sameUser = cache != null && cache.UserId == userId;
      // Only a positive entry short-circuits; a cached false always goes back to the store, so a
      // new subscription is picked up on the next check.
      if (sameUser && cache.IsValid && DateTime.UtcNow - cache.CheckedUtc < RecheckAfter)
        return new Result { Status = Status.Licensed };

      bool? answer = QueryStore(userId);
      if (answer.HasValue)
      {
        // Both answers are written, but later reads honour only IsValid entries, so a saved false
        // mainly overwrites an earlier positive entry for the same user.
        Cache.Save(new Cache { UserId = userId, IsValid = answer.Value, CheckedUtc = DateTime.UtcNow });
        return answer.Value
          ? new Result { Status = Status.Licensed }
          : new Result { Status = Status.NotEntitled,
              Message = "This Autodesk account doesn't have an RSXP subscription.\n\n" +
                        "Subscribe on the Autodesk App Store:\n" + StoreUrl };
      }

      // Store not reachable: honour a recent confirmed answer for a grace period.
      if (sameUser && cache.IsValid && DateTime.UtcNow - cache.CheckedUtc < OfflineGrace)
        return new Result { Status = Status.Licensed };

      return new Result { Status = Status.Offline,
        Message = "RSXP couldn't verify your subscription and has no recent confirmation to fall back on.\n\n" +
                  "Connect to the internet and try again." };
    }

    private static string SafeSignInUserId()
    {
      // Any exception from the sign-in lookup is treated the same as not being signed in.
      try { return Application.Gui.SignInUserId; }
      catch { return null; }   // not signed in / API unavailable
    }

    // The App Store's entitlement check: true/false = the store answered, null = offline or unexpected response.
    private static bool? QueryStore(string userId)
    {
      try
      {
        using (var http = new HttpClient())
        {
          // Caps the wait at 8 seconds so a stalled connection falls through to the offline grace;
          // the call below blocks the calling thread until then.
          http.Timeout = TimeSpan.FromSeconds(8);
          var url = "https://apps.autodesk.com/webservices/checkentitlement?userid=" +
                    Uri.EscapeDataString(userId) + "&appid=" + Uri.EscapeDataString(AppId);
          var body = http.GetStringAsync(url).GetAwaiter().GetResult();
          // The body is not parsed as JSON; the first IsValid field's literal true or false is
          // matched case-insensitively, and anything else yields null.
          var m = Regex.Match(body, "\"IsValid\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
          if (!m.Success) return null;
          return m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
      }
      catch { return null; }
    }

    // ---- cache, DPAPI-encrypted per Windows user ----
    private sealed class Cache
    {
      public string UserId;
      public bool IsValid;
      public DateTime CheckedUtc;

      private static string Path { get
        { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalvoVan", "NwExport", "entitlement.bin"); } }

      public static Cache Load()
      {
        try
        {
          if (!File.Exists(Path)) return null;
          // Decrypts with the current Windows user's DPAPI key, so a file from another user or
          // machine fails to decrypt and Load returns null.
          var clear = ProtectedData.Unprotect(File.ReadAllBytes(Path), null, DataProtectionScope.CurrentUser);
          // The plain text is userId|1-or-0|DateTime.ToBinary value; anything that doesn't split
          // into exactly three parts counts as no cache.
          var parts = Encoding.UTF8.GetString(clear).Split('|');
          if (parts.Length != 3) return null;
          return new Cache { UserId = parts[0], IsValid = parts[1] == "1",
            CheckedUtc = DateTime.FromBinary(long.Parse(parts[2])) };
        }
        catch { return null; }
      }

      public static void Save(Cache c)
      {
        try
        {
          Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
          var clear = Encoding.UTF8.GetBytes(c.UserId + "|" + (c.IsValid ? "1" : "0") + "|" + c.CheckedUtc.ToBinary());
          // Write errors are swallowed, so a failed save just means the next Check queries the
          // store again.
          File.WriteAllBytes(Path, ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser));
        }
        catch { }
      }
    }
  }
}
