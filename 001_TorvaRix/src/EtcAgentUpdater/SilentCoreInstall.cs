/*
 * Runs an unattended core install as a two-stage handoff. Entry parses the options and opens a
 * JSON-lines log. ExecuteAsync runs preflight and records a "started" outcome. A non-helper run
 * copies its own executable to a temp folder and relaunches it with --silent-helper. That helper
 * run waits for the parent when needed, then calls CoreInstaller.InstallAsync. It records the
 * outcome in InstallerOutcomeOutbox, reports it once through ReportPendingAsync, and then starts a
 * detached copy that retries the report through ReportWorkerEntry for up to 12 hours. Exit codes:
 * 0 is success, 10 is handoff accepted, 1 is failure, 3 means not an administrator, and 64 means
 * bad arguments.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace TorvaRix.EtcAgentUpdater;

internal static class SilentCoreInstall
{
 internal const string LogName="ETCAgentUpdater-install.log";
 internal static bool IsAdministrator(){using var identity=WindowsIdentity.GetCurrent();return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);}
 /// <summary>
 /// Rejects blank, relative or UNC paths and any path containing a quote, CR or LF, then normalises
 /// it and strips the trailing separator, so "C:\logs\" becomes "C:\logs". The folder must already
 /// exist. Each ancestor up to the drive root is checked, and a reparse point anywhere in that
 /// chain is rejected.
 /// </summary>
 internal static string LogDirectory(string directory){if(string.IsNullOrWhiteSpace(directory)||!Path.IsPathFullyQualified(directory)||directory.StartsWith(@"\\",StringComparison.Ordinal)||directory.IndexOfAny(['"','\r','\n'])>=0)throw new IOException("로그 폴더의 로컬 절대 경로를 확인하세요.");directory=Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));if(!Directory.Exists(directory))throw new IOException("원래 실행 파일의 로그 폴더가 없습니다.");for(var current=new DirectoryInfo(directory);current!=null;current=current.Parent)if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("링크된 로그 폴더는 사용하지 않습니다.");return directory;}
 internal static Action<string> CreateLog(string directory,string? operationId=null)
 {
  directory=LogDirectory(directory);
  // Each call builds one JSON line with a Korea-formatted timestamp, the operation id and a
  // filtered copy of the text. Before appending, it enforces two limits: a line over 65,536 bytes
  // throws, and so does any append that would push the file past 5,242,880 bytes. For example, a
  // file at 5,242,800 bytes plus a 100-byte line reaches 5,242,900 and throws. Nothing is trimmed
  // or rotated. A second user log receives the raw text after the JSON line is written.
  return text=>{var path=Path.Combine(directory,LogName);var line=JsonSerializer.Serialize(new{time=TorvaRix.EtcEngine.UserOperationDisplay.Korea(DateTimeOffset.UtcNow),operationId,user=TorvaRix.EtcEngine.UserOperationDisplay.SafeDetail(text)})+Environment.NewLine;var byteCount=Encoding.UTF8.GetByteCount(line);if(byteCount>65536||(File.Exists(path)&&new FileInfo(path).Length+byteCount>5_242_880))throw new IOException("설치 로그 보존 한도에 도달했습니다. 기존 기록을 보관한 뒤 다시 진행하세요.");File.AppendAllText(path,line,new UTF8Encoding(false));TorvaRix.EtcEngine.UtilityExecutionLog.WriteTo(Path.Combine(directory,"ETCAgentUpdater-install-user.log"),text);};
 }
 /// <summary>
 /// The copy goes into a fresh GUID-named temp folder, so concurrent runs never collide. The
 /// SHA-256 of the source and of the copy are compared, and a mismatch throws instead of returning
 /// a path to a different image.
 /// </summary>
 internal static string CopyHelper(string executable){var dir=Path.Combine(Path.GetTempPath(),"ETC-CoreInstaller-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);var copy=Path.Combine(dir,"ETCAgentUpdater.exe");File.Copy(executable,copy);using var a=File.OpenRead(executable);using var b=File.OpenRead(copy);if(!SHA256.HashData(a).SequenceEqual(SHA256.HashData(b)))throw new IOException("임시 실행 파일 SHA 불일치");return copy;}
 /// <summary>
 /// Adds the parent's PID and UTC start ticks only when the running executable is the one inside
 /// the install root. That file is the one the install replaces, so in that case the helper must
 /// wait for this process to exit.
 /// </summary>
 internal static void BindParent(System.Diagnostics.ProcessStartInfo start,string executable,string root){if(CanWaitForHelper(executable,root))return;using var parent=System.Diagnostics.Process.GetCurrentProcess();foreach(var value in new[]{"--wait-parent",parent.Id.ToString(),parent.StartTime.ToUniversalTime().Ticks.ToString()})start.ArgumentList.Add(value);}
 internal static async Task WaitForParentAsync(SilentInstallOptions options)
 {
  // A PID that no longer exists makes GetProcessById throw ArgumentException. That exception is
  // swallowed, leaving parent null, so there is nothing to wait for.
  if(options.ParentPid<=0)return;System.Diagnostics.Process? parent=null;try{parent=System.Diagnostics.Process.GetProcessById(options.ParentPid);}catch(ArgumentException){}
  // Comparing start ticks keeps the helper from waiting on an unrelated process that reused the
  // PID. If the parent is still alive after 30 seconds, the wait throws
  // OperationCanceledException, which reaches Entry's outer catch as exit code 1.
  using(parent)if(parent!=null&&parent.StartTime.ToUniversalTime().Ticks==options.ParentStartTicks)using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30)))await parent.WaitForExitAsync(timeout.Token);
 }
 /// <summary>
 /// True when the executable is anywhere other than root\ETCAgentUpdater.exe, compared
 /// case-insensitively after normalisation. Only then may the parent stay alive and wait for the
 /// helper's exit code.
 /// </summary>
 internal static bool CanWaitForHelper(string executable,string root)=>!Path.GetFullPath(executable).Equals(Path.Combine(Path.GetFullPath(root),"ETCAgentUpdater.exe"),StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// An existing etc-root.txt in the agent directory wins. Its path is validated first, the file
 /// must not exceed 4096 bytes, and its trimmed content becomes the root. Otherwise the executable
 /// directory is used when it holds ETCLauncher.exe, and the fixed fallback root applies when it
 /// does not.
 /// </summary>
 internal static string DefaultRoot(string executableDirectory,string? agentDirectory=null){var markerPath=Path.Combine(agentDirectory??@"D:\ELVATRO\TorvaRix\ETCAgent","etc-root.txt");if(File.Exists(markerPath)){_=CoreInstaller.Root(markerPath);if(new FileInfo(markerPath).Length>4096)throw new IOException("기존 데이터 경로 표식의 크기를 확인하세요.");return CoreInstaller.Root(File.ReadAllText(markerPath).Trim());}return File.Exists(Path.Combine(executableDirectory,"ETCLauncher.exe"))?CoreInstaller.Root(executableDirectory):@"G:\ETC";}
 /// <summary>
 /// Makes a single reporting pass in two independent phases. A held outcome or a
 /// "pending"/"registration-pending" status marks the observation unconfirmed. Second-phase
 /// failures and all logging failures are swallowed, so a broken log cannot stop the second phase.
 /// </summary>
 internal static async Task ReportPendingAsync(Action<string> log){using var observed=TorvaRix.EtcEngine.UpdateObservationOperation.Production("report");try{TorvaRix.EtcEngine.InstallerReportResult result=await TorvaRix.EtcEngine.InstallerOutcomeReporting.TryExistingAgentAsync(Path.GetDirectoryName(InstallerOutcomeOutbox.Root)!);if(result.Held>0||result.Status is "registration-pending" or "pending")observed.Unconfirmed("report-unconfirmed");else observed.Finish("unknown","not-attempted");try{log($"INSTALLER_REPORT acknowledged={result.Acknowledged} held={result.Held} status={result.Status}");}catch{}}catch(Exception error){observed.Fail(error);try{log("INSTALLER_REPORT_PENDING type="+error.GetType().Name);}catch{}}try{TorvaRix.EtcEngine.InstallerStartedObservations.Capture(InstallerOutcomeOutbox.Root,TorvaRix.EtcEngine.UpdateObservationReporting.DirectoryPath,TorvaRix.EtcEngine.AgentUpdateReceipts.ProtectDirectory);TorvaRix.EtcEngine.InstallerReportResult result=await TorvaRix.EtcEngine.UpdateObservationReporting.TryExistingAgentAsync(Path.GetDirectoryName(InstallerOutcomeOutbox.Root)!);try{log($"UPDATE_OBSERVATIONS acknowledged={result.Acknowledged} held={result.Held} status={result.Status}");}catch{}}catch{}}
 /// <summary>
 /// Retries until the deadline, the attempt count (1–120) or a terminal status ends the loop. Zero
 /// held with "acknowledged" or "no-outcomes" returns 0. HTTP 400, 401, 403 or 409 return 1 at
 /// once, since retrying cannot change them. A thrown exception is treated as one held outcome with
 /// a "report-error-" status. A status is logged only when it differs from the previous one. The
 /// delay grows as 30s × attempt number capped at 300s (30, 60 … 300) and is cut to the remaining
 /// deadline. A cancelled wait ends the loop.
 /// </summary>
 internal static async Task<int> RunReportWorkerAsync(Func<Task<TorvaRix.EtcEngine.InstallerReportResult>> report,Func<TimeSpan,Task> wait,Action<string> log,int maximumAttempts=120,Func<TimeSpan>? remainingDeadline=null){if(maximumAttempts<1||maximumAttempts>120)throw new ArgumentOutOfRangeException(nameof(maximumAttempts));string? previous=null;var elapsed=System.Diagnostics.Stopwatch.StartNew();remainingDeadline??=()=>TimeSpan.FromHours(12)-elapsed.Elapsed;for(var attempt=0;attempt<maximumAttempts;attempt++){if(remainingDeadline()<=TimeSpan.Zero)break;TorvaRix.EtcEngine.InstallerReportResult result;try{result=await report();}catch(Exception error){result=new(0,1,"report-error-"+error.GetType().Name);}if(result.Status!=previous){try{log($"INSTALLER_REPORT acknowledged={result.Acknowledged} held={result.Held} status={result.Status}");}catch{}previous=result.Status;}if(result.Held==0&&result.Status is "acknowledged" or "no-outcomes")return 0;if(result.Status is "http-400" or "http-401" or "http-403" or "http-409")return 1;if(attempt+1<maximumAttempts){var remaining=remainingDeadline();if(remaining<=TimeSpan.Zero)break;var delay=TimeSpan.FromSeconds(Math.Min(300,30*(attempt+1)));try{await wait(delay<remaining?delay:remaining);}catch(OperationCanceledException){break;}}}
 // Reached when the budget runs out or a wait is cancelled. Stored outcomes are left in place for
 // a later attempt.
 try{log("INSTALLER_REPORT_DEFERRED retryBudgetEnded=true originalsPreserved=true");}catch{}return 1;}
 /// <summary>
 /// Expects exactly three arguments, with args[1] equal to "--log-directory". The lock file is
 /// opened with FileShare.None, so a second worker's open throws and that worker exits with 1. A
 /// linked lock file is refused before it is opened. One 12-hour token cancels both the report
 /// calls and the delays, and errors from the observation upload inside the callback do not affect
 /// the returned outcome result.
 /// </summary>
 internal static int ReportWorkerEntry(string[] args){using var observed=TorvaRix.EtcEngine.UpdateObservationOperation.Production("report");if(!IsAdministrator()){observed.Unconfirmed("permission-denied");return 3;}if(args.Length!=3||args[1]!="--log-directory"){observed.Unconfirmed("invalid-selection");return 64;}try{var log=CreateLog(LogDirectory(args[2]));CoreInstaller.Root(InstallerOutcomeOutbox.Root);TorvaRix.EtcEngine.AgentUpdateReceipts.ProtectDirectory(InstallerOutcomeOutbox.Root);var lockPath=Path.Combine(InstallerOutcomeOutbox.Root,".report-worker.lock");if(File.Exists(lockPath)&&(File.GetAttributes(lockPath)&FileAttributes.ReparsePoint)!=0)throw new IOException("linked-report-worker-owner");using var workerLock=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);using var deadline=new CancellationTokenSource(TimeSpan.FromHours(12));var code=RunReportWorkerAsync(async()=>{var result=await TorvaRix.EtcEngine.InstallerOutcomeReporting.TryExistingAgentAsync(Path.GetDirectoryName(InstallerOutcomeOutbox.Root)!,token:deadline.Token);try{TorvaRix.EtcEngine.InstallerStartedObservations.Capture(InstallerOutcomeOutbox.Root,TorvaRix.EtcEngine.UpdateObservationReporting.DirectoryPath,TorvaRix.EtcEngine.AgentUpdateReceipts.ProtectDirectory);await TorvaRix.EtcEngine.UpdateObservationReporting.TryExistingAgentAsync(Path.GetDirectoryName(InstallerOutcomeOutbox.Root)!,token:deadline.Token);}catch{}return result;},delay=>Task.Delay(delay,deadline.Token),log).GetAwaiter().GetResult();if(code==0)observed.Finish("unknown","not-attempted");else observed.Unconfirmed("report-unconfirmed");return code;}catch(Exception error){observed.Fail(error);Console.Error.WriteLine("설치 결과 보고를 보류합니다: "+error.GetType().Name);return 1;}}
 /// <summary>
 /// The worker runs from its own temp copy and is not awaited, so this process can exit while
 /// reporting continues. Any failure to copy or start it is recorded as an observation failure and
 /// logged as pending, never thrown.
 /// </summary>
 internal static void LaunchReportWorker(Action<string> log,string logDirectory){try{var helper=CopyHelper(Environment.ProcessPath??throw new IOException("reporter-image-unconfirmed"));var start=new System.Diagnostics.ProcessStartInfo(helper){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(helper)!};foreach(var value in new[]{"--report-installer-outcomes","--log-directory",LogDirectory(logDirectory)})start.ArgumentList.Add(value);using var process=System.Diagnostics.Process.Start(start)??throw new IOException("report-worker-not-started");log("INSTALLER_REPORT_WORKER_REQUESTED pid="+process.Id+" outcomeStillPending=true");}catch(Exception error){using var observed=TorvaRix.EtcEngine.UpdateObservationOperation.Production("report");observed.Fail(error);try{log("INSTALLER_REPORT_WORKER_PENDING type="+error.GetType().Name);}catch{}}}
 internal static SilentInstallOptions Parse(string[] args)
 {
  // The first argument selects the mode. "--silent-helper" marks the relaunched child and unlocks
  // the internal options below.
  if(args.Length==0||args[0] is not("--silent" or "--silent-helper"))throw new ArgumentException("무인 실행 옵션이 필요합니다.");
  var helper=args[0]=="--silent-helper";String? root=null,logDirectory=null,operationId=null,transferCommandId=null;bool? startAgent=null;int parentPid=0;long routeProtectionSequence=0;
  // Each option may appear once, and a value may not start with "--". --log-directory,
  // --wait-parent and --operation-id are accepted only in helper mode. --wait-parent needs two
  // positive numbers, and the second is parsed into routeProtectionSequence. The operation id must
  // be a 32-digit GUID in "N" form. A transfer command id must start with "ETCC-", be at most 256
  // characters and contain no control characters. Any unknown token throws.
  for(var i=1;i<args.Length;i++)switch(args[i]){case"--etc-root":if(root==null&&++i<args.Length&&!args[i].StartsWith("--",StringComparison.Ordinal))root=args[i];else throw new ArgumentException("--etc-root 로컬 절대 경로가 필요합니다.");break;case"--start-agent":case"--no-start-agent":if(startAgent.HasValue)throw new ArgumentException("Agent 실행 옵션은 한 번만 지정하세요.");startAgent=args[i]=="--start-agent";break;case"--log-directory":if(helper&&logDirectory==null&&++i<args.Length&&!args[i].StartsWith("--",StringComparison.Ordinal))logDirectory=args[i];else throw new ArgumentException("내부 로그 경로 옵션 오류");break;case"--wait-parent":if(helper&&parentPid==0&&i+2<args.Length&&int.TryParse(args[++i],out parentPid)&&parentPid>0&&long.TryParse(args[++i],out routeProtectionSequence)&&routeProtectionSequence>0)break;throw new ArgumentException("내부 부모 실행 식별값 오류");case"--operation-id":if(helper&&operationId==null&&++i<args.Length&&Guid.TryParseExact(args[i],"N",out _))operationId=args[i];else throw new ArgumentException("내부 실행 추적 번호 오류");break;case"--transfer-command-id":if(transferCommandId==null&&++i<args.Length&&args[i].StartsWith("ETCC-",StringComparison.Ordinal)&&args[i].Length<=256&&!args[i].Any(char.IsControl))transferCommandId=args[i];else throw new ArgumentException("기존 승인 명령 식별값 오류");break;default:throw new ArgumentException("지원하지 않는 무인 실행 옵션입니다.");}
  if(root==null)throw new ArgumentException("--etc-root 로컬 절대 경로가 필요합니다.");
  // With no --start-agent or --no-start-agent, the agent start defaults to true. For example,
  // "--silent --etc-root E:\Data --no-start-agent" gives root E:\Data, startAgent false and helper
  // false.
  return new(root,startAgent??true,helper,logDirectory,parentPid,routeProtectionSequence,operationId,transferCommandId);
 }
 private static string Absolute(string path){if(string.IsNullOrWhiteSpace(path)||!Path.IsPathFullyQualified(path))throw new IOException("로컬 절대 경로를 지정하세요.");return CoreInstaller.Root(path);}
 internal static string Preflight(string root,string? agentDirectory=null)
 {
  // Both paths must be fully qualified, and both pass through CoreInstaller.Root. With no agent
  // directory given, the fixed default agent directory is used.
  root=Absolute(root);var agent=Absolute(agentDirectory??@"D:\ELVATRO\TorvaRix\ETCAgent");
  if(!Directory.Exists(Path.GetPathRoot(root))||!Directory.Exists(Path.GetPathRoot(agent)))throw new IOException("ETC 데이터 및 Agent 설치 드라이브를 확인하세요.");
  // Rejects a data root nested inside the agent folder and an agent folder nested inside the root.
  // The separator suffix keeps "E:\ETC2" from matching "E:\ETC". Identical paths and a root that
  // names an existing file skip this check.
  if(!File.Exists(root)&&!root.Equals(agent,StringComparison.OrdinalIgnoreCase)&&(root.StartsWith(agent+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||agent.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))throw new IOException("ETC 데이터와 Agent 실행 폴더를 분리하세요.");
  // Refuses the Windows, Program Files and common application data folders and anything beneath
  // them. A folder the system reports as empty is skipped.
  foreach(var reserved in new[]{Environment.SpecialFolder.Windows,Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86,Environment.SpecialFolder.CommonApplicationData}){var value=Environment.GetFolderPath(reserved);if(!string.IsNullOrEmpty(value)&&(root.Equals(value,StringComparison.OrdinalIgnoreCase)||root.StartsWith(Path.TrimEndingDirectorySeparator(value)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))throw new IOException("시스템 폴더를 ETC 데이터로 사용하지 않습니다.");}
  if(File.Exists(Path.Combine(agent,"etc-root.txt"))&&!TorvaRix.EtcEngine.AgentInstallation.DataRoot(agent).Equals(root,StringComparison.OrdinalIgnoreCase))throw new IOException("Agent 설치가 다른 ETC 데이터에 연결되어 있습니다.");
  // Reports "Fresh" only when no agent executable, no existing sources and no launcher are
  // present. Any one of them makes the mode "Update".
  return !File.Exists(Path.Combine(agent,"ETCAgent.exe"))&&!TorvaRix.EtcEngine.AgentInstallation.ExistingSources(root).Any()&&!File.Exists(Path.Combine(root,"ETCLauncher.exe"))?"Fresh":"Update";
 }
 internal static async Task<int> ExecuteAsync(SilentInstallOptions options,bool administrator,Action<string> log,Func<SilentInstallOptions,Task> install,Func<SilentInstallOptions,Task<int>> helper,Func<string,string>? preflight=null,Func<string,TorvaRix.EtcEngine.UpdateObservationOperation>? observations=null)
 {
  using var observed=observations?.Invoke("review");
  if(!administrator){observed?.Unconfirmed("permission-denied","unchanged");try{log("ADMIN_REQUIRED exitCode=3");}catch{Console.Error.WriteLine("관리자 권한이 없고 설치 로그도 기록하지 못했습니다.");}return 3;}
  var installedConfirmed=false;
  // Preflight runs before anything is written. The "started" outcome is saved after the root is
  // normalised, so the stored root matches what later saves use.
  try{var mode=(preflight??(root=>Preflight(root)))(options.Root);log($"BEGIN mode={mode} startAgent={options.StartAgent}");options=options with{Root=CoreInstaller.Root(options.Root)};if(options.OperationId!=null)InstallerOutcomeOutbox.Save(new(options.OperationId,"started",options.Root,options.StartAgent,DateTimeOffset.UtcNow,null,false,false,null,"pending",false));
   // A non-helper run only delegates. Helper codes 0 and 10 count as an accepted handoff, and the
   // helper's code is returned unchanged. A helper run installs and then sets installedConfirmed.
   // A later exception in the outcome save or the log is therefore reported as "installed" with
   // the result pending, not as a failed install.
   if(!options.Helper){using var handoff=observations?.Invoke("handoff");var helperCode=await helper(options);if(helperCode is 0 or 10)handoff?.Finish("unknown","not-attempted");else handoff?.Unconfirmed("handoff-rejected");observed?.Finish("unknown","not-attempted");log("HELPER_EXIT exitCode="+helperCode);return helperCode;}await install(options);installedConfirmed=true;if(options.OperationId!=null)InstallerOutcomeOutbox.Save(new(options.OperationId,"installed",options.Root,options.StartAgent,DateTimeOffset.UtcNow,DateTimeOffset.UtcNow,true,options.StartAgent,null,"pending",false));log("COMPLETE exitCode=0 centralApprovalConfirmed=false apiReportConfirmed=false");observed?.Finish("installed","not-attempted");return 0;}
  catch(Exception exception){observed?.Fail(exception,installedConfirmed?"installed":"unknown");if(options.OperationId!=null){try{InstallerOutcomeOutbox.Save(InstallerOutcomeOutbox.Failure(options.OperationId,options.Root,options.StartAgent,exception,installedConfirmed));}catch(Exception storeError){log("OUTCOME_PENDING_STORAGE_FAILURE type="+storeError.GetType().Name);}}log((installedConfirmed?"FILES_INSTALLED_RESULT_PENDING":"FAILED")+" exitCode=1 type="+exception.GetType().Name+" detail="+exception.Message);return 1;}
 }
 /// <summary>
 /// A missing operation id gets a new GUID here, so the helper, the log and the outbox all share
 /// one id. The log folder defaults to the executable's own folder. Without admin rights the run
 /// exits with 3 after trying to log, and never elevates.
 /// </summary>
 internal static int Entry(string[] args){using var reviewed=TorvaRix.EtcEngine.UpdateObservationOperation.Production("review");SilentInstallOptions options;try{options=Parse(args);}catch(ArgumentException error){reviewed.Fail(error,"unchanged");Console.Error.WriteLine("무인 설치 옵션 오류. --silent --etc-root <path> [--no-start-agent]");return 64;}options=options with{OperationId=options.OperationId??Guid.NewGuid().ToString("N")};Action<string>? Log=null;try{var exe=Environment.ProcessPath??throw new IOException("실행 파일 경로 확인 실패");var logDirectory=LogDirectory(options.LogDirectory??Path.GetDirectoryName(exe)!);var log=CreateLog(logDirectory,options.OperationId);Log=log;if(!IsAdministrator()){reviewed.Unconfirmed("permission-denied","unchanged");try{log("ADMIN_REQUIRED exitCode=3");}catch{Console.Error.WriteLine("설치 로그를 기록하지 못했습니다.");}Console.Error.WriteLine("관리자/SYSTEM 권한으로 실행하세요. UAC를 우회하지 않습니다.");return 3;}
  // In helper mode, waits for the parent to exit. This does nothing when no parent PID was passed.
  log("ENTRY");WaitForParentAsync(options).GetAwaiter().GetResult();
  // The install delegate logs each progress percentage as a PROGRESS line.
  var code=ExecuteAsync(options,true,log,value=>CoreInstaller.InstallAsync(value.Root,log,percent=>log("PROGRESS percent="+percent),null,value.StartAgent,value.TransferCommandId,TorvaRix.EtcEngine.UpdateObservationOperation.Production),async value=>{
   var helperExe=CopyHelper(exe);var start=new System.Diagnostics.ProcessStartInfo(helperExe){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(helperExe)!};
   // Forwards the normalised root, the log folder, the operation id and the agent choice so the
   // helper rebuilds the same options. The log folder is passed explicitly because the helper runs
   // from the temp copy.
   foreach(var v in new[]{"--silent-helper","--etc-root",Absolute(value.Root),"--log-directory",logDirectory,"--operation-id",value.OperationId!,value.StartAgent?"--start-agent":"--no-start-agent"})start.ArgumentList.Add(v);
   if(value.TransferCommandId!=null){start.ArgumentList.Add("--transfer-command-id");start.ArgumentList.Add(value.TransferCommandId);}
   // The decision is taken from the original executable path, before the child starts, and the
   // same test inside BindParent decides whether --wait-parent is added.
   var startedHelper=CanWaitForHelper(exe,value.Root);
   BindParent(start,exe,value.Root);
   // When the parent must exit first, it returns 10 at once, and the helper records completion in
   // the shared log. Otherwise it waits for the helper and returns the helper's exit code.
   using var child=System.Diagnostics.Process.Start(start)??throw new IOException("무인 설치 helper 실행 실패");if(!startedHelper){log("HANDOFF_ACCEPTED exitCode=10 completionInLog=true");return 10;}await child.WaitForExitAsync();return child.ExitCode;},null,TorvaRix.EtcEngine.UpdateObservationOperation.Production).GetAwaiter().GetResult();
  // Only the helper reports outcomes, trying once inline and then handing any remaining retries to
  // the detached worker.
  if(options.Helper){ReportPendingAsync(log).GetAwaiter().GetResult();LaunchReportWorker(log,logDirectory);}
  if(code==0||code==10)reviewed.Finish("unknown","not-attempted");else reviewed.Unconfirmed("request-unconfirmed");
  return code;}
 catch(Exception exception){reviewed.Fail(exception);try{Log?.Invoke("FAILED exitCode=1 type="+exception.GetType().Name+" detail="+exception.Message);}catch{}Console.Error.WriteLine("무인 설치 실패: "+exception.GetType().Name+" · "+exception.Message);return 1;}
 }
}
