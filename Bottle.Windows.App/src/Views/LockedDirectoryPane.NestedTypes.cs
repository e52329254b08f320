/*
 * Nested state for the pane: an unsaved directory draft, an envelope binding a pending mutation to
 * its session and authorization context, and per-page paging state.
 */
using System;
using System.Collections.Generic;
using Bottle.Windows.Core.Api;
using Microsoft.UI.Xaml.Controls;

namespace Bottle.Windows.App.Views;

public sealed partial class LockedDirectoryPane : UserControl
{
    private sealed partial record PendingMutation;
    private sealed record DirectoryUserDraft(int Tab,
        LockedContactMutation? ContactFields,string? ContactId,string? ContactETag,bool CreatingContact,
        string? Text,bool CreatingChat,string? ThreadId,string? RecipientKind,string? RecipientId,
        string? Query,string? RecipientQuery,CompanyUserDraft? Company,
        LockedConversationContactChoice? ContactHandle);
    private sealed record PendingEnvelope(string User, string Session, string Organization, ulong AuthorizationRevision, string CacheGeneration, string[] Permissions, string[] Capabilities, PendingMutation Mutation, DirectoryUserDraft? UserDraft = null);
    private sealed class PageState
    {
        /// <summary>
        /// LoadingGeneration starts at -1 so a new page, at Generation 0, does not count as
        /// loading.
        /// </summary>
        internal int Generation, LoadingGeneration = -1;
        internal long Admission;
        internal string? Cursor,Snapshot;
        /// <summary>
        /// True only for a load begun in the current generation; with both at 3, Reset makes
        /// Generation 4 and this turns false.
        /// </summary>
        internal bool Loading=>LoadingGeneration==Generation;
        /// <summary>
        /// Ordinal sets compare strings exactly and case-sensitively.
        /// </summary>
        internal readonly HashSet<string> Cursors=new(StringComparer.Ordinal),Identities=new(StringComparer.Ordinal);
        internal void Reset(){Generation++;Admission=0;Cursor=Snapshot=null;Cursors.Clear();Identities.Clear();}
    }
}
