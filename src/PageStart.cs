using System;
using System.Collections.Generic;

namespace SfCheck
{
    /// <summary>
    /// The page start sequence with its I/O injected.
    /// </summary>
    public static class PageStart
    {
        /// <param name="install">Sets things up and notes whatever stopped it.</param>
        /// <param name="fix">Applies the requested fix and says what it did.</param>
        /// <param name="pauseDeadline">Called before the fix; resumeDeadline after it.</param>
        public static PageRunResult Work(StartRequest req,
            Action<List<string>> install, Func<FixKind, string> fix,
            Action pauseDeadline, Action resumeDeadline,
            Func<IReadOnlyList<string>, IReadOnlyList<string>, PageRunResult> run)
        {
            var notes = new List<string>();
            var fixes = new List<string>();

            // An install failure becomes a note and does not abort the run, so the page still gets
            // its checks.
            try { install(notes); }
            catch (Exception ex) { notes.Add("Could not set SfCheck up for the join page: " + ex.Message); }

            if (req.Kind == StartKind.PageFix)
            {
                // Only a PageFix request applies a fix, and the deadline is paused around it. A fix
                // that throws is listed as failed, as in the window, so the page still gets its
                // checks.
                pauseDeadline();
                try { fixes.Add(fix(req.Fix)); }
                catch (Exception ex) { fixes.Add("Failed: " + ex.Message); }
                resumeDeadline();
            }
            // The fix message is handed to the run, so it appears in every snapshot and in the
            // final report.
            return run(fixes, notes);
        }
    }
}
