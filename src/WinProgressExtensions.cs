/*
 * Lets callers report progress on a WinProgress that may be null. A StatusOnly state sends its
 * Text with false; any other state sends its ToString() with true.
 */
namespace EasyWin {
    internal static class WinProgressExtensions {
        public static void ReportProgress(this WinProgress p, int pct, object state) {
            if (p == null) return;
            MainForm.StatusOnly so = state as MainForm.StatusOnly;
            if (so != null) { p.Invoke(pct, so.Text, false); return; }
            // A null state sends null text instead of throwing.
            p.Invoke(pct, state == null ? null : state.ToString(), true);
        }
    }
}
