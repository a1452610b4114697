/*
 * Shows a RichDocument in a stripped-down RichTextBox and turns each user edit into a fresh
 * RichDocument through RichBridge.Read, which it reports through Edited. Load sets the loading
 * flag while it runs, so its own changes are never reported as edits. shown keeps the last
 * document that was read or loaded, so Load can skip a reload of identical content. Pastes are
 * filtered through RichBridge.From and inserted again as plain text or XAML, file drops are passed
 * to FileDrop, and a few built-in formatting shortcuts are swallowed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Solrito.Core;

namespace Solrito.App;

/// <summary>The document surface. The app owns commands and saving.</summary>
sealed class RichEditor : RichTextBox
{
    /// <summary>
    /// True only while Load runs, so TextChanged ignores the changes that Load makes.
    /// </summary>
    bool loading;
    /// <summary>
    /// The last document read or loaded; Load compares against it to skip identical syncs.
    /// </summary>
    RichDocument shown = new("");
    public event Action<RichDocument>? Edited;
    /// <summary>
    /// Receives the first dropped file path. While it is null, or the editor is read-only, drops
    /// are refused.
    /// </summary>
    public Func<string, bool>? FileDrop { get; set; }

    public RichEditor(bool editable)
    {
        Document = RichBridge.Empty();
        IsReadOnly = !editable;
        IsDocumentEnabled = false;
        AcceptsTab = false;
        Background = Brushes.White;
        Foreground = new SolidColorBrush(Theme.Rgb(0x1a1a1a));
        CaretBrush = Brushes.Black;
        BorderThickness = new(0);
        Padding = new(0);
        Margin = new(9, 10, 2, 8);
        SelectionBrush = new SolidColorBrush(Theme.Cobalt);
        SelectionOpacity = .25;
        FocusVisualStyle = null;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Replaces the default template with a bare scroll host, which removes the standard border
        // and chrome.
        Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("""
            <ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RichTextBox'>
            <ScrollViewer x:Name='PART_ContentHost' Focusable='False'/>
            </ControlTemplate>
            """);
        // The editor has exactly one native formatting surface: keep these idle
        // while still consuming the shortcuts instead of letting WPF run them.
        foreach (var command in new[] { EditingCommands.IncreaseFontSize, EditingCommands.DecreaseFontSize,
            EditingCommands.ToggleSubscript, EditingCommands.ToggleSuperscript })
            CommandBindings.Add(new CommandBinding(command,
                (_, e) => e.Handled = true, (_, e) => { e.CanExecute = false; e.Handled = true; }));
        // Paste data that cannot be read, or that reads as empty, cancels the paste.
        DataObject.AddPastingHandler(this, (_, e) =>
        {
            if (RichBridge.From(e.SourceDataObject) is not { } rich || rich.IsEmpty)
            { e.CancelCommand(); return; }
            try
            {
                var data = new DataObject();
                // A single paragraph with one default-styled run is pasted as plain text, so it
                // brings no formatting of its own.
                var plainRun = rich.Blocks is [{ Type: "p" } only] && only.Runs is [{ } run]
                    && run.SameStyle(new());
                if (plainRun) data.SetText(rich.Blocks[0].Plain);
                else data.SetData(DataFormats.Xaml, RichBridge.Xaml(rich));
                e.DataObject = data;
                e.FormatToApply = plainRun ? DataFormats.UnicodeText : DataFormats.Xaml;
            }
            catch (Exception ex) { Program.Log(ex); e.CancelCommand(); }
        });
        // Each user change reads the whole document again and reports the result.
        TextChanged += (_, _) =>
        {
            if (loading) return;
            shown = RichBridge.Read(Document);
            Edited?.Invoke(shown);
        };
        // A file drag is a host action; claim it so the text control does not take the path as text.
        PreviewDragOver += (_, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop))
            { e.Effects = FileDrop is null || IsReadOnly ? DragDropEffects.None : DragDropEffects.Copy;
              e.Handled = true; } };
        // Let the host open the dropped file instead of pasting its path.
        PreviewDrop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
            { e.Handled = true; FileDrop?.Invoke(files[0]); } };
    }

    /// <summary>
    /// resetUndo true replaces the document and clears undo. false replaces the content inside one
    /// BeginChange/EndChange, so the sync can be undone as one step.
    /// </summary>
    public void Load(RichDocument document, bool resetUndo)
    {
        // Skips a non-resetting load whose content matches what is already shown, which leaves
        // undo and caret alone.
        if (!resetUndo && shown.SameAs(document)) return;
        loading = true;
        try
        {
            shown = document;
            if (resetUndo)
            {
                // File loads own a fresh surface; WPF's undo is session scoped.
                Document = RichBridge.Flow(document);
                ResetUndo();
            }
            else
            {
                // A disk sync keeps the undo history.
                var range = new TextRange(Document.ContentStart, Document.ContentEnd);
                BeginChange();
                try
                {
                    // An empty document clears the content and its formatting directly instead of
                    // loading XAML.
                    if (document.IsEmpty) { range.ClearAllProperties(); range.Text = ""; }
                    else range.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(RichBridge.Xaml(document))),
                        DataFormats.Xaml);
                }
                finally { EndChange(); }
            }
            // Both paths leave the caret at the start and scroll back to the top.
            CaretPosition = Document.ContentStart;
            ScrollToHome();
        }
        finally { loading = false; }
    }

    /// <summary>
    /// Turning undo off and on again clears the undo history.
    /// </summary>
    public void ResetUndo() { IsUndoEnabled = false; IsUndoEnabled = true; }
    /// <summary>
    /// Brings shown up to date with the surface without raising Edited.
    /// </summary>
    public void Resync() { shown = RichBridge.Read(Document); }
}
