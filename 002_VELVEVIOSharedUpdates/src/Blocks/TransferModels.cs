/*
 * Enumerations that classify transfer failures by kind and by the stage where they occur, along
 * with the network scope and the kinds of observation events.
 */
namespace VELVEVIO.Shared.Updates.Blocks;
public enum TransferFailureKind{ConnectionUnavailable,Timeout,AckLost,HashMismatch,SourceNotReady,DiskFailure,AuthenticationRejected,Cancelled,Expired,ScopeChanged,ApplyInterrupted,Transport,Throttled,ProviderTransient}
public enum TransferFailureStage{Admission,SourceRead,StagingRead,Connect,ResponseHeaders,Receive,BlockVerify,DurableWrite,DurableCallback,WholeVerify,Journal,ObservationWrite,RouteSelection}
public enum TransferNetwork{StoreLan,ApprovedStores}
/// <summary>
/// Fallback has three separate values: one when it is selected, one when it starts and one when it
/// completes.
/// </summary>
public enum TransferObservationKind{Failure,FallbackSelected,FallbackStarted,FallbackCompleted,RequestedPathSelected,Success}
