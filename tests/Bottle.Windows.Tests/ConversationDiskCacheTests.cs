using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Tests;

public sealed class ConversationDiskCacheTests
{
    private const string Account = "acct_0123456789abcdef";
    private static readonly string Authority = new('a', 64);
    private static readonly ConversationCacheOwner Owner =
        new("https://127.0.0.1:5080", "user_0123456789abcdef", "org_0123456789abcdef", "7");

    /// <summary>Stands in for the app's DPAPI protector: a reversible XOR of every byte.</summary>
    private sealed class XorProtector : ICacheBlobProtector
    {
        private static byte[] Flip(ReadOnlyMemory<byte> value) => value.ToArray().Select(x => (byte)(x ^ 0x5A)).ToArray();
        public ValueTask<byte[]> ProtectAsync(ReadOnlyMemory<byte> plaintext, CancellationToken cancellationToken) => ValueTask.FromResult(Flip(plaintext));
        public ValueTask<byte[]> UnprotectAsync(ReadOnlyMemory<byte> ciphertext, CancellationToken cancellationToken) => ValueTask.FromResult(Flip(ciphertext));
    }

    /// <summary>
    /// The disk cache and its runtime wired as the app wires them; the network delegates are not
    /// reached here.
    /// </summary>
    private static (ConversationDiskCache Disk, ConversationCacheRuntime Runtime) Open(string folder)
    {
        var disk = new ConversationDiskCache(folder, new XorProtector(), () => (1L << 40, 1L << 39));
        return (disk, new ConversationCacheRuntime(disk, Owner,
            () => true, () => true, () => Authority, () => ("scope_0123456789abcdef", "v1"),
            (_, _, _) => throw new NotSupportedException(), (_, _, _, _, _) => throw new NotSupportedException(),
            (_, _, _) => throw new NotSupportedException(), () => true,
            (_, _) => throw new NotSupportedException(), (_, _) => throw new NotSupportedException()));
    }

    [Fact]
    public async Task APageOfConversationsIsSavedAndReadBackFromTheFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bottle-cache-" + Guid.NewGuid().ToString("N"));
        var ct = CancellationToken.None;
        var item = new LockedActivityItem("comm_0123456789abcdef", "cc_0123456789abcdef", "thread_0123456789abcdef", Account,
            "sms", "inbound", DateTimeOffset.Parse("2025-03-01T10:00:00Z"), "See you at noon", "Avery Stone", "+15551234567", "3", "");
        var conversation = new LockedActivityConversation("acp_0123456789abcdef", "cc_0123456789abcdef", "5", "active",
            item.OccurredAt, 1, "unread", 0, "Avery Stone", item, ScopeAccountId: Account);
        try
        {
            var (disk, runtime) = Open(folder);
            await using (runtime)
            {
                var lease = await runtime.EnsureAsync(ct);
                Assert.True(await disk.SaveCatalogWindowAsync(lease,
                    new CurrentConversationCatalog(Account, [conversation], "12", null, null, Authority), ct));
                await disk.SaveCurrentPageAsync(lease, conversation, new LockedCacheMessagePage(
                    new LockedActivityPage<LockedActivityItem>([item], "12", null, "older_0123456789abcdef", null), []),
                    null, "latest", ct);
            }
            Assert.True(File.Exists(Path.Combine(folder, "messages.sqlite")));

            // A new cache over the same folder reads both pages back from the SQLite file.
            (disk, runtime) = Open(folder);
            await using (runtime)
            {
                var catalog = await disk.LoadCatalogWindowAsync(await runtime.EnsureAsync(ct), Account, ct);
                Assert.Equal([conversation], catalog!.Items);
                var restored = await runtime.RestoreAsync(conversation.ContactConversationId, ct, Account);
                Assert.Equal([item], restored!.Page.Items);
                Assert.Equal("12", restored.Page.SnapshotRevision);
                Assert.Equal(conversation, restored.Window.CurrentConversation);
            }
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task AConversationPageIsRestoredOnceTheSharedSyncHasOpened()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bottle-cache-" + Guid.NewGuid().ToString("N"));
        var ct = CancellationToken.None;
        var item = new LockedActivityItem("comm_0123456789abcdef", "cc_0123456789abcdef", "thread_0123456789abcdef", Account,
            "sms", "inbound", DateTimeOffset.Parse("2025-03-01T10:00:00Z"), "See you at noon", "Avery Stone", "+15551234567", "3", "");
        var conversation = new LockedActivityConversation("acp_0123456789abcdef", "cc_0123456789abcdef", "5", "active",
            item.OccurredAt, 1, "unread", 0, "Avery Stone", item, ScopeAccountId: Account);
        try
        {
            var (disk, runtime) = Open(folder);
            await using (runtime)
            {
                // The shared sync opening first adds the read-proof tables that current reads filter on.
                var lease = await runtime.EnsureAsync(ct);
                await disk.OpenSharedSyncAsync(lease, "session_0123456789abcdef", ct);
                await disk.SaveCurrentPageAsync(lease, conversation, new LockedCacheMessagePage(
                    new LockedActivityPage<LockedActivityItem>([item], "12", null, "older_0123456789abcdef", null), []),
                    null, "latest", ct);
                var restored = await runtime.RestoreAsync(conversation.ContactConversationId, ct, Account);
                Assert.Equal([item], restored!.Page.Items);
            }
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
