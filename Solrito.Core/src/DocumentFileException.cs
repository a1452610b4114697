/*
 * Gives each kind of refused document a ready-made message, so callers throw one of the named
 * instances and show its Message unchanged.
 */
using System;

namespace Solrito.Core
{
    /// <summary>
    /// A local document, refused. Carries a message fit to show as-is: the caller
    /// just prints it, without tailoring it to what the user was doing.
    /// </summary>
    public sealed class DocumentFileException : Exception
    {
        public DocumentFileException(string message) : base(message) { }

        /// <summary>
        /// Each property builds a new exception on every access, so each throw gets its own stack
        /// trace instead of sharing one instance.
        /// </summary>
        public static DocumentFileException Unsupported => new("Use a TXT, Markdown, RTF, DOCX, HTML or PDF file, or a PNG or JPEG image.");
        public static DocumentFileException Unreadable => new("This file could not be read.");
        public static DocumentFileException Empty => new("No text was found in this file.");
        public static DocumentFileException Scanned => new("This PDF has no text layer. Capture the page area to recognize its text.");
        public static DocumentFileException TooLarge => new("This file is too large. Use a file up to 20 MB.");
        public static DocumentFileException TooLong => new("This file is too long. Solrito accepts up to 24,000 characters per document.");
    }
}
