/*
 * Adds or removes one inbound Windows firewall allow rule for an executable and local port by
 * running a PowerShell script with the NetSecurity cmdlets. The constructor fixes the rule's name,
 * program, port, profile and protocol, and both ActivateAsync and DeactivateAsync pass them
 * through RunAsync. Activation fails if a rule with that name already exists. Deactivation exits
 * quietly when the rule is absent and refuses to delete one whose scope differs.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
namespace VELVEVIO.Shared.Updates.Windows;

public sealed class WindowsRelayFirewall
{
 private readonly string program; private readonly int port; private readonly string profile; private readonly string protocol;
 public string RuleName { get; }
 /// <summary>
 /// The program path is made absolute so that the created rule and the later removal check compare
 /// the same string.
 /// </summary>
 public WindowsRelayFirewall(Guid ownedRuleId,string programPath,int localPort,string networkProfile="Private",string transportProtocol="TCP")
 {
  if(ownedRuleId==Guid.Empty||localPort is<1 or>65535||networkProfile is not("Private" or "Public" or "Domain")||
     transportProtocol is not("TCP" or "UDP")) throw new ArgumentException("invalid-owned-firewall-rule");
  program=Path.GetFullPath(programPath);
  if(!string.Equals(Path.GetExtension(program),".exe",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("owned-executable-path-required");
  // The "N" format gives 32 hex digits without hyphens, so each Guid maps to exactly one rule
  // name.
  RuleName="VELVEVIO.Shared.Relay."+ownedRuleId.ToString("N"); port=localPort; profile=networkProfile; protocol=transportProtocol;
 }
 public Task ActivateAsync(CancellationToken token=default)
 {
  if(!File.Exists(program)) throw new FileNotFoundException("existing-owned-executable-required",program);
  return RunAsync(false,token);
 }
 public Task DeactivateAsync(CancellationToken token=default)
  => RunAsync(true,token);
 private async Task RunAsync(bool remove,CancellationToken token)
 {
  if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
  // Settings travel as base64 of JSON and are decoded inside the script, so their characters
  // cannot change the script's syntax.
  var cfg=Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{name=RuleName,program,port,profile,protocol,remove})));
  var script=@"$ErrorActionPreference = 'Stop'
$cfg = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('CONFIGURATION')) | ConvertFrom-Json
$rule = Get-NetFirewallRule -PolicyStore PersistentStore -Name $cfg.name -ErrorAction SilentlyContinue
if ($cfg.remove) {
    if ($null -eq $rule) { exit 0 }
    $app = @($rule | Get-NetFirewallApplicationFilter)
    $ports = @($rule | Get-NetFirewallPortFilter)
    if (@($rule).Count -ne 1 -or $app.Count -ne 1 -or $ports.Count -ne 1 -or
        $app[0].Program -ne $cfg.program -or $ports[0].LocalPort -ne [string]$cfg.port -or
        [string]$ports[0].Protocol -notin @($cfg.protocol, $(if ($cfg.protocol -eq 'TCP') { '6' } else { '17' })) -or [string]$rule.Direction -ne 'Inbound' -or
        [string]$rule.Profile -ne $cfg.profile -or [string]$rule.Action -ne 'Allow') {
        throw 'owned-rule-scope-mismatch'
    }
    $rule | Remove-NetFirewallRule
} else {
    if ($null -ne $rule) { throw 'owned-rule-name-already-exists' }
    New-NetFirewallRule -PolicyStore PersistentStore -Name $cfg.name -DisplayName $cfg.name -Group 'VELVEVIO.Shared.Relay' -Direction Inbound -Action Allow -Protocol $cfg.protocol -LocalPort $cfg.port -Program $cfg.program -Profile $cfg.profile -Enabled True | Out-Null
}".Replace("CONFIGURATION",cfg,StringComparison.Ordinal);
  // PowerShell is started from a path built from the system folder rather than found by name
  // lookup.
  var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"))
  {UseShellExecute=false,CreateNoWindow=true};
  // -EncodedCommand expects base64 of UTF-16LE text, which is why Encoding.Unicode is used here.
  foreach(var arg in new[]{"-NoLogo","-NoProfile","-NonInteractive","-EncodedCommand",Convert.ToBase64String(Encoding.Unicode.GetBytes(script))}) info.ArgumentList.Add(arg);
  using var process=Process.Start(info)??throw new IOException("firewall-helper-start-failed");
  // The wait ends at 30 seconds or when the caller's token cancels, whichever comes first. On any
  // failure of the wait, a still-running process tree is killed and the exception is rethrown.
  using var bounded=CancellationTokenSource.CreateLinkedTokenSource(token); bounded.CancelAfter(TimeSpan.FromSeconds(30));
  try{await process.WaitForExitAsync(bounded.Token);}catch{ if(!process.HasExited) process.Kill(true); throw;}
  // Only the exit code is checked. A non-zero code, such as one from a thrown script error under
  // the Stop preference, surfaces as an IOException.
  if(process.ExitCode!=0) throw new IOException("firewall-helper-failed-reconciliation-required");
 }
}
