/*
 * Prepares text selected in another app and maps shortcut actions onto tool modes. Validate trims
 * the selection and bounds its size. SelectionSource records where the text came from, so a later
 * write-back can check that the selection is unchanged, ignoring whitespace differences.
 * HumanizationStep derives the three progress states from the pending job and its result.
 */
using System.Text;

namespace Solrito.Core;

public sealed class UserMessageException(string message):Exception(message);

public sealed class SelectionException(string message):Exception(message)
{
    public static SelectionException Denied => new("Allow Accessibility for Solrito to check selected text with the shortcut.");
    public static SelectionException Empty => new("Select text in another app, then press the shortcut again.");
    public static SelectionException ChangedApplication => new("The active app changed. Select your text and try again.");
    public static SelectionException TooLarge => new("The selected text is too large. Select a smaller passage.");
    public static SelectionException SelectionChanged => new("The selection changed in the other app. Copy the result and paste it yourself.");
    public static SelectionException ApplicationClosed => new("The app with your selection is no longer open. Copy the result instead.");
    /// <summary>
    /// Compares against Empty's message text, so both strings must stay identical.
    /// </summary>
    public bool IsEmpty => Message == "Select text in another app, then press the shortcut again.";
    public static string Validate(string? text)
    {
        var value = (text ?? "").Trim();
        if(value.Length == 0) throw Empty;
        // The limit counts UTF-8 bytes, not characters: 600,000 Cyrillic letters take 1,200,000
        // bytes and are rejected.
        if(Encoding.UTF8.GetByteCount(value) > 1_000_000) throw TooLarge;
        return value;
    }
}

public sealed record SelectionSource(nint Window,int ProcessId,string ApplicationName,string Text)
{
    /// <summary>
    /// Splitting on null breaks at any whitespace, so "a\n  b" and "a b" both become "a b".
    /// </summary>
    public static string Canonical(string text) => string.Join(' ', text.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// An empty recorded Text never matches.
    /// </summary>
    public bool Matches(string other) => Text.Length > 0 && Canonical(Text) == Canonical(other);
}

public static class SelectionActions
{
    /// <summary>
    /// Every action other than Detect, including both translations, uses Humanizer.
    /// </summary>
    public static ToolMode Mode(this SelectionAction a) => a==SelectionAction.Detect ? ToolMode.Detector:ToolMode.Humanizer;
    public static TranslationLanguage? Target(this SelectionAction a) => a switch { SelectionAction.TranslateEn=>TranslationLanguage.En, SelectionAction.TranslateUk=>TranslationLanguage.Uk, _=>null };
    /// <summary>
    /// Unrecognized preference strings give null.
    /// </summary>
    public static SelectionAction? Preference(string value) => value switch { "detector"=>SelectionAction.Detect, "humanizer"=>SelectionAction.Humanize, _=>null };
}

public sealed record HumanizationStep(string Title,WorkStepState State)
{
    public static HumanizationStep[] Steps(PendingJob? pending,JobResult? result)
    {
        // Ready needs a completed result that belongs to the pending job, or no pending job at
        // all; a completed result with a different Id does not count.
        var ready=(pending == null || (pending.Id != null && pending.Id == result?.Id)) && (result?.Completed ?? false);
        // With pending Id "a" and no result, the steps are Complete, Active and Waiting.
        var submitted=pending?.Id != null || ready;
        return [new("Text received",submitted ? WorkStepState.Complete:WorkStepState.Active),
                new("Humanizing and checking",ready ? WorkStepState.Complete:submitted ? WorkStepState.Active:WorkStepState.Waiting),
                new("Result ready",ready ? WorkStepState.Complete:WorkStepState.Waiting)];
    }
}
