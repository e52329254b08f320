/*
 * Runs the Companies tab of the locked directory: it pages through Companies, shows the handles of
 * the selected one, and lets users with contacts_write create, update or unlink a handle or start
 * a message to it. Field change handlers keep _endpointDirty in step by comparing each field with
 * the stored handle, and _applyingEndpoint marks writes made by code rather than by the user. A
 * save becomes a PendingMutation that carries the Company ETag and a fresh request key. That
 * mutation is persisted through WritePendingAsync before the service call and cleared only after
 * the service returns the updated Company. Definite rejections drop the pending change, while
 * other failures keep it so a creation can be retried with the same key.
 */
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using Bottle.Windows.App.Services;
using Bottle.Windows.Core.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.App.Views;

public sealed partial class LockedDirectoryPane : UserControl
{
    private readonly WindowsLockedProductApiRuntime _runtime;
    private readonly Func<Exception, Task> _error;
    private readonly CancellationToken _ct;
    private readonly Pivot _tabs;
    private readonly ListView _contacts, _threads, _messages, _companies, _companyEndpoints;
    private readonly ComboBox _recipients, _endpointKind;
    private readonly TextBox _query, _recipientQuery, _name, _given, _family, _business, _department, _website, _notes, _companyQuery, _endpointValue, _endpointLabel, _body;
    private readonly TextBlock _companyTitle;
    private readonly TextBlock _endpoints, _contactStatus, _status, _chatTitle;
    private readonly CheckBox _endpointPrimary;
    private readonly Button _save, _newContact, _newChat, _send, _read, _saveEndpoint, _unlinkEndpoint, _composeEndpoint, _newEndpoint;
    private readonly StackPanel _editor;
    private readonly List<LockedChatMessage> _messageRows = [];
    private readonly PageState _contactPages = new(), _threadPages = new(), _recipientPages = new(), _companyPages = new();
    private readonly HashSet<string> _messageCursors = [];
    private readonly Dictionary<string, long?> _messagePaintAdmissions = [];
    private LockedContactRead? _contact;
    private LockedChatThreadRead? _thread;
    private readonly LockedContactCatalogMutationService _companyService;
    private LockedCompanyEndpoints? _company;
    private LockedContactEndpoint? _selectedEndpoint;
    private readonly Func<LockedCompanyRecipient, Task> _composeCompany;
    private ContentDialog? _companyDialog;
    private PendingMutation? _pending;
    private string? _messageCursor, _messageSnapshot, _currentMessageAnchor, _companiesQuery;
    private const string PendingFile = "locked-directory-pending.protected";
    private int _contactGeneration, _chatGeneration;
    /// <summary>
    /// While _applyingEndpoint is true, every field handler marks the form dirty, so code that
    /// fills the fields must set _endpointDirty itself afterwards.
    /// </summary>
    private bool _busy, _restored, _refreshing, _creatingContact, _creatingChat, _suppressSelection, _applyingEndpoint, _endpointDirty;
    private string? _contactsQuery, _recipientsQuery, _cacheGeneration;
    private LockedConversationContactChoice? _conversationHandle;

    /// <summary>
    /// A draft exists only when a Company is shown and its handle fields differ from the stored
    /// handle; otherwise null is returned. Kind falls back to "phone" when the combo box has no
    /// selection.
    /// </summary>
    private CompanyUserDraft? CaptureCompanyDraft() => _company is not null && _endpointDirty
        ? new CompanyUserDraft(_company.Company.ContactCompanyId, _company.ETag, _selectedEndpoint?.ContactEndpointId,
            (string?)_endpointKind.SelectedItem ?? "phone", _endpointValue.Text, _endpointLabel.Text,
            _endpointPrimary.IsChecked == true, _endpointDirty, _companyQuery.Text)
        : null;

