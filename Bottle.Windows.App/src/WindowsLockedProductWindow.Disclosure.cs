/*
 * Shows a past call's recording and transcript state, then requests and displays its transcript in
 * a dialog. Every transcript, recording or communication request goes through the disclosure
 * journal, which receives the kind, id and revision and hands a key to the matching runtime call.
 * After an awaited disclosure, the caller's view is re-checked so a stale result is dropped.
 * Static helpers test visual-tree containment and derive list item keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Bottle.Windows.App;

public sealed partial class WindowsLockedProductWindow : Window
{
    private async Task DiscloseHistoricalVoiceAsync(LockedActivityItem selected)
    {
        _activityStatus.Text = $"{selected.Kind}: recording {selected.RecordingState}; transcript {selected.TranscriptState}.";
        // Only an available transcript is requested; other states leave just the status line.
        if (selected.TranscriptState != "available") return;
        // The epoch is captured before awaiting so a change made during the request can be
        // detected afterwards.
        int epoch = _activityEpoch;
        LockedDisclosureOutcome outcome = await RequestDisclosureAsync(LockedDisclosureKind.Transcript, selected.CommunicationId, selected.Revision);
        // Returns without a message if the view moved on, the runtime stopped, the window's
        // lifetime was cancelled or another item is now selected.
        if (epoch != _activityEpoch || !_runtime.IsReady || _lifetime.IsCancellationRequested || SelectedActivity?.CommunicationId != selected.CommunicationId) return;
        if (outcome is not LockedDisclosureOutcome.Confirmed confirmed) { _activityStatus.Text = "Transcript disclosure outcome is unknown. Choose Read full message again to retry the same request."; return; }
        JsonElement disclosure = confirmed.Disclosure.Representation;
        // GetProperty throws when "communicationId" or "state" is absent, while a missing "text"
        // only leads to the error message.
        if (disclosure.GetProperty("communicationId").GetString() != selected.CommunicationId
            || disclosure.GetProperty("state").GetString() != "available" || !disclosure.TryGetProperty("text", out var textElement))
        {
            _activityStatus.Text = "The transcript representation could not be displayed."; return;
        }
        var anchoredDialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Call transcript", CloseButtonText = "Close" };
        // The 500-pixel height cap makes long transcripts scroll inside the dialog.
        anchoredDialog.Content = new ScrollViewer { MaxHeight = 500, Content = new TextBlock { Text = textElement.GetString(), TextWrapping = TextWrapping.WrapWholeWords, IsTextSelectionEnabled = true } };
        await ShowProtectedDialogAsync(anchoredDialog);
    }

    /// <summary>
    /// The journal supplies the key to the delegate, and the kind switch selects the runtime call
    /// that uses it.
    /// </summary>
    private Task<LockedDisclosureOutcome> RequestDisclosureAsync(LockedDisclosureKind kind, string id, string revision)
        => _disclosureJournal.ExecuteAsync(_runtime, kind, id, revision, key => kind switch
        {
            LockedDisclosureKind.Communication => _runtime.Disclosures.DiscloseCommunicationAsync(_runtime.Context, id, key, _lifetime.Token),
            LockedDisclosureKind.Recording => _runtime.Disclosures.DiscloseRecordingAsync(_runtime.Context, id, key, _lifetime.Token),
            LockedDisclosureKind.Transcript => _runtime.Disclosures.DiscloseTranscriptAsync(_runtime.Context, id, key, _lifetime.Token),
            _ => throw new InvalidDataException("Disclosure kind is invalid.")
        }, _lifetime.Token);

    internal static bool ElementWithinRoot(DependencyObject? element, DependencyObject root)
    {
        // Walks up through visual parents, so the root itself and any descendant count, and a null
        // element gives false.
        for (; element is not null; element = VisualTreeHelper.GetParent(element))
            if (ReferenceEquals(element, root)) return true;
        return false;
    }

    /// <summary>
    /// Returns null for any item that is not a conversation.
    /// </summary>
    internal static string? ConversationItemKey(object? item) => (item as LockedActivityConversation)?.ActivityConversationProjectionId;
    /// <summary>
    /// A row yields its message's communication id only when its Tag holds an email summary,
    /// otherwise null.
    /// </summary>
    internal static string? EmailMessageItemKey(object? item) => item is ListViewItem row && row.Tag is LockedEmailMessageSummary summary ? summary.CommunicationId : null;

    private sealed record CatalogRenderedPage(IReadOnlyList<LockedActivityConversation> Rows,
        string? Cursor, string? Next, ConversationCacheLease Admission);
}
