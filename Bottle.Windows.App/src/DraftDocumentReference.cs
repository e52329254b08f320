using Windows.Storage;

namespace Bottle.Windows.App;

/// <summary>Content-free reference to one exact user-selected document.</summary>
public sealed record DraftDocumentReference(
    string Token,
    string FileName,
    string DeclaredContentType,
    long SizeBytes,
    string Sha256);
