/*
 * Holds the whole interface model of the assistant: the signed-in account, the current mode and
 * editor document, the pending job and its result, style profiles, screen capture, and update
 * state. Public methods change these properties and then raise Changed, and events such as Resize,
 * so the host can redraw. A job moves through Run, api.Submit, StartPolling, Poll and Finish.
 * Pending is persisted before and after submission, so Restore can resume the job after a restart.
 * Drafts, the pending job, finished work and history are saved per account through EncryptedStore,
 * under a hashed name, and SaveSoon debounces those writes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Solrito.Core
{
  public sealed class AppState
  {
    private readonly ApiClient api;
    private readonly EncryptedStore? store;
    private readonly BrowserSignIn signIn;
    private readonly AppUpdate? updates;
    /// <summary>
    /// Injected clock, used for store expiry, history retention and the SavedAt stamp.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Injected wait between polls; a cancelled token makes Poll return instead of retrying.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Action<Uri> open;
    /// <summary>
    /// Cancellation for the current Poll loop; StartPolling cancels the previous source so only one
    /// loop keeps polling.
    /// </summary>
    private CancellationTokenSource? polling;
    /// <summary>
    /// Run's submission of the job it is starting, which Cancel awaits instead of sending another.
    /// </summary>
    private Task<JobResult>? submitting;
    /// <summary>
    /// Token of the most recent debounced save; each SaveSoon cancels the one before it.
    /// </summary>
    private CancellationTokenSource? saving;
    private Account? account;
    private string? error;
    /// <summary>
    /// Per-mode drafts keyed by Key(mode); the current mode's draft lives in Input and is copied
    /// back here on mode switches and in Persist.
    /// </summary>
    private Dictionary<string, RichDocument> documents = new();

    public RichDocument Input { get; private set; } = new RichDocument("");
    public List<HistoryEntry> History { get; private set; } = [];
    public bool ShowOriginal { get; private set; } = true;
    public string Status { get; private set; } = "";
    public List<StyleProfile> Profiles { get; private set; } = [];
    public string StyleRevision { get; private set; } = "";
    public List<StyleProfile> StylePage { get; private set; } = [];
    public bool StyleIncluded { get; private set; } = true;
    public string UpdateError { get; private set; } = "";
    public string Language { get; private set; } = "auto";
    /// <summary>
    /// Task of the latest Poll loop, exposed so callers can await or observe it.
    /// </summary>
    public Task Polling { get; private set; } = Task.CompletedTask;

    public AppState(ApiClient api, EncryptedStore? store, Action<Uri> open, AppUpdate? updates = null,
      Func<DateTimeOffset>? now = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
      this.api = api;
      this.store = store;
      this.open = open;
      this.updates = updates;
      this.now = now ?? (() => DateTimeOffset.UtcNow);
      this.delay = delay ?? ((span, token) => Task.Delay(span, token));
      signIn = new BrowserSignIn(api, open, "Solrito for Windows");
      // Expired store entries are dropped at startup; only IO and access failures are swallowed
      // here, so other exceptions still escape the constructor.
      try { store?.RemoveExpired(this.now()); }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    public event Action? Changed;
    /// <summary>
    /// Raised by SetInput; the flag tells the editor whether to reset its undo stack.
    /// </summary>
    public event Action<bool>? InputReplaced;
    public event Action? Resize;
    public event Action? WillShowEditor;
    public event Action? ShowSettings;
    public event Action? TaskTip;
    public event Action? UndoReset;
    public event Action<FinishedWork>? Finished;
    public event Action? CaptureStarting;
    public event Action? CaptureEnded;

    /// <summary>
    /// Host-supplied callbacks; each caller checks for null and does nothing when the host has not
    /// set one.
    /// </summary>
    public Func<SelectionSource, RichDocument, Task>? ReplaceSelection { get; set; }
    public Func<Task<byte[]?>>? CaptureScreen { get; set; }
    public Func<byte[], Task<string>>? Recognize { get; set; }
    public Func<string, Task>? InstallUpdateFile { get; set; }
    public Action<RichDocument>? CopyDocument { get; set; }
    public Func<RichDocument?>? PasteDocument { get; set; }

    private void Notify() => Changed?.Invoke();

    public Account? Account
    {
      get => account;
      private set
      {
        // Per-account state is reset only when the id changes, which includes sign-in from null
        // and sign-out; reloading the same account keeps history and style choices.
        if (account?.Id != value?.Id)
        {
          History = [];
          TranslationEnabled = false;
          TranslationTarget = TranslationLanguage.En;
          StyleRevision = "";
          Profiles = [];
          StylePage = [];
          StyleIncluded = true;
          SelectionSource = null;
        }
        account = value;
      }
    }

    public ToolMode Mode { get; private set; }
    public bool Expanded { get; set; }
    public bool SettingsPresented { get; set; }
    public bool HistoryPresented { get; set; }
    public SettingsPane Pane { get; set; }
    public JobResult? Result { get; private set; }
    public bool Busy { get; private set; }

    public string? Error
    {
      get => error;
      private set
      {
        // Any change of message clears CreditRefusal, so that flag only ever describes the error
        // it was set with; Run sets it after restoring the message.
        if (error != value) CreditRefusal = false;
        error = value;
      }
    }

    public PendingJob? Pending { get; private set; }
    public ReleaseInfo? Update { get; private set; }
    public UpdatePhase UpdatePhase { get; private set; }
    public UpdateOutcome UpdateLookup { get; private set; }
    public bool CheckingUpdate { get; private set; }
    public bool TranslationEnabled { get; private set; }
    public TranslationLanguage TranslationTarget { get; private set; }
    public byte[]? CapturePreview { get; private set; }
    public byte[]? CaptureReview { get; private set; }
    public bool Capturing { get; private set; }
    public bool Recognizing { get; private set; }
    public FinishedWork? FinishedWork { get; private set; }
    public SelectionSource? SelectionSource { get; private set; }
    public bool Replacing { get; private set; }
    public bool CreditRefusal { get; private set; }

    /// <summary>
    /// Recognition takes precedence; otherwise an activity exists only while Busy with a Pending
    /// job, chosen by that job's mode.
    /// </summary>
    public ProcessingActivity? Activity =>
      Recognizing ? ProcessingActivity.Recognition
      : Busy && Pending != null
        ? Pending.Mode == ToolMode.Detector ? ProcessingActivity.Detector : ProcessingActivity.Humanizer
        : null;

    public static string ActivityTitle(ProcessingActivity? activity) => activity switch
    {
      ProcessingActivity.Detector => "Checking your text…",
      ProcessingActivity.Humanizer => "Humanizing your text…",
      ProcessingActivity.Recognition => "Recognizing text…",
      _ => "Processing…"
    };

    /// <summary>
    /// Counts as included when no account is loaded; callers check Account separately.
    /// </summary>
    public bool AppIncluded => Account?.IncludesApp ?? true;

    public bool UpdateWorking => UpdatePhase is UpdatePhase.Downloading or UpdatePhase.Installing;

    public int WordCountNow => WordCount.For(Mode, Input.Text);

    public CreditCheck? CreditCheck
    {
      get
      {
        // Null when the account carries no credit information.
        if (Account?.Credits is not { } credits) return null;
        var words = WordCountNow;
        // Words count toward cost only when the input is runnable: detector at 5 or more,
        // humanizer at 50 or more and within the language maximum. Above the maximum they still
        // count if the balance is already short for them, so the shortfall stays visible. For
        // example, a 30-word humanizer text is checked as Check(Mode, 0).
        var counts = Mode == ToolMode.Detector
          ? words >= 5
          : words >= HumanizerLimits.Minimum && (words <= HumanizerLimits.Maximum(Language) || credits.Check(Mode, words).Short);
        return credits.Check(Mode, counts ? words : 0);
      }
    }

    /// <summary>
    /// True after a credit refusal or while the current check reports a shortfall, so the host
    /// knows the balance may need reloading.
    /// </summary>
    public bool CreditsMayHaveChanged => CreditRefusal || CreditCheck?.Short == true;

    public Draft? BestDraft => Result?.BestDraft;

    /// <summary>
    /// A rewrite exists only in humanizer mode, with no job pending, a completed result and
    /// non-empty text from the best draft or, failing that, Output.
    /// </summary>
    public bool HasRewrite =>
      Pending == null && Mode == ToolMode.Humanizer && Result?.Completed == true &&
      (BestDraft?.Text ?? Result?.Output ?? "").Length > 0;

    public ReviewFlag? ReviewFlag => HasRewrite ? Result?.Metadata?.ReviewFlag : null;

    public string EffectiveLanguage => TranslationEnabled ? ToolModes.Code(TranslationTarget) : Language;

    /// <summary>
    /// With language "auto" every ready profile qualifies; otherwise only profiles whose language
    /// equals the effective one, which is the translation target when translation is on.
    /// </summary>
    public List<StyleProfile> ReadyStyles =>
      Profiles.Where(p => p.State == "ready" && (EffectiveLanguage == "auto" || p.Language == EffectiveLanguage)).ToList();

    /// <summary>
    /// True only if the chosen revision is among the ready profiles for the current language; the
    /// language, translation and refresh paths clear StyleRevision when this turns false.
    /// </summary>
    public bool UsesOwnStyle => ReadyStyles.Any(p => p.Revision == StyleRevision);

    /// <summary>
    /// Write-back is offered only while the editor text still matches what the source reported.
    /// </summary>
    public SelectionSource? ReplaceableSelection =>
      HasRewrite && !Replacing && SelectionSource is { } source && source.Matches(Input.Text) ? source : null;

    /// <summary>
    /// Prefers the best draft's rich document, then its plain text, then the job's Output, and
    /// falls back to an empty document.
    /// </summary>
    public RichDocument RewrittenDocument =>
      BestDraft is { } draft ? draft.Document ?? new RichDocument(draft.Text) : new RichDocument(Result?.Output ?? "");

    public RichDocument DisplayedDocument => !ShowOriginal && HasRewrite ? RewrittenDocument : Input;

    /// <summary>
    /// Applies the same word limits that Run validates, so a run it allows should pass Run's
    /// checks.
    /// </summary>
    public bool CanRun =>
      Pending == null && !Busy && !Capturing &&
      (Mode == ToolMode.Detector ? WordCountNow >= 5 : HumanizerLimits.Accepts(WordCountNow, Language));

    public void OpenSite(string path) => open(ApiClient.Site(path));

    public void OpenCredits() => OpenSite("/billing#credits");

    public void OpenBilling()
    {
      // A server-supplied billing link is opened only if it is absolute and has the same scheme,
      // host and port as ApiClient.Base; any other value falls back to the default billing page.
      var link = Account?.Links?.GetValueOrDefault("billing");
      if (link != null && Uri.TryCreate(link, UriKind.Absolute, out var uri) &&
        uri.Scheme == ApiClient.Base.Scheme && uri.Host == ApiClient.Base.Host && uri.Port == ApiClient.Base.Port)
      {
        open(uri);
        return;
      }
      OpenSite("/billing");
    }

    /// <summary>
    /// Requires a session. Loads the account, then the drafts, which need Account for their file
    /// name, then the profiles. A restored Pending job has Busy cleared first, because Run returns
    /// early while Busy, and Run then resubmits or resumes polling.
    /// </summary>
    public async Task Restore()
    {
      if (!api.HasSession) return;
      try
      {
        Account = await api.Request<Account>("/account");
        RestoreDrafts();
        Resize?.Invoke();
        Notify();
        await RefreshProfiles();
        if (Pending != null)
        {
          Busy = false;
          await Run();
        }
      }
      catch (Exception exception) { Handle(exception); }
    }

    public async Task Login()
    {
      Busy = true;
      Error = null;
      Notify();
      try
      {
        await signIn.SignIn();
        await Restore();
      }
      catch (Exception exception) { Handle(exception); }
      finally
      {
        // Busy stays set when Restore resumed a job, since polling now owns it and Finish clears
        // it.
        if (Pending == null) Busy = false;
        Resize?.Invoke();
        Notify();
      }
    }

    public bool HandleUrl(Uri uri) => signIn.Handle(uri);

    public void CancelLogin() => signIn.Cancel();

    public async Task Logout()
    {
      try
      {
        // The server logout runs first; if it throws, no local state is cleared and only the error
        // is shown.
        await api.Request<EmptyResponse>("/auth/logout", HttpMethod.Post, new JsonObject());
        // Saved before api.Clear and Account = null, because Persist writes nothing without an
        // account.
        SaveNow();
        polling?.Cancel();
        api.Clear();
        Account = null;
        Result = null;
        Pending = null;
        SetInput(new RichDocument(""));
        documents = new();
        SelectionSource = null;
        Busy = false;
        Error = null;
        Status = "";
        FinishedWork = null;
        History = [];
        Expanded = false;
        CapturePreview = null;
        CaptureReview = null;
        Resize?.Invoke();
        UndoReset?.Invoke();
        Notify();
      }
      catch (Exception exception) { Handle(exception); }
    }

    public async Task RefreshAccount()
    {
      try
      {
        Account = await api.Request<Account>("/account");
        Notify();
      }
      catch (Exception exception) { Handle(exception); }
    }

    public async Task RefreshProfiles()
    {
      try
      {
        // A profile that is no longer ready drops the chosen revision.
        Profiles = (await api.Request<StyleList>("/style")).Profiles;
        if (!UsesOwnStyle) StyleRevision = "";
        Notify();
      }
      catch (Exception exception) { Handle(exception); }
    }

    public async Task RefreshStylePage()
    {
      try
      {
        var page = await api.Request<StyleList>("/style?view=page");
        StylePage = page.Profiles;
        // A missing Included value is read as included.
        StyleIncluded = page.Included ?? true;
        await RefreshProfiles();
      }
      catch (Exception exception) { Handle(exception); }
    }

    /// <summary>
    /// Not routed through Handle: failures propagate to the caller.
    /// </summary>
    public Task CreateStyle(string language, IReadOnlyCollection<string> samples, bool consent) =>
      api.Request<EmptyResponse>("/style", HttpMethod.Post, new JsonObject
      {
        ["language"] = language,
        ["samples"] = new JsonArray(samples.Select(sample => (JsonNode?)JsonValue.Create(sample)).ToArray()),
        ["consent"] = consent
      });

    /// <summary>
    /// The profile language is escaped before it goes into the URL path; the revision in the body
    /// selects what is approved.
    /// </summary>
    public Task ApproveStyle(StyleProfile profile) =>
      api.Request<EmptyResponse>($"/style/{Uri.EscapeDataString(profile.Language)}/approve", HttpMethod.Post,
        new JsonObject { ["revision"] = profile.Revision });

    public Task DeleteStyle(StyleProfile profile) =>
      api.Request<EmptyResponse>($"/style/{Uri.EscapeDataString(profile.Language)}", HttpMethod.Delete);

    public void EditorChanged(RichDocument document)
    {
      // Input is replaced even when the content is the same; only a real change drops the shown
      // result. A result of a pending job is kept, since it belongs to that job's snapshot.
      var same = Input.SameAs(document);
      Input = document;
      if (same) return;
      if (Pending == null)
      {
        Result = null;
        ShowOriginal = true;
      }
      SaveSoon();
      Notify();
    }

    /// <summary>
    /// Used for replacements made in code, so the editor reloads; EditorChanged does not call it
    /// because those edits start in the editor.
    /// </summary>
    private void SetInput(RichDocument document, bool resetUndo = false)
    {
      Input = document;
      InputReplaced?.Invoke(resetUndo);
    }

    public void SetLanguage(string value)
    {
      // Ignored while a job is pending.
      if (Pending != null) return;
      Language = value;
      if (!UsesOwnStyle) StyleRevision = "";
      SaveSoon();
      Notify();
    }

    public void SetShowOriginal(bool value)
    {
      if (Pending != null) return;
      ShowOriginal = value;
      Notify();
    }

    public void ShowPlanNotice()
    {
      WillShowEditor?.Invoke();
      Expanded = true;
      Resize?.Invoke();
      Notify();
    }

    public void Choose(ToolMode mode)
    {
      WillShowEditor?.Invoke();
      // Signed out or without the app on the plan, the panel only expands.
      if (Account is null || !AppIncluded)
      {
        Expanded = true;
        Resize?.Invoke();
        Notify();
        return;
      }
      if (Pending != null)
      {
        // While a job runs, only its own mode can be opened, and without a switch.
        if (Pending.Mode != mode) return;
        Expanded = true;
        Resize?.Invoke();
        Notify();
        return;
      }
      if (Mode == mode)
      {
        Expanded = true;
        Resize?.Invoke();
        Notify();
        return;
      }
      // The current draft is stored before switching. A visible capture preview carries the same
      // Input to the new mode instead of that mode's saved draft.
      documents[Key(Mode)] = Input;
      var captured = CapturePreview != null ? Input : null;
      Mode = mode;
      Expanded = true;
      Result = null;
      ShowOriginal = true;
      Error = null;
      if (captured == null) Status = "";
      SetInput(captured ?? documents.GetValueOrDefault(Key(mode)) ?? new RichDocument(""));
      // A finished job for this mode whose document equals the loaded draft is shown again. The
      // detector and unfinished results keep the original in view.
      if (captured == null && FinishedWork is { } finished && finished.Mode == mode && finished.Document.SameAs(Input))
      {
        Result = finished.Result;
        ShowOriginal = mode == ToolMode.Detector || !finished.Result.Completed;
      }
      Resize?.Invoke();
      SaveSoon();
      Notify();
    }

    private static string Key(ToolMode mode) => mode == ToolMode.Detector ? "detector" : "humanizer";

    public void SetTranslation(bool enabled, TranslationLanguage? target = null)
    {
      if (Pending != null) return;
      if (target is { } language) TranslationTarget = language;
      TranslationEnabled = enabled;
      if (!UsesOwnStyle) StyleRevision = "";
      SaveSoon();
      Notify();
    }

    public void SetOwnStyle(bool enabled, string? revision = null)
    {
      if (Pending != null) return;
      if (!enabled)
      {
        StyleRevision = "";
        Notify();
        return;
      }
      // Uses the requested revision, else the current one, else the first ready profile; with none
      // ready, the Style settings pane opens instead.
      var profile = ReadyStyles.FirstOrDefault(p => p.Revision == (revision ?? StyleRevision)) ?? ReadyStyles.FirstOrDefault();
      if (profile == null)
      {
        StyleRevision = "";
        Pane = SettingsPane.MyStyle;
        ShowSettings?.Invoke();
        Notify();
        return;
      }
      StyleRevision = profile.Revision;
      Notify();
    }

    public bool PrepareTransfer(ToolMode target)
    {
      // Checks the displayed document, which may be the rewrite, against the target mode's limits
      // before anything switches; a failure leaves the current mode untouched.
      if (Account is null || Pending != null || Busy || Capturing) return false;
      var document = DisplayedDocument;
      var words = WordCount.For(target, document.Text);
      if (target == ToolMode.Detector ? words < 5 : !HumanizerLimits.Accepts(words, Language))
      {
        Error = target == ToolMode.Detector ? "Add at least 5 words containing letters."
          : "Humanizer accepts 50–2,000 words in English and up to 1,000 in other languages.";
        Notify();
        return false;
      }
      // After a shown rewrite, the language becomes the rewrite's reported language, then its
      // translation target, then the current one.
      string language = HasRewrite && !ShowOriginal ? Result!.Metadata?.Language ?? Result.Metadata?.TranslationTarget ?? Language : Language;
      Choose(target);
      // Replaces whatever Choose loaded with a copy of the transferred text.
      SetInput(document.Copy());
      Language = language;
      Result = null;
      ShowOriginal = true;
      CapturePreview = null;
      Status = "";
      Error = null;
      Notify();
      return true;
    }

    public async Task RunDisplayed(ToolMode target)
    { if (PrepareTransfer(target)) await Run(); }

    public void Collapse()
    {
      Expanded = false;
      Resize?.Invoke();
      TaskTip?.Invoke();
      Notify();
    }

    public void ClearText()
    {
      if (Pending != null) return;
      SetInput(new RichDocument(""));
      Result = null;
      CapturePreview = null;
      ShowOriginal = true;
      Status = ""; /* messages describe Result; Notify can't refresh them */
      Error = null;
      SaveSoon();
      Notify();
    }

    public void HidePreview() { CapturePreview = null; Notify(); }

    public void CopyResult()
    {
      if (!HasRewrite) return;
      CopyDocument?.Invoke(RewrittenDocument);
      Status = "Copied with formatting.";
      Notify();
    }

    /* Explicit write-back: only the word range the source reported,
       through its still-open selection — never the whole app. */
    public async Task ReplaceInSource()
    {
      // SelectionSource is cleared only on success, so a failed write-back can be retried.
      if (ReplaceableSelection is not { } selection || ReplaceSelection == null) return;
      Replacing = true;
      Error = null;
      Notify();
      try
      {
        await ReplaceSelection(selection, RewrittenDocument);
        SelectionSource = null;
        Status = "Replaced in the other app.";
      }
      catch (Exception exception)
      {
        Handle(exception);
        Expanded = true;
        Resize?.Invoke();
      }
      finally
      {
        Replacing = false;
        Notify();
      }
    }

    public bool ImportFile(string path)
    {
      // Returns true only when the file was taken in, either as text or as an image for capture
      // review.
      if (!AppIncluded) { ShowPlanNotice(); return false; }
      if (Account is null || Pending != null || Busy || Capturing) return false;
      try
      {
        // Read yields either a document or an image; when there is no document, the image goes to
        // capture review for text recognition.
        var (document, image) = DocumentFile.Read(path);
        WillShowEditor?.Invoke();
        if (document != null)
          TakeIn(document, null);
        else
        {
          Error = null;
          ReviewCapture(image!);
        }
        Notify();
        return true;
      }
      catch (Exception exception)
      {
        Handle(exception);
        Expanded = true;
        Resize?.Invoke();
        return false;
      }
    }

    /// <summary>
    /// Takes text selected in another app into the action's mode, refused as ImportFile refuses.
    /// The draft in view is kept as Choose keeps it, and the source stays recorded for write-back.
    /// </summary>
    public bool ImportSelection(string text, SelectionAction action, SelectionSource source)
    {
      if (!AppIncluded) { ShowPlanNotice(); return false; }
      if (Account is null || Pending != null || Busy || Capturing) return false;
      WillShowEditor?.Invoke();
      documents[Key(Mode)] = Input;
      Mode = action.Mode();
      // The humanizer actions say whether, and into which language, the text is translated.
      if (Mode == ToolMode.Humanizer)
      {
        var target = action.Target();
        if (target is { } language) TranslationTarget = language;
        TranslationEnabled = target != null;
      }
      TakeIn(new RichDocument(DocumentFile.Normalized(text)), source);
      Notify();
      return true;
    }

    /// <summary>
    /// Puts a document taken in from a file or a selection into the editor in place of any capture
    /// or result; source records the selection for write-back, or is null for a file.
    /// </summary>
    private void TakeIn(RichDocument document, SelectionSource? source)
    {
      SetInput(document);
      Language = "auto";
      CapturePreview = null;
      CaptureReview = null;
      SelectionSource = source;
      Result = null;
      ShowOriginal = true;
      Error = null;
      Status = "";
      Expanded = true;
      Resize?.Invoke();
      SaveSoon();
    }

    /// <summary>
    /// A DocumentFileException shows its own message; any other failure gets a generic one.
    /// </summary>
    public void Export(ExportFormat format, string path)
    {
      try
      {
        File.WriteAllBytes(path, DocumentFile.Write(DisplayedDocument, format));
        Error = null;
        Status = "Exported.";
      }
      catch (DocumentFileException exception)
      { Error = exception.Message; }
      catch (Exception) { Error = "The file could not be saved."; }
      Notify();
    }

    /// <summary>
    /// Has two phases. A new job is validated, snapshotted into Pending with its language, style
    /// and translation, and persisted before any network call, so a restart can resume it. Then a
    /// job without an Id is submitted, the Id is persisted, and polling starts. A resumed Pending
    /// skips the first phase.
    /// </summary>
    public async Task Run()
    {
      if (!AppIncluded) { ShowPlanNotice(); return; }
      if (Account is not { } account || Busy) return;
      Error = null;
      if (Pending is null)
      {
        try
        {
          var document = Input.Validated();
          if (Mode == ToolMode.Detector && WordCount.Detector(document.Text) < 5)
            throw new ApiException(422, "Add at least 5 words containing letters.", 5, false);
          if (Mode == ToolMode.Humanizer &&
            !HumanizerLimits.Accepts(WordCount.Humanizer(document.Text), Language))
            throw new ApiException(422, "Humanizer accepts 50–2,000 words in English and up to 1,000 in other languages.", 5, false);
          Pending = new PendingJob
          {
            Mode = Mode, Document = document.Copy(), Language = Language, AccountId = account.Id,
            StyleRevision = Mode == ToolMode.Humanizer && UsesOwnStyle ? StyleRevision : null,
            TranslationTarget = Mode == ToolMode.Humanizer && TranslationEnabled ? TranslationTarget : null
          };
          Persist();
        }
        catch (Exception exception)
        { Pending = null; Handle(exception); return; }
      }

      var work = Pending!;
      // A stored job from another account is never submitted or polled.
      if (work.AccountId != account.Id) return;
      Busy = true;
      Status = "Connecting…";
      CreditRefusal = false;
      Notify();
      try
      {
        if (work.Id == null)
        {
          work.Id = (await (submitting = api.Submit(work))).Id;
          Persist();
        }
        StartPolling(work);
      }
      catch (Exception exception)
      {
        Busy = false;
        Handle(exception);
        // A plan-limit refusal before any job Id exists drops the request but keeps the editor.
        // The message is saved across RefreshAccount, because that call can replace Error, and
        // because any change of Error clears CreditRefusal, which is set again afterwards.
        if (exception is ApiException { PlanLimit: true } && Pending?.Key == work.Key && Pending.Id == null)
        {
          Pending = null;
          Status = "";
          SaveNow();
          Notify();
          /* The editor stays, the request does not, the balance reconciled. */
          var message = Error;
          await RefreshAccount();
          Error = message;
          CreditRefusal = true;
          Notify();
        }
      }
    }

    private void StartPolling(PendingJob work)
    {
      polling?.Cancel();
      polling = new CancellationTokenSource();
      Polling = Poll(work.Id!, work.Mode, polling.Token);
    }

    /// <summary>
    /// Loops while this id is still the Pending job. The wait starts at 2 s and returns to 2.2 s
    /// after each good response. Each failure multiplies it by 1.6, takes at least the server's
    /// RetryAfter, and is capped at 30 s: 2.2, 3.52, 5.63, 9.01 and so on up to 30.
    /// </summary>
    private async Task Poll(string id, ToolMode kind, CancellationToken stop)
    {
      var retry = 2d;
      while (!stop.IsCancellationRequested && Pending?.Id == id)
      {
        try
        {
          var result = await api.Request<JobResult>($"/{ToolModes.Endpoint(kind)}/{Uri.EscapeDataString(id)}");
          // Checked again after the await, because the job may have been cancelled, finished or
          // replaced meanwhile.
          if (stop.IsCancellationRequested || Pending?.Id != id) return;
          Result = result;
          Status = result.Status == "queued" ? "Waiting for a free slot…"
            : result.Status == "cancelling" ? "Cancelling…"
            : result.Stage == "Translating your text"
            ? "Translating your text"
            : "Processing…";
          if (result.Terminal)
          {
            // Finish clears Pending, which also ends the loop; the account is reloaded because a
            // finished job may have changed the balance.
            Finish(result, kind);
            SaveNow();
            Notify();
            if (FinishedWork != null) Finished?.Invoke(FinishedWork);
            await RefreshAccount();
            return;
          }
          retry = 2.2;
        }
        catch (ApiException exception) when (exception.Status is 401 or 403 or 404 or 410)
        {
          // These statuses stop polling. Only 404 and 410 drop the job; after 401 or 403, Pending
          // stays stored so it can resume after sign-in.
          Busy = false;
          Handle(exception);
          if (exception.Status is 404 or 410) { Pending = null; SaveNow(); Notify(); }
          return;
        }
        catch (Exception exception)
        {
          Status = "Connection interrupted. Retrying safely…";
          retry = Math.Min(30, Math.Max(retry * 1.6, (exception as ApiException)?.RetryAfter ?? 0));
        }
        Notify();
        try { await delay(TimeSpan.FromSeconds(retry), stop); } catch (OperationCanceledException) { return; }
      }
    }

    private void Finish(JobResult value, ToolMode kind)
    {
      // Must run before Pending is cleared, because the finished record takes its document and
      // language from the job snapshot.
      FinishedWork = new FinishedWork
      {
        Mode = kind, Document = Pending?.Document ?? Input,
        Language = Pending?.Language ?? Language, Result = value
      };
      var owner = Account?.Id;
      // History is recorded only when the job belongs to the signed-in account.
      if (owner != null && Pending?.AccountId == owner)
        History = HistoryArchive.Recording(FinishedWork, History, now());
      Result = value;
      Busy = false;
      Pending = null;
      if (value.Completed)
      { ShowOriginal = kind == ToolMode.Detector; Status = "Complete"; }
      if (value.Status == "failed")
      { Status = ""; Error = value.Error ?? "The request could not be completed."; }
      if (value.Status == "cancelled") Status = "Cancelled";
    }

    public void OpenFinishedWork()
    {
      // A running job takes priority; its mode is opened instead.
      if (Pending != null) { Choose(Pending.Mode); return; }
      var work = FinishedWork;
      if (work == null) { Expanded = true; Resize?.Invoke(); Notify(); return; }
      WillShowEditor?.Invoke();
      documents[Key(Mode)] = Input;
      Mode = work.Mode;
      Language = work.Language;
      CapturePreview = null;
      SetInput(work.Document.Copy());
      Result = work.Result;
      ShowOriginal = work.Mode == ToolMode.Detector || !work.Result.Completed;
      if (work.Mode == ToolMode.Humanizer)
      {
        // Translation settings are rebuilt from the result metadata; with no parsed target,
        // translation is off and the target is the enum default.
        var target = ToolModes.Parse(work.Result.Metadata?.TranslationTarget);
        TranslationEnabled = target != null;
        TranslationTarget = target.GetValueOrDefault();
      }
      Status = work.Result.Completed ? "Complete" : work.Result.Status == "cancelled" ? "Cancelled" : "";
      Error = work.Result.Error;
      Expanded = true;
      Resize?.Invoke();
      SaveSoon();
      Notify();
    }

    public async Task Cancel()
    {
      if (Pending is not { } work) return;
      try
      {
        // A job not yet submitted is submitted first, so the DELETE has an Id; while Run is
        // submitting it (Busy), that submission is awaited rather than sent twice.
        if (work.Id == null)
        {
          work.Id = (await (Busy && submitting != null ? submitting : api.Submit(work))).Id;
          Persist();
        }
        await api.Request<JobResult>($"/{ToolModes.Endpoint(work.Mode)}/{Uri.EscapeDataString(work.Id)}", HttpMethod.Delete);
        if (Pending?.Key == work.Key)
        {
          Status = "Cancelling…";
          // When no loop is running, polling restarts so the cancelled terminal state is still
          // picked up and finished.
          if (!Busy)
          {
            Busy = true;
            StartPolling(work);
          }
        }
      }
      catch (Exception exception) { Handle(exception); }
      Notify();
    }

    public async Task CheckForUpdate(bool manual = false)
    {
      // Only manual checks show progress and an outcome; automatic checks just record a found
      // release.
      if (updates is null || UpdateWorking || CheckingUpdate) return;
      if (manual) { CheckingUpdate = true; UpdateLookup = UpdateOutcome.Unknown; Notify(); }
      var (outcome, release) = await updates.Lookup();
      if (manual)
      {
        UpdateLookup = outcome;
        CheckingUpdate = false;
      }
      if (release is not null)
      {
        Update = release;
        /* Keep a previous failure visible until the user retries; a new
           lookup must not clear it behind them. */
        if (UpdatePhase != UpdatePhase.Failed) UpdatePhase = UpdatePhase.Idle;
      }
      Notify();
    }

    public async Task InstallUpdate(string folder)
    {
      // Requires a known release and an install callback from the host.
      if (updates is null || Update is not { } release || UpdateWorking || InstallUpdateFile == null) return;
      if (Pending != null || Busy || Capturing)
      {
        FailUpdate("Finish or stop the current process before updating.");
        return;
      }
      try
      {
        UpdatePhase = UpdatePhase.Downloading;
        Notify();
        var package = await updates.Download(release, folder);
        /* Downloading can take as long as connection recovery. Re-check
           immediately before handing control to the platform installer. */
        if (Pending != null || Busy || Capturing)
        {
          // The downloaded package is removed when installing is refused after the download.
          File.Delete(package);
          FailUpdate("Finish or stop the current process before updating.");
          return;
        }
        UpdatePhase = UpdatePhase.Installing;
        Notify();
        // Drafts are written before the host installer takes over.
        SaveNow();
        await InstallUpdateFile(package);
      }
      catch (UpdateException exception)
      { FailUpdate(exception.Message); }
      catch (Exception) { FailUpdate("The update could not be installed."); }
    }

    private void FailUpdate(string message)
    {
      UpdatePhase = UpdatePhase.Failed;
      UpdateError = message;
      Notify();
    }

    public async Task Capture()
    {
      if (!AppIncluded) { ShowPlanNotice(); return; }
      // Any host window steps happen around CaptureStarting and CaptureEnded; CaptureEnded is
      // raised on both the success and failure paths.
      if (Account is null || Pending != null || Capturing || CaptureScreen == null) return;
      Capturing = true;
      Error = null;
      CaptureStarting?.Invoke();
      Notify();
      try
      {
        /* The host awaits completion of its OWN UI transition internally
           (confirmation, overlay close, window staging) before returning. */
        var review = await CaptureScreen();
        Capturing = false;
        CaptureEnded?.Invoke();
        // A null image means no capture was taken, and nothing changes.
        if (review != null) ReviewCapture(review);
      }
      catch (Exception exception)
      {
        Capturing = false;
        CaptureEnded?.Invoke();
        Handle(exception);
        Expanded = true;
        Resize?.Invoke();
      }
      Notify();
    }

    public void ReviewCapture(byte[] image)
    {
      CaptureReview = image;
      Expanded = true;
      Resize?.Invoke();
      Notify();
    }

    public void CancelCaptureReview()
    { if (!Recognizing) { CaptureReview = null; Error = null; Notify(); } }

    public async Task RecognizeCapture()
    {
      var image = CaptureReview;
      if (image == null || Pending != null || Recognizing || Recognize == null) return;
      Recognizing = true;
      // Capturing is also set so that Run, ImportFile, transfers and updates wait for recognition.
      Capturing = true;
      Error = null;
      Notify();
      try
      {
        var text = (await Recognize(image)).Trim();
        if (text.Length == 0)
          throw new UserMessageException("No readable text found. Select a sharper image or a larger area.");
        CapturePreview = image;
        CaptureReview = null;
        // Recognized text replaces the editor and resets undo, so undo cannot return to the
        // previous text.
        SetInput(new RichDocument(DocumentFile.Normalized(text)), resetUndo: true);
        Language = "auto";
        SelectionSource = null;
        Result = null;
        ShowOriginal = true;
        Expanded = true;
        Status = "";
        SaveSoon();
        Resize?.Invoke();
      }
      catch (Exception exception) { Handle(exception); }
      finally { Recognizing = false; Capturing = false; Notify(); }
    }

    public void Handle(Exception e)
    {
      // A 401 signs out locally and shows the panel; Account's setter resets per-account state.
      // As in Logout, the workspace is saved first and then put away, so this account gets it
      // back from the store at its next sign-in and another account starts without it.
      if (e is ApiException { Status: 401 })
      {
        SaveNow();
        Account = null;
        Pending = null;
        documents = new();
        FinishedWork = null;
        Result = null;
        SetInput(new RichDocument(""), resetUndo: true);
        Busy = false;
        Expanded = true;
        Resize?.Invoke();
      }
      // Only these exception types show their own message; any other failure shows a generic one.
      Error = e is ApiException or DocumentFileException or ContractException or SelectionException or UserMessageException or UpdateException ? e.Message : "The request could not be completed.";
      Notify();
    }

    /// <summary>Anonymous 401/quota failures discover their error after the account check.</summary>
    public void SetError(string message) { Error = message; Notify(); }

    /// <summary>
    /// Debounces saves by 500 ms: two calls 200 ms apart produce one save, 500 ms after the second
    /// call.
    /// </summary>
    public void SaveSoon()
    {
      if (store is null) return;
      saving?.Cancel();
      var mine = saving = new CancellationTokenSource();
      _ = Save();
      async Task Save()
      {
        try { await Task.Delay(TimeSpan.FromMilliseconds(500), mine.Token); }
        catch (OperationCanceledException) { return; }
        SaveNow();
      }
    }

    /// <summary>
    /// Persist failures become a visible error instead of escaping, whether from a timer or a
    /// command.
    /// </summary>
    public void SaveNow()
    { try { Persist(); } catch (Exception) { Error = "Your draft could not be saved securely."; Notify(); } }

    public void ClearSavedWork()
    {
      if (Account is not { } account || Pending != null || Capturing) return;
      saving?.Cancel();
      // The stored file is removed before local state is cleared.
      store?.Remove($"workspace-{Safe(account.Id)}");
      documents = new();
      FinishedWork = null;
      History = [];
      CaptureReview = null;
      CapturePreview = null;
      ClearText();
      // ClearText schedules a new debounced save, which is cancelled here so the cleared workspace
      // is not written back.
      saving?.Cancel();
      UndoReset?.Invoke();
      Notify();
    }

    /// <summary>A stable, non-reversible account scope.</summary>
    private static string Safe(string id) =>
      Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32];

    private void Persist()
    {
      // Writes nothing without a store or an account. Exceptions propagate to SaveNow or Run,
      // which handle them.
      if (store is null || Account is null) return;
      // The live editor document is copied into the draft map and expired history is pruned before
      // every save.
      documents[Key(Mode)] = Input;
      History = HistoryArchive.Retained(History, now());
      store.Save($"workspace-{Safe(Account.Id)}", new StoredWorkspace
      {
        AccountId = Account.Id, Documents = documents, Pending = Pending, SavedAt = now(),
        Mode = Mode, Language = Language, Finished = FinishedWork, History = History,
        TranslationEnabled = TranslationEnabled, TranslationTarget = TranslationTarget
      });
    }

    private void RestoreDrafts()
    {
      if (store is null || Account is null) return;
      var name = $"workspace-{Safe(Account.Id)}";
      StoredWorkspace? stored;
      // An unreadable store file is ignored, and the app starts with empty drafts.
      try { stored = store.Read<StoredWorkspace>(name); } catch (Exception) { return; }
      // A file whose stored account differs from the current one is not loaded.
      if (stored is null || stored.AccountId != Account.Id) return;
      /* A past draft or finished result is history, not a live session:
         past the retention period the encrypted file is discarded wholesale. */
      if (now() - stored.SavedAt > HistoryArchive.Retention) { store.Remove(name); return; }
      documents = stored.Documents;
      Pending = stored.Pending;
      FinishedWork = stored.Finished;
      // A pending job's translation target overrides the stored setting, so the restored view
      // matches the job.
      TranslationEnabled = stored.Pending?.TranslationTarget is not null || stored.TranslationEnabled;
      TranslationTarget = stored.Pending?.TranslationTarget ?? stored.TranslationTarget;
      History = HistoryArchive.Retained(stored.History, now());
      // Without a pending job, the app reopens in detector mode.
      Mode = Pending?.Mode ?? ToolMode.Detector;
      Language = Pending?.Language ?? stored.Language;
      if (Pending != null) Expanded = true;
      SetInput(Pending?.Document.Copy() ?? documents.GetValueOrDefault(Key(Mode)) ?? new RichDocument(""), resetUndo: true);
      // Unlike Choose, this compares plain text rather than SameAs, so a finished result is shown
      // again when only formatting differs.
      if (Pending == null && FinishedWork is { } finished && finished.Mode == Mode &&
        finished.Document.Text == Input.Text)
      {
        /* An identical result is restored for display, never POSTed. */
        Result = finished.Result;
        ShowOriginal = Mode == ToolMode.Detector || !finished.Result.Completed;
        Status = finished.Result.Completed ? "Complete" : finished.Result.Status == "cancelled" ? "Cancelled" : "";
        Error = finished.Result.Error;
      }
    }
  }
}
