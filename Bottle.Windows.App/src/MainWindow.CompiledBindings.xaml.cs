/*
 * Pushes the current values of a ShellViewModel onto the window's controls. Update_ViewModel reads
 * each view-model property and passes it, together with the same phase value, to a method for that
 * one property. That method tests the phase bit mask again and then calls one of the
 * MainWindow.XamlBindingSetters helpers on one or more fixed control fields such as obj12 or
 * obj47. Collection properties first go through bindingsTracking, which is given the new
 * collection before the control's ItemsSource is replaced. Several controls receive more than one
 * property, such as a list and its selection, so the call order in Update_ViewModel decides what
 * such a control sees last.
 */
using Bottle.Windows.App.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT;

namespace Bottle.Windows.App;

public sealed partial class MainWindow: global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private partial class MainWindow_obj1_Bindings :
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IMainWindow_Bindings
    {
        /// <summary>
        /// Entry point for a whole view-model refresh. Properties are read once each and handed
        /// straight to their per-property methods, so a getter that throws stops every later update
        /// in the call. Because the order of the calls below fixes the order in which controls are
        /// written, keep a list property's call ahead of its matching selection property's call
        /// when adding or moving lines.
        /// </summary>
        private void Update_ViewModel(global::Bottle.Windows.App.ViewModels.ShellViewModel obj, int phase)
        {
            // Runs before the null check, so the tracker is updated even when the view model is
            // null and can move its listeners off an earlier view model.
            bindingsTracking.UpdateChildListeners_ViewModel(obj);
            // With a null view model, none of the per-property setters below run; only the two
            // fallback methods in the else branch are called, and every other control keeps
            // whatever value it was last given.
            if (obj != null)
            {
                // The test passes when the phase has bit 0, bit 30 or bit 31 set. For example,
                // phase 1 gives 1 & mask = 1, and phase 1 << 30 gives 1 << 30, so both refresh
                // this group, while phase 2 gives 0 and skips it.
                if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
                {
                    // Each call evaluates the getter here and passes the value down; the callee
                    // does not read the view model again, so what reaches the control is the value
                    // at this moment.
                    Update_ViewModel_InternalChatStatus(obj.InternalChatStatus, phase);
                    Update_ViewModel_InternalMessages(obj.InternalMessages, phase);
                    Update_ViewModel_InternalChatBody(obj.InternalChatBody, phase);
                    Update_ViewModel_CanComposeInternalChat(obj.CanComposeInternalChat, phase);
                    Update_ViewModel_InternalThreadTitle(obj.InternalThreadTitle, phase);
                    Update_ViewModel_CanLoadOlderInternalMessages(obj.CanLoadOlderInternalMessages, phase);
                    // CrewRows, InternalRecipients and ContactRows are collections, so their
                    // methods also update child listeners in bindingsTracking before setting
                    // ItemsSource.
                    Update_ViewModel_CrewRows(obj.CrewRows, phase);
                    Update_ViewModel_InternalRecipients(obj.InternalRecipients, phase);
                    Update_ViewModel_DirectoryQuery(obj.DirectoryQuery, phase);
                    Update_ViewModel_CanUseNativeDirectory(obj.CanUseNativeDirectory, phase);
                    Update_ViewModel_ContactRows(obj.ContactRows, phase);
                    Update_ViewModel_DirectoryStatus(obj.DirectoryStatus, phase);
                }
                // A narrower mask without bit 30: phase 1 << 30 gives (1 << 30) & (1 | (1 << 31))
                // = 0, so ContactMutationReason is not refreshed for that phase, while phase 1 or
                // a phase with bit 31 still refreshes it.
                if ((phase & (1 | (1 << 31))) != 0)
                {
                    Update_ViewModel_ContactMutationReason(obj.ContactMutationReason, phase);
                }
                // The wide mask reopens here, so the narrower-mask call above sits between two
                // wide-mask groups without changing the property order.
                if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_InboxDisclosurePlainText(obj.InboxDisclosurePlainText, phase);
                    Update_ViewModel_InboxAttachments(obj.InboxAttachments, phase);
                    Update_ViewModel_SelectedInboundSenderEmail(obj.SelectedInboundSenderEmail, phase);
                    Update_ViewModel_ContactCreateName(obj.ContactCreateName, phase);
                    Update_ViewModel_ContactCreateCompany(obj.ContactCreateCompany, phase);
                    Update_ViewModel_CanCreateContactForSelectedInboxEmail(obj.CanCreateContactForSelectedInboxEmail, phase);
                    Update_ViewModel_AssociationStatus(obj.AssociationStatus, phase);
                    Update_ViewModel_ContactCreateFirstName(obj.ContactCreateFirstName, phase);
                    Update_ViewModel_ContactCreateLastName(obj.ContactCreateLastName, phase);
                    // AssociationContacts sets ItemsSource on obj47 before the next line sets
                    // SelectedItem on the same control, so the selection is applied to a list that
                    // already holds the new rows.
                    Update_ViewModel_AssociationContacts(obj.AssociationContacts, phase);
                    Update_ViewModel_SelectedAssociationContact(obj.SelectedAssociationContact, phase);
                    Update_ViewModel_CanAssociateSelectedInboxEmail(obj.CanAssociateSelectedInboxEmail, phase);
                    Update_ViewModel_AssociationContactQuery(obj.AssociationContactQuery, phase);
                    Update_ViewModel_CanSearchAssociationContacts(obj.CanSearchAssociationContacts, phase);
                    // InboxMessages precedes SelectedInboxMessage for the same reason: both target
                    // obj52, with items first and selection second.
                    Update_ViewModel_InboxMessages(obj.InboxMessages, phase);
                    Update_ViewModel_SelectedInboxMessage(obj.SelectedInboxMessage, phase);
                    Update_ViewModel_CanLoadMoreInboxMessages(obj.CanLoadMoreInboxMessages, phase);
                    // WorkStateActionLabel and WorkStateActionHelpText both write to obj56 and
                    // obj134, and CanChangeSelectedInboxWorkState between them writes IsEnabled on
                    // obj56.
                    Update_ViewModel_WorkStateActionLabel(obj.WorkStateActionLabel, phase);
                    Update_ViewModel_CanChangeSelectedInboxWorkState(obj.CanChangeSelectedInboxWorkState, phase);
                    Update_ViewModel_WorkStateActionHelpText(obj.WorkStateActionHelpText, phase);
                    Update_ViewModel_CanMoveSelectedInboxThread(obj.CanMoveSelectedInboxThread, phase);
                    Update_ViewModel_HasInboxDisclosureTarget(obj.HasInboxDisclosureTarget, phase);
                    // SelectedInboxThread is an object whose Sender and Subject are bound, so it
                    // descends one more level, with its own null check, instead of writing one
                    // control directly.
                    Update_ViewModel_SelectedInboxThread(obj.SelectedInboxThread, phase);
                    Update_ViewModel_InboxStatus(obj.InboxStatus, phase);
                    Update_ViewModel_InboxThreads(obj.InboxThreads, phase);
                    Update_ViewModel_CanLoadMoreInbox(obj.CanLoadMoreInbox, phase);
                    // InboxSearchResults and SelectedInboxSearchResult both target obj68, and
                    // InboxFolders and SelectedInboxFolder below both target obj72, each pair with
                    // list first and selection second.
                    Update_ViewModel_InboxSearchResults(obj.InboxSearchResults, phase);
                    Update_ViewModel_SelectedInboxSearchResult(obj.SelectedInboxSearchResult, phase);
                    Update_ViewModel_CanLoadMoreInboxSearch(obj.CanLoadMoreInboxSearch, phase);
                    Update_ViewModel_InboxCounts(obj.InboxCounts, phase);
                    Update_ViewModel_InboxFolders(obj.InboxFolders, phase);
                    Update_ViewModel_SelectedInboxFolder(obj.SelectedInboxFolder, phase);
                    // InboxQueueFilters and SelectedInboxQueueFilter share obj73 in the same
                    // list-then-selection order.
                    Update_ViewModel_InboxQueueFilters(obj.InboxQueueFilters, phase);
                    Update_ViewModel_SelectedInboxQueueFilter(obj.SelectedInboxQueueFilter, phase);
                    Update_ViewModel_InboxTitle(obj.InboxTitle, phase);
                    Update_ViewModel_InboxMailboxes(obj.InboxMailboxes, phase);
                    Update_ViewModel_CanCompose(obj.CanCompose, phase);
                    Update_ViewModel_CanUseSmsInitiation(obj.CanUseSmsInitiation, phase);
                    Update_ViewModel_SmsNumbers(obj.SmsNumbers, phase);
                    Update_ViewModel_SelectedSmsNumber(obj.SelectedSmsNumber, phase);
                    Update_ViewModel_SmsContacts(obj.SmsContacts, phase);
                    Update_ViewModel_SelectedSmsContact(obj.SelectedSmsContact, phase);
                    Update_ViewModel_CanStartSmsConversation(obj.CanStartSmsConversation, phase);
                    Update_ViewModel_SmsStatus(obj.SmsStatus, phase);
                    Update_ViewModel_SmsContactSearch(obj.SmsContactSearch, phase);
                    Update_ViewModel_FromIdentities(obj.FromIdentities, phase);
                    Update_ViewModel_SelectedFromIdentity(obj.SelectedFromIdentity, phase);
                    Update_ViewModel_CanEditDraftEnvelope(obj.CanEditDraftEnvelope, phase);
                    Update_ViewModel_ComposeRecipient(obj.ComposeRecipient, phase);
                    Update_ViewModel_ComposeSubject(obj.ComposeSubject, phase);
                    Update_ViewModel_ComposeBody(obj.ComposeBody, phase);
                    Update_ViewModel_CanSaveDraft(obj.CanSaveDraft, phase);
                    Update_ViewModel_DraftAttachments(obj.DraftAttachments, phase);
                    Update_ViewModel_ActionStatus(obj.ActionStatus, phase);
                    Update_ViewModel_CanDiscardDraft(obj.CanDiscardDraft, phase);
                    Update_ViewModel_CanSendCurrentDraft(obj.CanSendCurrentDraft, phase);
                    Update_ViewModel_CanSendAfterReview(obj.CanSendAfterReview, phase);
                    Update_ViewModel_CanAttach(obj.CanAttach, phase);
                    Update_ViewModel_HasDraft(obj.HasDraft, phase);
                    Update_ViewModel_Activity(obj.Activity, phase);
                    Update_ViewModel_SmsConversationVisibility(obj.SmsConversationVisibility, phase);
                    Update_ViewModel_CanInternalNote(obj.CanInternalNote, phase);
                    Update_ViewModel_TranscriptStatus(obj.TranscriptStatus, phase);
                    Update_ViewModel_TranscriptText(obj.TranscriptText, phase);
                    Update_ViewModel_ThreadDigestStatus(obj.ThreadDigestStatus, phase);
                    Update_ViewModel_ThreadDigestText(obj.ThreadDigestText, phase);
                    Update_ViewModel_ThreadDigestDisclosure(obj.ThreadDigestDisclosure, phase);
                    Update_ViewModel_CanReadThreadDigest(obj.CanReadThreadDigest, phase);
                    Update_ViewModel_CanReviewThreadDigestSource(obj.CanReviewThreadDigestSource, phase);
                    Update_ViewModel_DisclosurePlainText(obj.DisclosurePlainText, phase);
                    Update_ViewModel_Attachments(obj.Attachments, phase);
                    Update_ViewModel_SmsMessages(obj.SmsMessages, phase);
                    Update_ViewModel_SmsReplyBody(obj.SmsReplyBody, phase);
                    Update_ViewModel_SmsMessageStatus(obj.SmsMessageStatus, phase);
                    Update_ViewModel_CanUseSmsMessaging(obj.CanUseSmsMessaging, phase);
                    Update_ViewModel_CanSendSmsReply(obj.CanSendSmsReply, phase);
                    Update_ViewModel_TimelineFilters(obj.TimelineFilters, phase);
                    Update_ViewModel_SelectedTimelineFilter(obj.SelectedTimelineFilter, phase);
                    Update_ViewModel_CanDisclose(obj.CanDisclose, phase);
                    Update_ViewModel_IsLive(obj.IsLive, phase);
                    Update_ViewModel_CanChangeSelectedPin(obj.CanChangeSelectedPin, phase);
                    Update_ViewModel_CanChangeSelectedWorkState(obj.CanChangeSelectedWorkState, phase);
                    Update_ViewModel_CanDiscloseTranscript(obj.CanDiscloseTranscript, phase);
                    // Selected is the second property with its own fallback in the null branch,
                    // which suggests it, like SelectedInboxThread, is walked into rather than set
                    // directly.
                    Update_ViewModel_Selected(obj.Selected, phase);
                    Update_ViewModel_ComposePresenceStatus(obj.ComposePresenceStatus, phase);
                    Update_ViewModel_ComposePresenceVisibility(obj.ComposePresenceVisibility, phase);
                    Update_ViewModel_Conversations(obj.Conversations, phase);
                    Update_ViewModel_LoadState(obj.LoadState, phase);
                    Update_ViewModel_NotificationLabel(obj.NotificationLabel, phase);
                    Update_ViewModel_CanReadNotifications(obj.CanReadNotifications, phase);
                }
                // BuildDiagnostics uses the narrower mask without bit 30, the same as
                // ContactMutationReason and SessionLabel; a phase carrying only bit 30 leaves all
                // three untouched.
                if ((phase & (1 | (1 << 31))) != 0)
                {
                    Update_ViewModel_BuildDiagnostics(obj.BuildDiagnostics, phase);
                }
                if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_DiagnosticsCopyStatus(obj.DiagnosticsCopyStatus, phase);
                    Update_ViewModel_NotificationStatus(obj.NotificationStatus, phase);
                    Update_ViewModel_Notifications(obj.Notifications, phase);
                    Update_ViewModel_CanManageNotificationPreferences(obj.CanManageNotificationPreferences, phase);
                    Update_ViewModel_NotificationPreferences(obj.NotificationPreferences, phase);
                    Update_ViewModel_CanSaveNotificationPreferences(obj.CanSaveNotificationPreferences, phase);
                    Update_ViewModel_NotificationPreferenceStatus(obj.NotificationPreferenceStatus, phase);
                }
                // SessionLabel comes last and uses the narrower mask, so a bit-30-only phase ends
                // after the notification preference calls.
                if ((phase & (1 | (1 << 31))) != 0)
                {
                    Update_ViewModel_SessionLabel(obj.SessionLabel, phase);
                }
            }
            else 
            {
                // Only two properties get a fallback when the view model is null. Both tests here
                // use the same wide mask as the non-null path, so a phase with none of bits 0, 30
                // or 31 runs neither fallback.
                if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
                {
                    UpdateFallback_ViewModel_SelectedInboxThread(phase);
                }
                if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
                {
                    UpdateFallback_ViewModel_Selected(phase);
                }
            }
        }
        /// <summary>
        /// Writes the string to obj12's InfoBar Message through the shared setter. A null string is
        /// passed on as-is, and the setter decides how to treat it.
        /// </summary>
        private void Update_ViewModel_InternalChatStatus(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_Message(obj12, obj, null);
            }
        }
        /// <summary>
        /// Every collection-valued method has the same two steps. First the tracker is given the
        /// new collection; then, if the phase passes, the control's ItemsSource is set to that same
        /// instance.
        /// </summary>
        private void Update_ViewModel_InternalMessages(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.InternalChatMessageRowViewModel> obj, int phase)
        {
            // Outside the phase test, so even when this method is reached with a phase that fails
            // the mask, the tracker still switches to the new collection while ItemsSource keeps
            // the old one.
            bindingsTracking.UpdateChildListeners_ViewModel_InternalMessages(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj13, obj, null);
            }
        }
        /// <summary>
        /// obj14 receives both its Text from InternalChatBody here and its IsEnabled from
        /// CanComposeInternalChat below, through two separate calls.
        /// </summary>
        private void Update_ViewModel_InternalChatBody(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj14, obj, null);
            }
        }
        /// <summary>
        /// One flag drives two controls: obj14, the chat body text box, and obj15. Both always
        /// receive the same IsEnabled value on every passing phase.
        /// </summary>
        private void Update_ViewModel_CanComposeInternalChat(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj14, obj);
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj15, obj);
            }
        }
        /// <summary>
        /// Writes the thread title string into obj17's TextBlock Text, with no change between view
        /// model and control.
        /// </summary>
        private void Update_ViewModel_InternalThreadTitle(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj17, obj, null);
            }
        }
        /// <summary>
        /// Enables or disables obj18 from the flag. No text or other property of obj18 is set in
        /// this method.
        /// </summary>
        private void Update_ViewModel_CanLoadOlderInternalMessages(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj18, obj);
            }
        }
        /// <summary>
        /// CrewRows follows the collection pattern, so the tracker sees the new collection before
        /// obj19's ItemsSource is set.
        /// </summary>
        private void Update_ViewModel_CrewRows(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.NativeCrewRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_CrewRows(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj19, obj, null);
            }
        }
        /// <summary>
        /// InternalRecipients follows the same pattern for obj20, so the tracker sees the
        /// collection before the control does.
        /// </summary>
        private void Update_ViewModel_InternalRecipients(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.InternalChatRecipientRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_InternalRecipients(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj20, obj, null);
            }
        }
        /// <summary>
        /// The same DirectoryQuery string is written to two text boxes, obj23 and obj29, so both
        /// show identical query text after each passing phase.
        /// </summary>
        private void Update_ViewModel_DirectoryQuery(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj23, obj, null);
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj29, obj, null);
            }
        }
        /// <summary>
        /// CanUseNativeDirectory enables obj24 and obj30 together; with false, both are disabled in
        /// the same call.
        /// </summary>
        private void Update_ViewModel_CanUseNativeDirectory(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj24, obj);
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj30, obj);
            }
        }
        /// <summary>
        /// ContactRows goes to obj25's ItemsSource after the tracker is handed the collection.
        /// </summary>
        private void Update_ViewModel_ContactRows(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.NativeContactRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_ContactRows(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj25, obj, null);
            }
        }
        /// <summary>
        /// DirectoryStatus becomes obj26's InfoBar Message, parallel to how InternalChatStatus
        /// feeds obj12.
        /// </summary>
        private void Update_ViewModel_DirectoryStatus(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_Message(obj26, obj, null);
            }
        }
        /// <summary>
        /// Keeps its own narrower mask, matching the guard in Update_ViewModel, so a bit-30-only
        /// phase skips obj27 even if this method is called directly.
        /// </summary>
        private void Update_ViewModel_ContactMutationReason(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj27, obj, null);
            }
        }
        /// <summary>
        /// The inbox disclosure plain text goes into obj35's TextBox Text.
        /// </summary>
        private void Update_ViewModel_InboxDisclosurePlainText(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj35, obj, null);
            }
        }
        /// <summary>
        /// InboxAttachments updates the tracker and then sets obj36's ItemsSource.
        /// </summary>
        private void Update_ViewModel_InboxAttachments(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.MailAttachmentRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_InboxAttachments(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj36, obj, null);
            }
        }
        /// <summary>
        /// The selected inbound sender's address is shown as TextBlock Text on obj40.
        /// </summary>
        private void Update_ViewModel_SelectedInboundSenderEmail(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj40, obj, null);
            }
        }
        /// <summary>
        /// ContactCreateName feeds obj41; Company, FirstName and LastName feed obj42, obj45 and
        /// obj46 through the same TextBox Text setter.
        /// </summary>
        private void Update_ViewModel_ContactCreateName(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj41, obj, null);
            }
        }
        private void Update_ViewModel_ContactCreateCompany(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj42, obj, null);
            }
        }
        /// <summary>
        /// A single flag controls whether obj43 is enabled, separate from the text boxes filled
        /// around it.
        /// </summary>
        private void Update_ViewModel_CanCreateContactForSelectedInboxEmail(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj43, obj);
            }
        }
        /// <summary>
        /// AssociationStatus goes to obj44 as TextBlock Text, not as an InfoBar message.
        /// </summary>
        private void Update_ViewModel_AssociationStatus(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj44, obj, null);
            }
        }
        private void Update_ViewModel_ContactCreateFirstName(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj45, obj, null);
            }
        }
        private void Update_ViewModel_ContactCreateLastName(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj46, obj, null);
            }
        }
        /// <summary>
        /// obj47 is both the target of this ItemsSource and of SelectedAssociationContact, so the
        /// call order in Update_ViewModel keeps the list ahead of the selection.
        /// </summary>
        private void Update_ViewModel_AssociationContacts(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.AssociationContactRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_AssociationContacts(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj47, obj, null);
            }
        }
        /// <summary>
        /// Sets the selection on obj47, the same control whose items come from AssociationContacts.
        /// A null row is passed to the setter unchanged.
        /// </summary>
        private void Update_ViewModel_SelectedAssociationContact(global::Bottle.Windows.App.ViewModels.AssociationContactRowViewModel obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj47, obj, null);
            }
        }
        /// <summary>
        /// Enables obj48 from CanAssociateSelectedInboxEmail.
        /// </summary>
        private void Update_ViewModel_CanAssociateSelectedInboxEmail(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj48, obj);
            }
        }
        /// <summary>
        /// The association search text goes into obj50, and CanSearchAssociationContacts, next,
        /// enables obj51.
        /// </summary>
        private void Update_ViewModel_AssociationContactQuery(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj50, obj, null);
            }
        }
        private void Update_ViewModel_CanSearchAssociationContacts(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj51, obj);
            }
        }
        /// <summary>
        /// InboxMessages feeds obj52, which also takes SelectedInboxMessage as its SelectedItem.
        /// </summary>
        private void Update_ViewModel_InboxMessages(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.InboxMessageRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_InboxMessages(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj52, obj, null);
            }
        }
        /// <summary>
        /// Selection for obj52; it depends on InboxMessages having already filled obj52's items in
        /// the same pass.
        /// </summary>
        private void Update_ViewModel_SelectedInboxMessage(global::Bottle.Windows.App.ViewModels.InboxMessageRowViewModel obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj52, obj, null);
            }
        }
        /// <summary>
        /// obj53 is enabled only while CanLoadMoreInboxMessages is true on the last passing phase.
        /// </summary>
        private void Update_ViewModel_CanLoadMoreInboxMessages(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj53, obj);
            }
        }
        /// <summary>
        /// The action label is written as Content to two controls, obj56 and obj134, so both always
        /// show the same label.
        /// </summary>
        private void Update_ViewModel_WorkStateActionLabel(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj56, obj, null);
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj134, obj, null);
            }
        }
        /// <summary>
        /// Only obj56 gets its IsEnabled from this flag; obj134 shares the label and help text but
        /// is not touched here.
        /// </summary>
        private void Update_ViewModel_CanChangeSelectedInboxWorkState(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj56, obj);
            }
        }
        /// <summary>
        /// Sets the attached AutomationProperties.HelpText on obj56 and obj134, the same pair that
        /// shows the label.
        /// </summary>
        private void Update_ViewModel_WorkStateActionHelpText(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_HelpText(obj56, obj, null);
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_HelpText(obj134, obj, null);
            }
        }
        /// <summary>
        /// One flag enables four controls, obj57 through obj60, together; there is no per-control
        /// condition.
        /// </summary>
        private void Update_ViewModel_CanMoveSelectedInboxThread(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj57, obj);
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj58, obj);
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj59, obj);
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj60, obj);
            }
        }
        /// <summary>
        /// HasInboxDisclosureTarget enables obj61.
        /// </summary>
        private void Update_ViewModel_HasInboxDisclosureTarget(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj61, obj);
            }
        }
        /// <summary>
        /// Descends into the selected thread row. A non-null row updates sender and subject, and a
        /// null row goes to the sender fallback instead of passing null into the setters.
        /// </summary>
        private void Update_ViewModel_SelectedInboxThread(global::Bottle.Windows.App.ViewModels.InboxThreadRowViewModel obj, int phase)
        {
            if (obj != null)
            {
                // Same wide mask as its caller, so a phase that reached this method from
                // Update_ViewModel also passes here.
                if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_SelectedInboxThread_Sender(obj.Sender, phase);
                    Update_ViewModel_SelectedInboxThread_Subject(obj.Subject, phase);
                }
            }
            else 
            {
                if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
                {
                    UpdateFallback_ViewModel_SelectedInboxThread_Sender(phase);
                }
            }
        }
        /// <summary>
        /// The thread's Sender string goes to obj62's TextBlock Text.
        /// </summary>
        private void Update_ViewModel_SelectedInboxThread_Sender(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj62, obj, null);
            }
        }
        /// <summary>
        /// The thread's Subject string goes to obj63's TextBlock Text.
        /// </summary>
        private void Update_ViewModel_SelectedInboxThread_Subject(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj63, obj, null);
            }
        }
        /// <summary>
        /// InboxStatus is shown as obj64's InfoBar Message.
        /// </summary>
        private void Update_ViewModel_InboxStatus(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_Message(obj64, obj, null);
            }
        }
        /// <summary>
        /// InboxThreads updates the tracker and then obj65's ItemsSource.
        /// </summary>
        private void Update_ViewModel_InboxThreads(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.InboxThreadRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_InboxThreads(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj65, obj, null);
            }
        }
        /// <summary>
        /// Enables obj66 from CanLoadMoreInbox, a flag separate from the message-level
        /// CanLoadMoreInboxMessages on obj53.
        /// </summary>
        private void Update_ViewModel_CanLoadMoreInbox(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj66, obj);
            }
        }
        /// <summary>
        /// InboxSearchResults feeds obj68's items, and the selected result is applied to obj68
        /// right after.
        /// </summary>
        private void Update_ViewModel_InboxSearchResults(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.InboxSearchResultRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_InboxSearchResults(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj68, obj, null);
            }
        }
        /// <summary>
        /// Selection for obj68, applied after its items in Update_ViewModel's order.
        /// </summary>
        private void Update_ViewModel_SelectedInboxSearchResult(global::Bottle.Windows.App.ViewModels.InboxSearchResultRowViewModel obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj68, obj, null);
            }
        }
        /// <summary>
        /// obj69 is enabled from CanLoadMoreInboxSearch.
        /// </summary>
        private void Update_ViewModel_CanLoadMoreInboxSearch(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj69, obj);
            }
        }
        /// <summary>
        /// InboxCounts is a preformatted string and is shown as TextBlock Text on obj71 without
        /// further formatting here.
        /// </summary>
        private void Update_ViewModel_InboxCounts(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj71, obj, null);
            }
        }
        /// <summary>
        /// InboxFolders feeds obj72, whose selection is set from SelectedInboxFolder next.
        /// </summary>
        private void Update_ViewModel_InboxFolders(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.MailboxFolderRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_InboxFolders(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj72, obj, null);
            }
        }
        /// <summary>
        /// Selected folder applied to obj72 after its items.
        /// </summary>
        private void Update_ViewModel_SelectedInboxFolder(global::Bottle.Windows.App.ViewModels.MailboxFolderRowViewModel obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj72, obj, null);
            }
        }
        /// <summary>
        /// Unlike the ObservableCollection properties, this IReadOnlyList gets no
        /// UpdateChildListeners call, so obj73's ItemsSource is only reassigned when this method
        /// runs.
        /// </summary>
        private void Update_ViewModel_InboxQueueFilters(global::System.Collections.Generic.IReadOnlyList<global::Bottle.Windows.App.ViewModels.InboxQueueFilterRowViewModel> obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj73, obj, null);
            }
        }
        /// <summary>
        /// Selected queue filter applied to obj73, the same control as the filter list.
        /// </summary>
        private void Update_ViewModel_SelectedInboxQueueFilter(global::Bottle.Windows.App.ViewModels.InboxQueueFilterRowViewModel obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj73, obj, null);
            }
        }
        /// <summary>
        /// InboxTitle becomes obj77's TextBlock Text.
        /// </summary>
        private void Update_ViewModel_InboxTitle(global::System.String obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj77, obj, null);
            }
        }
        /// <summary>
        /// InboxMailboxes updates the tracker, then obj78's ItemsSource.
        /// </summary>
        private void Update_ViewModel_InboxMailboxes(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.MailboxRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_InboxMailboxes(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj78, obj, null);
            }
        }
        /// <summary>
        /// CanCompose enables obj82.
        /// </summary>
        private void Update_ViewModel_CanCompose(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj82, obj);
            }
        }
        /// <summary>
        /// CanUseSmsInitiation enables obj83.
        /// </summary>
        private void Update_ViewModel_CanUseSmsInitiation(global::System.Boolean obj, int phase)
        {
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj83, obj);
            }
        }
        /// <summary>
        /// SmsNumbers follows the collection pattern: the tracker is updated first, then obj85's
        /// ItemsSource is set if the phase passes.
        /// </summary>
        private void Update_ViewModel_SmsNumbers(global::System.Collections.ObjectModel.ObservableCollection<global::Bottle.Windows.App.ViewModels.SmsNumberRowViewModel> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel_SmsNumbers(obj);
            if ((phase & (1 | (1 << 30) | (1 << 31))) != 0)
            {
                global::Bottle.Windows.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj85, obj, null);
            }
        }
    }
}
