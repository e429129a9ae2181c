using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lordetro.Em2s.Application.Reporting;

// Fills every <<[Source.Member]>> tag of a docx with that member of the named data source, also where Word
// split the tag across runs; a tag naming no known source or member stays as it is.
internal static partial class DocxTemplateFiller
{
    [GeneratedRegex(@"<<\[(\w+)\.(\w+)\]>>")]
    private static partial Regex Tag();

    public static byte[] Fill(byte[] template, IReadOnlyDictionary<string, object> sources)
    {
        using var stream = new MemoryStream();
        stream.Write(template);
        using (var document = WordprocessingDocument.Open(stream, true))
        {
            foreach (var paragraph in document.MainDocumentPart!.Document!.Descendants<Paragraph>())
            {
                var texts = paragraph.Descendants<Text>().ToList();
                foreach (var match in Tag().Matches(string.Concat(texts.Select(t => t.Text))).Reverse())
                {
                    if (sources.TryGetValue(match.Groups[1].Value, out var source) && source.GetType().GetProperty(match.Groups[2].Value) is { } member)
                    {
                        Replace(texts, match.Index, match.Length, Format(member.GetValue(source)));
                    }
                }
            }
        }

        return stream.ToArray();
    }

    private static void Replace(List<Text> texts, int index, int length, string value)
    {
        var offset = 0;
        foreach (var text in texts)
        {
            var textLength = text.Text.Length;
            var start = Math.Max(index - offset, 0);
            var end = Math.Min(index + length - offset, textLength);
            if (start < end)
            {
                // The run that holds the tag's start takes the value; the others lose their part of the tag.
                text.Text = text.Text[..start] + (offset <= index ? value : "") + text.Text[end..];
                text.Space = SpaceProcessingModeValues.Preserve;
            }

            offset += textLength;
        }
    }

    private static string Format(object? value) => value switch
    {
        null => "",
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };
}
