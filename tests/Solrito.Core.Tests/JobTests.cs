/*
 * Runs AppState jobs end to end against StandIn. It covers the plan notice for an unpaid account,
 * detector and humanizer runs with their credit charges, cancelling while polling or while still
 * submitting, a refusal for too few credits, and a restart that resumes a pending job. Hold and
 * Release keep a job pending, so cancel and restart can act mid-run, and StandIn.Done waits for
 * the job to settle. The credit figures are traced from a starting balance of 1000.
 */
using Solrito.Core;
using Nito.AsyncEx;

namespace Solrito.Core.Tests;

public class JobTests
{
    [Fact]
    public async Task UnpaidAccountStopsAtThePlanNotice()
    {
        await using var site = await StandIn.Start();
        // With credits null the account is unpaid. Run, ImportFile, Capture and ImportSelection
        // each raise WillShowEditor and do nothing else, which gives the 4 notices below with
        // nothing captured, pending or typed.
        var state = await site.SignedIn(credits: null);
        var (notices, captured) = (0, false);
        state.WillShowEditor += () => notices++;
        state.CaptureScreen = () => { captured = true; return Task.FromResult<byte[]?>([1]); };
        await state.Run();
        Assert.False(state.ImportFile(site.File("a.txt", "Words worth a check here."u8.ToArray())));
        await state.Capture();
        Assert.False(state.ImportSelection(StandIn.Prose, SelectionAction.Humanize, new(1, 2, "Notes", StandIn.Prose)));
        Assert.Equal((4, true, false, null, ""), (notices, state.Expanded, captured, state.Pending, state.Input.Text));
        // Refreshing the style page leaves StyleIncluded off for the unpaid account.
        await state.RefreshStylePage();
        Assert.False(state.StyleIncluded);
    }

    [Fact]
    public async Task DetectorRunScoresTheTextAndChargesItsCredits()
    {
        await using var site = await StandIn.Start();
        var state = await site.SignedIn();
        state.EditorChanged(new RichDocument(StandIn.Prose));
        // The prose costs one detector credit before the run, which matches the 999 left
        // afterwards.
        var check = state.CreditCheck!.Value;
        Assert.Equal((CreditState.Uses, 1), (check.State, check.Need));
        await state.Run();
        await StandIn.Done(state);
        Assert.Equal(("completed", "Complete", true, false), (state.Result!.Status, state.Status, state.ShowOriginal, state.Busy));
        // Level gives 1 to 5 for any valid score, so this only checks that the run was scored, not
        // which band it landed in.
        Assert.InRange(SignalBand.Level(state.Result.Analysis), 1, 5);
        var entry = Assert.Single(state.History);
        Assert.Equal(("Text check complete", StandIn.Prose), (entry.Work.Title, entry.Work.Document.Text));
        Assert.Equal(999, state.Account!.Credits!.Left);
    }

    [Fact]
    public async Task HumanizerRunTranslatesInOwnStyle()
    {
        await using var site = await StandIn.Start();
        var state = await site.SignedIn();
        // ReadyStyle is awaited first, so the pending job can carry the style's revision.
        var style = await StandIn.ReadyStyle(state);
        state.Choose(ToolMode.Humanizer);
        state.SetTranslation(true, TranslationLanguage.En);
        state.SetOwnStyle(true);
        var document = new RichDocument(StandIn.Prose);
        // Appends a bold run at the end, so the rewrite can be seen to keep formatting in its last
        // run.
        document.Blocks[0].Runs.Add(new RichRun(" It is not over.") { Bold = true });
        state.EditorChanged(document);
        PendingJob? sent = null;
        var statuses = new List<string>();
        // Pending is taken at the first change, before the job finishes and clears it. Every
        // status is logged, so the translation step can be found afterwards.
        state.Changed += () => { sent ??= state.Pending; statuses.Add(state.Status); };
        await state.Run();
        await StandIn.Done(state);

        Assert.Equal((style.Revision, TranslationLanguage.En), (sent!.StyleRevision, sent.TranslationTarget));
        Assert.Contains("Translating your text", statuses);
        // BestDraft must be the alternative with the lowest analysis score.
        Assert.Equal(state.Result!.Metadata!.Alternatives!.MinBy(d => d.Analysis!.Score)!.Id, state.BestDraft!.Id);
        // The rewrite keeps the document's formatting, and its figures are flagged for checking.
        Assert.NotEqual(document.Text, state.RewrittenDocument.Text);
        Assert.Equal(state.BestDraft.Text, state.RewrittenDocument.Text);
        Assert.True(state.RewrittenDocument.Blocks[0].Runs[^1].Bold);
        // The figures found in the text are listed as issues for review.
        Assert.Equal(["2023", "12", "4,500"], state.ReviewFlag!.Issues);
        // The result shows first; the original is a switch away.
        Assert.Equal(state.BestDraft.Text, state.DisplayedDocument.Text);
        state.SetShowOriginal(true);
        Assert.Equal(document.Text, state.DisplayedDocument.Text);
        Assert.Equal("Humanization complete", Assert.Single(state.History).Work.Title);
        Assert.Equal(1000 - 8, state.Account!.Credits!.Left);
    }

