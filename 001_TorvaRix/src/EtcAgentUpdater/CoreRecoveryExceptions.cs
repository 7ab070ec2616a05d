namespace TorvaRix.EtcAgentUpdater;

/// <summary>
/// A current core file failed verification during a recovery review.
/// </summary>
internal sealed class CoreCurrentFileVerificationException : IOException
{
    private readonly bool restorationReviewed;
    public CoreCurrentFileVerificationException(string fileName, RecoveryFileCheck[] checks, bool restorationReviewed)
        : base(fileName + " 현재 파일 검증 실패: " + string.Join(", ", checks.Select(check => check.State).Distinct()))
    { Checks = checks; this.restorationReviewed = restorationReviewed; }
    internal RecoveryFileCheck[] Checks { get; }
    /// <summary>
    /// A missing or unapproved file may be replaced from a verified backup, so the backup review
    /// is offered; an unreadable file is not. After a backup review the first check is the current
    /// file and the rest are candidates, so only the first one decides whether another backup
    /// folder may be tried.
    /// </summary>
    internal bool CanReviewRestoration => Checks.Length > 0 && Checks[0].State != "unreadable"
        && (restorationReviewed || Checks.All(check => check.State != "unreadable"));
}

/// <summary>
/// Both the canonical and the original Agent file exist; the operator must choose the source.
/// </summary>
internal sealed class CoreRecoverySourceSelectionRequired : IOException
{
    public CoreRecoverySourceSelectionRequired(string[] candidatePaths)
        : base("기존 Agent 파일이 여러 위치에 있습니다. 복구할 원본을 선택하세요: " + string.Join(", ", candidatePaths)) { }
}
