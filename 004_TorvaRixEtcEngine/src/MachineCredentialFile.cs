/*
 * Manages the machine credential file family: the main file plus its ".new" and ".bak" siblings.
 * Every public entry first requires the caller to be LocalSystem or an Administrator. Each file in
 * the family is checked for reparse points on its path and for a link count of exactly one, then
 * locked to SYSTEM and Administrators only. Write stages text in a locked-down temp file, moves it
 * to ".new", and then swaps it in, keeping the previous file as ".bak".
 */
using System.Runtime.InteropServices; using System.Security.AccessControl; using System.Security.Principal; using Microsoft.Win32.SafeHandles; namespace TorvaRix.EtcEngine; public static class MachineCredentialFile { [StructLayout(LayoutKind.Sequential)] private struct NativeFileInfo { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written; public uint Volume, SizeHigh, SizeLow, NumberOfLinks, IndexHigh, IndexLow; } [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out NativeFileInfo info); private static bool Authorized(){ using var identity=WindowsIdentity.GetCurrent(); return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } public static bool IsPrivileged=>Authorized(); private static void Demand(){ if(!Authorized()) throw new UnauthorizedAccessException("기존 기계 인증 정보는 관리자/시스템만 읽을 수 있습니다. 트레이는 비밀 없는 runtime 상태를 사용합니다."); }
    /// <summary>
    /// Only the three exact names are accepted, compared case-sensitively.
    /// </summary>
    private static void Guard(string path){ var name=Path.GetFileName(path); if(name!="central-agent.json" && name!="central-agent.json.new" && name!="central-agent.json.bak") throw new IOException("credential-family-path-required"); GuardAncestors(path); }
    /// <summary>
    /// Unlike LocalUpdateRetirement.SafePath, the walk starts at the path itself and continues up
    /// to the root. Missing entries are skipped.
    /// </summary>
    private static void GuardAncestors(string path){ for(var directory=Path.GetFullPath(path); directory!=null; directory=Path.GetDirectoryName(directory)) { try { if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new IOException("credential-linked-path"); } catch(FileNotFoundException){} catch(DirectoryNotFoundException){} } }
    /// <summary>
    /// Protection is turned on and inherited rules are discarded, so the only rules left are the
    /// two full-control grants.
    /// </summary>
    internal static FileSecurity RestrictedAcl(){ var security=new FileSecurity(); security.SetAccessRuleProtection(true,false); foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid}) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,AccessControlType.Allow)); return security; }
    /// <summary>
    /// A missing file is skipped. On Windows the link count comes from the already opened handle,
    /// and a failed native call is rejected like a second link. The ACL is applied only on Windows.
    /// </summary>
    internal static void ProtectOne(string path){ if(!File.Exists(path)) return; Guard(path); using var handle=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); if(!OperatingSystem.IsWindows() ? FileLinkCount.Of(path)!=1 : !GetFileInformationByHandle(handle.SafeFileHandle,out var native) || native.NumberOfLinks!=1) throw new IOException("credential-file-alias-unknown"); if(OperatingSystem.IsWindows()) new FileInfo(path).SetAccessControl(RestrictedAcl()); }
    public static void ProtectExisting(string path){ Demand(); Guard(path); foreach(var candidate in new[]{path,path+".new",path+".bak"}) ProtectOne(candidate); }
    /// <summary>
    /// The file family is re-protected before the read, and files over 65536 bytes are refused.
    /// </summary>
    public static string Read(string path){ Demand(); ProtectExisting(path); using var handle=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); if(handle.Length>65536) throw new IOException("credential-file-limit"); using var reader=new StreamReader(handle,System.Text.Encoding.UTF8); return reader.ReadToEnd(); }
    /// <summary>
    /// Ancestors of the staging directory are checked before and after it is created. Its
    /// inheritable ACL is applied only on Windows. A leftover ".new" stops the write so that
    /// pending data is kept. The temp file is written through to disk and locked down, then moved
    /// to ".new". File.Replace then swaps it in while keeping the old file as ".bak"; a plain move
    /// is used when no file exists yet. The final ProtectExisting re-locks the whole family.
    /// </summary>
    public static void Write(string path,string text){ Demand(); Guard(path); ProtectExisting(path); var directory=Path.GetDirectoryName(Path.GetFullPath(path))!; Directory.CreateDirectory(directory); var staging=Path.Combine(directory,"management-security","credential-staging"); GuardAncestors(staging); var dirInfo=Directory.CreateDirectory(staging); GuardAncestors(staging); var security=new DirectorySecurity(); security.SetAccessRuleProtection(true,false); foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid}) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow)); if(OperatingSystem.IsWindows()) dirInfo.SetAccessControl(security); var pending=path+".new"; if(File.Exists(pending)) throw new IOException("기존 기계 인증 임시 기록을 보존했습니다. 관리자 원 요청 확인이 필요합니다."); var temporary=Path.Combine(staging,Guid.NewGuid().ToString("N")+".credential"); var bytes=System.Text.Encoding.UTF8.GetBytes(text); if(bytes.Length>65536) throw new IOException("credential-file-limit"); using(var handle=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)) { handle.Write(bytes); handle.Flush(true); } if(OperatingSystem.IsWindows()) new FileInfo(temporary).SetAccessControl(RestrictedAcl()); File.Move(temporary,pending,false); if(File.Exists(path)) File.Replace(pending,path,path+".bak",true); else File.Move(pending,path); ProtectExisting(path); } }
