using System;
using System.Threading;
using Autodesk.Navisworks.Api;

namespace JalvoVan.NwExport.Navisworks
{
  // Reports (done, total) into a span of the Navisworks progress bar, on the calling thread (the export runs on
  // the UI thread, so nothing is posted). When Navisworks says the user cancelled, it cancels the export's token.
  internal sealed class SyncUiProgress : IProgress<(int, int)>
  {
    private readonly Progress _progress;
    private readonly double _start, _span;
    private readonly CancellationTokenSource _cts;

    public SyncUiProgress(Progress progress, double start, double span, CancellationTokenSource cts)
    {
      _progress = progress; _start = start; _span = span; _cts = cts;
    }

    public void Report((int, int) value)
    {
      var (done, total) = value;
      // A total of zero or less is ignored, which avoids dividing by zero.
      if (total <= 0) return;
      // For example, start 0.2, span 0.5 and 3 of 10 done gives 0.35. Update returns false when
      // the user cancelled.
      if (!_progress.Update(_start + _span * done / total)) _cts.Cancel();
    }
  }
}
