/*
 * Reads and changes the Windows footprint of the ETCAgent install: the scheduled task, the tray
 * Run values, the firewall rule, the running ETCAgent.exe processes, and the state files under the
 * common application data folder. CaptureCore builds an AgentState snapshot on a worker thread.
 * Conditions that break the canonical layout usually become blocker messages, while some
 * unreadable inputs throw. The setup, stop and restore methods compare fresh state against such
 * snapshots before they act. SwapRegistration writes a captured row back only while the current
 * row still equals the expected one. InvokeSetup runs a hash-checked setup child twice, first as a
 * preflight and then as a silent install. RestartOriginal relaunches the captured processes and
 * polls Capture until they are back.
 */
using System.Collections; using System.Diagnostics;using System.Runtime.InteropServices;using System.Security.AccessControl;using System.Security.Principal;using System.Text.Json;using System.Xml.Linq;using Microsoft.Win32;using TorvaRix.EtcEngine;
using TorvaRix.EtcAgentInstaller;
namespace TorvaRix.UtilitySuiteInstaller.AgentMaintenance;
public sealed class WindowsAgentMaintenanceRuntime : IAgentMaintenanceRuntime
{
 /// <summary>
 /// executableOnly adds "--executable-only" to both setup child runs and requires the child's plan
 /// and journal to confirm it. It also skips the product and version check of the canonical image
 /// in CaptureCore. childProgress is only forwarded to AgentSetupChildMonitor.ObserveWriting.
 /// </summary>
 bool executableOnly;Action<string>? childProgress;
 /// <summary>
 /// TaskName is also the ProductName the canonical image must report in CaptureCore, so renaming
 /// the task changes image recognition too.
 /// </summary>
 const string Canonical=AgentInstallation.DirectoryPath,TaskName="TorvaRix ETC Server Agent",RunName="TorvaRix ETC Agent Tray",RuleName="TorvaRix ETC Local Settings";
 /// <summary>
 /// Both values are passed straight to ITaskFolder.RegisterTask: the first as the flags for
 /// restoring a captured task, the second as the logon type for every registration made here.
 /// </summary>
 const int TaskCreateOrUpdateIgnoreTriggers=38,TaskLogonServiceAccount=5;
 /// <summary>
 /// QueryGate and query are static, so at most one CaptureCore runs per process across all
 /// instances. A capture that timed out stays in query and makes every later capture throw until it
 /// completes.
 /// </summary>
 static readonly object QueryGate=new();
 static Task<AgentState>? query;
 /// <summary>
 /// Both parameters default so that a plain instance behaves as a full install that reports no
 /// child progress.
 /// </summary>
 public WindowsAgentMaintenanceRuntime(bool executableOnly=false,Action<string>? childProgress=null){this.executableOnly=executableOnly;this.childProgress=childProgress;}
 public bool ExecutableOnly=>executableOnly;
 /// <summary>
 /// Builds the role/owner-SID pairs expected at startup: one per running process, plus ("server",
 /// SYSTEM) when the task's single Exec is the canonical image. It adds ("tray", current user) for
 /// each Run value whose text is exactly the quoted image path followed by " --tray".
 /// TaskExecutable throws on a foreign task action or account, so this method does too.
 /// </summary>
 public AgentOwnerBinding[] StartupOwnerBindings(AgentState state)
 {
  var expectedTask=Path.Combine(Canonical,"ETCAgent.exe");var result=state.Processes.Select(process=>new AgentOwnerBinding(process.Role,process.OwnerSid)).ToList();
  var task=state.Registrations.SingleOrDefault(registration=>registration.Kind=="task"&&registration.Key==TaskName);
  if(task?.Value is not null&&Same(TaskExecutable(task.Value),expectedTask))result.Add(new AgentOwnerBinding("server","S-1-5-18"));
  using var identity=WindowsIdentity.GetCurrent();
  // Tray bindings are added only from an interactive session (session id above 0) and only when
  // the token has a user SID.
  if(Process.GetCurrentProcess().SessionId>0&&identity.User is not null)foreach(var run in state.Registrations.Where(registration=>registration.Kind=="run"&&registration.Value is not null))
  {var data=JsonSerializer.Deserialize<RunData>(run.Value!);if(data?.Value=="\""+expectedTask+"\" --tray")result.Add(new AgentOwnerBinding("tray",identity.User.Value));}
  // Distinct relies on record value equality, so duplicates from several Run hives collapse to one
  // pair.
  return result.Distinct().ToArray();
 }
 /// <summary>
 /// These records are the JSON payloads stored in AgentRegistration.Value. RunData.Kind holds the
 /// RegistryValueKind as an int, where 1 is String and 2 is ExpandString, the only kinds accepted
 /// elsewhere.
 /// </summary>
 sealed record TaskData(string Xml,string Security,bool Enabled);sealed record RunData(int Kind,string Value);
 /// <summary>
 /// The order is significant: StartupRegistrations zips its values against this array by position.
 /// FirewallFields and SwapRegistration read and write the rule's properties in this same order.
 /// </summary>
 static readonly string[] FirewallProperties={"Name","Description","ApplicationName","ServiceName","Protocol","LocalPorts","RemotePorts","LocalAddresses","RemoteAddresses","Direction","Interfaces","InterfaceTypes","Enabled","Grouping","Profiles","EdgeTraversal","Action","EdgeTraversalOptions","LocalAppPackageId","LocalUserOwner","LocalUserAuthorizedList","RemoteUserAuthorizedList","RemoteMachineAuthorizedList","SecureFlags"};
 /// <summary>
 /// InvokeSetup sets this to null at its start. It is non-null only after a successful run: either
 /// the marker "already-current-no-transaction", or the journal path and its hash joined by "|".
 /// </summary>
 string? _txn;public string? TransactionProof=>_txn;
 static string State=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"TorvaRix","ETCAgent");
 static string Serialize<T>(T x)=>JsonSerializer.Serialize(x);
 /// <summary>
 /// Creates the COM object for the ProgID, runs f on it and always calls FinalReleaseComObject
 /// afterwards. f must therefore finish every use of the object and return plain data. A missing
 /// ProgID becomes an IOException.
 /// </summary>
 static T Com<T>(string id,Func<dynamic,T> f)
 {dynamic? raw=null;try{raw=Activator.CreateInstance(Type.GetTypeFromProgID(id)??throw new IOException("Windows COM unavailable"));return f(raw);}
  finally{if(raw!=null)Marshal.FinalReleaseComObject(raw);}}
 /// <summary>
 /// Connect() with no arguments binds to the local Task Scheduler before f sees the service.
 /// </summary>
 static T Scheduler<T>(Func<dynamic,T> f)=>Com("Schedule.Service",s=>{s.Connect();return f(s);});
 /// <summary>
 /// This single HResult is the only error treated as "task absent". Any other GetTask failure
 /// propagates.
 /// </summary>
 internal static bool IsMissingScheduledTask(Exception error)=>error.HResult==unchecked((int)0x80070002);
 /// <summary>
 /// Returns null when the root folder has no task named TaskName. Otherwise it returns JSON of the
 /// task XML, its security descriptor string and its Enabled flag. RestartOriginal compares this
 /// string exactly with a captured one, so the serialized shape must stay stable.
 /// </summary>
 static string? TaskValue()
 {return Scheduler(s=>{dynamic? folder=null,raw=null;try{folder=s.GetFolder("\\");try{raw=folder.GetTask(TaskName);}
  catch(Exception error) when(IsMissingScheduledTask(error)){return null;}
  return Serialize(new TaskData(raw.Xml,(string)raw.GetSecurityDescriptor(7),(bool)raw.Enabled));}
  finally{if(raw!=null)Marshal.FinalReleaseComObject(raw);if(folder!=null)Marshal.FinalReleaseComObject(folder);}});}
 /// <summary>
 /// Reads every FirewallProperties entry by late-bound property get. A non-empty Interfaces array
 /// throws because it cannot be represented. An empty one is stored as null, and SwapRegistration
 /// skips that property when it rebuilds the rule.
 /// </summary>
 static Dictionary<string,object?> FirewallFields(dynamic r){var d=new Dictionary<string,object?>();foreach(var p in FirewallProperties){object? v=r.GetType().InvokeMember(p,System.Reflection.BindingFlags.GetProperty,null,r,null);if(p=="Interfaces"&&v is Array a){if(a.Length!=0)throw new IOException("Interface-bound firewall unsupported");v=null;}d.Add(p,v);}return d;}
 /// <summary>
 /// Walks all firewall rules and releases each one after the name check. It returns null when no
 /// rule is named RuleName and throws when two or more are. One match returns its serialized
 /// fields.
 /// </summary>
 static string? FirewallValue()=>Com("HNetCfg.FwPolicy2",(dynamic p)=>{var matches=new List<string>();foreach(dynamic r in (System.Collections.IEnumerable)p.Rules){try{if((string)r.Name==RuleName){matches.Add(Serialize(FirewallFields(r)));}}finally{Marshal.FinalReleaseComObject(r);}}if(matches.Count>1)throw new IOException("Duplicate firewall name blocked");return matches.SingleOrDefault();});
 /// <summary>
 /// Always yields one task row, then four run rows (HKLM and HKCU, each in the 64-bit and 32-bit
 /// views) keyed like "LocalMachine:Registry64", and optionally one firewall row. A null Value
 /// means absent. Raw values are read without expanding environment names, and any non-string Run
 /// value throws instead of becoming a row.
 /// </summary>
 static AgentRegistration[] Registrations(bool includeFirewall=true)
 {var rows=new List<AgentRegistration>{new("task",TaskName,OperatingSystem.IsWindows()?TaskValue():null)};foreach(var hive in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser})foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32}){using var root=RegistryKey.OpenBaseKey(hive,view);using var run=root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");var raw=run?.GetValue(RunName,null,RegistryValueOptions.DoNotExpandEnvironmentNames);if(raw is not null&&raw is not string)throw new IOException("Unknown Run type");rows.Add(new AgentRegistration("run",hive+":"+view,raw is null?null:Serialize(new RunData((int)run!.GetValueKind(RunName),(string)raw!))));}
    if(includeFirewall)rows.Add(new AgentRegistration("firewall",RuleName,FirewallValue()));return rows.ToArray();}
 /// <summary>
 /// Passes no firewall row because ValidateOwnedStartup rejects every kind other than task and run.
 /// </summary>
 public static void DemandOwnedStartup(string[] allowedExactAgentPaths)=>ValidateOwnedStartup(Registrations(false),allowedExactAgentPaths);
 /// <summary>
 /// Requires 1 to 8 allowed paths, each normalized through AgentMaintenanceService.Safe and named
 /// ETCAgent.exe. Every present row must then point at one of them. For example, with
 /// C:\A\ETCAgent.exe allowed, a Run value passes only if it is exactly "\"C:\A\ETCAgent.exe\"
 /// --tray" with kind 1 or 2. Absent rows are skipped.
 /// </summary>
 internal static void ValidateOwnedStartup(IEnumerable<AgentRegistration> registrations,string[] allowedExactAgentPaths)
 {if(allowedExactAgentPaths.Length is <1 or >8)throw new IOException("Exact Agent startup path allowlist required");var allowed=allowedExactAgentPaths.Select(AgentMaintenanceService.Safe).ToArray();if(allowed.Any(p=>!Path.GetFileName(p).Equals("ETCAgent.exe",StringComparison.OrdinalIgnoreCase)))throw new IOException("Agent startup image filename mismatch");
  foreach(var registration in registrations)if(registration.Value!=null)
  {if(registration.Kind=="task"){var image=TaskExecutable(registration.Value);if(registration.Key!=TaskName||image==null||!allowed.Any(p=>Same(p,image)))throw new IOException("Foreign task ownership blocked before stop");continue;}
   if(registration.Kind=="run"){var data=JsonSerializer.Deserialize<RunData>(registration.Value)??throw new IOException("Missing Run metadata");if(data.Kind is not (1 or 2)||!allowed.Any(p=>data.Value=="\""+p+"\" --tray"))throw new IOException("Foreign Run ownership blocked before stop");}else throw new IOException("Unknown startup registration kind blocked");}}
 /// <summary>
 /// Compares full paths case-insensitively. Relative inputs resolve against the current directory,
 /// and a null input throws, which Ready relies on catching.
 /// </summary>
 static bool Same(string a,string b)=>string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Returns the Command of the task's single Exec. The XML must have exactly one action, that
 /// action must be an Exec whose trimmed Arguments are "--server", and the UserId must be SYSTEM in
 /// one of three spellings. Elements are matched by local name, so the task namespace is ignored.
 /// </summary>
 static string? TaskExecutable(string? value)
 {
  if(value==null)return null;
  var doc=XDocument.Parse(JsonSerializer.Deserialize<TaskData>(value)!.Xml);var execs=doc.Descendants().Where(x=>x.Name.LocalName=="Exec").ToArray();var user=doc.Descendants().SingleOrDefault(x=>x.Name.LocalName=="UserId")?.Value;
  // Single on Actions throws when the XML has no Actions element or more than one, so such a task
  // fails here rather than being judged foreign.
  var foreign=execs.Length!=1||doc.Descendants().Single(x=>x.Name.LocalName=="Actions").Elements().Count()!=1||execs[0].Elements().SingleOrDefault(x=>x.Name.LocalName=="Arguments")?.Value.Trim()!="--server";
  if(foreign||user is not ("S-1-5-18" or "SYSTEM" or @"NT AUTHORITY\SYSTEM"))throw new IOException("Foreign task action/account blocked");
  return execs[0].Elements().Single(x=>x.Name.LocalName=="Command").Value;
 }
 /// <summary>
 /// Maps a process to a role from its command line. The executable may appear quoted or bare at the
 /// start, and the remainder must be empty or start with whitespace. For example,
 /// "\"C:\A\ETCAgent.exe\" --tray" gives tray, the bare path alone gives server, and
 /// "C:\A\ETCAgent.exe2" gives unknown.
 /// </summary>
 public static string ClassifyProcessRole(string executable,string commandLine)
 {
  if(string.IsNullOrWhiteSpace(executable)||string.IsNullOrWhiteSpace(commandLine))return "unknown";
  var line=commandLine.Trim();var quoted="\""+executable+"\"";string rest;
  if(line.StartsWith(quoted,StringComparison.OrdinalIgnoreCase))rest=line[quoted.Length..];else if(line.StartsWith(executable,StringComparison.OrdinalIgnoreCase))rest=line[executable.Length..];else return "unknown";
  // Rejects a longer name that merely starts with the executable path, such as "...ETCAgent.exe2".
  if(rest.Length>0&&!char.IsWhiteSpace(rest[0]))return "unknown";
  return rest.Trim() switch{""or"--server"=>"server","--tray"=>"tray",_=>"unknown"};
 }
 /// <summary>
 /// Lists every process named ETCAgent.exe through WMI. Any one with another path, an unknown role
 /// or an owner lookup failure throws, which aborts the whole capture. Each row pairs the PID with
 /// its start time, image hash and session so that StopExact can later detect PID reuse. Rows are
 /// ordered by PID so that serialized snapshots compare equal.
 /// </summary>
 static AgentProcess[] Processes(string target)
 {
  var rows=new List<AgentProcess>();
  Com<int>("WbemScripting.SWbemLocator",(dynamic locator)=>{dynamic? service=null,results=null;try{service=locator.ConnectServer(".","root\\cimv2");results=service.ExecQuery("SELECT ProcessId,ExecutablePath,CommandLine FROM Win32_Process WHERE Name='ETCAgent.exe'");
   foreach(dynamic item in (IEnumerable)results){try{int pid=Convert.ToInt32(item.Properties_.Item("ProcessId").Value);string path=Convert.ToString(item.Properties_.Item("ExecutablePath").Value)??"";string commandLine=Convert.ToString(item.Properties_.Item("CommandLine").Value)??"";
    if(!Same(path,target))throw new IOException("Foreign Agent process path blocked");var role=ClassifyProcessRole(path,commandLine);if(role=="unknown")throw new IOException("Unknown Agent process arguments blocked");
    // Cross-checks the WMI path against the live process's main module, so a PID that was reused
    // between the query and this call throws.
    using var raw=Process.GetProcessById(pid);if(!Same(raw.MainModule?.FileName??"",path))throw new IOException("Process binding changed");
    dynamic owner=item.ExecMethod_("GetOwnerSid");string sid;try{if(Convert.ToInt32(owner.Properties_.Item("ReturnValue").Value)!=0)throw new IOException("Process owner SID unavailable");sid=Convert.ToString(owner.Properties_.Item("Sid").Value)??throw new IOException("Missing owner SID");}finally{Marshal.FinalReleaseComObject(owner);}
    rows.Add(new AgentProcess(pid,raw.StartTime.ToUniversalTime().Ticks,path,AgentMaintenanceService.Hash(path),role,sid,raw.SessionId));}finally{Marshal.FinalReleaseComObject(item);}}
   return 0;}finally{if(results!=null)Marshal.FinalReleaseComObject(results);if(service!=null)Marshal.FinalReleaseComObject(service);}});
  return rows.OrderBy(x=>x.Pid).ToArray();
 }
 /// <summary>
 /// Uses the store's own rule to pick the management-security files that may change at runtime,
 /// which Protected leaves out of its hashed set.
 /// </summary>
 static bool MutableV2(string path)=>DeviceIdentityV2Store.IsInstallerRuntimeMetadataPath(path,Path.Combine(State,"management-security"));
 /// <summary>
 /// Returns null when no binding file exists. Otherwise the stored record must exist, its lease
 /// must verify and its ETC root hash must match root, or this throws. The result is the binding
 /// hash.
 /// </summary>
 static string? V2Binding(string root)
 {var store=new DeviceIdentityV2Store(Path.Combine(State,"management-security"));if(!File.Exists(store.PathFor))return null;var data=(store.Read()?.Data)??throw new IOException("Device binding missing");new DeviceContinuityClient(store).VerifyStoredLease(data);if (data.EtcRootSha256!=DeviceIdentityV2Store.RootHash(root))throw new IOException("Device binding ETC root mismatch");return DeviceIdentityV2Store.BindingHash(data);}
 /// <summary>
 /// Reads server-ready.json. The start counts as acknowledged only if its pid is a running server,
 /// its executable and root match, the image hash matches, and the file was written no earlier than
 /// the process start. When schemaVersion is present, startedAt must also equal the start ticks
 /// exactly. Any exception yields AgentStartupReadiness.Unknown.
 /// </summary>
 static AgentStartupReadiness Ready(string target,string root,AgentProcess[] processes)
 {
  try{using var doc=JsonDocument.Parse(File.ReadAllBytes(Path.Combine(State,"server-ready.json")));var r=doc.RootElement;var server=processes.Single(x=>x.Pid==r.GetProperty("pid").GetInt32()&&x.Role=="server");var acknowledgedStart=Same(r.GetProperty("executable").GetString(),target)&&Same(r.GetProperty("etcRoot").GetString(),root)&&server.Sha256==AgentMaintenanceService.Hash(target)&&File.GetLastWriteTimeUtc(Path.Combine(State,"server-ready.json")).Ticks>=server.StartTicks;if(r.TryGetProperty("schemaVersion",out _))acknowledgedStart&=r.TryGetProperty("startedAt",out var at)&&DateTimeOffset.TryParse(at.GetString(),out var parsed)&&parsed.UtcDateTime.Ticks==server.StartTicks;return AgentStartupReadiness.Read(r,acknowledgedStart);}catch{return AgentStartupReadiness.Unknown;}
 }
 /// <summary>
 /// Both entry points share CaptureBound. Only CaptureForAuthorizedUpdate tolerates the calling
 /// process itself being ETCAgentUpdater.
 /// </summary>
 public AgentState Capture(string etcRoot)=>CaptureBound(etcRoot,false);
 public AgentState CaptureForAuthorizedUpdate(string etcRoot)=>CaptureBound(etcRoot,true);
 /// <summary>
 /// Starts CaptureCore on the thread pool under QueryGate and waits up to 15 seconds. The
 /// OnlyOnFaulted continuation reads the exception so a later failure is observed.
 /// GetAwaiter().GetResult() rethrows CaptureCore's own exception rather than an
 /// AggregateException.
 /// </summary>
 AgentState CaptureBound(string etcRoot,bool allowSelfUpdater)
 {Task<AgentState> snapshot;lock(QueryGate){if(query is not null&&!query.IsCompleted)throw new IOException("Read-only Agent state query still pending; mutation blocked");snapshot=query=Task.Run(()=>CaptureCore(etcRoot,allowSelfUpdater));snapshot.ContinueWith(t=>_=t.Exception,TaskContinuationOptions.OnlyOnFaulted);}if(!snapshot.Wait(TimeSpan.FromSeconds(15)))throw new IOException("Read-only Agent state query timed out; mutation blocked");return snapshot.GetAwaiter().GetResult();}
 /// <summary>
 /// Most layout problems are collected as blocker strings so the caller sees them all. Failures in
 /// Processes, V2Binding or the Registrations read itself throw instead. Throws on any non-Windows
 /// platform.
 /// </summary>
 AgentState CaptureCore(string etcRoot,bool allowSelfUpdater=false)
 {
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();
  var root=AgentMaintenanceService.Safe(etcRoot);AgentMaintenanceService.Safe(Canonical);var target=Path.Combine(Canonical,"ETCAgent.exe");var marker=Path.Combine(Canonical,"etc-root.txt");var blockers=new List<string>();
  var files=new[]{target,marker}.Select(x=>new AgentFile(x,AgentMaintenanceService.FileHashOrNull(x))).ToArray();
  // etc-root.txt records the data root of the existing install. A different root blocks, and an
  // unreadable marker throws.
  if(File.Exists(marker)&&!Same(File.ReadAllText(marker).Trim(),root))blockers.Add("Different existing ETC data root blocked");
  // A copy of ETCAgent.exe in any of these other locations, including the data root and its
  // Controller folder, blocks. The canonical directory is excluded by comparison.
  foreach(var historical in new[]{@"D:\SysLink\ETCAgent",@"D:\Etc\SysLink",@"D:\Etc\SysLink\ETCAgent",@"D:\Etc\SysLink\TorvaRix",root,Path.Combine(root,"Controller")})if(!Same(historical,Canonical)&&File.Exists(Path.Combine(historical,"ETCAgent.exe")))blockers.Add("Migration/duplicate Agent image requires dedicated recovery");
  if(File.Exists(target))
  {var info=FileVersionInfo.GetVersionInfo(target);if(!executableOnly&&(info.ProductName!=TaskName||info.OriginalFilename!="ETCAgent.dll"||!Version.TryParse(info.FileVersion,out _)))blockers.Add("Unrecognized canonical Agent image blocked");}
  if(!File.Exists(target)&&File.Exists(marker))blockers.Add("Orphan data marker blocked");
  // Parse or ownership errors for a single row are caught and stored as their message. A foreign
  // task action therefore becomes a blocker rather than ending the capture.
  var registrations=Registrations();foreach(var registration in registrations)if(registration.Value!=null)try{if(registration.Kind=="task"&&!Same(TaskExecutable(registration.Value)!,target))blockers.Add("Migration/task foreign path blocked");if(registration.Kind=="run"){var data=JsonSerializer.Deserialize<RunData>(registration.Value)!;if(data.Kind is not (1 or 2)||data.Value!="\""+target+"\" --tray")blockers.Add("Foreign/custom Run blocked");}if(registration.Kind=="firewall"){using var doc=JsonDocument.Parse(registration.Value);if(!Same(doc.RootElement.GetProperty("ApplicationName").GetString(),target))blockers.Add("Foreign firewall path blocked");}}catch(Exception error){blockers.Add(error.Message);}
  // ETCAgentSetup always blocks. ETCAgentUpdater blocks unless allowSelfUpdater is set and the
  // running copy is the current process.
  foreach(var helperName in new[]{"ETCAgentUpdater","ETCAgentSetup"}){var helpers=Process.GetProcessesByName(helperName);try{if(helpers.Any(p=>!allowSelfUpdater||helperName!="ETCAgentUpdater"||p.Id!=Environment.ProcessId))blockers.Add("Agent updater/setup helper active");}finally{foreach(var helper in helpers)helper.Dispose();}}
  var processes=Processes(target);using(var actor=WindowsIdentity.GetCurrent()){var sid=actor.User?.Value;var actorSession=Process.GetCurrentProcess().SessionId;foreach(var process in processes)
  {if(process.Role=="server"&&!CanRestoreWorker(process.OwnerSid,process.SessionId,sid??"",actorSession,new WindowsPrincipal(actor).IsInRole(WindowsBuiltInRole.Administrator)))blockers.Add("Worker must remain SYSTEM/session0 or exact current administrator/session");if(process.Role=="tray"&&(process.OwnerSid!=sid||process.SessionId!=actorSession))blockers.Add("Tray actor/session cannot be safely restored");}}
  // Single is sound because Registrations always returns exactly one task row. A running server
  // needs that row present and enabled.
  if(processes.Any(x=>x.Role=="server")){var taskReg=registrations.Single(x=>x.Kind=="task");if(taskReg.Value==null||!JsonSerializer.Deserialize<TaskData>(taskReg.Value!)!.Enabled)blockers.Add("Running SYSTEM worker without enabled owned task cannot be restored");}if(processes.Count(x=>x.Role=="server")>1)blockers.Add("Multiple workers blocked");
  // files[0] is the image. With no image, any process or any present registration is reported as
  // an orphan.
  if(files[0].Sha256==null&&(processes.Length!=0||registrations.Any(x=>x.Value!=null)))blockers.Add("Orphan registration blocked");
  var readiness=Ready(target,root,processes);
  var binding=V2Binding(root);
  // ManualStop is only the existence of stop-request.json, which RestartOriginal uses to skip
  // restarts.
  return new AgentState(Canonical,root,files,registrations,processes,File.Exists(Path.Combine(State,"local-operations","stop-request.json")),readiness.OperationalReady,blockers.ToArray(),Protected(root),binding,readiness.StartupVerified,readiness.Readiness,readiness.RegistrationState,readiness.ReasonCode);
 }
 /// <summary>
 /// Collects the identity files that must survive an install: the management-security tree minus
 /// its runtime-mutable files, central-agent.json, and every server-identity.json under
 /// Settings\AgentServers. Missing files are dropped, and the rest are sorted case-insensitively
 /// and hashed so that equal states serialize equally.
 /// </summary>
 static AgentFile[] Protected(string root)
 {
  var paths=new List<string>();var durable=Path.Combine(State,"management-security");
  if(Directory.Exists(durable)){AgentMaintenanceService.Safe(durable);foreach(var path in Directory.EnumerateFiles(durable,"*",SearchOption.AllDirectories)){AgentMaintenanceService.Safe(path);if(!MutableV2(path))paths.Add(path);}}
  paths.Add(Path.Combine(State,"central-agent.json"));var settings=Path.Combine(root,"Settings","AgentServers");if(Directory.Exists(settings))foreach(var file in Directory.EnumerateFiles(settings,"server-identity.json",SearchOption.AllDirectories)){AgentMaintenanceService.Safe(file);paths.Add(file);}
  return paths.Where(File.Exists).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).Select(x=>new AgentFile(x,AgentMaintenanceService.Hash(x))).ToArray();
 }
 /// <summary>
 /// Replaces the directory ACL with a protected one that neither inherits nor keeps inherited
 /// rules. It grants full control only to LocalSystem and the built-in Administrators, inherited by
 /// subfolders and files.
 /// </summary>
 public void Protect(string directory)
 {
  var security=new DirectorySecurity();
  security.SetAccessRuleProtection(true,false);
  foreach(var sidType in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})
   security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidType,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  new DirectoryInfo(directory).SetAccessControl(security);
 }
 /// <summary>
 /// Fails if inheritance is not protected, or if any allow rule for another SID carries a create,
 /// append, attribute, delete, permission or ownership right. Read rights for others and deny rules
 /// pass. Inherited rules are included in the check.
 /// </summary>
 public void VerifyProtected(string directory)
 {AgentMaintenanceService.Safe(directory);var security=new DirectoryInfo(directory).GetAccessControl();if(!security.AreAccessRulesProtected)throw new IOException("Receipt ACL is not protected");var allowed=new[]{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null).Value,new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null).Value};foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&!allowed.Contains(((SecurityIdentifier)rule.IdentityReference).Value)&&(rule.FileSystemRights&(FileSystemRights.CreateFiles|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership))!=0)throw new IOException("Foreign receipt writer blocked");}
 /// <summary>
 /// Runs the setup only if a new Capture serializes identically to expectedBefore, so any change,
 /// even a process or readiness difference, aborts. The mode is "Fresh" without an image and
 /// "Update" with one. Existing journal hashes are recorded before the child runs, and the file
 /// hash is checked before launch, after the preflight and by the child monitor.
 /// </summary>
 public int InvokeSetup(string path,string sha,string etcRoot,AgentState expectedBefore)
 {
  if(JsonSerializer.Serialize(expectedBefore)!=JsonSerializer.Serialize(Capture(etcRoot)))throw new IOException("State changed at setup adapter boundary");
  var mode=expectedBefore.Files.Single(x=>Path.GetFileName(x.Path).Equals("ETCAgent.exe",StringComparison.OrdinalIgnoreCase)).Sha256==null?"Fresh":"Update";_txn=null;
  var uninstall=Path.Combine(State,"InstallerTransactions");AgentMaintenanceService.Safe(uninstall);
  var journals=Directory.Exists(uninstall)?Directory.GetFiles(uninstall,"journal.json",SearchOption.AllDirectories).ToDictionary(x=>x,AgentMaintenanceService.Hash,StringComparer.OrdinalIgnoreCase):new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  if(AgentMaintenanceService.Hash(path)!=sha.ToUpperInvariant())throw new IOException("Setup changed before launch");
  using var actor=WindowsIdentity.GetCurrent();if(!new WindowsPrincipal(actor).IsInRole(WindowsBuiltInRole.Administrator))throw new IOException("Administrator required");
  // Without executableOnly the fourth argument repeats "--check-only".
  using(var check=Process.Start(new ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,ArgumentList={"--check-only","--etc-root",etcRoot,executableOnly?"--executable-only":"--check-only"}})??throw new IOException("Setup preflight not started")){
   // Both pipes are read asynchronously before waiting, so a child filling one pipe cannot stall
   // the exit wait.
   var stdout=check.StandardOutput.ReadToEndAsync();var stderr=check.StandardError.ReadToEndAsync();
   // A child still running after 30 seconds is reported with its PID and start ticks so that the
   // pending child can be tracked.
   if(!check.WaitForExit(30_000))throw new AgentSetupChildPendingException("readonly-preflight-child-still-running",check.Id,check.StartTime.ToUniversalTime().Ticks,path,sha,true,false);
   if(!AgentSetupChildMonitor.Drain(stdout,stderr,TimeSpan.FromSeconds(5),()=>{check.StandardOutput.Close();check.StandardError.Close();}))throw new AgentSetupChildPendingException("preflight-output-drain-timeout",check.Id,check.StartTime.ToUniversalTime().Ticks,path,sha,true,true);
   if(check.ExitCode!=0)throw new IOException("Validated AgentSetup rejected preflight: "+stderr.Result);
   // An Update request accepts a plan of Update or AlreadyCurrent, while Fresh accepts only Fresh.
   // The plan's AgentDirectory and DataRoot must also match the canonical directory and etcRoot.
   using var outcome=JsonDocument.Parse(stdout.Result.Trim());var plan=outcome.RootElement;var observedMode=plan.GetProperty("mode").GetString();if(executableOnly&&(!plan.TryGetProperty("executableOnly",out var exactMode)||!exactMode.GetBoolean()))throw new IOException("Agent child executable-only preflight contract missing");if((observedMode!=mode&&observedMode!="AlreadyCurrent")||(observedMode=="AlreadyCurrent"&&mode=="Fresh")||!Same(plan.GetProperty("AgentDirectory").GetString(),Canonical)||!Same(plan.GetProperty("DataRoot").GetString(),etcRoot))throw new IOException("Migration/unknown AgentSetup plan blocked");if(AgentMaintenanceService.Hash(path)!=sha.ToUpperInvariant())throw new IOException("Setup changed after preflight");
  }
  // The observation directory is created and then locked down and verified before the child is
  // started writing into it.
  var observation=Path.Combine(State,"installer-child-observation");Directory.CreateDirectory(observation);Protect(observation);VerifyProtected(observation);
  using var run=AgentSetupChildMonitor.StartWriting(new ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,ArgumentList={"--silent","--etc-root",etcRoot,"--wait-seconds","60",executableOnly?"--executable-only":"--silent"}},path,sha,observation,out var observationFile,out var exactChild,null);
  AgentSetupChildMonitor.ObserveWriting(run,path,sha,observation,childProgress,observationFile,exactChild);
  // A non-zero child exit is returned as it stands, with TransactionProof left null.
  if(run.ExitCode!=0)return run.ExitCode;
  // A journal counts as new if it did not exist before or its hash changed.
  var newJournals=Directory.Exists(uninstall)?Directory.GetFiles(uninstall,"journal.json",SearchOption.AllDirectories).Where(x=>!journals.TryGetValue(x,out var h)||AgentMaintenanceService.Hash(x)!=h).ToArray():Array.Empty<string>();
  // No new journal means the install was already current. The only accepted transaction is exactly
  // one journal that did not exist before. Several new journals, or a changed old one, throw.
  if(newJournals.Length==0){_txn="already-current-no-transaction";return 0;}if(newJournals.Length!=1||journals.ContainsKey(newJournals[0]))throw new IOException("Ambiguous/new Agent transaction proof");
  // The journal must be committed, in the same mode, for the same data root and canonical target.
  // Under executableOnly it must also state executableOnly true.
  AgentMaintenanceService.Safe(newJournals[0]);using var doc=JsonDocument.Parse(File.ReadAllBytes(newJournals[0]));var j=doc.RootElement;if(executableOnly&&(!j.TryGetProperty("executableOnly",out var provedExecutableOnly)||!provedExecutableOnly.GetBoolean()))throw new IOException("Agent child transaction did not prove executable-only mode");if(j.GetProperty("state").GetString()!="committed"||j.GetProperty("mode").GetString()!=mode||!Same(j.GetProperty("DataRoot").GetString(),etcRoot)||!Same(j.GetProperty("Target").GetString(),Path.Combine(Canonical,"ETCAgent.exe")))throw new IOException("Agent transaction does not match exact install");
  _txn=newJournals[0]+"|"+AgentMaintenanceService.Hash(newJournals[0]);
  return 0;
 }
 /// <summary>
 /// Runs its callback on every Dispose call.
 /// </summary>
 sealed class Release(Action done):IDisposable{public void Dispose()=>done();}
 /// <summary>
 /// Takes the global install mutex without waiting (an abandoned mutex counts as owned), then opens
 /// the core-update and settings-apply gate files in that order. If any gate fails to open,
 /// everything already taken is released. The returned handle must be disposed on the acquiring
 /// thread, because ReleaseMutex is only valid on the owning thread.
 /// </summary>
 public IDisposable FenceUninstall(string etcRoot)
 {
  var gate=new Mutex(false,"Global\\TorvaRix.ETCAgent.UnattendedInstall");bool owned;try{owned=gate.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
  if(!owned){gate.Dispose();throw new IOException("Agent install is active");}var streams=new List<FileStream>();
  try{foreach(var gatePath in new[]{Path.Combine(State,"core-update.lock"),Path.Combine(AgentMaintenanceService.Safe(etcRoot),"Settings","Controller","settings-apply.lock")}){AgentMaintenanceService.Safe(gatePath);streams.Add(FileSafety.OpenGate(gatePath));}
   return new Release(()=>{foreach(var stream in streams)stream.Dispose();gate.ReleaseMutex();gate.Dispose();});}
  catch{foreach(var stream in streams)stream.Dispose();gate.ReleaseMutex();gate.Dispose();throw;}
 }
 /// <summary>
 /// Kills a process only if a fresh WMI listing contains a record equal to p in every field, the
 /// image hash and canonical path still match, the role is server or tray, and the live start time
 /// still equals p.StartTicks. That last check rules out a reused PID. It waits up to 10 seconds
 /// for exit.
 /// </summary>
 public void StopExact(AgentProcess p)
 {
  var fresh=Processes(Path.Combine(Canonical,"ETCAgent.exe"));if(!fresh.Any(x=>x==p))throw new IOException("Fresh process SID/role binding changed");AgentMaintenanceService.Safe(p.Path);if(AgentMaintenanceService.Hash(p.Path)!=p.Sha256||!Same(p.Path,Path.Combine(Canonical,"ETCAgent.exe"))||p.Role is not ("server"or"tray"))throw new IOException("Process ownership changed");using var raw=Process.GetProcessById(p.Pid);
  if(raw.StartTime.ToUniversalTime().Ticks!=p.StartTicks||!Same(raw.MainModule?.FileName??"",p.Path))throw new IOException("PID reused or path changed");
  raw.Kill();if(!raw.WaitForExit(10_000))throw new IOException("Owned process stop incomplete");
 }
 /// <summary>
 /// Starts the server through its SYSTEM task. Unless the registration is kept as it stands, the task is first
 /// (re)registered to run this executable with --server at boot. Either way it must be an owned task for it.
 /// </summary>
 internal static void StartServerTask(string executable,bool keepRegistration)
 {
  // The task is registered with ServerTaskXml under the service-account logon type, so an existing
  // task of the same name is replaced.
  if(!keepRegistration)Scheduler(s=>{dynamic folder=s.GetFolder("\\");dynamic? task=null;try{task=folder.RegisterTask(TaskName,ServerTaskXml(executable),6,null,null,TaskLogonServiceAccount,null);return 0;}finally{if(task!=null)Marshal.FinalReleaseComObject(task);Marshal.FinalReleaseComObject(folder);}});
  // The readback goes through TaskExecutable, so the task that Windows stored must still have one
  // SYSTEM Exec of this executable with "--server".
  if(TaskValue() is not {} value||!Same(TaskExecutable(value)!,executable))throw new IOException("Owned server task for this Agent required");
  // Run(null) starts the task immediately with no parameters. Both the task and the
  // running-instance object are released afterwards.
  Scheduler(s=>{dynamic folder=s.GetFolder("\\");dynamic? task=null,run=null;try{task=folder.GetTask(TaskName);run=task.Run(null);return 0;}finally{if(run!=null)Marshal.FinalReleaseComObject(run);if(task!=null)Marshal.FinalReleaseComObject(task);Marshal.FinalReleaseComObject(folder);}});
 }
 /// <summary>
 /// One Exec of the executable with --server as LocalSystem at boot: the form TaskExecutable accepts as owned.
 /// </summary>
 static string ServerTaskXml(string executable)
 {
  XNamespace t="http://schemas.microsoft.com/windows/2004/02/mit/task";
  // The Principal id "Author" is the one the Actions element names in its Context attribute.
  return new XElement(t+"Task",new XAttribute("version","1.2"),new XElement(t+"Triggers",new XElement(t+"BootTrigger",new XElement(t+"Enabled",true))),
   new XElement(t+"Principals",new XElement(t+"Principal",new XAttribute("id","Author"),new XElement(t+"UserId","S-1-5-18"),new XElement(t+"RunLevel","HighestAvailable"))),
   // Without ExecutionTimeLimit PT0S the scheduler would stop the server after three days.
   new XElement(t+"Settings",new XElement(t+"MultipleInstancesPolicy","IgnoreNew"),new XElement(t+"DisallowStartIfOnBatteries",false),new XElement(t+"StopIfGoingOnBatteries",false),new XElement(t+"ExecutionTimeLimit","PT0S"),new XElement(t+"Enabled",true)),
   new XElement(t+"Actions",new XAttribute("Context","Author"),new XElement(t+"Exec",new XElement(t+"Command",executable),new XElement(t+"Arguments","--server"),new XElement(t+"WorkingDirectory",Path.GetDirectoryName(executable))))).ToString();
 }
 /// <summary>
 /// Returns quietly when original already stands. Otherwise a new read of the whole row must equal
 /// original, compared as Kind, Key and Value strings.
 /// </summary>
 public void RestoreRegistration(AgentRegistration expected,AgentRegistration original)
 {
  if(!SwapRegistration(expected,original))return;
  if(Registrations().Single(x=>x.Kind==original.Kind&&x.Key==original.Key)!=original)throw new IOException("Registration readback failed");
 }
 /// <summary>
 /// Writes original where expected still stands and returns false when original already stands.
 /// The setup registers the Agent's startup through it and reads it back itself, because Windows
 /// rewrites the XML of a task it registers.
 /// </summary>
 internal static bool SwapRegistration(AgentRegistration expected,AgentRegistration original)
 {
  // Acts as a compare-and-swap. If the current row equals original, nothing is done and false is
  // returned. If it differs from expected, this throws. Only otherwise is original written. For
  // example, restoring an absent Run value over a present one deletes the value, and a third value
  // found in its place throws.
  var current=Registrations().Single(x=>x.Kind==expected.Kind&&x.Key==expected.Key);if(original.Kind!=expected.Kind||original.Key!=expected.Key)throw new IOException("Registration key mismatch");
  if(current==original)return false;if(current!=expected)throw new IOException("Registration CAS mismatch");
  if(expected.Kind=="task")
  {if(expected.Key!=TaskName)throw new IOException("Foreign task");Scheduler(s=>{dynamic folder=s.GetFolder("\\");try{if(original.Value==null){if(expected.Value!=null)folder.DeleteTask(TaskName,0);}else{var doc=JsonSerializer.Deserialize<TaskData>(original.Value)!;
    if(!Same(TaskExecutable(original.Value)!,Path.Combine(Canonical,"ETCAgent.exe")))throw new IOException("Task restore foreign");
    dynamic task=folder.RegisterTask(TaskName,doc.Xml,TaskCreateOrUpdateIgnoreTriggers,null,null,TaskLogonServiceAccount,doc.Security);
    try{task.Enabled=doc.Enabled;}finally{Marshal.FinalReleaseComObject(task);}
   }return 0;}finally{Marshal.FinalReleaseComObject(folder);}});
  }else if(expected.Kind=="run")
  {var parts=expected.Key.Split(':');if(parts.Length!=2||!Enum.TryParse(parts[0],out RegistryHive hive)||hive is not(RegistryHive.LocalMachine or RegistryHive.CurrentUser)||!Enum.TryParse(parts[1],out RegistryView view)||view is not(RegistryView.Registry64 or RegistryView.Registry32))throw new IOException("Invalid Run key");using var root=RegistryKey.OpenBaseKey(hive,view);using var key=root.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
   // Deleting an absent value does not throw. The value is written back with its captured registry
   // kind.
   if(original.Value==null)key.DeleteValue(RunName,false);else{var data=JsonSerializer.Deserialize<RunData>(original.Value)!;key.SetValue(RunName,data.Value,(RegistryValueKind)data.Kind);}
  }else if(expected.Kind=="firewall")
  {if(expected.Key!=RuleName)throw new IOException("Foreign firewall");Com<int>("HNetCfg.FwPolicy2",(dynamic p)=>{if(expected.Value!=null)p.Rules.Remove(RuleName);if(original.Value is not null){using var doc=JsonDocument.Parse(original.Value);dynamic rule=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule")!)!;try{foreach(var property in FirewallProperties){var value=doc.RootElement.GetProperty(property);if(property=="Interfaces")continue;object? parsed=value.ValueKind==JsonValueKind.True?true:value.ValueKind==JsonValueKind.False?false:value.ValueKind==JsonValueKind.Number?value.GetInt32():value.GetString();rule.GetType().InvokeMember(property,System.Reflection.BindingFlags.SetProperty,null,rule,new[]{parsed});}p.Rules.Add(rule);}finally{Marshal.FinalReleaseComObject(rule);}}return 0;});}
  else throw new IOException("Unknown registration");
  // True tells RestoreRegistration that a readback is due.
  return true;
 }
 /// <summary>
 /// The startup an installed target gets, in the shapes Capture reads: the task running
 /// "--server" as SYSTEM from boot, the HKLM tray Run value and the inbound rule for the Agent's
 /// local port 47831.
 /// </summary>
 internal static AgentRegistration[] StartupRegistrations(string target)
 {
  // Values in FirewallProperties order: protocol 6 is TCP, direction 1 inbound, profiles all, action 1 allow.
  var rule=FirewallProperties.Zip(new object?[]{RuleName,"TorvaRix ETC Agent 로컬 설정 (TCP 47831)",target,null,6,"47831","*","*","LocalSubnet",1,null,"All",true,null,0x7FFFFFFF,false,1,0,null,null,null,null,null,0},(name,value)=>(name,value)).ToDictionary(x=>x.name,x=>x.value);
  // The task row carries a null Security and only the HKLM 64-bit Run value. The quoted-path "
  // --tray" form is the same one ValidateOwnedStartup and CaptureCore accept.
  return [new("task",TaskName,Serialize(new TaskData(ServerTaskXml(target),null!,true))),new("run","LocalMachine:Registry64",Serialize(new RunData(1,"\""+target+"\" --tray"))),new("firewall",RuleName,Serialize(rule))];
 }
 /// <summary>
 /// The setup's machine-state probe: Capture's rows as AgentTransitionPlanner reads them. The task
 /// counts as running while a SYSTEM server runs (the task is its only SYSTEM start), and the
 /// registration evidence to preserve is the device binding or any protected identity file.
 /// </summary>
 internal static AgentMachineState MachineState(AgentState s,string operatorSid,int operatorSession,bool pendingHandoff)
 {
  // Single requires exactly one ETCAgent.exe entry in s.Files, which CaptureCore always provides.
  var image=s.Files.Single(x=>Path.GetFileName(x.Path).Equals("ETCAgent.exe",StringComparison.OrdinalIgnoreCase));
  // Without an image hash no AgentImage is reported. With one, the file version is read from disk
  // now, so the image must still exist.
  var images=image.Sha256==null?new AgentImage[0]:[new AgentImage(image.Path,image.Sha256,FileVersionInfo.GetVersionInfo(image.Path).FileVersion??"",AgentTransitionPlanner.DataRoot(s.CanonicalDirectory,s.CanonicalDirectory))];
  string? Value(string kind)=>s.Registrations.SingleOrDefault(x=>x.Kind==kind)?.Value;
  var task=Value("task") is {} taskValue?JsonSerializer.Deserialize<TaskData>(taskValue)!:null;
  // Run keys map to "HKLM" or "HKCU" by their hive prefix. An absent value gives a null command
  // and kind 0.
  var runs=s.Registrations.Where(x=>x.Kind=="run").Select(x=>(x.Key,Data:x.Value==null?null:JsonSerializer.Deserialize<RunData>(x.Value))).Select(x=>new StartupRun(x.Key.StartsWith("LocalMachine:")?"HKLM":"HKCU",x.Data?.Value,x.Data?.Kind??0)).ToArray();
  FirewallRuleState? firewall=null;
  if(Value("firewall") is {} ruleValue){using var doc=JsonDocument.Parse(ruleValue);var r=doc.RootElement;string? S(string n)=>r.GetProperty(n).GetString();int N(string n)=>r.GetProperty(n).GetInt32();bool B(string n)=>r.GetProperty(n).GetBoolean();
   // Only the listed firewall properties are carried over. GetInt32 and GetBoolean throw if the
   // captured JSON holds null for those fields.
   firewall=new FirewallRuleState(S("Name"),S("ApplicationName"),S("Description"),S("Grouping"),N("Direction"),N("Action"),B("Enabled"),N("Protocol"),S("LocalPorts"),S("RemotePorts"),S("LocalAddresses"),S("RemoteAddresses"),N("Profiles"),S("InterfaceTypes"),B("EdgeTraversal"));}
  // Protected-file hashes are hex strings decoded to bytes. A duplicate path would make
  // ToDictionary throw.
  var protectedFiles=(s.ProtectedFiles??[]).ToDictionary(x=>x.Path,x=>Convert.FromHexString(x.Sha256),StringComparer.OrdinalIgnoreCase);
  return new AgentMachineState(images,s.Processes.Select(p=>new OwnedAgentProcess(p.Pid,p.StartTicks,p.Path,p.Role,p.SessionId,p.OwnerSid)).ToArray(),
   task==null?null:new StartupTask(task.Xml,task.Security,TaskExecutable(Value("task"))!,task.Enabled,s.Processes.Any(p=>p.Role=="server"&&p.OwnerSid=="S-1-5-18")),
   runs,firewall,protectedFiles,s.DeviceBindingSha256!=null||protectedFiles.Count>0,pendingHandoff,s.StartupVerified||s.LocalReady,operatorSid,operatorSession,[],s.DeviceBindingSha256);
 }
 /// <summary>
 /// A SYSTEM-owned worker is restorable only in session 0. Any other owner must be the same
 /// non-empty SID as an administrator actor, in the actor's session. For example, an owner in
 /// session 2 and an actor in session 1 gives false.
 /// </summary>
 public static bool CanRestoreWorker(string ownerSid,int ownerSession,string actorSid,int actorSession,bool actorAdministrator)
 {
  if(ownerSid=="S-1-5-18")return ownerSession==0;
  return actorAdministrator&&ownerSession>=0&&!string.IsNullOrWhiteSpace(actorSid)&&ownerSid==actorSid&&ownerSession==actorSession;
 }
 /// <summary>
 /// Does nothing when a manual stop was requested. Each server or tray must still have its
 /// canonical path and captured hash. A server additionally requires CanRestoreWorker and a current
 /// task string exactly equal to the captured one.
 /// </summary>
 public void RestartOriginal(AgentState original)
 {
  if(original.ManualStop)return;
  foreach(var p in original.Processes.Where(x=>x.Role is "server"or"tray"))
  {if(!Same(p.Path,Path.Combine(Canonical,"ETCAgent.exe"))||AgentMaintenanceService.Hash(p.Path)!=p.Sha256)throw new IOException("Original restart binding mismatch");
   // A SYSTEM session-0 worker is restarted through its task, and any other worker is started
   // directly with "--server" in the canonical directory.
   if(p.Role=="server"){using var actor=WindowsIdentity.GetCurrent();if(!CanRestoreWorker(p.OwnerSid,p.SessionId,actor.User?.Value??"",Process.GetCurrentProcess().SessionId,new WindowsPrincipal(actor).IsInRole(WindowsBuiltInRole.Administrator)))throw new IOException("Original worker actor/session cannot be restored");var expected=original.Registrations.Single(x=>x.Kind=="task"&&x.Key==TaskName);if(expected.Value==null||TaskValue()!=expected.Value||!Same(TaskExecutable(expected.Value!)!,p.Path))throw new IOException("Original SYSTEM task readback required before restart");if(p.OwnerSid=="S-1-5-18"&&p.SessionId==0)Scheduler(s=>{dynamic folder=s.GetFolder("\\");dynamic? task=null,run=null;try{task=folder.GetTask(TaskName);run=task.Run(null);return 0;}finally{if(run!=null)Marshal.FinalReleaseComObject(run);if(task!=null)Marshal.FinalReleaseComObject(task);Marshal.FinalReleaseComObject(folder);}});else Process.Start(new ProcessStartInfo(p.Path,"--server"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Canonical})?.Dispose();}
   else{using var actor=WindowsIdentity.GetCurrent();if(actor.User?.Value!=p.OwnerSid||Process.GetCurrentProcess().SessionId!=p.SessionId)throw new IOException("Original tray actor/session differs");Process.Start(new ProcessStartInfo(p.Path,"--tray"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Canonical})?.Dispose();}
  }
  // Polls Capture every 500 ms for up to 30 seconds. The process count must match, and each
  // original must match exactly one current process by role, path, hash, SID and session. With a
  // server, startup must also be verified or the Agent ready. Errors from Capture propagate out of
  // the loop.
  var deadline=DateTime.UtcNow.AddSeconds(30);while(DateTime.UtcNow<deadline){var current=Capture(original.DataRoot);if(current.Processes.Length==original.Processes.Length&&original.Processes.All(p=>current.Processes.Count(x=>x.Role==p.Role&&x.Path==p.Path&&x.Sha256==p.Sha256&&x.OwnerSid==p.OwnerSid&&x.SessionId==p.SessionId)==1))if(!original.Processes.Any(x=>x.Role=="server")||current.StartupVerified||current.LocalReady)return;Thread.Sleep(500);}throw new IOException("Original SID/session process restart/readback incomplete");
 }
}