    /// <summary>
    /// Rebuilds the handle form from a draft. The Company is shown with the draft's ETag instead of
    /// the freshly read one, so a later save is sent against the version the draft was made from.
    /// </summary>
    private async Task RestoreCompanyDraftAsync(CompanyUserDraft draft)
    {
        Ready(false);
        // Only the phone, sms_short_code and email kinds can be restored; any other kind, or
        // missing contacts_write, throws before anything is read.
        if (!CanEditContacts || draft.Kind is not ("phone" or "sms_short_code" or "email")) throw new InvalidOperationException("The saved Company handle is not currently editable.");
        var endpoints = await _companyService.ReadCompanyEndpointsAsync(_runtime.Context, draft.CompanyId, _ct);
        Ready(false);
        ShowCompany(endpoints with { ETag = draft.ETag });
        // A draft that named an existing handle fails if that handle is gone. A draft for a new
        // handle (null id) keeps the empty form that ShowCompany leaves.
        if (draft.EndpointId is not null) ShowEndpoint(endpoints.Endpoints.SingleOrDefault(x => x.ContactEndpointId == draft.EndpointId) ?? throw new InvalidOperationException("The saved Company handle is no longer available."));
        _applyingEndpoint = true;
        _endpointKind.SelectedItem = draft.Kind;
        _endpointValue.Text = draft.Value;
        _endpointLabel.Text = draft.Label;
        _endpointPrimary.IsChecked = draft.Primary;
        _companyQuery.Text = draft.Query;
        // The flag is set explicitly because the handlers fired by the lines above left it true
        // regardless of the draft.
        _endpointDirty = draft.Dirty;
        _applyingEndpoint = false;
    }

    private void BuildCompaniesTab()
    {
        AutomationProperties.SetName(_companies, "Companies, including archived Companies");
        // The load callback checks CanShowMoreCompanies again because paging state can change
        // between the scroll trigger and the call.
        ScrollPageView.Attach(_companies, false, () => CanShowMoreCompanies,
            async () => { if (CanShowMoreCompanies) await LoadCompanyPageAsync(false); }, () => _companyPages.Identities.Count);
        AutomationProperties.SetName(_companyEndpoints, "Company handles");
        // With no handle selected the lookup yields null, so any text, even empty, counts as
        // dirty. With handle label "Main", typing "Main2" makes the form dirty and typing "Main"
        // back makes it clean again.
        _endpointValue.TextChanged += (_, _) => _endpointDirty = _applyingEndpoint || _endpointValue.Text != _company?.Endpoints.FirstOrDefault(x => x.ContactEndpointId == _selectedEndpoint?.ContactEndpointId)?.Value;
        _endpointLabel.TextChanged += (_, _) => _endpointDirty = _applyingEndpoint || _endpointLabel.Text != _company?.Endpoints.FirstOrDefault(x => x.ContactEndpointId == _selectedEndpoint?.ContactEndpointId)?.Label;
        // Unlike the other fields, any kind change marks the form dirty, including one made by
        // code.
        _endpointKind.SelectionChanged += (_, _) => _endpointDirty = true;
        _endpointPrimary.Checked += (_, _) => _endpointDirty = _applyingEndpoint || _endpointPrimary.IsChecked != _company?.Endpoints.FirstOrDefault(x => x.ContactEndpointId == _selectedEndpoint?.ContactEndpointId)?.IsPrimary;
        _endpointPrimary.Unchecked += (_, _) => _endpointDirty = _applyingEndpoint || _endpointPrimary.IsChecked != _company?.Endpoints.FirstOrDefault(x => x.ContactEndpointId == _selectedEndpoint?.ContactEndpointId)?.IsPrimary;
        _companies.SelectionChanged += OnCompanySelectionChanged;
        _companyEndpoints.SelectionChanged += OnCompanyEndpointSelectionChanged;
        _newEndpoint.Click += OnNewEndpointClick;
        _saveEndpoint.Click += OnSaveEndpointClick;
        _unlinkEndpoint.Click += OnUnlinkEndpointClick;
        _composeEndpoint.Click += OnComposeEndpointClick;
        var companyPanel = new StackPanel { Spacing = 10 };
        // Children are added in this order, which sets the top-to-bottom layout of the tab.
        foreach (var item in new UIElement[] { _companyQuery, Action("Search Companies", LoadCompaniesAsync), _companies,
            _companyTitle, Action("Reload Company handles", RetryCurrentCompanyAsync), _companyEndpoints, _composeEndpoint,
            _newEndpoint, _endpointKind, _endpointValue, _endpointLabel, _endpointPrimary, _saveEndpoint, _unlinkEndpoint })
            companyPanel.Children.Add(item);
        // PresentCompanyPending selects pivot index 2, so this item must stay the third tab.
        _tabs.Items.Add(new PivotItem { Header = "Companies", Content = new ScrollViewer { Content = companyPanel } });
    }

