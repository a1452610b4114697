/*
 * Drives AppState's import paths: files of each supported kind, an image through capture review
 * and recognition, refused files, and text selected in another app under each selection action.
 * Each file import is compared with one rich document's text after canonical spacing, and it must
 * keep the bold run where its format carries bold. The selection test ends by running the job and
 * writing the rewrite back through ReplaceSelection, since the source still matches the input.
 */
using System.Text;
using Solrito.Core;

namespace Solrito.Core.Tests;

public class ImportTests
{
    [Fact]
    public async Task ImportsEachKindAndRefusesTheRest()
    {
        await using var site = await StandIn.Start();
        var state = await site.SignedIn();
        ExportTests.UseDejaVu();
        var rich = new RichDocument([new RichBlock(new RichRun("Plain and "), new RichRun("bold") { Bold = true }), new RichBlock(new RichRun("Привіт, світе!"))]);
        // Bold says whether the import must still hold the bold run; the txt and md files carry
        // none, and the PDF is not checked for it.
        var files = new (string Name, byte[] Data, bool Bold)[]
        {
            ("a.txt", Encoding.UTF8.GetBytes("Plain and bold\r\n\r\n\r\nПривіт, світе!"), false),
            ("b.md", Encoding.UTF8.GetBytes("Plain and bold\n\nПривіт, світе!\n"), false),
            ("c.html", Encoding.UTF8.GetBytes("<p>Plain and <b>bold</b></p><p>Привіт, світе!</p>"), true),
            ("d.docx", DocumentFile.Write(rich, ExportFormat.Docx), true),
            ("e.pdf", DocumentFile.Write(rich, ExportFormat.Pdf), false),
        };
        foreach (var (name, data, bold) in files)
        {
            // Clears the editor first, so each import is checked against an empty editor.
            state.ClearText();
            Assert.True(state.ImportFile(site.File(name, data)), name);
            Assert.Equal(SelectionSource.Canonical(rich.Text), SelectionSource.Canonical(state.Input.Text));
            if (bold) Assert.Equal(true, state.Input.Blocks[0].Runs.Single(r => r.Text == "bold").Bold);
        }

        // An image goes to capture review, and its recognized text into the editor.
        byte[] image = [0x89, 0x50, 0x4E, 0x47];
        // Recognize is replaced so that these bytes give fixed text and any other bytes give an
        // empty string. The spaces and newline around the text are expected to be gone once it
        // reaches the editor.
        state.Recognize = data => Task.FromResult(data.SequenceEqual(image) ? "  Text read from the picture.\n" : "");
        Assert.True(state.ImportFile(site.File("f.png", image)));
        var review = state.CaptureReview;
        Assert.Equal(image, review);
        // Recognizing clears CaptureReview, moves the same bytes to CapturePreview and puts the
        // trimmed text in the editor.
        await state.RecognizeCapture();
        Assert.Equal(("Text read from the picture.", null, review), (state.Input.Text, state.CaptureReview, state.CapturePreview));

        // Refusals show their reason and leave the editor as it was.
        var large = site.File("h.pdf", []);
        // Sets the file one byte past MaximumBytes without writing any content, so only the size
        // check can refuse it.
        using (var stream = File.OpenWrite(large)) stream.SetLength(DocumentFile.MaximumBytes + 1);
        // One case for each refusal: an unsupported extension, a text file holding only
        // whitespace, and the oversized file.
        foreach (var (path, refusal) in new[] { (site.File("g.exe", [1]), DocumentFileException.Unsupported), (site.File("e.txt", " \r\n "u8.ToArray()), DocumentFileException.Empty), (large, DocumentFileException.TooLarge) })
        {
            Assert.False(state.ImportFile(path));
            // Error carries the exception's message, while the editor still holds the recognized
            // text from before.
            Assert.Equal((refusal.Message, "Text read from the picture."), (state.Error, state.Input.Text));
        }
    }

    [Fact]
    public async Task SelectionImportTakesEachActionAndWritesBackWhileTheTextMatches()
    {
        await using var site = await StandIn.Start();
        var state = await site.SignedIn();
        // The source reports the selection as it was, spacing and all.
        var source = new SelectionSource(7, 42, "Notes", "  " + StandIn.Prose.Replace(". ", ".\r\n") + "\r\n");
        // Each action sets the mode, the translation switch and the target. Detect picks the
        // detector, the translate actions pick the humanizer with translation on, and Humanize
        // picks the humanizer alone.
        foreach (var (action, mode, translating, target) in new[]
        {
            (SelectionAction.Detect, ToolMode.Detector, false, TranslationLanguage.En),
            (SelectionAction.TranslateUk, ToolMode.Humanizer, true, TranslationLanguage.Uk),
            (SelectionAction.TranslateEn, ToolMode.Humanizer, true, TranslationLanguage.En),
            (SelectionAction.Humanize, ToolMode.Humanizer, false, TranslationLanguage.En),
        })
        {
            // A capture under review gives way to the imported text.
            state.ReviewCapture([0x89, 0x50, 0x4E, 0x47]);
            Assert.True(state.ImportSelection(source.Text, action, source));
            Assert.Equal((mode, translating, target, source, null), (state.Mode, state.TranslationEnabled, state.TranslationTarget, state.SelectionSource, state.CaptureReview));
        }
        RichDocument? written = null;
        // ReplaceSelection is swapped so that it only records the document it is given.
        state.ReplaceSelection = (_, document) => { written = document; return Task.CompletedTask; };
        await state.Run();
        await StandIn.Done(state);
        // After the run the source still matches the input, so it is offered for replacement.
        Assert.Equal(source, state.ReplaceableSelection);
        await state.ReplaceInSource();
        // Replacing writes the rewritten document, clears SelectionSource and reports the status
        // line.
        Assert.Equal((state.RewrittenDocument.Text, null, "Replaced in the other app."), (written?.Text, state.SelectionSource, state.Status));
    }
}
