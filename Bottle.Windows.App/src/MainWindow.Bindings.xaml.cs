/*
 * Connects this window's controls to properties of ViewModel by building bindings in code.
 * ApplyViewModelBindings issues one Bind call per control and property pair, and Bind turns each
 * call into a Binding whose Source is whatever object ViewModel holds at that moment. ViewModel
 * must therefore be assigned before ApplyViewModelBindings runs, and assigning a different object
 * afterwards leaves these bindings attached to the old one. Paths are plain strings resolved at
 * run time, so a renamed or misspelled view-model property is not caught by the compiler.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace Bottle.Windows.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each TwoWay binding here writes user input back to the named view-model property. The
    /// remaining modes only read from the view model.
    /// </summary>
    private void ApplyViewModelBindings()
    {
        Bind(internalChatBodyBox, TextBox.TextProperty, "InternalChatBody", BindingMode.TwoWay);
        // This box and contactsDirectoryQueryBox share DirectoryQuery, so an edit in one can
        // appear in the other when the property raises change notification.
        Bind(directoryQueryBox, TextBox.TextProperty, "DirectoryQuery", BindingMode.TwoWay);
        Bind(contactsDirectoryQueryBox, TextBox.TextProperty, "DirectoryQuery", BindingMode.TwoWay);
        Bind(contactCreateNameBox, TextBox.TextProperty, "ContactCreateName", BindingMode.TwoWay);
        Bind(contactCreateCompanyBox, TextBox.TextProperty, "ContactCreateCompany", BindingMode.TwoWay);
        Bind(contactCreateFirstNameBox, TextBox.TextProperty, "ContactCreateFirstName", BindingMode.TwoWay);
        Bind(contactCreateLastNameBox, TextBox.TextProperty, "ContactCreateLastName", BindingMode.TwoWay);
        Bind(associationContactList, Selector.SelectedItemProperty, "SelectedAssociationContact", BindingMode.TwoWay);
        Bind(associationContactQueryBox, TextBox.TextProperty, "AssociationContactQuery", BindingMode.TwoWay);
        // The nested path reads Sender through SelectedInboxThread. The fallback text is shown
        // when that path yields no value, for example while no thread is selected.
        Bind(selectedInboxThreadSenderText, TextBlock.TextProperty, "SelectedInboxThread.Sender", fallbackValue: "Select a thread");

        Bind(smsNumberPicker, Selector.SelectedItemProperty, "SelectedSmsNumber", BindingMode.TwoWay);
        // ItemsSource is bound before SelectedItem so the selected contact can be matched against
        // a populated list.
        Bind(smsContactList, ItemsControl.ItemsSourceProperty, "SmsContacts");
        Bind(smsContactList, Selector.SelectedItemProperty, "SelectedSmsContact", BindingMode.TwoWay);
        Bind(startSmsConversationButton, Control.IsEnabledProperty, "CanStartSmsConversation");
        Bind(smsStatusBar, InfoBar.MessageProperty, "SmsStatus");
        Bind(smsContactSearchBox, TextBox.TextProperty, "SmsContactSearch", BindingMode.TwoWay);

        Bind(fromIdentityPicker, ItemsControl.ItemsSourceProperty, "FromIdentities");
        Bind(fromIdentityPicker, Selector.SelectedItemProperty, "SelectedFromIdentity", BindingMode.TwoWay);
        // The sender picker, recipient box and subject box all follow CanEditDraftEnvelope. The
        // body box below follows CanSaveDraft, so the body can stay editable while the envelope
        // fields are locked.
        Bind(fromIdentityPicker, Control.IsEnabledProperty, "CanEditDraftEnvelope");
        Bind(composeRecipientBox, TextBox.TextProperty, "ComposeRecipient", BindingMode.TwoWay);
        Bind(composeRecipientBox, Control.IsEnabledProperty, "CanEditDraftEnvelope");
        Bind(composeSubjectBox, TextBox.TextProperty, "ComposeSubject", BindingMode.TwoWay);
        Bind(composeSubjectBox, Control.IsEnabledProperty, "CanEditDraftEnvelope");
        Bind(composeBodyBox, TextBox.TextProperty, "ComposeBody", BindingMode.TwoWay);
        Bind(composeBodyBox, Control.IsEnabledProperty, "CanSaveDraft");
        Bind(draftAttachmentList, ItemsControl.ItemsSourceProperty, "DraftAttachments");
        Bind(actionStatusBar, InfoBar.MessageProperty, "ActionStatus");
        Bind(discardDraftButton, Control.IsEnabledProperty, "CanDiscardDraft");
        Bind(sendDraftButton, Control.IsEnabledProperty, "CanSendCurrentDraft");
        Bind(sendAfterReviewButton, Control.IsEnabledProperty, "CanSendAfterReview");
        Bind(saveDraftButton, Control.IsEnabledProperty, "CanSaveDraft");
        Bind(attachButton, Control.IsEnabledProperty, "CanAttach");
        Bind(refreshDraftButton, Control.IsEnabledProperty, "HasDraft");

        Bind(activityList, ItemsControl.ItemsSourceProperty, "Activity");
        // Bind supplies no converter, so SmsConversationVisibility must already be a Visibility
        // value rather than a bool.
        Bind(smsConversationPanel, UIElement.VisibilityProperty, "SmsConversationVisibility");
        Bind(internalNoteBox, Control.IsEnabledProperty, "CanInternalNote");
        Bind(internalNoteButton, Control.IsEnabledProperty, "CanInternalNote");
        Bind(transcriptStatusText, TextBlock.TextProperty, "TranscriptStatus");
        Bind(transcriptBox, TextBox.TextProperty, "TranscriptText");
        Bind(threadDigestStatusText, TextBlock.TextProperty, "ThreadDigestStatus");
        Bind(threadDigestBox, TextBox.TextProperty, "ThreadDigestText");
        Bind(threadDigestDisclosureText, TextBlock.TextProperty, "ThreadDigestDisclosure");
        Bind(readThreadDigestButton, Control.IsEnabledProperty, "CanReadThreadDigest");
        Bind(reviewThreadDigestSourceButton, Control.IsEnabledProperty, "CanReviewThreadDigestSource");
        Bind(disclosureText, TextBlock.TextProperty, "DisclosurePlainText");
        Bind(attachmentList, ItemsControl.ItemsSourceProperty, "Attachments");

        Bind(smsMessageList, ItemsControl.ItemsSourceProperty, "SmsMessages");
        Bind(smsReplyBox, TextBox.TextProperty, "SmsReplyBody", BindingMode.TwoWay);
        Bind(smsMessageStatusText, TextBlock.TextProperty, "SmsMessageStatus");
        Bind(smsMessagingControl, Control.IsEnabledProperty, "CanUseSmsMessaging");
        Bind(sendSmsReplyButton, Control.IsEnabledProperty, "CanSendSmsReply");

        Bind(timelineFilterList, ItemsControl.ItemsSourceProperty, "TimelineFilters");
        // Unlike the other selector bindings, this one is OneWay, so a filter the user picks is
        // not written back to SelectedTimelineFilter.
        Bind(timelineFilterList, Selector.SelectedItemProperty, "SelectedTimelineFilter");
        Bind(discloseButton, Control.IsEnabledProperty, "CanDisclose");
        Bind(markReadButton, Control.IsEnabledProperty, "IsLive");
        Bind(pinButton, Control.IsEnabledProperty, "CanChangeSelectedPin");
        Bind(unpinButton, Control.IsEnabledProperty, "CanChangeSelectedPin");
        Bind(workStateButton, Control.IsEnabledProperty, "CanChangeSelectedWorkState");
        Bind(discloseTranscriptButton, Control.IsEnabledProperty, "CanDiscloseTranscript");
        // Without this fallback the heading would show nothing while Selected is unset.
        Bind(selectedDisplayNameText, TextBlock.TextProperty, "Selected.DisplayName", fallbackValue: "Select a conversation");
        Bind(selectedRouteLabelText, TextBlock.TextProperty, "Selected.RouteLabel");
        Bind(composePresenceText, TextBlock.TextProperty, "ComposePresenceStatus");
        // This control gets two bindings on different properties, its text and its visibility, and
        // each binding is independent of the other.
        Bind(composePresenceText, UIElement.VisibilityProperty, "ComposePresenceVisibility");
        Bind(conversationList, ItemsControl.ItemsSourceProperty, "Conversations");
        Bind(loadStateText, TextBlock.TextProperty, "LoadState");
        // Binding Content lets the button's caption change with NotificationLabel.
        Bind(notificationButton, ContentControl.ContentProperty, "NotificationLabel");
        Bind(notificationButton, Control.IsEnabledProperty, "CanReadNotifications");

        // OneTime reads BuildDiagnostics once, when the binding is set. Later changes to these
        // values are not shown, which fits values that stay fixed for the build.
        Bind(buildProductNameText, TextBlock.TextProperty, "BuildDiagnostics.ProductName", BindingMode.OneTime);
        Bind(buildVersionText, TextBlock.TextProperty, "BuildDiagnostics.DisplayVersion", BindingMode.OneTime);
        Bind(buildPackageVersionText, TextBlock.TextProperty, "BuildDiagnostics.DisplayPackageVersion", BindingMode.OneTime);
        Bind(buildEnvironmentText, TextBlock.TextProperty, "BuildDiagnostics.DisplayEnvironment", BindingMode.OneTime);
        Bind(buildDistributionChannelText, TextBlock.TextProperty, "BuildDiagnostics.DisplayDistributionChannel", BindingMode.OneTime);
        Bind(buildRevisionText, TextBlock.TextProperty, "BuildDiagnostics.DisplayRevision", BindingMode.OneTime);
        Bind(buildCopyText, TextBlock.TextProperty, "BuildDiagnostics.CopyText", BindingMode.OneTime);
        // The copy status is OneWay, unlike the build fields above, so it can update after each
        // copy attempt.
        Bind(diagnosticsCopyStatusText, TextBlock.TextProperty, "DiagnosticsCopyStatus");

        Bind(notificationStatusText, TextBlock.TextProperty, "NotificationStatus");
        Bind(notificationList, ItemsControl.ItemsSourceProperty, "Notifications");
        Bind(notificationPreferencesControl, Control.IsEnabledProperty, "CanManageNotificationPreferences");
        Bind(notificationPreferenceList, ItemsControl.ItemsSourceProperty, "NotificationPreferences");
        Bind(saveNotificationPreferencesButton, Control.IsEnabledProperty, "CanSaveNotificationPreferences");
        Bind(notificationPreferenceStatusText, TextBlock.TextProperty, "NotificationPreferenceStatus");
        // SessionLabel is OneTime, so the label keeps the value present when the window binds.
        Bind(sessionLabelText, TextBlock.TextProperty, "SessionLabel", BindingMode.OneTime);
    }

    /// <summary>
    /// Mode defaults to OneWay, which every display-only call relies on. A fallback is applied only
    /// when one is passed.
    /// </summary>
    private void Bind(FrameworkElement target, DependencyProperty property, string path, BindingMode mode = BindingMode.OneWay, object? fallbackValue = null)
    {
        // The binding uses the explicit ViewModel source rather than DataContext, so it does not
        // depend on any DataContext set on the target or its ancestors.
        var binding = new Binding
        {
            Source = ViewModel,
            Path = new PropertyPath(path),
            Mode = mode
        };
        // Because of this null check, passing null leaves FallbackValue unset, so null itself can
        // never be used as a fallback.
        if (fallbackValue is not null)
            binding.FallbackValue = fallbackValue;
        // SetBinding replaces any earlier binding on the same property of this target. Running
        // ApplyViewModelBindings again therefore rebinds the controls instead of stacking
        // duplicate bindings.
        target.SetBinding(property, binding);
    }
}
