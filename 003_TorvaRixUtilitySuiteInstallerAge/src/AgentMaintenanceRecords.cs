namespace TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

/// <summary>The outcome of one maintenance call.</summary>
/// <param name="State">ready, blocked, already-current, committed, committed-stopped, installed-waiting-approval, pending-child, removed or partial.</param>
/// <param name="Installed">Whether the call leaves an installed Agent it put in place.</param>
/// <param name="Owned">Whether a receipt is held in the state directory.</param>
/// <param name="Message">Text for the operator.</param>
/// <param name="ReceiptPath">The receipt path, when one was involved.</param>
public sealed record AgentMaintenanceResult(string State, bool Installed, bool Owned, string Message, string? ReceiptPath);

/// <summary>The suite-owned Agent receipt (agent-receipt.json).</summary>
/// <param name="Schema">Always 1.</param>
/// <param name="Id">A GUID in "N" form; backups go to agent-backups/&lt;Id&gt;.</param>
/// <param name="Mode">fresh or update.</param>
/// <param name="SetupSha256">The SHA-256 of the setup program that ran.</param>
/// <param name="Stage">prepared, invoking, observed, unowned-already-current, committed, removing or removed.</param>
/// <param name="Before">The state captured before setup.</param>
/// <param name="After">The state observed after setup.</param>
/// <param name="Backups">Original file path to backup path.</param>
/// <param name="TransactionProof">The setup transaction proof.</param>
/// <param name="OwnerBindings">The process roles and SIDs this receipt owns.</param>
/// <param name="CoreTransitions">Core-update handoffs applied to this receipt, at most 64.</param>
public sealed record AgentReceipt(
    int Schema,
    string Id,
    string Mode,
    string SetupSha256,
    string Stage,
    AgentState Before,
    AgentState? After,
    IReadOnlyDictionary<string, string> Backups,
    string? TransactionProof = null,
    AgentOwnerBinding[]? OwnerBindings = null,
    AgentCoreTransition[]? CoreTransitions = null);

/// <summary>An owned Agent process role and the SID it runs as.</summary>
/// <param name="Role">server or tray.</param>
/// <param name="OwnerSid">The owner SID (S-1-5-18 for the task).</param>
public sealed record AgentOwnerBinding(string Role, string OwnerSid);

/// <summary>One authorized core-update handoff recorded in a receipt.</summary>
/// <param name="OperationId">The ETCC- operation id.</param>
/// <param name="ReleaseSha256">The release digest.</param>
/// <param name="BeforeAgentSha256">The owned ETCAgent.exe hash before.</param>
/// <param name="AfterAgentSha256">The authorized ETCAgent.exe hash after.</param>
/// <param name="OriginalReceiptSha256">The hash of the receipt bytes before the handoff.</param>
public sealed record AgentCoreTransition(string OperationId, string ReleaseSha256, string BeforeAgentSha256, string AfterAgentSha256, string OriginalReceiptSha256);
