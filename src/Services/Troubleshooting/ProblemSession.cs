using System.Text.Json;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Services.Troubleshooting
{
    /// <summary>The page's state while it is open : what it checked, what was tried and what the
    /// person ticked off. The UI binds to this and re-renders on <see cref="Changed"/> — the
    /// problem list itself (<see cref="TroubleshootCatalog"/>) never changes.</summary>
    public sealed class ProblemSession
    {
        /// <summary>
        /// Keeps the engine whose run log every event below is written to.
        /// </summary>
        private readonly TroubleshootEngine engine;
        /// <summary>
        /// A null value marks a check that has been asked for and has no answer yet. IsChecking
        /// relies on that, so a finished check must never be stored as null.
        /// </summary>
        private readonly Dictionary<string, CheckResult> results = [];
        private readonly Dictionary<string, FixProgress> fixes = [];
        /// <summary>
        /// Holds step indexes as the page numbers them. Only Tick adds or removes them.
        /// </summary>
        private readonly HashSet<int> ticked = [];

        public ProblemSession(TroubleshootEngine engine, Problem problem, string source)
        {
            this.engine = engine;
            Problem = problem;
            engine.Log.Opened(problem.Id, source);
        }

        public Problem Problem { get; }

        /// <summary>Raised whenever anything the page shows changes, so it can be redrawn.</summary>
        public event Action? Changed;

        /// <summary>
        /// True while any placeholder from RunAsync is still waiting for its answer.
        /// </summary>
        public bool IsChecking => results.Values.Any(result => result is null);
        public bool IsFixing => fixes.Values.Any(progress => progress.Phase is FixPhase.Running);
        public bool HasRun { get; private set; }

        public CheckResult? Result(string id) => results.GetValueOrDefault(id);

        /// <summary>
        /// A fix that was never touched reads as Idle, so callers never get null.
        /// </summary>
        public FixProgress Fix(string id) => fixes.GetValueOrDefault(id) ?? new FixProgress(FixPhase.Idle);

        public bool IsTicked(int index) => ticked.Contains(index);

        /// <summary>The fixes the checks that needed attention would use, without duplicates, in
        /// the order the checks come. A check with no fix has none, so this is empty until there
        /// is something worth acting on.</summary>
        public IReadOnlyList<string> OfferedFixes => Problem.Checks
            .Select(id => results.GetValueOrDefault(id))
            .Where(result => result is { NeedsAttention: true, Fix: not null })
            .Select(result => result!.Fix!)
            .Distinct()
            .ToList();

        /// <summary>The offered fixes the catalog marks as safe. An offered fix with no catalog
        /// entry counts as safe, so an id the engine invents is never silently withheld.</summary>
        public IReadOnlyList<string> SafeFixes => OfferedFixes
            .Where(fix => TroubleshootCatalog.Fixes.GetValueOrDefault(fix)?.Safe ?? true)
            .ToList();

        /// <summary>Fixes the problem lists that no check pointed at, limited to those the host or
        /// this app runs itself. Empty before the first run and while the checks are still going.</summary>
        public IReadOnlyList<string> MoreFixes
        {
            get
            {
                // Before the first run every result is missing, and during a run some are
                // placeholders. Offering extra fixes then would list fixes a pending check may
                // still point at.
                if (!HasRun || IsChecking)
                {
                    return [];
                }

                // Taken once so the filter below does not rebuild the offered list for every fix.
                var offered = OfferedFixes;
                return Problem.Fixes
                    .Where(fix => TroubleshootCatalog.Fixes.GetValueOrDefault(fix)?.Runner is Runner.Host or Runner.Native
                        && !offered.Contains(fix))
                    .ToList();
            }
        }

        /// <summary>Every check finished and reported ok — the "all checks passed" state the list
        /// shows instead of offering fixes that would not change anything.</summary>
        public bool AllGood => HasRun
            && !IsChecking
            && Problem.Checks.All(id => results.GetValueOrDefault(id) is { NeedsAttention: false });

        /// <summary>Runs the check list. Running twice overwrites — the page always shows the latest
        /// answer for each check.</summary>
        public Task CheckAsync() => RunAsync(Problem.Checks, HasRun);

        // Each answer is shown as it arrives; an id that got no answer by the end is a skip.
        private async Task RunAsync(IReadOnlyList<string> ids, bool again)
        {
            // With an empty list there is nothing to wait for. HasRun and Changed stay untouched,
            // so an empty re-check leaves the page as it was.
            if (ids.Count is 0)
            {
                return;
            }

            foreach (var id in ids)
            {
                // Placeholders first, so IsChecking is true and the old answers vanish before the
                // first new one arrives.
                results[id] = null!;
            }

            // Set before the await, so the page can show the in-progress state while answers come
            // in.
            HasRun = true;
            Changed?.Invoke();

            // The engine may report checks outside this subset, for example when Affected passed
            // only part of the list. Those are dropped so they cannot overwrite answers this run
            // did not ask for.
            await engine.RunChecksAsync(ids, _ => Problem.Id, result =>
            {
                if (!ids.Contains(result.Id))
                {
                    return;
                }

                results[result.Id] = result;
                engine.Log.Check(result, again);
                Changed?.Invoke();
            });

            // Any id still holding a placeholder becomes a skip, so IsChecking turns false even
            // when the engine stays silent about it.
            foreach (var id in ids.Where(id => results.GetValueOrDefault(id) is null))
            {
                results[id] = CheckResult.Skipped(id, "no_result");
            }

            Changed?.Invoke();
        }

        /// <summary>One button press: run the fix the moment it is safe, ask first when it is not.</summary>
        public async Task RequestFixAsync(string fix)
        {
            // A fix with no catalog entry, or one without Confirm, runs at once.
            var info = TroubleshootCatalog.Fixes.GetValueOrDefault(fix);
            if (info is { Confirm: true })
            {
                // Nothing runs yet. ConfirmAsync is what starts it.
                fixes[fix] = new FixProgress(FixPhase.Confirming);
                Changed?.Invoke();
                return;
            }

            await RunFixAsync(fix, recheck: true);
        }

        /// <summary>The person answering the ask-first message.</summary>
        public Task ConfirmAsync(string fix) => RunFixAsync(fix, recheck: true);

        /// <summary>Marks a fix as stopped by the person; the engine call itself is not cancelled.
        /// The run log gets a <c>fix_canceled</c> line.</summary>
        public void Cancel(string fix)
        {
            // Overwrites whatever phase was there. An engine reply arriving later still replaces
            // this with its own outcome.
            fixes[fix] = new FixProgress(FixPhase.Canceled);
            engine.Log.FixCanceled(fix);
            Changed?.Invoke();
        }

        /// <summary>Applies every safe offered fix without asking, then re-checks the whole list.
        /// A fix that needs a nod stays an ask-first button.</summary>
        public async Task FixAllAsync()
        {
            // Taken before any fix runs, so the set of fixes tried is the one that was shown.
            var safe = SafeFixes;
            foreach (var fix in safe)
            {
                // recheck is false so the list is not re-checked once per fix. One full re-check
                // follows at the end.
                await RunFixAsync(fix, recheck: false);
            }

            // With no safe fix nothing changed, so the answers on screen stay.
            if (safe.Count > 0)
            {
                await RunAsync(Problem.Checks, again: true);
            }
        }

        private async Task RunFixAsync(string fix, bool recheck)
        {
            // A second press while the fix is running does nothing, so the engine is never asked
            // twice at once.
            if (Fix(fix).Phase is FixPhase.Running)
            {
                return;
            }

            fixes[fix] = new FixProgress(FixPhase.Running);
            Changed?.Invoke();

            var result = await engine.RunFixAsync(fix);
            // An engine reply coded CANCELED is shown as canceled rather than failed.
            fixes[fix] = new FixProgress(result.Ok ? FixPhase.Succeeded : result.Code == "CANCELED" ? FixPhase.Canceled : FixPhase.Failed, result);
            Changed?.Invoke();

            if (recheck)
            {
                // Only what the fix touches, and the new answer overwrites the old one.
                await RunAsync(Affected(fix), again: true);
            }
        }

        /// <summary>The checks a fix can change: from the first check that reported it to the end
        /// of the list, or every check when none did.</summary>
        internal IReadOnlyList<string> Affected(string fix)
        {
            // With checks [a, b, c, d] where b and d report the fix, at is 1 and the result is [b,
            // c, d]. Checks before b are left alone.
            var at = Array.FindIndex(Problem.Checks, id => results.GetValueOrDefault(id)?.Fix == fix);
            return at < 0 ? Problem.Checks : Problem.Checks[at..];
        }

        /// <summary>Marks a step of the list as done or not, and records it in the run log.</summary>
        public void Tick(int index, bool done)
        {
            // Add and Remove return false when nothing changes. A repeated tick or untick is not
            // logged twice and raises no redraw.
            if (done ? !ticked.Add(index) : !ticked.Remove(index))
            {
                return;
            }

            // Logs the step's text in the language returned by Localizer.E, not its index.
            engine.Log.Step(Localizer.E(TroubleshootText.StepKey(Problem, index)), done);
            Changed?.Invoke();
        }

        /// <summary>The person reporting that the problem persists, recorded in the run log.</summary>
        public void StillNotWorking() => engine.Log.StillNotWorking(Problem.Id);
    }
}
