/*
 * Connects the main window's inbox, search, crew and internal-chat controls to the view model,
 * passing the window's lifetime token into each async call. Selection handlers do nothing unless
 * the selected item is the expected row type. Inbox selections first hide and blank the rich email
 * view, so HTML disclosed for an earlier item does not stay on screen while new content loads.
 * When the root grid is narrower than 900, three grid columns are resized so that only one pane is
 * visible at a time. Disclosed email HTML is shown inside a wrapper document whose
 * Content-Security-Policy blocks every remote load and allows only inline styles.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using Bottle.Windows.App.Services;
using Bottle.Windows.App.ViewModels;
using Bottle.Windows.Core.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bottle.Windows.App;

public sealed partial class MainWindow : Window
{
    private void OnTimelineFilterSelected(object sender, SelectionChangedEventArgs args)
    {
        // The property pattern also rejects a null selection, so clearing the combo box never
        // reaches the view model.
        if (sender is ComboBox { SelectedItem: TimelineFilterRowViewModel filter })
            ViewModel.SelectTimelineFilter(filter);
    }

    private async void OnInboxMailboxSelected(object sender, SelectionChangedEventArgs args)
    {
        if (MailboxList.SelectedItem is not MailboxRowViewModel mailbox) return;
        // The view is cleared before the await, so the old message is hidden for the whole load
        // rather than only after it finishes.
        ClearInboxWebDisclosure();
        await ViewModel.OpenInboxMailboxAsync(mailbox, _lifetime.Token);
        // The width is read after the await, so the layout follows the window size at the moment
        // loading completes.
        if (RootGrid.ActualWidth < 900)
        {
            // New mailbox selection always returns phone layout to folder list.
            MailboxColumn.Width = new GridLength(0);
            InboxListColumn.Width = new GridLength(1, GridUnitType.Star);
            InboxDetailColumn.Width = new GridLength(0);
        }
    }

    private async void OnInboxFolderSelected(object sender, SelectionChangedEventArgs args)
    {
        if (InboxFolderPicker.SelectedItem is not MailboxFolderRowViewModel folder) return;
        ClearInboxWebDisclosure();
        await ViewModel.OpenInboxFolderAsync(folder, _lifetime.Token);
    }

    private async void OnInboxQueueFilterSelected(object sender, SelectionChangedEventArgs args)
    {
        if (InboxQueueFilterPicker.SelectedItem is not InboxQueueFilterRowViewModel filter) return;
        ClearInboxWebDisclosure();
        await ViewModel.OpenInboxQueueFilterAsync(filter, _lifetime.Token);
    }

    private async void OnInboxThreadSelected(object sender, SelectionChangedEventArgs args)
    {
        if (InboxThreadList.SelectedItem is not InboxThreadRowViewModel thread) return;
        ClearInboxWebDisclosure();
        await ViewModel.OpenInboxThreadAsync(thread, _lifetime.Token);
        // On narrow layouts, choosing a thread switches to the detail pane: the star width lets it
        // fill the space the two zeroed columns give up.
        if (RootGrid.ActualWidth < 900)
        {
            MailboxColumn.Width = new GridLength(0);
            InboxListColumn.Width = new GridLength(0);
            InboxDetailColumn.Width = new GridLength(1, GridUnitType.Star);
        }
    }

    private async void OnInboxMessageSelected(object sender, SelectionChangedEventArgs args)
    {
        if (InboxMessageList.SelectedItem is not InboxMessageRowViewModel message) return;
        ClearInboxWebDisclosure();
        await ViewModel.SelectInboxMessageAsync(message, _lifetime.Token);
    }

    private async void OnLoadMoreInboxMessages(object sender, RoutedEventArgs args) => await ViewModel.LoadMoreInboxMessagesAsync(_lifetime.Token);
    private async void OnLoadMoreInbox(object sender, RoutedEventArgs args) => await ViewModel.LoadMoreInboxAsync(_lifetime.Token);
    private async void OnSearchInbox(object sender, RoutedEventArgs args) => await ViewModel.SearchInboxAsync(InboxSearchBox.Text, _lifetime.Token);
    private async void OnLoadMoreInboxSearch(object sender, RoutedEventArgs args) => await ViewModel.LoadMoreInboxSearchAsync(_lifetime.Token);

    private void OnInboxSearchResultSelected(object sender, SelectionChangedEventArgs args)
    {
        if (InboxSearchResultList.SelectedItem is not InboxSearchResultRowViewModel result) return;
        ClearInboxWebDisclosure();
        ViewModel.SelectInboxSearchResult(result);
    }

    private async void OnDiscloseInboxEmail(object sender, RoutedEventArgs args)
    {
        await ViewModel.DiscloseSelectedInboxEmailAsync(_lifetime.Token);
        // With no disclosed HTML, the view is only collapsed and keeps whatever it last loaded,
        // out of sight.
        if (ViewModel.InboxDisclosureHtml is null) { InboxRichEmailView.Visibility = Visibility.Collapsed; return; }
        InboxRichEmailView.Visibility = Visibility.Visible;
        // The HTML is placed into the wrapper's body as is, so the policy header is what restricts
        // what it can load.
        InboxRichEmailView.NavigateToString(SafeEmailDocument(ViewModel.InboxDisclosureHtml!));
    }

    private async void OnPreviewInboxAttachment(object sender, RoutedEventArgs args)
    {
        // A preview needs both a runtime and a button whose data context is an attachment row,
        // otherwise the click is ignored.
        if (_runtime is null || sender is not Button { DataContext: MailAttachmentRowViewModel attachment }) return;
        // A session gate failure is reported as lost authorization; any other exception becomes a
        // generic failure message, so nothing escapes this async void handler.
        try
        {
            var previewed = await _runtime.InboundAttachments.PreviewAsync(attachment.Source, _lifetime.Token);
            ViewModel.ReportInboundAttachmentResult(previewed
                ? "Attachment opened through its fresh authorized preview."
                : "Windows could not open an application for this preview.");
        }
        catch (SessionGateException) { ViewModel.ReportInboxAuthorizationLoss(); }
        catch (Exception) { ViewModel.ReportInboundAttachmentResult("Attachment preview failed closed; refresh disclosure before retrying."); }
    }

    /// <summary>
    /// These buttons move between panes by hand: one column gets a star width and the other two are
    /// set to zero.
    /// </summary>
    private void OnShowInboxMailboxes(object sender, RoutedEventArgs args) { MailboxColumn.Width = new GridLength(1, GridUnitType.Star); InboxListColumn.Width = new GridLength(0); InboxDetailColumn.Width = new GridLength(0); }
    private void OnShowInboxThreads(object sender, RoutedEventArgs args) { MailboxColumn.Width = new GridLength(0); InboxListColumn.Width = new GridLength(1, GridUnitType.Star); InboxDetailColumn.Width = new GridLength(0); }

    private void ClearInboxWebDisclosure()
    {
        InboxRichEmailView.Visibility = Visibility.Collapsed;
        // Loading an empty wrapper replaces the previously shown email, rather than only hiding
        // it.
        InboxRichEmailView.NavigateToString(SafeEmailDocument(string.Empty));
    }

    /// <summary>
    /// default-src 'none' also blocks scripts and fonts, alongside the listed image, media, connect
    /// and frame sources. For example, "&lt;p&gt;Hi&lt;/p&gt;" becomes a full document with that
    /// fragment unescaped in its body.
    /// </summary>
    private static string SafeEmailDocument(string html) =>
        "<!doctype html><html><head><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src 'none'; media-src 'none'; connect-src 'none'; frame-src 'none'; style-src 'unsafe-inline'\"><meta name=\"color-scheme\" content=\"light dark\"></head><body>" + html + "</body></html>";

    /// <summary>
    /// Control characters, '/', '\\' and ':' each become '_', so "a/b:c.txt" gives "a_b_c.txt". A
    /// result that is empty or all spaces becomes "attachment", and anything else is trimmed.
    /// </summary>
    private static string SafeSuggestedFileName(string value)
    {
        string safe = new(value.Select(static character =>
            char.IsControl(character) || character is '/' or '\\' or ':' ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "attachment" : safe.Trim();
    }

    private async void OnSearchContacts(object sender, RoutedEventArgs args) => await ViewModel.LoadContactsAsync(false, _lifetime.Token);
    private async void OnSearchCrew(object sender, RoutedEventArgs args) => await ViewModel.LoadCrewsAsync(false, _lifetime.Token);
    private async void OnCrewSelected(object sender, SelectionChangedEventArgs args)
    {
        if (CrewList.SelectedItem is not NativeCrewRowViewModel crew) return;
        // Clearing the selection lets the same crew be picked again. The SelectionChanged this
        // raises returns at the type check.
        CrewList.SelectedItem = null;
        await ViewModel.OpenCrewAsync(crew, _lifetime.Token);
    }

    private async void OnInternalRecipientSelected(object sender, SelectionChangedEventArgs args)
    {
        if (InternalRecipientList.SelectedItem is not InternalChatRecipientRowViewModel recipient) return;
        // Same reset as for crews, so selecting the same recipient again still raises the event.
        InternalRecipientList.SelectedItem = null;
        await ViewModel.OpenRecipientAsync(recipient, _lifetime.Token);
    }

    private async void OnLoadOlderInternalMessages(object sender, RoutedEventArgs args) => await ViewModel.LoadOlderInternalMessagesAsync(_lifetime.Token);
    private async void OnSendInternalChat(object sender, RoutedEventArgs args) => await ViewModel.SendInternalChatMessageAsync(_lifetime.Token);
}
