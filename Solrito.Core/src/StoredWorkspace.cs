/*
 * Holds what is needed to reopen the desktop workspace: the account owning any pending remote job,
 * the current mode, finished result, documents, language choice, history and translation settings,
 * stamped with when it was saved.
 */
using System;
using System.Collections.Generic;

namespace Solrito.Core;

/// <summary>The desktop's suspended workspace.</summary>
public sealed class StoredWorkspace
{
    /// <summary>Whose remote job this is.</summary>
    public string AccountId { get; set; } = "";

    public PendingJob Pending { get; set; }
    public DateTimeOffset SavedAt { get; set; }

    // Idle state is saved too, not only running work.
    public ToolMode Mode { get; set; }
    public FinishedWork Finished { get; set; }
    public Dictionary<string, RichDocument> Documents { get; set; } = new();
    /// <summary>The tool's language choice.</summary>
    public string Language { get; set; } = "auto";
    public List<HistoryEntry> History { get; set; } = new();

    public bool TranslationEnabled { get; set; }
    public TranslationLanguage TranslationTarget { get; set; }
}
