/*
 * Converts between files and the RichDocument model in both directions. Read checks the extension
 * and byte size, then dispatches on the lower-case extension: images come back as raw bytes, text
 * and PDF become plain-text documents, and HTML, Word and RTF go through format parsers. Every
 * document result passes through Fitted, so an invalid structure degrades to plainer text before
 * it is refused. Failures reach callers as DocumentFileException values, because other parser
 * exceptions are caught and mapped to Unreadable. Write renders a non-empty model either as a Word
 * package with generated heading, quote and list definitions or as a MigraDoc PDF whose spacing
 * and heading sizes match the Word styles, using a process-wide font resolver that reads the files
 * listed in PdfFonts.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using UglyToad.PdfPig;
// OpenXML and MigraDoc share several type names.
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;
using Styles = DocumentFormat.OpenXml.Wordprocessing.Styles;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Hyperlink = DocumentFormat.OpenXml.Wordprocessing.Hyperlink;
using Shading = DocumentFormat.OpenXml.Wordprocessing.Shading;
using Underline = DocumentFormat.OpenXml.Wordprocessing.Underline;
using OutlineLevel = DocumentFormat.OpenXml.Wordprocessing.OutlineLevel;
using Color = MigraDocCore.DocumentObjectModel.Color;
using Unit = MigraDocCore.DocumentObjectModel.Unit;

namespace Solrito.Core;

/// <summary>Imports and exports document files. Supports txt/md/rtf/docx/html/pdf and images; exports Microsoft Word (.docx) and PDF. Imports are limited to 20 MB.</summary>
public static partial class DocumentFile
{
    /// <summary>The accepted document formats; anything else is refused.</summary>
    public static readonly string[] Extensions =
        ["txt", "text", "md", "markdown", "rtf", "docx", "html", "htm", "pdf", "png", "jpg", "jpeg"];

    /// <summary>The recognised figure formats.</summary>
    public static readonly string[] Images = ["png", "jpg", "jpeg"];

    /// <summary>The largest importable file in bytes.</summary>
    public const long MaximumBytes = 20971520;

    /// <summary>Compressed OpenXML archives can expand vastly beyond the file-size cap.</summary>
    const long MaximumBodyCharacters = 20000000;

    /// <summary>Parses RTF bytes; when unset, RTF files are refused.</summary>
    public static Func<byte[], RichDocument>? RtfReader { get; set; }

    /// <summary>The lower-case file extension without its dot.</summary>
    public static string Kind(string path)
        => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    /// <summary>Whether the file has an accepted extension.</summary>
    public static bool IsSupported(string path)
        => Extensions.Contains(Kind(path));

    /// <summary>Reads the supported subset for import.</summary>
    public static (RichDocument? Document, byte[]? Image) Read(string path)
    {
        // The extension check comes first, so an unsupported path is refused without touching the
        // disk.
        if (!IsSupported(path))
        {
            throw DocumentFileException.Unsupported;
        }
        byte[] data;
        try
        {
            var information = new FileInfo(path);
            // A missing file is reported as Unreadable, the same as an I/O failure.
            if (!information.Exists)
            {
                throw DocumentFileException.Unreadable;
            }
            // The length reported by the file system is checked before reading, so an oversized
            // file is never loaded; MaximumBytes is 20 × 1024 × 1024.
            if (information.Length > MaximumBytes)
            {
                throw DocumentFileException.TooLarge;
            }
            data = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors are mapped here, covering files that disappear or are
            // locked between the existence check and the read.
            throw DocumentFileException.Unreadable;
        }
        // The kind is derived from the path again, so the byte overload sees the same lower-case
        // extension that passed IsSupported.
        return Read(data, Kind(path));
    }

    /// <summary>Parses document bytes of the given kind.</summary>
    public static (RichDocument? Document, byte[]? Image) Read(byte[] data, string kind)
    {
        // The byte overload repeats the size check because callers can reach it directly with data
        // that never went through the path overload.
        if (data.Length > MaximumBytes)
        {
            throw DocumentFileException.TooLarge;
        }
        switch (kind)
        {
            // Images are not parsed: the bytes come back in the second slot with a null document,
            // so callers tell the outcomes apart by which element is set.
            case "png" or "jpg" or "jpeg":
                return (null, data);
            // Text and Markdown both go through Decode and Normalized into the text constructor;
            // Fitted runs without Guard here, so only DocumentFileException is expected from this
            // branch.
            case "txt" or "text" or "md" or "markdown":
                return (Fitted(new RichDocument(Normalized(Decode(data)))), null);
            case "htm" or "html":
                // Guard wraps both the decoding and the parse, so a strict UTF-8 failure or
                // malformed markup both end as DocumentFileException.
                return (Guard(() => HtmlText.Parse(Decode(data))), null);
            case "docx":
                return (Guard(() => ReadDocx(data)), null);
            // When RtfReader is unset, Unsupported is thrown inside Guard; its filter lets
            // DocumentFileException through, so callers see Unsupported rather than Unreadable.
            case "rtf":
                return (Guard(() => (RtfReader ??
                    throw DocumentFileException.Unsupported)(data)), null);
            case "pdf":
                string text;
                try
                {
                    // Each page's text is extracted in content order and pages are joined with a
                    // blank line; Normalized then collapses longer gaps and trims the ends.
                    using var pdf = PdfDocument.Open(data);
                    text = Normalized(string.Join("\n\n", pdf.GetPages().Select(p =>
                        UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(p))));
                }
                catch (Exception exception) when (exception is not DocumentFileException)
                {
                    // Any failure while opening or extracting the PDF becomes Unreadable.
                    throw DocumentFileException.Unreadable;
                }
                // A PDF that opens but yields no text after normalisation, such as one whose pages
                // are only images, is reported as Scanned rather than Empty.
                if (text.Length == 0)
                {
                    throw DocumentFileException.Scanned;
                }
                return (Fitted(new RichDocument(text)), null);
            // The byte overload accepts any kind string, so anything outside the cases above,
            // including upper-case forms such as PDF, ends here.
            default:
                throw DocumentFileException.Unsupported;
        }
    }

    /// <summary>
    /// Runs a parser and fits its result, converting every exception except DocumentFileException
    /// into Unreadable; Empty and TooLong raised by Fitted therefore reach the caller unchanged.
    /// </summary>
    static RichDocument Guard(Func<RichDocument> read)
    {
        try { return Fitted(read()); }
        catch (Exception exception) when (exception is not DocumentFileException)
        { throw DocumentFileException.Unreadable; }
    }

    /// <summary>
    /// Byte order marks choose the encoding: FF FE is UTF-16 little endian, FE FF is UTF-16 big
    /// endian, and EF BB BF is skipped before UTF-8 decoding; data without a mark is read as UTF-8.
    /// </summary>
    static string Decode(byte[] data)
    {
        if (data is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        if (data is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        int offset = data is [0xEF, 0xBB, 0xBF, ..] ? 3 : 0;
        // The decoder is built with throwOnInvalidBytes set, so a file in a single-byte legacy
        // encoding with accented letters fails as Unreadable instead of gaining replacement
        // characters.
        try { return new UTF8Encoding(false, true).GetString(data, offset, data.Length - offset); }
        catch (DecoderFallbackException) { throw DocumentFileException.Unreadable; }
    }

    /// <summary>
    /// Matches three or more newlines after line endings are unified, so "a\r\n\r\n\r\nb" becomes
    /// "a\n\n\nb" and then "a\n\nb".
    /// </summary>
    [GeneratedRegex("\n{3,}")]
    private static partial Regex Gaps();

    /// <summary>Normalises line endings and collapses excessive blank lines.</summary>
    public static string Normalized(string text)
        => Gaps().Replace(text.Replace("\r\n", "\n").Replace('\r', '\n'), "\n\n").Trim();

    /// <summary>Returns the validated document, falling back to plainer forms of the same text when it does not validate.</summary>
    public static RichDocument Fitted(RichDocument document)
    {
        // Emptiness is checked before any validation attempt, so it is never reported as TooLong.
        if (document.IsEmpty) throw DocumentFileException.Empty;
        try { return document.Validated(); }
        catch (ContractException) { }
        // Second attempt: rebuild from the document's Text through the text constructor after
        // normalisation, dropping the parsed structure.
        try { return new RichDocument(Normalized(document.Text)).Validated(); }
        catch (ContractException) { }
        try
        {
            // Last attempt: every block's plain text joined by single newlines into one
            // unformatted block; if even this fails validation, the failure is reported as
            // TooLong.
            var plain = string.Join("\n", document.Blocks.Select(b => b.Plain)).Trim();
            return new RichDocument([new RichBlock(new RichRun(plain))]).Validated();
        }
        catch (ContractException) { throw DocumentFileException.TooLong; }
    }

    /// <summary>
    /// Maps a Word package to blocks: each paragraph anywhere under the body, including table
    /// cells, becomes one block whose heading level, alignment and list membership come from the
    /// paragraph or its style, and each run becomes a RichRun with its formatting and external
    /// link.
    /// </summary>
    static RichDocument ReadDocx(byte[] data)
    {
        using var stream = new MemoryStream(data);
        // Opened read-only with a per-part character limit, so an oversized part fails while
        // loading and Guard reports it as Unreadable.
        using var package = WordprocessingDocument.Open(stream, false,
            new OpenSettings { MaxCharactersInPart = MaximumBodyCharacters });
        // A package without a main document part is refused.
        if (package.MainDocumentPart is not { } main)
        {
            throw DocumentFileException.Unreadable;
        }
        var blocks = new List<RichBlock>();
        foreach (var paragraph in (main.Document?.Body?.Descendants<Paragraph>() ??
                                   Enumerable.Empty<Paragraph>()))
        {
            var block = new RichBlock();
            // An empty id means no paragraph style; the style helpers return null for it without
            // searching.
            string style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
            if (StyleHeading(main, style) is { } heading)
            {
                block.Type = "h" + heading;
            }
            if (Alignment(paragraph.ParagraphProperties?.Justification?.Val) is { } alignment)
            {
                block.Align = alignment;
            }
            // Numbering set directly on the paragraph takes precedence over numbering from its
            // style.
            var numbering = paragraph.ParagraphProperties?.NumberingProperties ??
                            StyleNumbering(main, style);
            // A numbering id of 0 is the Word convention for removing numbering, so such
            // paragraphs stay ordinary blocks.
            if (numbering?.NumberingId?.Val?.Value is { } number && number != 0)
            {
                block.Type = "li";
                // Word allows levels 0–8; depths are clamped to 0–5, the range the exporter's list
                // definitions and PDF counters cover.
                block.Depth = Math.Clamp(numbering.NumberingLevelReference?.Val?.Value ?? 0, 0, 5);
                // The bullet or ordered decision reads the format of the clamped level, so a level
                // 7 item is judged by level 5.
                block.List = IsBullet(main, number, block.Depth.Value) ? "ul" : "ol";
            }
            // Descendants also returns runs nested inside hyperlinks, so linked text is collected
            // in document order.
            foreach (var run in paragraph.Descendants<Run>())
            {
                var text = new StringBuilder();
                // Only text, tabs and breaks contribute characters; drawings, field codes and
                // other run content are skipped.
                foreach (var element in run.ChildElements)
                {
                    if (element is Text textElement)
                    {
                        text.Append(textElement.Text);
                    }
                    else if (element is TabChar) text.Append('\t');
                    else if (element is Break or CarriageReturn) text.Append('\n');
                }
                // Runs with no collected text, such as ones holding only a picture, add nothing.
                if (text.Length == 0) continue;
                var properties = run.RunProperties;
                var value = new RichRun(text.ToString());
                if (On(properties?.Bold)) value.Bold = true;
                if (On(properties?.Italic)) value.Italic = true;
                if (On(properties?.Strike)) value.Strike = true;
                // Any underline style other than none, whether double, dotted or wavy, becomes a
                // plain underline flag.
                if (properties?.Underline?.Val is { } underline &&
                    underline.Value != UnderlineValues.None) value.Underline = true;
                string? color = properties?.Color?.Val?.Value;
                // Word stores colours as six hex digits without '#'; black is dropped as the
                // default text colour and values failing the hex check are ignored.
                if (color is not null && RichDocument.IsHexColor("#" + color) && color != "000000")
                {
                    value.Color = "#" + color.ToLowerInvariant();
                }
                // A recognised highlight name takes precedence; run shading is used only without
                // one, and white fill is ignored so plain white backgrounds do not become
                // highlights.
                if (properties?.Highlight?.Val is { } highlight &&
                    HighlightColor(highlight.InnerText) is { } highlighted)
                {
                    value.Highlight = highlighted;
                }
                else if (properties?.Shading?.Fill?.Value is { } fill &&
                         RichDocument.IsHexColor("#" + fill) &&
                         !fill.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase))
                {
                    value.Highlight = "#" + fill.ToLowerInvariant();
                }
                // The nearest enclosing hyperlink supplies a relationship id that is looked up
                // among the main part's hyperlink relationships; anchor-only links carry no id,
                // and relative targets fail the absolute-URI test, so those runs stay unlinked.
                string? relationship = run.Ancestors<Hyperlink>().FirstOrDefault()?.Id?.Value;
                if (relationship is not null)
                {
                    var link = main.HyperlinkRelationships.FirstOrDefault(
                        r => r.Id == relationship);
                    if (link?.Uri is { } uri && uri.IsAbsoluteUri &&
                        RichDocument.IsAllowedLink(uri.OriginalString))
                    {
                        value.Link = uri.OriginalString;
                    }
                }
                block.Append(value);
            }
            // Blocks whose text is only whitespace are dropped, which also removes empty list
            // items and spacer paragraphs.
            if (block.Plain.Trim().Length > 0) blocks.Add(block);
        }
        return new RichDocument(blocks);
    }

    /// <summary>
    /// A toggle such as bold is on when present without a value attribute, off when its value is
    /// false, and off when absent.
    /// </summary>
    static bool On(OnOffType? value)
        => value is not null && (value.Val is null || value.Val.Value);

    /// <summary>
    /// Finds a style definition by exact id; returns null when the package has no styles part or
    /// the id is unknown.
    /// </summary>
    static Style? FindStyle(MainDocumentPart main, string id)
        => main.StyleDefinitionsPart?.Styles?.Elements<Style>().FirstOrDefault(
            s => (string?)s.StyleId == id);

    /// <summary>
    /// Resolves a heading level 1–6 in order: an outline level 0–5 on the style maps to 1–6;
    /// otherwise an id of Heading plus 1–6, ignoring case, gives that number; otherwise Title gives
    /// 1. For example outline level 2 gives h3, and id heading4 without an outline level gives h4.
    /// </summary>
    static int? StyleHeading(MainDocumentPart main, string id)
    {
        if (id.Length == 0) return null;
        var level = FindStyle(main, id)?.StyleParagraphProperties?.OutlineLevel?.Val?.Value;
        if (level is >= 0 and <= 5) return level + 1;
        return id.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(id["Heading".Length..], out int number) && number is >= 1 and <= 6
            ? number : id == "Title" ? 1 : null;
    }

    /// <summary>
    /// Reads numbering declared on the named style itself, returning null for an empty id.
    /// </summary>
    static NumberingProperties? StyleNumbering(MainDocumentPart main, string id)
        => id.Length == 0 ? null : FindStyle(main, id)?.StyleParagraphProperties?.NumberingProperties;

    /// <summary>
    /// Follows the numbering chain: the instance with this id names an abstract definition, whose
    /// level at the given depth carries the number format. Any missing link yields a null format,
    /// which counts as a bullet, so only an explicit non-bullet format produces an ordered list.
    /// </summary>
    static bool IsBullet(MainDocumentPart main, int number, int depth)
    {
        var numbering = main.NumberingDefinitionsPart?.Numbering;
        int? abstractNumber = numbering?.Elements<NumberingInstance>().FirstOrDefault(
            n => n.NumberID?.Value == number)?.AbstractNumId?.Val?.Value;
        var format = numbering?.Elements<AbstractNum>().FirstOrDefault(
            a => abstractNumber is not null ? a.AbstractNumberId?.Value == abstractNumber
                 : a.AbstractNumberId is null)
            ?.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == depth)?.NumberingFormat?.Val;
        return format is null || format.Value == NumberFormatValues.Bullet;
    }

    /// <summary>
    /// Left and start return null, leaving the block at its default; end is treated as right and
    /// both as justify.
    /// </summary>
    static string? Alignment(EnumValue<JustificationValues>? value) => value?.InnerText switch
    {
        "center" => "center", "right" or "end" => "right",
        "both" => "justify", _ => null,
    };

    /// <summary>
    /// Translates Word's named highlight colours to hex; none and unknown names return null so the
    /// caller falls back to shading.
    /// </summary>
    static string? HighlightColor(string name) => name switch
    {
        "yellow" => "#ffff00", "green" => "#00ff00", "cyan" => "#00ffff", "magenta" => "#ff00ff",
        "red" => "#ff0000", "blue" => "#0000ff", "lightGray" => "#c0c0c0", "darkGray" => "#808080",
        "darkYellow" => "#808000", "darkGreen" => "#008000", "darkCyan" => "#008080",
        "darkRed" => "#800000", "darkBlue" => "#000080", "darkMagenta" => "#800080", _ => null,
    };

    /// <summary>Renders rich output.</summary>
    public static byte[] Write(RichDocument document, ExportFormat format)
    {
        // Empty models are refused before either writer runs.
        if (document.IsEmpty)
        {
            throw DocumentFileException.Empty;
        }
        // Any format other than Word produces PDF.
        return format == ExportFormat.Docx ? WriteDocx(document) : WritePdf(document);
    }

    /// <summary>Word output uses paragraph styles, so headings appear in its navigation pane.</summary>
    static byte[] WriteDocx(RichDocument document)
    {
        // The stream outlives the package: the inner using block must end before ToArray, because
        // closing the package is what writes its parts into the stream.
        using var stream = new MemoryStream();
        using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = word.AddMainDocumentPart();
            var body = new Body();
            main.Document = new Document(body);
            var styles = main.AddNewPart<StyleDefinitionsPart>();
            // Document defaults: Segoe UI at 24 half-points (12 pt), 160 twips (8 pt) after each
            // paragraph and automatic line spacing of 288/240 = 1.2 lines, the same spacing the
            // PDF writer uses.
            styles.Styles = new Styles(new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI", ComplexScript = "Segoe UI" },
                    new FontSize { Val = "24" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "160", Line = "288",
                        LineRule = LineSpacingRuleValues.Auto }))));
            styles.Styles.Append(new DocumentFormat.OpenXml.Wordprocessing.Style(new StyleName { Val = "Normal" })
            { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });
            // Sizes are in half-points: 38 − 3 × level gives 35 (17.5 pt) for level 1 down to 20
            // (10 pt) for level 6, matching the PDF writer; outline level is level − 1, and
            // KeepNext keeps each heading with its following paragraph.
            for (int level = 1; level <= 6; level++)
            {
                styles.Styles.Append(new DocumentFormat.OpenXml.Wordprocessing.Style(
                    new StyleName { Val = "heading " + level },
                    new BasedOn { Val = "Normal" },
                    new StyleParagraphProperties(new KeepNext(), new OutlineLevel { Val = level - 1 }),
                    new StyleRunProperties(new Bold(), new FontSize { Val = (38 - level * 3).ToString() }))
                { Type = StyleValues.Paragraph, StyleId = "Heading" + level });
            }
            // Quote indents blockquotes by 480 twips (24 pt).
            styles.Styles.Append(new DocumentFormat.OpenXml.Wordprocessing.Style(
                new StyleName { Val = "Quote" },
                new BasedOn { Val = "Normal" },
                new StyleParagraphProperties(new Indentation { Left = "480" }))
            { Type = StyleValues.Paragraph, StyleId = "Quote" });
            var numbering = main.AddNewPart<NumberingDefinitionsPart>();
            // Abstract definition 1 is the bullet list and 2 the ordered list; numbering id 1 is
            // the single shared bullet instance, and ordered instances take ids from 2 upward as
            // they are created.
            numbering.Numbering = new Numbering(ListDefinition(1, false), ListDefinition(2, true));
            // startOrdered records whether an ordered instance is already open, so consecutive
            // ordered items share one numbering id.
            int bullets = 1, ordered = 2, currentOrdered = 0;
            bool startOrdered = false;
            numbering.Numbering.Append(
                new NumberingInstance(new AbstractNumId { Val = 1 })
                {
                    NumberID = bullets,
                });
            foreach (var block in document.Blocks)
            {
                var properties = new ParagraphProperties();
                // A two-character type starting with h is a heading whose digit picks the style,
                // so h3 maps to Heading3.
                if (block.Type.Length == 2 && block.Type[0] == 'h')
                {
                    properties.Append(new ParagraphStyleId { Val = "Heading" + block.Type[1] });
                }
                else if (block.Type == "blockquote")
                {
                    properties.Append(new ParagraphStyleId { Val = "Quote" });
                }
                if (block.Type == "li")
                {
                    if (block.List == "ol")
                    {
                        // A new instance is created only when no ordered run is open; only a
                        // non-list block closes the run, so a bullet item between ordered items
                        // does not. For example ol, ol, p, ol yields numbering ids 2, 2 and then
                        // 3.
                        if (!startOrdered)
                        {
                            // Each ordered list gets its own numbering instance that restarts at 1.
                            currentOrdered = ordered++;
                            numbering.Numbering.Append(new NumberingInstance(
                                new AbstractNumId { Val = 2 },
                                new LevelOverride(
                                    new StartOverrideNumberingValue { Val = 1 })
                                { LevelIndex = 0 })
                            {
                                NumberID = currentOrdered,
                            });
                        }
                        startOrdered = true;
                    }
                    // Depth selects the level within the definition; the id is the current ordered
                    // instance or the shared bullet instance 1.
                    properties.Append(new NumberingProperties(
                        new NumberingLevelReference { Val = block.Depth ?? 0 },
                        new NumberingId { Val = block.List == "ol" ? currentOrdered : bullets }));
                }
                else startOrdered = false;
                // Left and unknown alignments write no justification, leaving the Normal default.
                if (block.Align is "center" or "right" or "justify")
                {
                    properties.Append(new Justification
                    {
                        Val = block.Align == "center" ? JustificationValues.Center
                            : block.Align == "right" ? JustificationValues.Right : JustificationValues.Both,
                    });
                }
                var paragraph = new Paragraph(properties);
                foreach (var source in block.Runs)
                {
                    var runProperties = new RunProperties();
                    if (source.Bold == true) runProperties.Append(new Bold());
                    if (source.Italic == true) runProperties.Append(new Italic());
                    if (source.Strike == true) runProperties.Append(new Strike());
                    // Colours are held as #rrggbb; dropping the '#' and upper-casing gives Word's
                    // form, so #ff8800 becomes FF8800.
                    if (source.Color is not null)
                    {
                        runProperties.Append(new DocumentFormat.OpenXml.Wordprocessing.Color
                        {
                            Val = source.Color[1..].ToUpperInvariant(),
                        });
                    }
                    if (source.Underline == true) runProperties.Append(
                        new Underline { Val = UnderlineValues.Single });
                    // Highlights are written as clear shading with the colour as fill, which
                    // accepts any hex value, and the reader's shading branch imports them back.
                    if (source.Highlight is not null) runProperties.Append(new Shading
                    {
                        Val = ShadingPatternValues.Clear, Color = "auto",
                        Fill = source.Highlight[1..].ToUpperInvariant(),
                    });
                    var run = new Run(runProperties);
                    // Newlines inside a run become Break elements between the pieces and empty
                    // pieces add no Text, so "a\n\nb" gives a, break, break, b; Preserve keeps
                    // leading and trailing spaces.
                    string[] lines = source.Text.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0) run.Append(new Break());
                        if (lines[i].Length > 0)
                        {
                            run.Append(new Text(lines[i])
                            { Space = SpaceProcessingModeValues.Preserve });
                        }
                    }
                    // Each allowed link is added as its own external relationship, and the run is
                    // wrapped in a Hyperlink pointing at that relationship id.
                    if (source.Link is not null && RichDocument.IsAllowedLink(source.Link))
                    {
                        var relationship = main.AddHyperlinkRelationship(new Uri(source.Link), true);
                        paragraph.Append(new Hyperlink(run) { Id = relationship.Id });
                    }
                    else paragraph.Append(run);
                }
                body.Append(paragraph);
            }
            // A4 in twips (11906 × 16838) with 1134-twip margins, about 2 cm; the section
            // properties are appended after all paragraphs, as the body's last child.
            body.Append(new SectionProperties(
                new PageSize { Width = 11906U, Height = 16838U },
                new PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U }));
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Builds an abstract list definition with levels 0–5, each starting at 1, indented (level + 1)
    /// × 480 twips with a 360-twip hanging marker. Ordered levels show only their own counter, %1.
    /// for level 0 and %2. for level 1, so nested items read 1., 2. rather than 1.1.
    /// </summary>
    internal static DocumentFormat.OpenXml.Wordprocessing.AbstractNum ListDefinition(int id, bool ordered)
    {
        var levels = Enumerable.Range(0, 6).Select(i => new Level(
            new StartNumberingValue { Val = 1 },
            new NumberingFormat { Val = ordered ? NumberFormatValues.Decimal : NumberFormatValues.Bullet },
            new LevelText { Val = ordered ? "%" + (i + 1) + "." : "•" },
            new LevelJustification { Val = LevelJustificationValues.Left },
            new PreviousParagraphProperties(new Indentation
            {
                Left = ((i + 1) * 480).ToString(),
                Hanging = "360",
            })) { LevelIndex = i });
        var content = new List<DocumentFormat.OpenXml.OpenXmlElement> { new MultiLevelType
        { Val = MultiLevelValues.HybridMultilevel } };
        content.AddRange(levels);
        return new DocumentFormat.OpenXml.Wordprocessing.AbstractNum(content.ToArray())
        { AbstractNumberId = id };
    }

    /// <summary>Font files for regular, bold, italic and bold italic PDF text.</summary>
    public static string[] PdfFonts { get; set; } = SystemFonts();

    /// <summary>
    /// Uses the four Segoe UI files when all exist, otherwise the Arial set; the order regular,
    /// bold, italic, bold italic is the index FontFiles relies on.
    /// </summary>
    static string[] SystemFonts()
    {
        string[] documentSans = FontPaths("segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf");
        return documentSans.All(File.Exists)
            ? documentSans
            : FontPaths("arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf");
    }

    /// <summary>
    /// Resolves bare file names against the system Fonts folder.
    /// </summary>
    internal static string[] FontPaths(params string[] files)
        => files.Select(f => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts), f)).ToArray();

    /// <summary>
    /// Font resolver that ignores the requested family and encodes only the style: bold adds 1 and
    /// italic adds 2, so bold italic resolves to face solrito3 and GetFont reads PdfFonts[3].
    /// </summary>
    sealed class FontFiles : IFontResolver
    {
        public string DefaultFontName => "Solrito";

        public FontResolverInfo ResolveTypeface(string family, bool bold, bool italic)
            => new("solrito" + ((bold ? 1 : 0) + (italic ? 2 : 0)));

        /// <summary>
        /// The face name's last digit indexes PdfFonts, read at the time of the call, so paths
        /// assigned to PdfFonts before rendering are used.
        /// </summary>
        public byte[] GetFont(string face)
            => File.ReadAllBytes(PdfFonts[face[^1] - '0']);
    }

    static byte[] WritePdf(RichDocument source)
    {
        // The resolver is process-wide. FontFiles takes the place of PdfSharpCore's own default, and
        // one registered earlier elsewhere is kept instead of FontFiles.
        if (GlobalFontSettings.FontResolver is null or PdfSharpCore.Utils.FontResolver)
            GlobalFontSettings.FontResolver = new FontFiles();
        var document = new MigraDocCore.DocumentObjectModel.Document();
        // Normal carries the defaults every paragraph inherits: 11 pt text, 8 pt after each
        // paragraph and 1.2 line spacing.
        var normal = document.Styles["Normal"];
        normal.Font.Name = "Solrito";
        normal.Font.Size = 11;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(8);
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
        normal.ParagraphFormat.LineSpacing = 1.2;
        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = section.PageSetup.BottomMargin =
            section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromPoint(64);
        // One counter per list depth 0–5 for numbering ordered items.
        var counters = new int[6];
        foreach (var block in source.Blocks)
        {
            var paragraph = section.AddParagraph();
            paragraph.Format.Alignment = block.Align switch
            {
                "center" => ParagraphAlignment.Center,
                "right" => ParagraphAlignment.Right,
                "justify" => ParagraphAlignment.Justify,
                _ => ParagraphAlignment.Left,
            };
            if (block.Type.Length == 2 && block.Type[0] == 'h')
            {
                paragraph.Format.Font.Bold = true;
                // h1 is 19 − 1.5 = 17.5 pt and h6 is 10 pt, the same as the Word heading styles;
                // KeepWithNext holds a heading with the next paragraph.
                paragraph.Format.Font.Size = 19 - (block.Type[1] - '0') * 1.5;
                paragraph.Format.KeepWithNext = true;
            }
            if (block.Type == "blockquote")
            {
                paragraph.Format.LeftIndent = Unit.FromPoint(18);
            }
            if (block.Type == "li")
            {
                // Entering a depth resets all deeper counters and any non-list block clears them
                // all, so items at depths 0, 1, 1, 0 number 1., 1., 2., 2.; only numbered items
                // advance their depth's counter, so bullets before a numbered list leave it at 1.,
                // as in the Word export.
                int depth = Math.Clamp(block.Depth ?? 0, 0, 5);
                for (int i = depth + 1; i < 6; i++)
                {
                    counters[i] = 0;
                }
                if (block.List == "ol") counters[depth]++;
                // Hanging indent: text starts at (depth + 1) × 20 pt, the marker 16 pt earlier,
                // and the tab stop at the indent carries text past the marker; at depth 0 the
                // marker sits at 4 pt and text at 20 pt.
                paragraph.Format.LeftIndent = Unit.FromPoint((depth + 1) * 20);
                paragraph.Format.FirstLineIndent = Unit.FromPoint(-16);
                paragraph.Format.TabStops.AddTabStop(Unit.FromPoint((depth + 1) * 20));
                paragraph.AddText(block.List == "ol" ? counters[depth] + "." : "•");
                paragraph.AddTab();
            }
            else Array.Clear(counters);
            foreach (var run in block.Runs)
            {
                // As in the Word writer, newlines become line breaks and empty pieces add no text.
                string[] lines = run.Text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0) paragraph.AddLineBreak();
                    if (lines[i].Length == 0) continue;
                    // Allowed links wrap each line piece in its own web hyperlink, and formatting
                    // is applied to the text inside it.
                    var text = run.Link is not null && RichDocument.IsAllowedLink(run.Link)
                        ? paragraph.AddHyperlink(run.Link, HyperlinkType.Web).AddFormattedText(lines[i])
                        : paragraph.AddFormattedText(lines[i]);
                    if (run.Bold == true) text.Bold = true;
                    if (run.Italic == true) text.Italic = true;
                    if (run.Underline == true) text.Underline = MigraDocCore.DocumentObjectModel.Underline.Single;
                    // MigraDoc parses 0xAARRGGBB, so the ff prefix makes the #rrggbb colour fully
                    // opaque.
                    if (run.Color is not null) text.Color = Color.Parse("0xff" + run.Color[1..]);
                }
            }
        }
        // Unicode encoding, so text beyond Latin-1 such as Cyrillic keeps its letters.
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        // Rendering lays out the MigraDoc model into a PdfSharp document before saving; false
        // leaves the stream open so ToArray can read it.
        renderer.RenderDocument();
        var stream = new MemoryStream();
        renderer.PdfDocument.Save(stream, false);
        return stream.ToArray();
    }
}
