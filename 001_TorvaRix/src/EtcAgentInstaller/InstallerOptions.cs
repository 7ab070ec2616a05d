/*
 * Turns installer command-line arguments into an immutable options record and throws
 * ArgumentException on any unknown switch or bad value.
 */
namespace TorvaRix.EtcAgentInstaller;

public sealed record InstallerOptions(
    bool Silent,
    bool CheckOnly,
    bool Help,
    bool VerifyPayload,
    string? EtcRoot,
    int WaitSeconds,
    bool ExecutableOnly = false)
{
    /// <summary>
    /// Switches may appear in any order and may repeat, and a later --etc-root replaces an earlier
    /// one. Example: ["--silent","--etc-root","D:\ETC"] yields Silent true, EtcRoot D:\ETC and
    /// WaitSeconds 30.
    /// </summary>
    public static InstallerOptions Parse(string[] args)
    {
        bool silent = false, check = false, help = false, verify = false, executableOnly = false;
        string? root = null;
        int wait = 30;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--executable-only": executableOnly = true; break;
                case "--silent": silent = true; break;
                case "--check-only": check = true; break;
                case "--help": help = true; break;
                case "--verify-payload": verify = true; break;
                case "--etc-root":
                    // A missing value, or a following switch such as "--silent", is refused rather
                    // than taken as the path.
                    if (++i >= args.Length || args[i].StartsWith("--")) throw new ArgumentException("--etc-root 경로를 지정하세요.");
                    root = args[i];
                    break;
                case "--wait-seconds":
                    // Missing, non-numeric or out-of-range values such as 4 or 121 all throw.
                    if (++i >= args.Length || !int.TryParse(args[i], out wait) || wait is < 5 or > 120) throw new ArgumentException("확인 시간은 5~120초입니다.");
                    break;
                default: throw new ArgumentException($"지원하지 않는 옵션: {args[i]}");
            }
        }
        // Help, payload verification or executable-only runs need no root unless silent or
        // check-only is also set.
        if ((silent || check) && string.IsNullOrWhiteSpace(root)) throw new ArgumentException("자동 설치·점검에는 --etc-root 경로가 필요합니다.");
        return new InstallerOptions(silent, check, help, verify, root, wait, executableOnly);
    }
}
