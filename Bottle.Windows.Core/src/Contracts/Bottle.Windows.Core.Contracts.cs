/*
 * Defines JSON wire shapes for two frames and a scope entry as immutable records whose properties
 * map to camelCase JSON names through System.Text.Json attributes. Each record redeclares its
 * positional parameters as init properties, initialised from those parameters, so the attributes
 * land on the properties the serializer sees. The catch-up frame nests a list of SyncScope entries
 * and overrides ToString to keep its token out of text output.
 */
namespace Bottle.Windows.Core.Contracts
{
    public sealed record ReceiverReadyFrame(string Type, string ReceiverId, int ProtocolVersion, int ConfirmAfterSeconds, System.DateTimeOffset LeaseExpiresAt, long SignalVersion)
    {
        /// <summary>
        /// Declaring a property with the same name as a positional parameter replaces the
        /// compiler-generated one. Renaming a property without renaming its parameter would leave
        /// the constructor argument unmatched during deserialization.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string Type { get; init; } = Type;

        [System.Text.Json.Serialization.JsonPropertyName("receiverId")]
        public string ReceiverId { get; init; } = ReceiverId;

        [System.Text.Json.Serialization.JsonPropertyName("protocolVersion")]
        public int ProtocolVersion { get; init; } = ProtocolVersion;

        [System.Text.Json.Serialization.JsonPropertyName("confirmAfterSeconds")]
        public int ConfirmAfterSeconds { get; init; } = ConfirmAfterSeconds;

        [System.Text.Json.Serialization.JsonPropertyName("leaseExpiresAt")]
        public System.DateTimeOffset LeaseExpiresAt { get; init; } = LeaseExpiresAt;

        [System.Text.Json.Serialization.JsonPropertyName("signalVersion")]
        public long SignalVersion { get; init; } = SignalVersion;
    }

    /// <summary>
    /// Carries a type and id pair as one entry of CatchupRequiredFrame.Scopes.
    /// </summary>
    public sealed record SyncScope(string Type, string Id)
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string Type { get; init; } = Type;

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; init; } = Id;
    }

    /// <summary>
    /// Record equality compares Scopes and Domains by reference, so two frames built from separate
    /// lists with equal contents are not equal.
    /// </summary>
    public sealed record CatchupRequiredFrame(string Type, string ReceiverId, string CatchupId, long EligibilityEpoch,
        string SyncToken, System.DateTimeOffset ExpiresAt, System.DateTimeOffset SnapshotAt, long SnapshotSequence,
        string CacheGeneration, long AuthorizationRevision, string Reason,
        System.Collections.Generic.IReadOnlyList<SyncScope> Scopes,
        System.Collections.Generic.IReadOnlyList<string> Domains,
        string Mode, bool Enforced, string Order)
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string Type { get; init; } = Type;

        [System.Text.Json.Serialization.JsonPropertyName("receiverId")]
        public string ReceiverId { get; init; } = ReceiverId;

        [System.Text.Json.Serialization.JsonPropertyName("catchupId")]
        public string CatchupId { get; init; } = CatchupId;

        [System.Text.Json.Serialization.JsonPropertyName("eligibilityEpoch")]
        public long EligibilityEpoch { get; init; } = EligibilityEpoch;

        [System.Text.Json.Serialization.JsonPropertyName("syncToken")]
        public string SyncToken { get; init; } = SyncToken;

        [System.Text.Json.Serialization.JsonPropertyName("expiresAt")]
        public System.DateTimeOffset ExpiresAt { get; init; } = ExpiresAt;

        [System.Text.Json.Serialization.JsonPropertyName("snapshotAt")]
        public System.DateTimeOffset SnapshotAt { get; init; } = SnapshotAt;

        [System.Text.Json.Serialization.JsonPropertyName("snapshotSequence")]
        public long SnapshotSequence { get; init; } = SnapshotSequence;

        [System.Text.Json.Serialization.JsonPropertyName("cacheGeneration")]
        public string CacheGeneration { get; init; } = CacheGeneration;

        [System.Text.Json.Serialization.JsonPropertyName("authorizationRevision")]
        public long AuthorizationRevision { get; init; } = AuthorizationRevision;

        [System.Text.Json.Serialization.JsonPropertyName("reason")]
        public string Reason { get; init; } = Reason;

        [System.Text.Json.Serialization.JsonPropertyName("scopes")]
        public System.Collections.Generic.IReadOnlyList<SyncScope> Scopes { get; init; } = Scopes;

        [System.Text.Json.Serialization.JsonPropertyName("domains")]
        public System.Collections.Generic.IReadOnlyList<string> Domains { get; init; } = Domains;

        [System.Text.Json.Serialization.JsonPropertyName("mode")]
        public string Mode { get; init; } = Mode;

        [System.Text.Json.Serialization.JsonPropertyName("enforced")]
        public bool Enforced { get; init; } = Enforced;

        [System.Text.Json.Serialization.JsonPropertyName("order")]
        public string Order { get; init; } = Order;

        /// <summary>
        /// Replaces the generated record ToString, which would print every property including
        /// SyncToken. It prints only CatchupId and a domain count. With three domains it yields
        /// "CatchupRequiredFrame { CatchupId = c1, SyncToken = [redacted], DomainCount = 3 }". A
        /// null Domains list prints 0. The doubled braces are literal braces in the interpolated
        /// string.
        /// </summary>
        public override string ToString() =>
            $"CatchupRequiredFrame {{ CatchupId = {CatchupId}, SyncToken = [redacted], DomainCount = {Domains?.Count ?? 0} }}";
    }
}