    private Task LoadCompaniesAsync()
    {
        // The query is captured here so that later pages keep using it even if the text box
        // changes.
        _companiesQuery = Empty(_companyQuery.Text);
        return LoadCompanyPageAsync(true);
    }

    /// <summary>
    /// Requests 20 Companies per page with archived ones included. Entries are keyed by
    /// ContactCompanyId for paging.
    /// </summary>
    private Task LoadCompanyPageAsync(bool refresh) => LoadDirectoryPageAsync(_companyPages, _companies, refresh,
        async cursor => { var page = await _companyService.ListCompaniesAsync(_runtime.Context, _companiesQuery, "include", cursor, 20, _ct); return (page.Companies, page.Page.SnapshotRevision, page.Page.NextCursor); },
        x => x.ContactCompanyId);

    /// <summary>
    /// The previous Company and its handles are cleared before the read, so nothing stale can be
    /// edited while the new one loads.
    /// </summary>
    private async Task SelectCompanyAsync(string id)
    {
        _company = null;
        _companyEndpoints.Items.Clear();
        ShowEndpoint(null);
        _companyTitle.Text = "Loading Company…";
        var endpoints = await _companyService.ReadCompanyEndpointsAsync(_runtime.Context, id, _ct);
        Ready(false);
        ShowCompany(endpoints);
    }

    /// <summary>
    /// Rereads the current Company. Unsaved edits win: only the title changes, and _company keeps
    /// its old ETag, so a save still targets the version the user was editing.
    /// </summary>
    private async Task RefreshSelectedCompanyAsync()
    {
        if (_company is null) return;
        var endpoints = await _companyService.ReadCompanyEndpointsAsync(_runtime.Context, _company.Company.ContactCompanyId, _ct);
        Ready(false);
        if (_endpointDirty)
        {
            _companyTitle.Text = $"{endpoints.Company.DisplayName}{(endpoints.Company.Archived ? " · Archived Company" : " · Company")}";
            // A changed ETag is only reported here; the edits stay in the form.
            if (endpoints.ETag != _company.ETag) _status.Text = "This Company changed. Your unsaved handle edits are retained; reload and review before saving.";
        }
        else ShowCompany(endpoints);
    }

    /// <summary>
    /// Replaces the shown Company and rebuilds its handle list, then resets the form for a new
    /// handle.
    /// </summary>
    private void ShowCompany(LockedCompanyEndpoints current)
    {
        _company = current;
        _companyTitle.Text = current.Company.DisplayName + (current.Company.Archived ? " · Archived Company" : " · Company");
        // Clearing and refilling the list raises SelectionChanged. This flag tells the selection
        // handler to ignore those events, and finally always resets it.
        _suppressSelection = true;
        try
        {
            _companyEndpoints.Items.Clear();
            foreach (var endpoint in current.Endpoints) _companyEndpoints.Items.Add(new ListViewItem { Tag = endpoint, Content = endpoint.Label + ": " + endpoint.Value + (endpoint.IsPrimary ? " (primary)" : "") });
        }
        finally { _suppressSelection = false; }
        ShowEndpoint(null);
    }

    /// <summary>
    /// A null handle resets the form to a new phone handle. The final dirty reset cancels the dirty
    /// marks that the field writes above set through the handlers.
    /// </summary>
    private void ShowEndpoint(LockedContactEndpoint? endpoint)
    {
        _applyingEndpoint = true;
        _selectedEndpoint = endpoint;
        _endpointKind.SelectedItem = endpoint?.Kind ?? "phone";
        _endpointValue.Text = endpoint?.Value ?? "";
        _endpointLabel.Text = endpoint?.Label ?? "";
        _endpointPrimary.IsChecked = endpoint?.IsPrimary == true;
        _applyingEndpoint = false;
        _endpointDirty = false;
        UpdateEnabled();
    }

