/*
 * Maps a file name's extension to a MIME content type, such as "a.pdf" to "application/pdf", and
 * falls back to "application/octet-stream" when the extension is unknown.
 */
using Microsoft.AspNetCore.StaticFiles;

namespace Lordetro.Em2s.Application.Reporting.User;

internal static class FileExtensions
{
    public static string GetContentType(this string path)
    {
        var provider = new FileExtensionContentTypeProvider();

        if (!provider.TryGetContentType(path, out string? contentType))
        {
            contentType = "application/octet-stream";
        }

        return contentType;
    }
}
