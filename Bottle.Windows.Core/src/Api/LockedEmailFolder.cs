/*
 * An immutable record holding a folder key with three thread or draft counts, each of which may be
 * null.
 */
#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bottle.Windows.Core.Api;

public sealed record LockedEmailFolder(
    string FolderKey,
    int? ThreadCount,
    int? UnreadThreadCount,
    int? DraftCount);