    /// <summary>
    /// Builds a new pending change only when none exists. Otherwise the stored one is sent again
    /// unchanged, which is how a creation is retried.
    /// </summary>
    private async Task SaveCompanyEndpointAsync()
    {
        if (!CanEditContacts) return;
        if (_pending is null)
        {
            if (_company is null) return;
            var label = _endpointLabel.Text.Trim();
            // The label is trimmed and must be non-empty with no control characters.
            if (label.Length == 0 || label.Any(char.IsControl)) { _status.Text = "Enter a handle label."; return; }
            var action = _selectedEndpoint is null ? "create" : "update";
            // Only a new handle carries kind and value. An update sends just label and primary,
            // which matches the value field being read-only for an existing handle.
            LockedContactEndpointCreate? create = action == "create" ? new((string)_endpointKind.SelectedItem, _endpointValue.Text.Trim(), label, _endpointPrimary.IsChecked == true) : null;
            if (create is not null) LockedContactCatalogMutationService.ValidateEndpointCreate(create);
            LockedContactEndpointUpdate? update = action == "update" ? new(label, _endpointPrimary.IsChecked == true) : null;
            var command = new CompanyEndpointPending(action, _company.Company.ContactCompanyId, _selectedEndpoint?.ContactEndpointId, create, update);
            // The request key is "windows_company_handle_" plus 32 hex digits from a new GUID, and
            // it is stored with the pending change so a retry reuses it.
            _pending = new PendingMutation("company_endpoint_" + action, command.CompanyId, "windows_company_handle_" + Guid.NewGuid().ToString("N"), null, null, null, _company.ETag, command, null);
        }
        // Returns when the pending change belongs to something other than a Company handle, or
        // when it is an unlink.
        if (_pending.Company is not { Action: not "delete" }) return;
        await DispatchCompanyAsync();
    }

    private async Task DispatchCompanyAsync()
    {
        var pending = _pending;
        if (pending?.Company is not { } command) return;
        // The change is persisted before the request so that an interrupted call can still be
        // found later.
        await WritePendingAsync(_runtime.Context, _cacheGeneration, pending, _ct);
        Ready(false); UpdateEnabled();
        var result = command.Action switch
        {
            "create" => await _companyService.CreateCompanyEndpointAsync(_runtime.Context, command.CompanyId, command.Create!, pending.ETag!, pending.Key, _ct),
            "update" => await _companyService.UpdateCompanyEndpointAsync(_runtime.Context, command.CompanyId, command.EndpointId!, command.Update!, pending.ETag!, _ct),
            "delete" => await _companyService.DeleteCompanyEndpointAsync(_runtime.Context, command.CompanyId, command.EndpointId!, pending.ETag!, _ct),
            _ => throw new InvalidDataException("Unsupported Company handle change.")
        };
        // The pending change is cleared only after the service returned the new state, and the
        // form is rebuilt from that state.
        Ready(false); await ClearPendingAsync(); ShowCompany(result); _status.Text = command.Action == "delete" ? "Handle unlinked. It can now be explicitly assigned to an owner." : "Company handle saved.";
    }

    /// <summary>
    /// Rereads the Company before composing and refuses if the selected handle's kind or value
    /// changed since it was shown.
    /// </summary>
    private async Task ComposeCompanyEndpointAsync()
    {
        if (_pending is not null || _company is null || _selectedEndpoint is not { } selected) return;
        var result = await _companyService.ReadCompanyEndpointsAsync(_runtime.Context, _company.Company.ContactCompanyId, _ct);
        Ready(false);
        var current = LockedCompanyRecipient.Select(result, selected.ContactEndpointId);
        if (current.Kind != selected.Kind || current.Value != selected.Value) throw new Bottle.Windows.Core.Contracts.ContractViolationException("The selected Company handle changed. Reload and select it again.");
        await _composeCompany(current);
    }

