/*
 * Tests that the conversation disk cache, opened through its runtime as the app wires them, saves
 * a catalog window and a conversation's message page into a messages.sqlite file in a temporary
 * folder, and that a later instance over the same folder restores them. Every disk call takes the
 * lease that the runtime's EnsureAsync hands out. The last test shows how long a lease stays
 * current: a reopen, a save and a read leave it current, while retiring a message or changing the
 * owner's authorization revision makes earlier leases stale. Each test gets its own folder, which
 * is deleted afterwards.
 */
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.Tests;

public sealed class ConversationDiskCacheTests
{
    private const string Account = "acct_0123456789abcdef";
    /// <summary>
    /// Sixty-four 'a' characters; the runtime's authority delegate returns this value and the saved
    /// catalog carries the same one.
    /// </summary>
    private static readonly string Authority = new('a', 64);
    /// <summary>
    /// The cache owner; the lease test derives a second owner from it with AuthorizationRevision
    /// "8" instead of "7" to stand for an owner change.
    /// </summary>
    private static readonly ConversationCacheOwner Owner =
        new("https://127.0.0.1:5080", "user_0123456789abcdef", "org_0123456789abcdef", "7");

    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// One inbound SMS item used by the conversation, the page and the expected results, so
    /// whatever is restored must compare equal to these values.
    /// </summary>
    private static readonly LockedActivityItem Item = new("comm_0123456789abcdef", "cc_0123456789abcdef", "thread_0123456789abcdef", Account,
        "sms", "inbound", DateTimeOffset.Parse("2025-03-01T10:00:00Z"), "See you at noon", "Avery Stone", "+15551234567", "3", "");
    private static readonly LockedActivityConversation Conversation = new("acp_0123456789abcdef", "cc_0123456789abcdef", "5", "active",
        Item.OccurredAt, 1, "unread", 0, "Avery Stone", Item, ScopeAccountId: Account);
    /// <summary>
    /// A page holding the single item with snapshot revision "12" and an older cursor; restores are
    /// checked against that revision.
    /// </summary>
    private static readonly LockedCacheMessagePage Page = new(
        new LockedActivityPage<LockedActivityItem>([Item], "12", null, "older_0123456789abcdef", null), []);

    /// <summary>
    /// The disk cache and its runtime wired as the app wires them; the network delegates are not
    /// reached here.
    /// </summary>
    private static (ConversationDiskCache Disk, ConversationCacheRuntime Runtime) Open(string folder)
    {
        // The protector is StandIn.XorProtector, and the size delegate returns the pair (1L << 40,
        // 1L << 39), that is 1,099,511,627,776 and 549,755,813,888.
        var disk = new ConversationDiskCache(folder, new StandIn.XorProtector(), () => (1L << 40, 1L << 39));
        // The gate delegates return true and the authority and scope delegates return fixed
        // values; every network delegate throws NotSupportedException, so any attempt to reach the
        // network fails the test.
        return (disk, new ConversationCacheRuntime(disk, Owner,
            () => true, () => true, () => Authority, () => ("scope_0123456789abcdef", "v1"),
            (_, _, _) => throw new NotSupportedException(), (_, _, _, _, _) => throw new NotSupportedException(),
            (_, _, _) => throw new NotSupportedException(), () => true,
            (_, _) => throw new NotSupportedException(), (_, _) => throw new NotSupportedException()));
    }

