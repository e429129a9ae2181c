/*
 * Open XML SDK helpers that let tests build templates and check generated documents in memory.
 * Paragraphs joins each paragraph's run texts, so a tag written across several runs reads back as
 * one string.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Reporting.Tests;

// Builds a docx whose paragraphs hold the given runs, and reads a docx's paragraphs back as text.
public static class Docx
{
    public static byte[] Create(params string[][] paragraphs)
    {
        using var stream = new MemoryStream();
        // The document is disposed before ToArray so that its parts are written into the stream
        // first.
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(runs =>
                new Paragraph(runs.Select(run => new Run(new Text(run) { Space = SpaceProcessingModeValues.Preserve }))))));
        }

        return stream.ToArray();
    }

    public static string[] Paragraphs(byte[] docx)
    {
        using var document = WordprocessingDocument.Open(new MemoryStream(docx), false);
        return document.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToArray();
    }
}
