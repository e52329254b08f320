/*
 * Saves reading positions, pages mail and shows message content on demand for the window's
 * activity and mail lists. Scroll handling stores an anchor for the first visible activity row,
 * then passes the scroll on to edge admission if no epoch or navigation change happened meanwhile.
 * Each row's open and hide buttons share one cancellation source, and content rendering is
 * serialized through a gate. Content comes from pinned bodies or the conversation cache before a
 * disclosure request, and results are checked against state captured beforehand so stale ones are
 * dropped.
 */
using System.Text.Json;
using Bottle.Windows.Core.Api;
using Bottle.Windows.Core.State;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Bottle.Windows.App
{
    public sealed partial class WindowsLockedProductWindow : Window
    {
        private async void ScrollActivityPositionAsync(ScrollViewer scroll)
        {
            // Returns early while a restore is in progress or before the first visit position is
            // set, so those scrolls never store an anchor.
            if (_activityRestoring || !_visitPositioned)
                return;
            UpdateActivityLatestVisibility();
            // Following the latest item can only be switched on here when the scroll is not moving
            // upward (direction zero or more).
            if (!_followActivityLatest && _activityScrollDirection >= 0)
                _followActivityLatest = ActivityAtLatest;
            // Captured before any await so the check at the end can tell whether the list was
            // reset or navigated during the save.
            var epoch = _activityEpoch;
            var navigation = _activityNavigationToken;
            var selected = _displayedActivityConversation;
            // The anchor is the first row in item order that has an activity tag, has been laid
            // out (non-zero height), is in this scroll's XAML root and is visible. There is none
            // when no conversation is displayed.
            var visible = selected is { }
                ? System.Linq.Enumerable.OfType<ListViewItem>(_activityItems.Items)
                    .FirstOrDefault(row => row.Tag is LockedActivityItem && row.ActualHeight > 0 &&
                        row.XamlRoot == scroll.XamlRoot && IsVisibleHistoryRow(row, scroll))
                : null;
            var anchor = visible?.Tag as LockedActivityItem;
            if (anchor is not null)
            {
                try
                {
                    if (_currentWindowHistory)
                    {
                        var anchorEpoch = _activityEpoch;
                        var anchorNavigation = _activityNavigationToken;
                        // The delegate lets the runtime confirm, when it writes, that the epoch,
                        // navigation token and displayed projection still match. The Y offset is
                        // the row's top relative to the viewport, so a row partly scrolled past
                        // the top gives a negative value.
                        await _runtime.SaveCurrentAnchorAsync(
                            selected!, anchor.CommunicationId,
                            visible!.TransformToVisual(scroll).TransformPoint(default).Y,
                            () => anchorEpoch == _activityEpoch &&
                                anchorNavigation == _activityNavigationToken &&
                                _displayedActivityConversation?.
                                    ActivityConversationProjectionId ==
                                selected!.ActivityConversationProjectionId);
                    }
                    else
                    {
                        // Outside the current-window view, the anchor is stored per contact
                        // conversation and scope account. Cancellation and scope exceptions are
                        // swallowed so the scroll handling still reaches the edge check.
                        await _runtime.ConversationCache.SaveAnchorAsync(
                            selected!.ContactConversationId, anchor.CommunicationId,
                            visible!.TransformToVisual(scroll).TransformPoint(default).Y,
                            _lifetime.Token, selected.ScopeAccountId);
                    }
                }
                catch (OperationCanceledException) { }
                catch (ConversationCacheScopeException) { }
            }

            // Compares against the values captured before the save, so edge admission is skipped
            // if a navigation happened while saving.
            if (epoch == _activityEpoch && navigation == _activityNavigationToken)
                await AdmitActivityScrollEdgeAsync(scroll);
        }

        private async Task LoadNextEmailPageAsync(Func<Task> load, Func<string?> cursor)
        {
            // A null cursor means there is no further page.
            if (cursor() is null || !_runtime.CanReadCurrentWindows || _lifetime.IsCancellationRequested)
                return;
            var epoch = _mailEpoch;
            try { await load(); }
            catch (Exception e)
            {
                // A failure is reported only if the mail list was not reset during the load, so
                // errors from a superseded list stay hidden.
                if (epoch == _mailEpoch)
                    await HandleAsync(e, _mailStatus, "More mail could not be loaded. Scroll again to retry.");
            }
        }

        private void AttachReceivedContentButtons(ButtonBase open, ButtonBase hide, ListViewItem row,
            StackPanel media, TextBlock body, LockedActivityItem activity)
        {
            // Shared by both handlers of this row. Opening cancels any render still running, and
            // the new source is linked to the window lifetime so closing the window cancels it
            // too.
            CancellationTokenSource? cancellation = null;
            open.Click += async (_, _) =>
            {
                cancellation?.Cancel();
                cancellation?.Dispose();
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                await RenderReceivedContentAsync(row, media, body, activity, cancellation.Token);
            };
            // Hiding cancels rendering and clears media but leaves the body text in place.
            hide.Click += (_, _) =>
            {
                cancellation?.Cancel();
                cancellation?.Dispose();
                cancellation = null;
                media.Children.Clear();
            };
        }

        private async Task RenderReceivedContentAsync(ListViewItem row, StackPanel media, TextBlock body,
            LockedActivityItem activity, CancellationToken token)
        {
            if (!_runtime.CanPresentConversations ||
                !_runtime.Context.Permissions.Contains("communications_disclose_content"))
                return;
            var epoch = _activityEpoch;
            var generation = _runtime.CurrentWorkScope;
            var context = _runtime.Context;

            // Revalidated after each await. Besides the session and scope checks, the activity
            // must still be listed in history with the same revision.
            bool Current() => !token.IsCancellationRequested && row.IsLoaded &&
                _runtime.CanPresentConversations && epoch == _activityEpoch &&
                generation == _runtime.CurrentWorkScope &&
                context.OrganizationId == _runtime.Context.OrganizationId &&
                context.AuthorizationRevision == _runtime.Context.AuthorizationRevision &&
                context.SessionId == _runtime.Context.SessionId &&
                _runtime.CanPresentConversations && CurrentAdmission(_messagePaintAdmission) &&
                _activityHistory.Items.Any(x => x.CommunicationId == activity.CommunicationId &&
                    x.Revision == activity.Revision);

            bool entered = false;
            try
            {
                // Renders one at a time. The flag makes sure the gate is released only if it was
                // actually entered, since a cancelled wait throws without entering.
                await _receivedMediaGate.WaitAsync(token);
                entered = true;
                if (!Current())
                    return;
                media.Children.Clear();
                // A placeholder is shown only when no body text exists yet.
                if (string.IsNullOrWhiteSpace(body.Text))
                    media.Children.Add(new TextBlock { Text = "Loading message…" });

                JsonElement? cached;
                // Pinned bodies are keyed by id and revision, for example "c1" and 3 give "c1:3".
                if (_currentWindowHistory)
                    cached = _currentWindowBodies.TryGetValue(activity.CommunicationId + ":" + activity.Revision, out var pinned)
                        ? pinned : null;
                else
                    cached = await _runtime.ConversationCache.ContentAsync(activity.CommunicationId, activity.Revision, token);
                // With no cached content and a runtime that is not ready, the placeholder is
                // removed and no request is made.
                if (!cached.HasValue && !_runtime.IsReady)
                {
                    media.Children.Clear();
                    return;
                }

                // Cached content is wrapped as a confirmed disclosure so both sources go through
                // the same checks below.
                LockedDisclosureOutcome outcome = cached is { } value
                    ? new LockedDisclosureOutcome.Confirmed(new LockedCommunicationDisclosure(
                        LockedDisclosureKind.Message, activity.CommunicationId, "cache_activity_page.v1", value))
                    : await RequestDisclosureAsync(LockedDisclosureKind.Message, activity.CommunicationId, activity.Revision);
                if (!Current())
                    return;
                if (outcome is not LockedDisclosureOutcome.Confirmed confirmed)
                    throw new InvalidDataException("Disclosure not confirmed.");
                var content = confirmed.Disclosure.Representation;
                // Rejects content whose id or channel differs from the row it is shown in.
                if (content.GetProperty("communicationId").GetString() != activity.CommunicationId ||
                    content.GetProperty("channel").GetString() != activity.Channel)
                    throw new InvalidDataException("Message identity changed.");

                body.Text = content.GetProperty("content").GetProperty("text").GetString() ?? "";
                body.Visibility = string.IsNullOrWhiteSpace(body.Text) ? Visibility.Collapsed : Visibility.Visible;
                media.Children.Clear();
                await RenderReceivedAttachmentsAsync(media, content, context, Current, token);
                if (!Current())
                    return;
                var attachments = content.GetProperty("attachments");
                // While any attachment is still scanning, a refresh action re-runs this render
                // with the same token.
                if (attachments.EnumerateArray().Any(x => x.GetProperty("state").GetString() == "scanning"))
                    media.Children.Add(Action("Refresh attachments",
                        () => RenderReceivedContentAsync(row, media, body, activity, token), false, false));
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Any other failure offers a retry action, but only if the row is still current.
                if (!Current())
                    return;
                media.Children.Clear();
                media.Children.Add(Action("Load message attachments",
                    () => RenderReceivedContentAsync(row, media, body, activity, token), false, false));
            }
            finally
            {
                if (entered)
                    _receivedMediaGate.Release();
            }
        }
    }
}