    /// <summary>Runs a test with a fresh cache folder, deleted afterwards.</summary>
    private static async Task InFolderAsync(Func<string, Task> test)
    {
        // A new GUID per run gives each test its own database, so tests running side by side never
        // share a file.
        var folder = Path.Combine(Path.GetTempPath(), "bottle-cache-" + Guid.NewGuid().ToString("N"));
        // The finally block deletes the folder recursively even when the test throws; the Exists
        // check covers a test that never created it.
        try { await test(folder); }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public Task APageOfConversationsIsSavedAndReadBackFromTheFile() => InFolderAsync(async folder =>
    {
        // The first instance writes; the runtime is disposed at the end of the using block, before
        // a second instance opens the same folder.
        var (disk, runtime) = Open(folder);
        await using (runtime)
        {
            // The lease taken here is passed to each save below.
            var lease = await runtime.EnsureAsync(None);
            // SaveCatalogWindowAsync reports success as a bool, which the test requires to be
            // true.
            Assert.True(await disk.SaveCatalogWindowAsync(lease,
                new CurrentConversationCatalog(Account, [Conversation], "12", null, null, Authority), None));
            await disk.SaveCurrentPageAsync(lease, Conversation, Page, null, "latest", None);
        }
        // The SQLite file must exist once the first runtime has been disposed.
        Assert.True(File.Exists(Path.Combine(folder, "messages.sqlite")));

        // A new cache over the same folder reads both pages back from the SQLite file.
        (disk, runtime) = Open(folder);
        await using (runtime)
        {
            // The second instance takes a fresh lease and loads the catalog for the same account.
            var catalog = await disk.LoadCatalogWindowAsync(await runtime.EnsureAsync(None), Account, None);
            Assert.Equal([Conversation], catalog!.Items);
            // Restoring by contact conversation id and account returns both the message page and
            // the catalog window that holds the conversation.
            var restored = await runtime.RestoreAsync(Conversation.ContactConversationId, None, Account);
            Assert.Equal([Item], restored!.Page.Items);
            Assert.Equal("12", restored.Page.SnapshotRevision);
            Assert.Equal(Conversation, restored.Window.CurrentConversation);
        }
    });

    [Fact]
    public Task AConversationPageIsRestoredOnceTheSharedSyncHasOpened() => InFolderAsync(async folder =>
    {
        // Same save-then-restore as above, but within a single instance and with the shared sync
        // opened first.
        var (disk, runtime) = Open(folder);
        await using (runtime)
        {
            // The shared sync opening first adds the read-proof tables that current reads filter on.
            var lease = await runtime.EnsureAsync(None);
            // The shared sync is opened before the save so that the restore below runs with its
            // tables present.
            await disk.OpenSharedSyncAsync(lease, "session_0123456789abcdef", None);
            await disk.SaveCurrentPageAsync(lease, Conversation, Page, null, "latest", None);
            var restored = await runtime.RestoreAsync(Conversation.ContactConversationId, None, Account);
            Assert.Equal([Item], restored!.Page.Items);
        }
    });

    [Fact]
    public Task ALeaseStaysCurrentAcrossAReopenAndASaveUntilTheOwnerChangesOrAWithdrawal() => InFolderAsync(async folder =>
    {
        var (disk, runtime) = Open(folder);
        await using (runtime)
        {
            // The window opens a lease, then its persist call opens another under a check of the
            // window's lease, saves the catalog and a page and reads the catalog back.
            var first = await runtime.EnsureAsync(None);
            // The second lease is opened with a check delegate that asks whether the first lease
            // is still current.
            var second = await disk.OpenCurrentAsync(Owner, Authority, () => true, None, () => disk.IsCurrentEpoch(first));
            await disk.SaveCurrentCatalogAsync(second, new CurrentConversationCatalog(Account, [Conversation], "12", null, null, Authority), None);
            await disk.SaveCurrentPageAsync(second, Conversation, Page, null, "latest", None);
            await disk.ReadCurrentCatalogAsync(second, Account, None);
            // A reopen under a check, a catalog save, a page save and a catalog read have all
            // happened, and the first lease is still current.
            Assert.True(disk.IsCurrentEpoch(first));

            // A withdrawal, then an owner change, make earlier leases stale.
            await disk.RetireCurrentMessageAsync(second, Item.CommunicationId, None);
            // Retiring one message, even under the second lease, is enough to make the first lease
            // stale.
            Assert.False(disk.IsCurrentEpoch(first));
            // A fresh lease is taken after the withdrawal so that the owner change below can be
            // tested on its own.
            var third = await runtime.EnsureAsync(None);
            await disk.OpenCurrentAsync(Owner with { AuthorizationRevision = "8" }, Authority, () => true, None);
            // Reopening with authorization revision "8" makes the lease taken under revision "7"
            // stale.
            Assert.False(disk.IsCurrentEpoch(third));
        }
    });
}
