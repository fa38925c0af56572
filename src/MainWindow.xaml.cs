/*
 * Runs a set of checks off the UI thread, shows each result as a card the moment it arrives, and
 * can copy a text report of the last run. StartAsync builds a fresh ProbeSet from the injected
 * factory and runs Runner.Run on a worker thread. Each result is marshalled back through
 * Dispatcher.Invoke. FixAsync applies a fix through the injected delegate, records its message,
 * reruns through StartAsync, then attaches the message to the new card. The busy flag keeps runs
 * and fixes from overlapping, and collected fix messages are appended to each later run's outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SfCheck
{
    /// <summary>
    /// The window itself. One start button, results that appear as each check
    /// finishes, and a copy button.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Called at the start of every run, so each run gets a newly built probe set.
        /// </summary>
        private readonly Func<ProbeSet> probes;
        private readonly Func<FixKind, FixOutcome> fix;
        private readonly ObservableCollection<CardViewModel> cards = new ObservableCollection<CardViewModel>();
        /// <summary>
        /// Fix messages in the order they were applied. ShowOutcome replaces them with the shown
        /// run's list, FixAsync appends to them, and StartAsync copies them into each new outcome.
        /// </summary>
        private readonly List<string> fixes = new List<string>();

        private RunOutcome last;
        /// <summary>
        /// Only read and written on the UI thread, so checking and setting it needs no lock.
        /// </summary>
        private bool busy;

        public MainWindow(Func<ProbeSet> probes, Func<FixKind, FixOutcome> fix)
        {
            this.probes = probes;
            this.fix = fix;
            InitializeComponent();
            Results.ItemsSource = cards;
        }

        /// <summary>The most recent finished run.</summary>
        public RunOutcome LastRun => last;

        /// <summary>Show a finished run.</summary>
        public void ShowOutcome(RunOutcome run, string note)
        {
            last = run;
            fixes.Clear();
            fixes.AddRange(run.Fixes);
            cards.Clear();
            foreach (CheckResult r in run.Results) cards.Add(new CardViewModel(r));
            Headline.Text = run.Headline;
            Headline.Visibility = Visibility.Visible;
            CopyButton.Visibility = Visibility.Visible;
            StartButton.Content = "Check again";
            SetNote(note);
        }

        public void SetNote(string note)
        {
            PageNote.Text = note;
            // An empty note collapses the text instead of leaving a blank gap.
            PageNote.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Start_Click(object sender, RoutedEventArgs e) => await StartAsync();

        public async Task StartAsync()
        {
            // A click while a run or fix is in progress is ignored rather than queued.
            if (busy) return;
            busy = true;
            StartButton.IsEnabled = false;
            try
            {
                cards.Clear();
                Headline.Visibility = Visibility.Collapsed;
                CopyButton.Visibility = Visibility.Collapsed;
                CopyStatus.Text = "";
                Progress.Text = "Checking...";
                Progress.Visibility = Visibility.Visible;

                ProbeSet set = probes();
                RunOutcome run = await Task.Run(() => Runner.Run(set, r =>
                {
                    // Invoke blocks the worker until the card is added, so cards appear in the
                    // order the runner reports them.
                    Dispatcher.Invoke(() => cards.Add(new CardViewModel(r)));
                }));

                last = run;
                last.Fixes.AddRange(fixes);   // so a copy can say what was already tried
                Headline.Text = last.Headline;
                Headline.Visibility = Visibility.Visible;
                CopyButton.Visibility = Visibility.Visible;
                StartButton.Content = "Check again";
            }
            catch (Exception ex)
            {
                // Cards already shown stay visible, the copy button stays hidden, and last still
                // holds the previous run.
                Headline.Text = "The check stopped: " + ex.Message;
                Headline.Visibility = Visibility.Visible;
            }
            finally
            {
                Progress.Visibility = Visibility.Collapsed;
                // In finally so the button comes back even when the run throws.
                StartButton.IsEnabled = true;
                busy = false;
            }
        }

        private async void Fix_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold its CardViewModel, otherwise the cast throws.
            await FixAsync(((CardViewModel)((Button)sender).Tag).Id);
        }

        /// <summary>Apply a named fix, then rerun so the cards show what it changed.</summary>
        public async Task FixAsync(string checkId)
        {
            CardViewModel card = cards.FirstOrDefault(c => c.Id == checkId);
            // No card is found when the id is not among the current cards, and then nothing
            // happens.
            if (busy || card == null) return;
            busy = true;
            StartButton.IsEnabled = false;
            Progress.Text = "Applying the fix...";
            Progress.Visibility = Visibility.Visible;

            FixKind kind = card.Result.Fix;
            FixOutcome outcome;
            try { outcome = await Task.Run(() => fix(kind)); }
            catch (Exception ex) { outcome = new FixOutcome { Message = "Failed: " + ex.Message }; }
            // A fix that threw is still recorded, prefixed "Failed: ", so the report shows it was
            // tried.
            fixes.Add(outcome.Message);

            // Rerun first (StartAsync claims the busy flag), then say what the fix said.
            busy = false;
            await StartAsync();
            // Looked up again because StartAsync replaced every card. If the rerun stopped before
            // this check reported, the message is not shown.
            CardViewModel rerun = cards.FirstOrDefault(c => c.Id == checkId);
            if (rerun != null) rerun.FixMessage = outcome.Message;
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to copy until a run has finished or been shown.
            if (last == null) return;
            try
            {
                Clipboard.SetText(Report.Build(last, DateTimeOffset.Now, ReportEnv.Current()));
                CopyStatus.Text = "Report copied. Paste it to Sam in Discord.";
            }
            catch (COMException)
            {
                // Clipboard.SetText throws COMException when another process holds the clipboard,
                // so the user is asked to retry.
                CopyStatus.Text = "The clipboard is busy. Press Copy report again.";
            }
        }
    }

    /// <summary>One card. FixMessage is set after the rerun, so it tells the binding.</summary>
    public sealed class CardViewModel : INotifyPropertyChanged
    {
        private string fixMessage = "";

        public CardViewModel(CheckResult result) { Result = result; }

        public CheckResult Result { get; }
        public string Id => Result.Id;

        public string FixMessage
        {
            get => fixMessage;
            set
            {
                fixMessage = value;
                // Raised on every set, even when the value is unchanged, so the bound card updates
                // after the rerun.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FixMessage)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