    /// <summary>
    /// Returns false when no Company handle change is pending, leaving the error to other handling.
    /// </summary>
    private async Task<bool> HandleCompanyErrorAsync(Exception error)
    {
        if (_pending?.Company is null) return false;
        // These statuses count as definite rejections: the pending change and the whole Companies
        // view are cleared.
        if (error is LockedOperationException { Status: HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed or HttpStatusCode.UnprocessableEntity } rejected)
        {
            await ClearPendingAsync(); ClearCompanyView();
            _status.Text = rejected.Status == HttpStatusCode.Conflict ? "This handle could not be assigned. Reload the Company and review the handle; no ownership was transferred." : "The change was rejected. Reload the Company and review its current handles before editing.";
        }
        else
        {
            // Any other error leaves the change pending, because the server may or may not have
            // applied it.
            _status.Text = _pending.Company.Action == "create" ? "Handle creation is unconfirmed. Retry preserves the exact Company, handle and request key." : "The handle change is unconfirmed. Reload Company handles and review the current state.";
        }
        return true;
    }

    /// <summary>
    /// Switches to the Companies tab for a pending change found again. Only a creation refills the
    /// form, since only it holds the handle data.
    /// </summary>
    private void PresentCompanyPending()
    {
        _tabs.SelectedIndex = 2;
        _companyTitle.Text = "Unconfirmed Company handle change";
        if (_pending?.Company?.Create is { } create) { _endpointKind.SelectedItem = create.Kind; _endpointValue.Text = create.Value; _endpointLabel.Text = create.Label; _endpointPrimary.IsChecked = create.IsPrimary; }
        _status.Text = _pending?.Company?.Action == "create" ? "Retry the original handle creation." : "Reload Company handles to review the unconfirmed change.";
    }

    /// <summary>
    /// Kind and value are editable only for a new handle, because the value field follows the kind
    /// control.
    /// </summary>
    private void UpdateCompanyEnabled(bool idle, bool unlocked)
    {
        _companies.IsEnabled = unlocked; _companyEndpoints.IsEnabled = unlocked;
        _newEndpoint.IsEnabled = unlocked && CanEditContacts && _company is not null;
        _endpointKind.IsEnabled = unlocked && CanEditContacts && _company is not null && _selectedEndpoint is null;
        _endpointValue.IsReadOnly = !_endpointKind.IsEnabled;
        _endpointLabel.IsReadOnly = !unlocked || !CanEditContacts || _company is null;
        _endpointPrimary.IsEnabled = unlocked && CanEditContacts && _company is not null;
        // Save stays enabled either to retry a pending creation or, when nothing is pending, to
        // save a change to a shown Company.
        _saveEndpoint.IsEnabled = idle && CanEditContacts && (_pending?.Company?.Action == "create" || (_pending is null && _company is not null));
        _saveEndpoint.Content = _pending?.Company?.Action == "create" ? "Retry exact handle creation" : "Save handle";
        _unlinkEndpoint.IsEnabled = unlocked && CanEditContacts && _selectedEndpoint is not null;
        _composeEndpoint.IsEnabled = unlocked && _selectedEndpoint is not null;
    }

    /// <summary>
    /// Hides any open Company dialog and resets every Company field, list and selection.
    /// </summary>
    private void ClearCompanyView()
    {
        _companyDialog?.Hide(); _company = null; _selectedEndpoint = null; _endpointDirty = false;
        _companies.Items.Clear(); _companyEndpoints.Items.Clear(); _companyQuery.Text = _endpointValue.Text = _endpointLabel.Text = "";
        _endpointPrimary.IsChecked = false; _companyTitle.Text = "Select a Company";
    }

    /// <summary>
    /// More Companies load only under the same rules as the other directory lists: nothing
    /// pending or running, a continuation left and the page admission still current.
    /// </summary>
    private bool CanShowMoreCompanies => CanPage(_companyPages);

    /// <summary>
    /// Permission checks read the current runtime context on every access.
    /// </summary>
    private bool CanEditContacts => _runtime.Context.Permissions.Contains("contacts_write");
    /// <summary>
    /// Chat needs both the internal_chat capability and the internal_chat_read permission; sending
    /// also needs internal_chat_write.
    /// </summary>
    private bool CanChat => _runtime.Context.Capabilities.Contains("internal_chat") && _runtime.Context.Permissions.Contains("internal_chat_read");
    private bool CanSend => CanChat && _runtime.Context.Permissions.Contains("internal_chat_write");
}
