// Repeats LoadDisclosedBodyAsync (ShellViewModel.DisclosureAndDrafts.cs), SaveDraftAsync, AttachDocumentAsync, DiscardDraftAsync (ShellViewModel.DraftEditing.cs), SendDraftAsync (ShellViewModel.RowsAndSending.cs) and RemoveAttachmentAsync (ShellViewModel.DisclosureAndDrafts.cs), the copies built; kept out of the build.
    public async Task DiscloseSelectedEmailAsync(
        CancellationToken cancellationToken)
    {
        // The selected activity is read once, so the checks and the communication id below all
        // refer to the same activity even if the selection changes during the await.
        var selectedActivity = SelectedActivity;
        if (!CanDiscloseEmailBody || _communications == null ||
            _session == null || selectedActivity == null) { return; }
        var communicationId = selectedActivity.Source.CommunicationId;
        // The communication id and the selection generation are captured before the request, and
        // IsCurrentEmailDisclosure compares them afterwards. A body that arrives after the user
        // has moved to another email is then dropped instead of being shown under the new
        // selection.
        var generation = _selectionGeneration;
        try
        {
            EmailDisclosureStatus = "Fetching current Gmail-fidelity body from the authorized custom domain.";
            var result = await _communications.GetEmailBodyAsync(
                _session, communicationId, cancellationToken);
            if (!IsCurrentEmailDisclosure(generation, communicationId)) { return; }
            EmailHtmlUri = result.Content.HtmlUrl;
            EmailDocumentUrl = null;
            EmailBodyHtml = result.Content.Html;
            EmailDownloadAvailable = true;
            // The truncation notice is set exactly when the response carries no inline HTML. In
            // that case EmailBodyHtml is null and only the per-load HtmlUrl is left to show.
            EmailTruncationShown = result.Content.Html == null;
            EmailDisclosureStatus =
                "Body disclosed in a locked sandbox from its per-load URI.";
            ActionStatus = "Email ownership confirmed and body disclosed.";
        }
        catch (SessionGateException)
        {
            // Disclosed content is cleared only when the failed disclosure still belongs to the
            // current selection, so a late failure never wipes a newer email. Exceptions other
            // than SessionGateException are not caught here and reach the caller.
            if (IsCurrentEmailDisclosure(generation, communicationId))
            {
                ClearEmailDisclosure("Session revoked; disclosed content was cleared.");
            }
        }
    }

    public async Task CreateDraftAsync(
        FromIdentity selectedFrom,
        string recipientAddress,
        string subject,
        string plainText,
        CancellationToken cancellationToken)
    {
        if (!CanCreateDraft || _drafts == null || _session == null)
        {
            return;
        }
        try
        {
            // The idempotency key is stored in _draftCreateIntent before the request. The intent
            // is cleared only on a definite answer: the refusal below or a success. It stays set
            // after an incomplete result or any exception, so the same key is still held for a
            // retry.
            var idempotencyKey = CorrelationId.New();
            _draftCreateIntent = new DraftCreateIntent(
                selectedFrom.UserId,
                recipientAddress,
                subject,
                plainText,
                idempotencyKey);
            var result = await _drafts.CreateAsync(
                _session,
                selectedFrom.UserId,
                recipientAddress,
                subject,
                plainText,
                idempotencyKey,
                cancellationToken);
            // "personalNotAllowed" is a definite refusal, so the held intent is dropped.
            if (result.State == "personalNotAllowed")
            {
                _draftCreateIntent = null;
                ActionStatus = "Private mailbox drafting is not available for email.";
                return;
            }
            // Any other state, or an "ok" that lacks the draft or its thread id, counts as
            // incomplete. The intent is kept and nothing is shown as saved.
            if (result.State != "ok" || result.Draft == null || result.ThreadId == null)
            {
                ActionStatus = "Draft creation did not complete. Try again safely.";
                return;
            }
            _draftCreateIntent = null;
            // The selected thread record is copied with the new draft id. The workspace row is
            // then built from the server's draft and from a representation of the text typed here.
            _selectedEmailThread = _selectedEmailThread with
            {
                DraftId = result.Draft.Id
            };
            var representation = DraftRepresentation.Create(plainText);
            _draft = new DraftWorkspaceRowViewModel(
                result.Draft,
                _selectedEmailThread.Id,
                representation,
                _selectedEmailThread.Subject);
            // _draftText is the text that SendDraftAsync saves before it sends.
            _draftText = plainText;
            OnPropertyChanged(nameof(SelectedDraft));
            OnPropertyChanged(nameof(CanEditDraft));
            OnPropertyChanged(nameof(HasSelectedDraft));
            ActionStatus = "Draft saved. It is league-visible and not sent.";
        }
        catch (BottleTransportException exception)
        {
            // OutcomeUnknown separates a request that may have reached Bottle from one that surely
            // did not. Only the first case tells the user to retry the same action.
            ActionStatus = exception.OutcomeUnknown
                ? "Draft creation outcome is unknown. Retry the same action safely."
                : "Bottle is offline. Retry draft creation after reconnecting.";
        }
        catch (Exception)
        {
            ActionStatus = "Draft creation did not complete locally. Retry safely.";
        }
    }

    public async Task SendDraftAsync(
        bool afterCollisionReview,
        CancellationToken cancellationToken)
    {
        if (!CanSendDraft || _drafts == null || _session == null ||
            _draft == null)
        {
            return;
        }
        try
        {
            // The "saving then checking" state is shown only on the first pass. A send that
            // follows a collision review keeps its current message.
            if (!afterCollisionReview)
            {
                EditableDraftState = "Saving draft, then running collision check.";
            }
            // The current text is saved at the revision held locally, and then RestoreDraftAsync
            // reloads the draft so that its collision state comes from the server. If the reload
            // leaves no draft, sending stops.
            await _drafts.SaveAsync(
                _session,
                _draft.Draft.Id,
                _draft.Draft.Revision,
                _draftText,
                cancellationToken);
            await RestoreDraftAsync(_draft.Draft.Id, cancellationToken);
            if (_draft == null)
            {
                return;
            }
            // Unless the caller has already reviewed collisions, any state other than "clear"
            // stops before SendAsync. For example, afterCollisionReview false with CollisionState
            // "pending" returns with the review message. Calling again with true saves again and
            // skips this check.
            if (_draft.CollisionState != "clear" && !afterCollisionReview)
            {
                EditableDraftState = "Collision review is required before sending.";
                ActionStatus = "Review replies since the last draft update before sending.";
                return;
            }
            var result = await _drafts.SendAsync(
                _session,
                _draft.Draft.Id,
                cancellationToken);
            // Only "sent" clears the draft workspace. Every other state leaves the draft in place,
            // and an unlisted state is reported as the draft already being sent.
            if (result.State == "sent")
            {
                EditableDraftState = "Sent from the selected private mailbox.";
                ActionStatus = "Email sent from the selected private mailbox.";
                ClearDraftWorkspace();
            }
            else
            {
                EditableDraftState = result.State switch
                {
                    "collisionReviewRequired" =>
                        "Sending outcome was not durably determined. Review before retrying.",
                    "notReady" => "The private mailbox is not ready for sending.",
                    "outcomeMissing" =>
                        "Sending must be reconciled for an existing provider outcome.",
                    _ => "The draft is already being sent.",
                };
                ActionStatus = "Send was not confirmed. Review the draft and retry safely.";
            }
        }
        catch (BottleHttpException exception)
        {
            // HTTP error codes map to draft-state messages, and unlisted codes fall to the generic
            // message. The draft workspace is left as it was in every case.
            EditableDraftState = exception.Code switch
            {
                "stale" => "The draft or collision state is stale; refresh and review.",
                "policy_denied" => "Mailbox policy or size limits were denied.",
                "rate_limited" => "Send is temporarily rate limited.",
                "provider_unavailable" => "The provider is unavailable; retry later.",
                "mailbox_token_unavailable" =>
                    "The private mailbox needs recovery before send can resume.",
                _ => "The draft cannot be sent in its current state.",
            };
            ActionStatus = "Send did not complete; Bottle state was preserved.";
        }
        catch (BottleTransportException exception)
        {
            // A transport failure can happen after SaveAsync or SendAsync went out, so the draft
            // state warns that reconciliation may be needed. OutcomeUnknown chooses between the
            // recovery message and the offline message.
            EditableDraftState =
                "Connectivity is unavailable; sending may need reconciliation.";
            ActionStatus = exception.OutcomeUnknown
                ? "Send outcome is unknown. Retry only through Bottle recovery."
                : "Bottle is offline. Retry send after reconnecting.";
        }
    }

    public async Task DiscardDraftAsync(CancellationToken cancellationToken)
    {
        if (!CanDiscardDraft || _drafts == null || _session == null ||
            _draft == null)
        {
            return;
        }
        try
        {
            // The workspace is cleared only after DiscardAsync returns, so any failure leaves the
            // draft and its fields on screen.
            await _drafts.DiscardAsync(_session, _draft.Draft.Id, cancellationToken);
            ClearDraftWorkspace();
            ActionStatus = "Draft discarded.";
        }
        catch (BottleHttpException exception)
        {
            // "send_in_progress" means a send has begun, so discarding is refused until that send
            // settles. Other codes get the generic message.
            ActionStatus = exception.Code switch
            {
                "stale" => "The draft changed elsewhere; refresh required.",
                "send_in_progress" => "The draft is being sent and cannot be discarded now.",
                _ => "Draft could not be discarded safely.",
            };
        }
        catch (BottleTransportException)
        {
            ActionStatus = "Bottle is offline. The draft is preserved.";
        }
    }

    public async Task AttachAsync(
        DraftDocumentReference document,
        CancellationToken cancellationToken)
    {
        if (!CanAttach || _drafts == null || _session == null ||
            _draft == null)
        {
            return;
        }
        try
        {
            // The attachment is added against the revision held locally. The draft is then
            // reloaded, so the new revision and attachment list are what the next save or attach
            // uses.
            await _drafts.AttachAsync(
                _session,
                _draft.Draft.Id,
                _draft.Draft.Revision,
                document,
                cancellationToken);
            await RestoreDraftAsync(_draft.Draft.Id, cancellationToken);
            ActionStatus = "Attachment added and malware scan requested.";
        }
        catch (BottleHttpException exception)
        {
            // Each known attachment error code gets its own message, and any other code falls back
            // to requiring a current editable draft.
            ActionStatus = exception.Code switch
            {
                "attachment_changed" => "The selected file changed; choose it again.",
                "attachment_missing" => "The selected file is no longer available.",
                "attachment_unreadable" => "The selected file could not be read.",
                "attachment_limit_exceeded" => "The attachment exceeds the 20 MiB limit.",
                "mime_rejected" => "The selected file type is not allowed.",
                _ => "Attachment upload requires a current editable draft.",
            };
        }
        catch (BottleTransportException)
        {
            ActionStatus = "Bottle is offline. Attachment staging failed safely.";
        }
    }

    public async Task RemoveDraftAttachmentAsync(
        DraftAttachmentRowViewModel row,
        CancellationToken cancellationToken)
    {
        // Removing an attachment is gated on CanAttach, the same availability as adding one.
        if (!CanAttach || _drafts == null || _session == null ||
            _draft == null)
        {
            return;
        }
        try
        {
            // The removal names the row's attachment id and the locally held revision. A reload
            // follows so the list shows what the server kept.
            await _drafts.RemoveAttachmentAsync(
                _session,
                _draft.Draft.Id,
                _draft.Draft.Revision,
                row.Attachment.AttachmentId,
                cancellationToken);
            await RestoreDraftAsync(_draft.Draft.Id, cancellationToken);
            ActionStatus = "Attachment removed from the draft.";
        }
        catch (BottleHttpException)
        {
            ActionStatus = "Attachment removal requires a current editable draft.";
        }
        catch (BottleTransportException)
        {
            ActionStatus = "Bottle is offline. Attachment was preserved.";
        }
    }