    [Fact]
    public async Task StoppedJobIsCancelled()
    {
        await using var site = await StandIn.Start();
        var state = await site.SignedIn();
        // Hold keeps the job from finishing, so Cancel lands during polling; Polled waits until
        // polling has begun.
        site.Hold();
        state.EditorChanged(new RichDocument(StandIn.Prose));
        await state.Run();
        await site.Polled();
        await state.Cancel();
        // Cancel only asks for a stop: the status stays Cancelling until the held job is released
        // and the poll sees it end.
        Assert.Equal("Cancelling…", state.Status);
        site.Release();
        await StandIn.Done(state);
        Assert.Equal(("Cancelled", null, false), (state.Status, state.Pending, state.Busy));
        // A stopped run is still recorded in history.
        Assert.Equal("Process stopped", Assert.Single(state.History).Work.Title);
    }

    /// <summary>
    /// Run and Cancel both wait on the one submission; on one thread, as on the App's dispatcher,
    /// their continuations take turns.
    /// </summary>
    [Fact]
    public void StopWhileSubmittingSendsTheJobOnce() => AsyncContext.Run(async () =>
    {
        await using var site = await StandIn.Start();
        // HeldSubmit wraps the site's handler, so the first analyze post waits until Go.
        var held = new HeldSubmit(site.Handler);
        var state = await site.SignedIn(handler: held);
        site.Hold();
        state.EditorChanged(new RichDocument(StandIn.Prose));
        // Run is started but not awaited, so Cancel can be called while the submission is held.
        var run = state.Run();
        await held.Sent.Task;
        var cancel = state.Cancel();
        // Go is released only after Cancel has started, so both continuations resume in turn on
        // the single-thread context.
        held.Go.SetResult();
        await run;
        await cancel;
        site.Release();
        await StandIn.Done(state);
        // One post shows that the job was sent once; the run still ends Cancelled with nothing
        // pending.
        Assert.Equal((1, "Cancelled", null), (held.Posts, state.Status, state.Pending));
    });

    /// <summary>Holds the first job submission until Go, and counts them all.</summary>
    sealed class HeldSubmit(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps SetResult from running the awaiting code inline on
        /// the caller's stack.
        /// </summary>
        public readonly TaskCompletionSource Sent = new(TaskCreationOptions.RunContinuationsAsynchronously), Go = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Posts;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Only POSTs to a path ending in /analyze are counted. Interlocked keeps the count
            // atomic, and only the first of them waits.
            if (request.Method == HttpMethod.Post && request.RequestUri!.AbsolutePath.EndsWith("/analyze") && Interlocked.Increment(ref Posts) == 1)
            {
                Sent.SetResult();
                await Go.Task;
            }
            // Every request, held or not, is passed on to the inner handler.
            return await base.SendAsync(request, token);
        }
    }

    [Fact]
    public async Task CreditRefusalKeepsTheEditor()
    {
        await using var site = await StandIn.Start();
        var state = await site.SignedIn(credits: 1);
        state.Choose(ToolMode.Humanizer);
        state.EditorChanged(new RichDocument(StandIn.Prose));
        // The prose needs more than the single credit on the account, so the check is already
        // short before running.
        Assert.True(state.CreditCheck!.Value.Short);
        await state.Run();
        // The refusal is set without starting a job: nothing is pending, nothing is busy and the
        // status stays empty.
        Assert.Equal((true, "Not enough credits for this text.", null, false, ""), (state.CreditRefusal, state.Error, state.Pending, state.Busy, state.Status));
        Assert.Equal(StandIn.Prose, state.Input.Text);
        // The balance is unchanged, since no job ran.
        Assert.Equal(1, state.Account!.Credits!.Left);
    }

    [Fact]
    public async Task RestartRestoresDraftsHistoryAndThePendingJob()
    {
        await using var site = await StandIn.Start();
        var before = await site.SignedIn();
        await StandIn.Run(before, ToolMode.Detector, new RichDocument("A draft to check, with enough words."));
        site.Now += TimeSpan.FromMinutes(1);
        site.Hold();
        before.Choose(ToolMode.Humanizer);
        before.EditorChanged(new RichDocument(StandIn.Prose));
        await before.Run();
        await site.Polled();

        // Delay is replaced with a task that has already finished, so the restored app's polling
        // does not wait.
        site.Delay = (_, _) => Task.CompletedTask;
        // A new App from the same site is restored, as after a restart.
        var after = site.App();
        await after.Restore();
        await StandIn.Done(after);
        Assert.Equal(("Complete", ToolMode.Humanizer, StandIn.Prose), (after.Status, after.Mode, after.Input.Text));
        Assert.Equal(["Humanization complete", "Text check complete"], after.History.Select(e => e.Work.Title));
        // The job resumed rather than sent again: it was charged once.
        Assert.Equal(1000 - 1 - 7, after.Account!.Credits!.Left);
        after.Choose(ToolMode.Detector);
        // Switching back to the detector brings back its own draft.
        Assert.Equal("A draft to check, with enough words.", after.Input.Text);
    }
}
