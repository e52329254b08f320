// Repeats LoadDisclosedMessagesAsync (ShellViewModel.DisclosureAndDrafts.cs) and SendSmsReplyAsync (ShellViewModel.RowsAndSending.cs), the copies built; kept out of the build.
    private async Task LoadSelectedSmsAsync(ActivityConversation conversation, int generation, CancellationToken cancellationToken)
    {
        // Loading needs an SMS target, the "communications.v1" capability and both read
        // permissions. Otherwise the list is cleared, but only if the selection generation is
        // still the one this call started with.
        if (!conversation.Target.IsSms || _smsMessages is null || _workspace is null || !conversation.Capabilities.Contains("communications.v1")
            || !_workspace.Session.PermissionSet.Contains("mail:read") || !_workspace.Session.PermissionSet.Contains("communication:sms-message:read"))
        {
            if (generation == _selectionGeneration) ClearSmsMessages("Text messages are not available for this account.");
            return;
        }
        SmsMessageStatus = "Refreshing authorized message history…";
        try
        {
            // Page 1 holds at most 100 messages. The status distinguishes an empty history, a
            // longer history of which only the newest 100 are shown, and a complete one.
            var page = await _smsMessages.ListMessagesAsync(_workspace, conversation.Target.ThreadId!, 1, 100, cancellationToken);
            if (generation != _selectionGeneration) return;
            // _smsMessagesCurrent is set only after a load for the current selection succeeds.
            // SendSmsReplyAsync refuses to send without it.
            _smsMessagesCurrent = true; SmsMessages.Clear();
            foreach (var message in page.Data) SmsMessages.Add(message);
            SmsMessageStatus = page.Data.Count == 0 ? "No Bottle messages have been delivered yet." : page.Pagination.HasNextPage ? "Showing the newest 100 Bottle messages." : "Bottle message history is current.";
            SmsReplyBody = string.Empty;
        }
        catch (SessionGateException) { ClearSmsMessages("Text disclosure authorization changed. Sign in again."); }
        catch (Exception) { if (generation == _selectionGeneration) ClearSmsMessages("Messages are unavailable. Refresh when access is restored."); }
    }

    public async Task SendSmsReplyAsync(CancellationToken cancellationToken)
    {
        if (!CanSendSmsReply || _smsReplies is null || !_smsMessagesCurrent || _workspace?.Session is not { } session
            || Selected is not { Source.Target.Channel: "sms" } selection) return;
        // The last loaded message supplies the sender number, carrier number id and timestamp sent
        // with the reply. The server can report a conversation that changed after loading with
        // OutboundConflictException.
        var body = SmsReplyBody.Trim(); var first = SmsMessages[^1]; var target = selection.Source.Target;
        // _smsReplyBusy turns CanSendSmsReply off until the finally block, so a second reply
        // cannot start while one is in flight.
        _smsReplyBusy = true; OnPropertyChanged(nameof(CanSendSmsReply));
        SmsMessageStatus = "Sending through Bottle…";
        try
        {
            // Key creates a fresh idempotency key on each call, so every send attempt is a
            // separate operation.
            var receipt = await _smsReplies.SendAsync(session, target.ThreadId!, body, "user_submitted", first.FromNumber, first.CarrierNumberId, first.UpdatedAt, Key("sms_reply"), cancellationToken);
            ClearSmsMessages("Reply saved. Delivery will update after the next Bottle refresh.");
            ApplyOutboundAction(new OutboundActionReceipt(receipt.CommunicationId, receipt.ThreadId, receipt.State, receipt.Gateway, receipt.UpdatedAt, receipt.ProviderAction, receipt.RecoveryAction));
        }
        catch (SessionGateException) { ClearSmsMessages("Text reply authorization changed. Sign in again."); }
        catch (OutboundConflictException) { ClearSmsMessages("The conversation changed after opening. Refresh before sending again."); }
        catch (Exception) { SmsMessageStatus = "Send outcome is unknown. Refresh the conversation before retrying."; }
        finally { _smsReplyBusy = false; OnPropertyChanged(nameof(CanSendSmsReply)); }
    }

