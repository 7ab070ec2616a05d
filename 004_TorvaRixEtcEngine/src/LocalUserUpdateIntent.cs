/*
 * Defines the local-user update intent record, which defaults its action to "install".
 */
namespace TorvaRix.EtcEngine;
public sealed record LocalUserUpdateIntent(int SchemaVersion, string OperationId, string TargetRoot, string Utility, ManualUtilityUpdate.Manifest Release, string ActorSid, string LogonSid, int SessionId, DateTimeOffset AuthorizedAt, string HelperSha256, string Action = "install");
