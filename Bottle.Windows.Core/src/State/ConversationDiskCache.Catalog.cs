/*
 * Stores and reads a per-account catalog window of at most 20 conversations, records withdrawals,
 * and saves prefetched message pages, all as rows in the records table keyed by the lease's
 * namespace. Saves check scope first, then write inside one transaction that commits only after
 * the lease is checked again and cancellation is tested. Loads check the witness before and after
 * unsealing, then filter entries through CatalogRefused. A withdrawal also prunes the stored
 * catalog, deletes the conversation's window row and, after commit, increments _currentEpoch.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Bottle.Windows.Core.Api;
using Microsoft.Data.Sqlite;

namespace Bottle.Windows.Core.State;

public sealed partial class ConversationDiskCache : IAsyncDisposable
{
    public async Task<bool> SaveCatalogWindowAsync(ConversationCacheLease lease,CurrentConversationCatalog page,CancellationToken ct)
    {
        Require(lease);RequireCurrentLease(lease);
        // Any of these throws: a different authority, more than 20 items, an item or the selection
        // from another account, or a repeated projection id under ordinal comparison. Two items
        // with id "a" give a distinct count of 1 against 2.
        if(page.Authority!=lease.CurrentAuthority||page.Items.Count>20||page.Items.Any(x=>x.ScopeAccountId!=page.AccountId)||(page.Selected!=null&&page.Selected.ScopeAccountId!=page.AccountId)||page.Items.Select(x=>x.ActivityConversationProjectionId).Distinct(StringComparer.Ordinal).Count()!=page.Items.Count) throw new ConversationCacheScopeException();
        // The size passed to Admit is four times the JSON length plus 65536, so a 1,000-byte
        // payload admits 69,536.
        Admit(JsonSerializer.SerializeToUtf8Bytes(page,Json).Length*4L+65536);
        // The refusal check gets the open transaction, so the check and the write below run in the
        // same transaction.
        using var tx=_db.BeginTransaction();if(page.Items.Any(x=>CatalogRefused(lease,x,tx))||(page.Selected!=null&&CatalogRefused(lease,page.Selected,tx))) throw new ConversationCacheScopeException();
        // If Require or the cancellation check throws here, tx is disposed without Commit and the
        // write and witness are rolled back.
        await Write("catalog_window",CatalogKey(page.AccountId),page,lease,tx,ct,"0","0");StampCurrentWitness(lease,"catalog_window",CatalogKey(page.AccountId),tx);Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();return true;
    }
    public async Task<CurrentConversationCatalog?> LoadCatalogWindowAsync(ConversationCacheLease lease,string account,CancellationToken ct)
    {
        Require(lease);RequireCurrentLease(lease);var key=CatalogKey(account);
        // No row or no witness returns null before any unsealing happens.
        var row=Rows("SELECT payload FROM records WHERE ns=$0 AND kind='catalog_window' AND id=$1",null,lease.Owner.Namespace,key).FirstOrDefault();if(row==null||!HasCurrentWitness(lease,"catalog_window",key))return null;
        var page=await Unseal<CurrentConversationCatalog>((byte[])row[0],lease.Owner.Namespace+":catalog_window:"+key,ct);Require(lease);
        // The witness is checked again after the await, and the decoded page must match the
        // current authority and the requested account.
        if(!HasCurrentWitness(lease,"catalog_window",key)||page.Authority!=lease.CurrentAuthority||page.AccountId!=account||page.Items.Count>20)return null;
        // Refused items are dropped, and a refused selection becomes null instead of failing the
        // load.
        return page with {Items=page.Items.Where(x=>!CatalogRefused(lease,x,null)).ToArray(),Selected=page.Selected!=null&&!CatalogRefused(lease,page.Selected,null)?page.Selected:null};
    }
    public async Task<bool> SaveConfirmedWithdrawalAsync(ConversationCacheLease lease,LockedActivityConversation conversation,CancellationToken ct)
    {
        // The withdrawal marker is written only when none exists or Decimal ranks the incoming
        // revision above the stored one; an equal revision leaves the row alone.
        Require(lease);RequireCurrentLease(lease);using var tx=_db.BeginTransaction();var withdrawalKey=CatalogWithdrawal(conversation.ContactConversationId,conversation.ScopeAccountId,conversation.ActivityConversationProjectionId);var existing=Rows("SELECT revision FROM records WHERE ns=$0 AND kind='withdrawn' AND id=$1",tx,lease.Owner.Namespace,withdrawalKey).FirstOrDefault();if(existing==null||Decimal(conversation.Revision,(string)existing[0])>0)await Write("withdrawn",withdrawalKey,true,lease,tx,ct,conversation.Revision,"0");
        // A stored catalog under another authority is left unchanged; otherwise the conversation
        // is removed from Items and cleared if selected.
        var catalogKey=CatalogKey(conversation.ScopeAccountId);var catalogRow=Rows("SELECT payload FROM records WHERE ns=$0 AND kind='catalog_window' AND id=$1",tx,lease.Owner.Namespace,catalogKey).FirstOrDefault();if(catalogRow!=null){var page=await Unseal<CurrentConversationCatalog>((byte[])catalogRow[0],lease.Owner.Namespace+":catalog_window:"+catalogKey,ct);Require(lease);if(page.Authority==lease.CurrentAuthority)await Write("catalog_window",catalogKey,page with{Items=page.Items.Where(x=>x.ActivityConversationProjectionId!=conversation.ActivityConversationProjectionId).ToArray(),Selected=page.Selected?.ActivityConversationProjectionId==conversation.ActivityConversationProjectionId?null:page.Selected},lease,tx,ct,"0","0");}
        // The epoch is incremented only after a successful commit.
        Execute("DELETE FROM records WHERE ns=$0 AND kind='window' AND id=$1",tx,lease.Owner.Namespace,conversation.ContactConversationId+":"+CurrentPurpose(conversation.ScopeAccountId));Require(lease);ct.ThrowIfCancellationRequested();tx.Commit();Interlocked.Increment(ref _currentEpoch);return true;
    }
    /// <summary>
    /// The job must be history or refresh for this conversation and account, with at most 100 items
    /// all in this conversation and, when an account is set, on that account. The window is stamped
    /// with the current authority, and head picks the key prefix.
    /// </summary>
    public async Task<bool> SavePrefetchPageAsync(ConversationCacheLease lease,LockedActivityConversation conversation,LockedCacheMessagePage page,ConversationCacheWindow window,bool head,CurrentCacheJob job,CancellationToken ct)
    { RequireCurrentJobs(lease);if(job.Kind is not ("history"or"refresh")||job.ConversationId!=conversation.ContactConversationId||job.AccountId!=conversation.ScopeAccountId||page.Page.Items.Count>100||page.Page.Items.Any(x=>x.ContactConversationId!=conversation.ContactConversationId||(conversation.ScopeAccountId!=null&&x.CommunicationAccountId!=conversation.ScopeAccountId)))throw new ConversationCacheScopeException();var cursor=await ProtectCurrentCursor(lease,job.Key,job.Cursor,ct);Require(lease);return await SavePageCore(lease,conversation.ContactConversationId,page.Page,page.Contents,window with{CurrentAuthority=lease.CurrentAuthority,CurrentConversation=conversation},(head?"prefetch-head:":"prefetch:")+CatalogKey(conversation.ScopeAccountId),ct,null,true,job,cursor,null); }
}
