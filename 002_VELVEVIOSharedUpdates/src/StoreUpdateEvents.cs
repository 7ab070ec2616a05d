/*
 * Enumerations for a store update's phases, the components it touches and its final outcomes.
 */
namespace VELVEVIO.Shared.Updates;
public enum UpdatePhase{Queued,Manifest,Downloading,Verifying,Extracting,Staging,Switching,Restarting,AwaitingAdoption,Completed,Failed,RolledBack}
public enum UpdateComponent{Application,Server,ClientDistribution,Verification}
public enum StoreUpdateOutcome{Succeeded,Failed,Cancelled,Incomplete,RolledBack}
