/*
 * Models an HTTP byte-range request value and a downloaded body that keeps its HTTP response alive
 * until disposed. The range record formats itself as "bytes=start-end". The content holder pairs
 * the response stream with its length and header strings, and disposing it closes the stream
 * first, then the response.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Bottle.Windows.Core.Api;

public sealed record LockedAttachmentByteRange(long? Start, long? End)
{
    public override string ToString()
    {
        // A null bound becomes an empty side, so Start 0 with End null gives "bytes=0-" and both
        // null give "bytes=-".
        return "bytes=" + Start?.ToString(CultureInfo.InvariantCulture) + "-" + End?.ToString(CultureInfo.InvariantCulture);
    }
}

public sealed class LockedAttachmentContent : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Held only so that disposal also releases the response that produced Content.
    /// </summary>
    private readonly HttpResponseMessage _owner;

    internal LockedAttachmentContent(
        HttpResponseMessage owner,
        Stream content,
        long length,
        string? mediaType,
        string? disposition,
        string? contentRange)
    {
        _owner = owner;
        Content = content;
        Length = length;
        MediaType = mediaType;
        ContentDisposition = disposition;
        ContentRange = contentRange;
    }

    public Stream Content { get; }

    public long Length { get; }

    public string? MediaType { get; }

    public string? ContentDisposition { get; }

    public string? ContentRange { get; }

    public void Dispose()
    {
        Content.Dispose();
        _owner.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await Content.DisposeAsync();
        // HttpResponseMessage offers only synchronous Dispose, so it runs after the stream's
        // asynchronous disposal completes.
        _owner.Dispose();
    }
}
