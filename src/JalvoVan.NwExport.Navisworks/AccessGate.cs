namespace JalvoVan.NwExport.Navisworks
{
  // The commercial gate. The free tier exports up to a fixed number of objects; a paid or subscription
  // plan removes the ceiling.
  internal static class AccessGate
  {
    // The free tier's object ceiling.
    public const int FreeObjectCap = 20;

    /// <summary>
    /// True only for a licensed status whose plan is "paid" or "subscription", in any letter case.
    /// A null plan counts as free.
    /// </summary>
    public static bool Subscribed
    {
      get
      {
        var s = LicenseManager.Check();
        if (!s.Licensed) return false;
        var plan = (s.Plan ?? string.Empty).ToLowerInvariant();
        return plan == "paid" || plan == "subscription";
      }
    }

    // The object cap from the current status: free ceiling, or unlimited once subscribed.
    public static int ObjectCap => Subscribed ? int.MaxValue : FreeObjectCap;

    // The object cap, refreshing the status from the licence server when not already subscribed.
    public static int ObjectCapFresh()
    {
      // Skips the server round trip when the current status already grants the unlimited cap.
      if (Subscribed) return int.MaxValue;
      var s = LicenseManager.Refresh();
      if (s.Licensed)
      {
        var plan = (s.Plan ?? string.Empty).ToLowerInvariant();
        if (plan == "paid" || plan == "subscription") return int.MaxValue;
      }
      return FreeObjectCap;
    }

    // Allowed to export right now? Always; the object cap does the limiting.
    public static bool Allow() => true;

    public static void RecordOutput() { }

    public static string RemainingNote() => string.Empty;

    // The object cap at export time. A subscribed status is re-confirmed; a licence the server reports
    // as no longer valid drops back to the free cap.
    public static int ObjectCapForExport()
    {
      if (Subscribed)
      {
        var s = LicenseManager.Refresh();
        // Only an unlicensed answer that carries a message drops to the free cap. An unlicensed
        // answer with no message keeps the unlimited cap.
        if (!s.Licensed && !string.IsNullOrEmpty(s.Message)) return FreeObjectCap; // revoked: free
        return int.MaxValue;
      }
      return ObjectCapFresh();
    }
  }
}
