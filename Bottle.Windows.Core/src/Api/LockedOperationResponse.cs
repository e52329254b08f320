/*
 * Wraps the HTTP response of a locked operation: its kind, schema, payload bytes or optional
 * stream, and selected Bottle headers. The ETag, ticket and receiver headers are read once in the
 * constructor, while ReadStateETag, BackendVersion and the content metadata are read from the held
 * response on each access. Disposing releases the stream before the response message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Bottle.Windows.Core.Api;

public sealed class LockedOperationResponse : IAsyncDisposable, IDisposable
{
    private readonly HttpResponseMessage _owner;

    internal LockedOperationResponse(HttpResponseMessage owner, LockedResponseKind kind, string schema, byte[] bytes, Stream? stream)
    {
        _owner = owner;
        Kind = kind;
        Schema = schema;
        Bytes = bytes;
        Stream = stream;
        ETag = owner.Headers.ETag?.ToString();
        // A repeated header here makes the constructor throw through SingleOrDefault.
        RealtimeTicket = Header(owner, "Bottle-Realtime-Ticket");
        ReceiverActivation = Header(owner, "Bottle-Receiver-Activation");
        ReceiverRefresh = Header(owner, "Bottle-Receiver-Refresh");
    }

    public LockedResponseKind Kind { get; }
    public string Schema { get; }
    public byte[] Bytes { get; }
    public Stream? Stream { get; }
    public string? ETag { get; }
    /// <summary>
    /// Read on every access, so a repeated header throws here rather than at construction.
    /// </summary>
    public string? ReadStateETag => Header(_owner, "Bottle-Read-State-ETag");
    public string? RealtimeTicket { get; }
    public string? ReceiverActivation { get; }
    public string? ReceiverRefresh { get; }

    /// <summary>Server version from the single response header, limited to 1-64 ASCII
    /// letters, digits, '-', '.' or '_'; null when absent, repeated or malformed.</summary>
    public string? BackendVersion
    {
        get
        {
            if (!_owner.Headers.TryGetValues("Bottle-Backend-Version", out var values))
            {
                return null;
            }

            // Two values are enough to tell one header from several; e.g. two headers give Length
            // 2 and null.
            var raw = values.Take(2).ToArray();
            return raw.Length == 1 &&
                raw[0].Length is >= 1 and <= 64 &&
                raw[0].All(value => char.IsAsciiLetterOrDigit(value) || value is '-' or '.' or '_')
                    ? raw[0]
                    : null;
        }
    }
    public long? ContentLength => _owner.Content.Headers.ContentLength;
    public string? ContentType => _owner.Content.Headers.ContentType?.MediaType;

    public void Dispose()
    {
        // The stream is released before the response that owns it.
        Stream?.Dispose();
        _owner.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (Stream != null)
        {
            await Stream.DisposeAsync();
        }

        _owner.Dispose();
    }

    private static string? Header(HttpResponseMessage response, string name)
    {
        // Absent gives null; more than one value throws InvalidOperationException.
        return response.Headers.TryGetValues(name, out var values)
            ? values.SingleOrDefault()
            : null;
    }
}
