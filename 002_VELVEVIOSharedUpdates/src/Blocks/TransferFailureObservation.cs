/*
 * Turns an exception raised at a transfer stage into a failure observation, and derives
 * route-selection observations from such failures. FromException picks a machine reason code from
 * the exception type, the stage and the HTTP status. Later steps override that code in a fixed
 * order: admission argument errors, journal and observation-write stages, Windows disk-full
 * HResults, and finally a caller-supplied reason. Fallback accepts only a Failure whose evidence
 * IsLegacyFallbackProhibited does not flag, and links the new record to it through CauseSampleId.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record TransferFailureObservation(
    int SchemaVersion,
    string SampleId,
    DateTimeOffset RecordedAt,
    TransferObservationKind Kind,
    TransferObservationContext Context,
    TransferFailureStage Stage,
    string ReasonCode,
    bool FallbackUsed,
    string? FallbackReasonCode = null,
    int? HttpStatusCode = null,
    int? ObservedOsErrorCode = null,
    int? ObservedHResult = null,
    string? CauseSampleId = null);

public static class TransferFailureObservations
{
    private const int HandleDiskFullHResult = unchecked((int)0x80070027);
    private const int DiskFullHResult = unchecked((int)0x80070070);

    /// <summary>
    /// Accepts 1 to 128 characters, each an ASCII letter, digit, '-' or '_'; for example
    /// "scope-rejected" passes and "scope rejected" throws because of the space.
    /// </summary>
    internal static void Code(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
            value.Any(x => !char.IsAsciiLetterOrDigit(x) && x != '-' && x != '_'))
        {
            throw new ArgumentException("invalid-machine-code");
        }
    }

    public static TransferFailureObservation FromException(
        TransferObservationContext context, TransferFailureStage stage, Exception error,
        bool userCancellationRequested = false, string? observedReasonCode = null)
    {
        context.Validate();
        ArgumentNullException.ThrowIfNull(error);
        if (!Enum.IsDefined(stage))
        {
            throw new ArgumentException("invalid-failure-stage");
        }

        // A response with no status code gives null here, which the HTTP arm below maps to
        // "http-connect-failed".
        int? status = error is HttpRequestException h ? (int?)h.StatusCode : null;
        // Looks only at the exception itself and its direct inner exception for a Win32 native
        // code, not any deeper.
        int? nativeCode = error is System.ComponentModel.Win32Exception win
            ? win.NativeErrorCode :
            error.InnerException is System.ComponentModel.Win32Exception inner
                ? inner.NativeErrorCode : null;
        // Arm order matters because EndOfStreamException derives from IOException and must match
        // first to give "response-truncated". OperationCanceledException also covers its
        // subclasses, such as TaskCanceledException.
        string reason = error switch
        {
            OperationCanceledException =>
                userCancellationRequested ? "user-cancelled" : "transfer-timeout",
            HttpRequestException => status switch
            {
                401 => "http-authentication-required",
                403 => "http-forbidden",
                425 => "http-source-not-ready",
                null => "http-connect-failed",
                _ => "http-status-rejected"
            },
            UnauthorizedAccessException =>
                stage == TransferFailureStage.Admission ? "approval-auth-rejected" :
                    "file-access-denied",
            EndOfStreamException => "response-truncated",
            InvalidDataException => stage switch
            {
                TransferFailureStage.BlockVerify => "block-hash-mismatch",
                TransferFailureStage.WholeVerify => "whole-hash-mismatch",
                TransferFailureStage.Admission => "scope-rejected",
                _ => "transfer-content-invalid"
            },
            IOException => stage switch
            {
                TransferFailureStage.Receive => "transfer-receive-io-failed",
                TransferFailureStage.Connect => "connection-io-failed",
                TransferFailureStage.DurableCallback => "durable-callback-io-failed",
                _ => "storage-io-failed"
            },
            _ => "transfer-operation-failed"
        };
        // Any ArgumentException during admission, including subclasses, replaces whatever reason
        // the switch chose.
        if (stage == TransferFailureStage.Admission && error is ArgumentException)
        {
            reason = "scope-rejected";
        }

        // Authorization, cancellation and 401/403 evidence keeps its code even at the Journal or
        // ObservationWrite stage. For example, an IOException at Journal becomes
        // "journal-write-failed", while an UnauthorizedAccessException there stays
        // "file-access-denied".
        if (error is not (UnauthorizedAccessException or OperationCanceledException) &&
            status is not (401 or 403))
        {
            if (stage == TransferFailureStage.Journal)
            {
                reason = "journal-write-failed";
            }
            if (stage == TransferFailureStage.ObservationWrite)
            {
                reason = "observation-write-failed";
            }
        }

        // Applies on Windows only, and only when the outer exception's HResult matches one of the
        // two disk-full constants. The Journal stage is not in this list, so it keeps
        // "journal-write-failed".
        if ((stage is TransferFailureStage.Connect or TransferFailureStage.Receive or
                TransferFailureStage.DurableWrite) &&
            error is IOException && OperatingSystem.IsWindows() &&
            error.HResult is HandleDiskFullHResult or DiskFullHResult)
        {
            reason = "storage-space-unavailable";
        }

        // The caller's reason is applied last, so it replaces every computed code. It must be a
        // valid code from the six listed, and it may not hide authorization, cancellation or
        // 401/403 evidence.
        if (observedReasonCode is not null)
        {
            Code(observedReasonCode);
            if (observedReasonCode is not ("response-length-mismatch" or "response-oversized"
                or "approval-expired" or "signature-rejected" or "scope-rejected"
                or "operation-cancelled"))
            {
                throw new ArgumentException("unsupported-observed-reason");
            }
            if (error is UnauthorizedAccessException ||
                error is OperationCanceledException || status is 401 or 403)
            {
                throw new ArgumentException("observed-reason-cannot-replace-security-evidence");
            }
            reason = observedReasonCode;
        }
        // Schema 1 with a fresh id and the current UTC time; FallbackUsed is false and
        // CauseSampleId is null, since only Fallback sets these.
        return new TransferFailureObservation(
            1, Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow, TransferObservationKind.Failure, context, stage, reason,
            false, null, status, nativeCode, error.HResult);
    }

    /// <summary>
    /// True for any verification-stage failure, any 401/403, or a reason in the list. Codes such as
    /// "transfer-timeout", "http-connect-failed" or "storage-io-failed" are not listed, so they
    /// still permit a fallback.
    /// </summary>
    public static bool IsLegacyFallbackProhibited(TransferFailureObservation failure)
    {
        return failure.Stage is TransferFailureStage.BlockVerify or
               TransferFailureStage.WholeVerify ||
               failure.HttpStatusCode is 401 or 403 ||
               failure.ReasonCode is "approval-auth-rejected" or "http-authentication-required" or
               "http-forbidden" or "scope-rejected" or "user-cancelled" or
               "file-access-denied" or "signature-rejected" or "response-oversized" or
               "response-truncated" or "approval-expired" or "operation-cancelled" or
               "block-hash-mismatch" or "whole-hash-mismatch" or
               "transfer-content-invalid" or "response-length-mismatch";
    }

    public static TransferFailureObservation Fallback(
        TransferFailureObservation failure, TransferObservationKind kind, string actualPath,
        string reasonCode)
    {
        // Checked before the codes are validated, so a prohibited failure throws
        // InvalidOperationException even when actualPath or reasonCode is malformed.
        if (failure.Kind != TransferObservationKind.Failure ||
            kind is not (TransferObservationKind.RequestedPathSelected or
                TransferObservationKind.FallbackSelected or TransferObservationKind.Success) ||
            IsLegacyFallbackProhibited(failure))
        {
            throw new InvalidOperationException("fallback-observation-prohibited");
        }
        failure.Context.Validate();
        Code(actualPath);
        Code(reasonCode);
        // The copy keeps the failure's reason, HTTP status and error codes, and moves the stage to
        // RouteSelection. FallbackUsed is true only for FallbackSelected.
        return failure with
        {
            SampleId = Guid.NewGuid().ToString("N"), RecordedAt = DateTimeOffset.UtcNow,
            Kind = kind, Context = failure.Context with { SelectedPath = actualPath },
            Stage = TransferFailureStage.RouteSelection, FallbackUsed = kind == TransferObservationKind.FallbackSelected,
            FallbackReasonCode = reasonCode, CauseSampleId = failure.SampleId
        };
    }
}
