/*
 * Renders a parsed HL7 document into a RichTextBox as colored text. Each segment becomes one
 * paragraph, with its three-character segment name in bold and colored by the worst issue recorded
 * for that segment. The rest of the segment is split into runs for separators, escape sequences
 * and plain text. Apply replaces the editor's whole document on every call and keeps no state
 * between calls. The separator and escape characters are read from the document itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using HL7MllpTool.Models;

namespace HL7MllpTool.Services;

public sealed class Hl7SyntaxHighlighter
{
    public void Apply(RichTextBox editor, Hl7Document? document)
    {
        if (editor is null)
        {
            return;
        }

        var fd = new FlowDocument { PagePadding = new Thickness(0), FontFamily = new FontFamily("Consolas"), FontSize = 13 };

        // A null or segment-free document still gets one empty paragraph, so the editor is left
        // blank and editable instead of keeping its previous content.
        if (document is null || document.Segments.Count == 0)
        {
            fd.Blocks.Add(new Paragraph());
            editor.Document = fd;
            return;
        }

        foreach (var segment in document.Segments)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            var severity = GetSegmentSeverity(document, segment.Index);
            var raw = segment.RawText ?? string.Empty;
            // Text shorter than three characters cannot hold a segment name, so it is shown
            // entirely in bold Firebrick, whatever its issues.
            if (raw.Length >= 3)
            {
                paragraph.Inlines.Add(new Run(raw[..3]) { FontWeight = FontWeights.Bold, Foreground = severity == Hl7IssueSeverity.Error ? Brushes.Firebrick : severity == Hl7IssueSeverity.Warning ? Brushes.DarkOrange : Brushes.DarkBlue });
                AppendHighlighted(paragraph, raw[3..], document);
            }
            else
            {
                paragraph.Inlines.Add(new Run(raw) { Foreground = Brushes.Firebrick, FontWeight = FontWeights.Bold });
            }

            fd.Blocks.Add(paragraph);
        }

        editor.Document = fd;
    }

    /// <summary>
    /// Error outranks Warning: a segment with both kinds of issue returns Error. With no matching
    /// issue it returns null, which Apply renders in DarkBlue.
    /// </summary>
    private static Hl7IssueSeverity? GetSegmentSeverity(Hl7Document document, int segmentIndex)
    {
        if (document.Issues.Any(i => i.SegmentIndex == segmentIndex && i.Severity == Hl7IssueSeverity.Error))
        {
            return Hl7IssueSeverity.Error;
        }

        return document.Issues.Any(i => i.SegmentIndex == segmentIndex && i.Severity == Hl7IssueSeverity.Warning) ? Hl7IssueSeverity.Warning : null;
    }

    /// <summary>
    /// Example with field '|', component '^' and escape '\': the text |A^B\F\C becomes the runs "|"
    /// gray, "A" black, "^" orange, "B" black, "\F\" green and "C" black. buffer marks where the
    /// pending plain text starts.
    /// </summary>
    private static void AppendHighlighted(Paragraph paragraph, string text, Hl7Document document)
    {
        var buffer = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var color = GetSeparatorBrush(c, document);
            // The escape check runs before the separator check, so a closed escape sequence is
            // emitted whole even if it contains separators. Without a closing escape character the
            // loop falls through, and the character is handled like any other.
            if (c == document.EscapeCharacter)
            {
                FlushNormal(paragraph, text, buffer, i - buffer);
                buffer = i;
                var end = text.IndexOf(document.EscapeCharacter, i + 1);
                if (end >= 0)
                {
                    paragraph.Inlines.Add(new Run(text.Substring(i, end - i + 1)) { Foreground = Brushes.DarkGreen });
                    i = end;
                    buffer = i + 1;
                    continue;
                }
            }

            if (color is not null)
            {
                FlushNormal(paragraph, text, buffer, i - buffer);
                paragraph.Inlines.Add(new Run(c.ToString()) { Foreground = color, FontWeight = FontWeights.SemiBold });
                buffer = i + 1;
                continue;
            }
        }

        FlushNormal(paragraph, text, buffer, text.Length - buffer);
    }

    private static Brush? GetSeparatorBrush(char c, Hl7Document document)
    {
        if (c == document.FieldSeparator)
        {
            return Brushes.DimGray;
        }

        if (c == document.ComponentSeparator)
        {
            return Brushes.DarkOrange;
        }

        if (c == document.RepetitionSeparator)
        {
            return Brushes.Purple;
        }

        return c == document.SubcomponentSeparator ? Brushes.SaddleBrown : null;
    }

    private static void FlushNormal(Paragraph paragraph, string text, int start, int length)
    {
        // Skipping empty ranges avoids zero-length runs between adjacent separators or at either
        // end of the text.
        if (length <= 0)
        {
            return;
        }

        paragraph.Inlines.Add(new Run(text.Substring(start, length)) { Foreground = Brushes.Black });
    }
}
