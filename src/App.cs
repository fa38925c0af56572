/*
 * Starts the program from its command line: StartMode.Parse turns the arguments, the executable's
 * path and the time since that file was last written into a request. An uninstall request removes
 * the per-user registration and returns without showing a window. Any other request opens the main
 * window. For a page run or page fix, PageSequence also starts on a thread-pool thread once the
 * window has loaded. PageSequence gives PageStart.Work the install, fix and check steps as
 * delegates and guards the run with a five-minute timer that ends the process. At the end it posts
 * the outcome or an error note to the window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SfCheck
{
    /// <summary>The start: what the command line asks for, then the window and, from the join page, the page run.</summary>
    public static class App
    {
        /// <summary>A page start that is still going after this is ended, so no window hangs about unseen.</summary>
        private static readonly TimeSpan Deadline = TimeSpan.FromMinutes(5);

        /// <summary>
        /// WPF needs its Application and windows created on a single-threaded apartment thread,
        /// which this attribute makes of the main thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            // The age is now minus the executable's last write time, so a file written 30 seconds
            // ago gives 00:00:30.
            StartRequest req = StartMode.Parse(args, exe, DateTime.UtcNow - File.GetLastWriteTimeUtc(exe));
            if (req.Kind == StartKind.Uninstall)
            {
                Setup.Uninstall(new UserRegistry(), req.Scheme);
                return;
            }

            var app = new Application();
            // Each call builds a fresh ProbeSet, so a fix looks at the machine as it is when the
            // fix runs, not as it was at startup.
            Func<FixKind, FixOutcome> fix = kind => Fixes.Apply(kind, Machine.Probes(), new WindowsFirewall());
            // The window gets the Machine.Probes method itself rather than one set, so it can ask
            // for a new set whenever it checks.
            var window = new MainWindow(Machine.Probes, fix);
            if (req.Kind == StartKind.PageRun || req.Kind == StartKind.PageFix)
            {
                // Waiting for Loaded means the window exists before results are posted to it, and
                // Task.Run keeps the slow checks off the UI thread.
                window.Loaded += (sender, e) => Task.Run(() => PageSequence(window, req, exe, fix));
            }
            app.Run(window);
        }

        private static void PageSequence(MainWindow window, StartRequest req, string exe, Func<FixKind, FixOutcome> fix)
        {
            // A one-shot timer: it fires once after Deadline, because its period is infinite, and
            // then ends the process with exit code 1.
            var deadline = new Timer(_ => Environment.Exit(1), null, Deadline, Timeout.InfiniteTimeSpan);
            PageRunResult result = null;
            string note;
            try
            {
                // Of the two deadline delegates, the first stops the timer by setting both times
                // to infinite, and the second restarts the full five minutes from that moment.
                result = PageStart.Work(req,
                    notes => Setup.Install(new UserRegistry(), new InstallFiles(), exe,
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), req.Scheme),
                    kind => fix(kind).Message,
                    () => deadline.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan),
                    () => deadline.Change(Deadline, Timeout.InfiniteTimeSpan),
                    (fixes, notes) => new PageRun(new HttpsProbe(), ReportEnv.Current(), () => DateTimeOffset.Now)
                        .Execute(Machine.Probes(), req.Code, fixes, notes));
                note = result.UploadFailed
                    ? "The results could not be sent to the join page. Press Copy report and paste it to the server's admin."
                    : "These results are on the join page too.";
            }
            catch (Exception ex)
            {
                // Any exception from the run ends up here with result still null, so the window
                // gets only this note and no outcome.
                note = "The checks could not be finished: " + ex.Message;
            }
            // Stops the deadline now that the run has ended, whether it finished or failed.
            deadline.Dispose();
            // This runs on a thread-pool thread, and WPF controls may only be touched on their own
            // thread, so the update is marshalled through the window's dispatcher.
            window.Dispatcher.Invoke(() =>
            {
                if (result != null) { window.ShowOutcome(result.Outcome, note); }
                else { window.SetNote(note); }
            });
        }
    }
}
