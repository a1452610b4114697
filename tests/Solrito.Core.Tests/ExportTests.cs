/*
 * Writes a small rich document to PDF and DOCX and reads it back through DocumentFile, checking
 * that text, list markers, bold runs and list types survive. Each PDF test first points
 * DocumentFile.PdfFonts at font files on disk, because PDF output is written with those fonts.
 */
using Solrito.Core;

namespace Solrito.Core.Tests;

public class ExportTests
{
    /// <summary>
    /// Puts a bold run inside a paragraph, a Cyrillic paragraph and an unordered list item in one
    /// document, so one round trip covers formatting, non-Latin text and list markers.
    /// </summary>
    static RichDocument Sample()
    {
        var bold = new RichBlock(new RichRun("Plain words and "), new RichRun("bold words") { Bold = true }, new RichRun("."));
        var ukrainian = new RichBlock(new RichRun("Привіт, світе! Це український абзац."));
        var item = new RichBlock(new RichRun("A list item")) { Type = "li", List = "ul", Depth = 0 };
        return new RichDocument { Blocks = [bold, ukrainian, item] };
    }

    /// <summary>Debian's DejaVu Sans in its four styles, which .ci/run installs.</summary>
    internal static void UseDejaVu()
    {
        var fonts = "/usr/share/fonts/truetype/dejavu/DejaVuSans";
        // Builds the four paths from one stem plus a suffix for each style, in the order regular,
        // bold, oblique, bold oblique.
        DocumentFile.PdfFonts = [fonts + ".ttf", fonts + "-Bold.ttf", fonts + "-Oblique.ttf", fonts + "-BoldOblique.ttf"];
    }

    [Fact]
    public void PdfKeepsEnglishAndUkrainianText()
    {
        UseDejaVu();
        // Passes both sides through SelectionSource.Canonical, so the PDF's line-by-line spacing
        // does not count; only the bullet has to be added to the expected text.
        var (read, _) = DocumentFile.Read(DocumentFile.Write(Sample(), ExportFormat.Pdf), "pdf");
        // PDF text comes back line by line, with the list marker before the item.
        Assert.Equal(SelectionSource.Canonical(Sample().Text.Replace("A list", "• A list")), SelectionSource.Canonical(read!.Text));
    }

    [Fact]
    public void PdfNumbersAListAfterBulletsFromOne()
    {
        UseDejaVu();
        RichBlock Item(string text, string list) => new(new RichRun(text)) { Type = "li", List = list, Depth = 0 };
        var list = new RichDocument { Blocks = [Item("Apples", "ul"), Item("Pears", "ul"), Item("First", "ol"), Item("Second", "ol")] };
        var (read, _) = DocumentFile.Read(DocumentFile.Write(list, ExportFormat.Pdf), "pdf");
        // The ul items get bullets, and the ol items are numbered from 1, not from their position
        // 3 and 4 in the document.
        Assert.Equal("• Apples • Pears 1. First 2. Second", SelectionSource.Canonical(read!.Text));
    }

    [Fact]
    public void DocxKeepsFormatting()
    {
        var (read, _) = DocumentFile.Read(DocumentFile.Write(Sample(), ExportFormat.Docx), "docx");
        // DOCX returns the exact text, so no Canonical is needed here, and the third block keeps
        // its li type and ul list.
        Assert.Equal(Sample().Text, read!.Text);
        Assert.Equal(true, read.Blocks[0].Runs.Single(r => r.Text == "bold words").Bold);
        Assert.Equal(("li", "ul"), (read.Blocks[2].Type, read.Blocks[2].List));
    }
}
