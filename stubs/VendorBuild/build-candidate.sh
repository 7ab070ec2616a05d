#!/usr/bin/env bash
# Stands in for the vendor's build of a local TEST candidate, which is not in the repository: it makes
# <output>/UtilityUpdateCandidate.json with payload/<product>/ and the block manifests through the project's own
# UtilityUpdateLocalCandidate.BuildCoreAsync / BuildUtilityAsync (which check the result with Preview).
#   build-candidate.sh core <input> <output> <etc-root>   <input>: EtcAgent.exe, EtcLauncher.exe, EtcAgentUpdater.exe;
#                       the console shortcut "EtcLauncher 콘솔.lnk" for <etc-root> (target <etc-root>/ETCLauncher.exe,
#                       --console) is written there first, in the shell link format WScript.Shell saves
#   build-candidate.sh <utility> <input> <output>         <input>: that utility's files; the release is channel test,
#                       schema 2, its version the main file's FileVersion
# The source freeze is the SHA-256 of the input's file names and hashes. Needs mono-devel (csharp) and the programs
# built by the README's command.
set -euo pipefail
product=${1:?core or a utility}; input=$(cd "${2:?input}" && pwd); output=${3:?output}
here=$(cd "$(dirname "$0")" && pwd)
if [ "$product" = core ]; then
  root=$(cd "${4:?etc-root}" && pwd)
  python3 - "$root" "$input/EtcLauncher 콘솔.lnk" <<'PY'
import struct, sys, uuid
root, path = sys.argv[1], sys.argv[2]
target = root + "/ETCLauncher.exe"
text = lambda s: struct.pack("<H", len(s)) + s.encode("utf-16-le")
# LinkInfo: a local volume and base path, ANSI and Unicode (header 0x24), no common path suffix.
volume = struct.pack("<IIII", 17, 3, 0, 16) + b"\0"
ansi, wide = target.encode() + b"\0", target.encode("utf-16-le") + b"\0\0"
at = 0x24 + len(volume)
offsets = (at, 0, at + len(ansi), at + len(ansi) + 1, at + len(ansi) + 1 + len(wide))
body = volume + ansi + b"\0" + wide + b"\0\0"
info = struct.pack("<IIII5I", 0x24 + len(body), 0x24, 1, 0x24, *offsets) + body
# HasLinkInfo, HasWorkingDir, HasArguments, HasIconLocation, IsUnicode; normal window, no hotkey, icon index 0.
header = struct.pack("<I16sIIQQQIiIHHII", 0x4C, uuid.UUID("00021401-0000-0000-C000-000000000046").bytes_le,
                     0x2 | 0x10 | 0x20 | 0x40 | 0x80, 0x20, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0)
open(path, "wb").write(header + info + text(root) + text("--console") + text(target) + b"\0\0\0\0")
PY
fi
freeze=$(cd "$input" && find . -maxdepth 1 -type f -printf '%f\n' | LC_ALL=C sort | while read -r name; do
  printf '%s %s\n' "$name" "$(sha256sum "$name" | cut -d' ' -f1)"; done | sha256sum | cut -d' ' -f1)
PRODUCT=$product INPUT=$input OUTPUT=$output FREEZE=${freeze^^} UPDATER=$here/../../programs/ETCAgentUpdater/bin/Debug/net48/ETCAgentUpdater.exe \
  csharp <<'CS'
// The updater is one Costura file: loaded and called by reflection after its module initializer (see central.sh).
var updater = System.Reflection.Assembly.LoadFrom(System.Environment.GetEnvironmentVariable("UPDATER"));
System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(updater.ManifestModule.ModuleHandle);
string product = System.Environment.GetEnvironmentVariable("PRODUCT"), input = System.Environment.GetEnvironmentVariable("INPUT"), output = System.Environment.GetEnvironmentVariable("OUTPUT"), freeze = System.Environment.GetEnvironmentVariable("FREEZE");
var builder = updater.GetType("TorvaRix.EtcEngine.UtilityUpdateLocalCandidate"); var release = product + "-local-test-" + System.DateTime.UtcNow.ToString("yyyyMMddHHmmss");
object built = null;
if (product == "core") built = builder.GetMethod("BuildCoreAsync").Invoke(null, new object[] { input, output, release, freeze, System.Threading.CancellationToken.None });
if (product != "core") {
  var manual = updater.GetType("SU.Updates.ManualUtilityUpdate"); var names = (string[])manual.GetMethod("FileNames").Invoke(null, new object[] { product });
  var item = manual.GetNestedType("Item"); var files = System.Array.CreateInstance(item, names.Length);
  for (var i = 0; i < names.Length; i++) { var path = System.IO.Path.Combine(input, names[i]); using (var sha = System.Security.Cryptography.SHA256.Create()) using (var stream = System.IO.File.OpenRead(path))
    files.SetValue(System.Activator.CreateInstance(item, names[i], "https://api.updates.example/updates/etc-utilities/" + product + "/" + release + "/" + names[i], System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), stream.Length, null), i); }
  var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(input, names[0])).FileVersion;
  var manifest = System.Activator.CreateInstance(manual.GetNestedType("Manifest"), product, version, files, release, 2, null, "test");
  built = builder.GetMethod("BuildUtilityAsync").Invoke(null, new object[] { input, output, manifest, freeze, System.Threading.CancellationToken.None });
}
System.Console.WriteLine(((System.Threading.Tasks.Task<string>)built).Result);
CS
