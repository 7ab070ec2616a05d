#!/usr/bin/env bash
# Sets up this machine for the central service stand-in (central.py) and starts or stops it.
#   central.sh start <folder>   /etc/hosts entries for the central hosts the code names, a local CA made here and
#                               trusted by Mono (cert-sync --user), a server certificate for those hosts, a device
#                               registration (central-agent.json written through the project's MachineCredentialFile,
#                               its credential kept in <folder>/device.json as the bearer token the stand-in expects),
#                               then the stand-in on port 443 serving <folder>
#                               it also makes the stand-in's transfer key (<folder>/transfer-authority/key.pem, RSA 3072)
#                               that signs the transfer plans, and writes its pin for the updater
#                               (transfer-authority-pin.json beside central-agent.json)
#                               [api-host]: the host of the registered ApiBaseUrl (default agent-portal.example;
#                               a local TEST candidate registers only with vendor-updates.example or its www. host)
#   central.sh register <folder> <state folder> [api-host]   one more device registration, for the store server
#                               whose %ProgramData%\TorvaRix\ETCAgent is <state folder> (a server in namespaces of its
#                               own): its central-agent.json written there through MachineCredentialFile (the
#                               credential kept in <folder>/devices/) and the transfer pin beside it
#   central.sh relay <folder> <file> <state folder>...   starts the ordered relay session of <folder>/etc-core/<file>
#                               over those registered servers, in that order; the running stand-in serves it
#   central.sh stop <folder>    stops the stand-in started for <folder>
#   central.sh candidate <folder> <operation> <status>   the central operator's act on a registered local TEST
#                               candidate: approved or rejected, then its command queued, running, awaiting-report,
#                               completed, failed, cancelled or expired
# The central registration itself is a sign-in service and is not rebuilt. Needs root, openssl, mono-devel (cert-sync,
# csharp) and the programs built by the README's command.
set -euo pipefail
command=${1:-}; folder=$(mkdir -p "${2:?folder}" && cd "$2" && pwd)
here=$(cd "$(dirname "$0")" && pwd)
if [ "$command" = stop ]; then
  [ -f "$folder/server.pid" ] && kill "$(cat "$folder/server.pid")" 2>/dev/null || true
  rm -f "$folder/server.pid"; exit 0
fi
if [ "$command" = candidate ]; then
  exec python3 "$here/central.py" "$folder" candidate "${3:?operation}" "${4:?status}"
fi
if [ "$command" = relay ]; then
  exec python3 "$here/central.py" "$folder" relay "${3:?file}" "${@:4}"
fi
[ "$command" = start ] || [ "$command" = register ] ||
  { echo "usage: central.sh start|register|relay|stop|candidate <folder> ..." >&2; exit 64; }
# register <device file> <state folder>: that device (made when the file is missing) registered in the state folder
register() {
if [ ! -f "$1" ]; then
  umask 077; mkdir -p "$(dirname "$1")"
  printf '{"deviceId":"%s","credential":"%s"}\n' "$(openssl rand -hex 16)" "$(openssl rand -hex 32)" > "$1"
fi
device=$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["deviceId"])' "$1")
credential=$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["credential"])' "$1")
updater=$here/../../programs/ETCAgentUpdater/bin/Debug/net48/ETCAgentUpdater.exe
# The updater is one Costura file: its libraries resolve only once its module initializer has run, so it is loaded
# and called by reflection (a -r: reference would make Mono look them up, and miss them, before that).
written=$(STATE=$2 DEVICE=$device CREDENTIAL=$credential UPDATER=$updater csharp -r:System.Security <<'CS' 2>&1
var updater = System.Reflection.Assembly.LoadFrom(System.Environment.GetEnvironmentVariable("UPDATER"));
System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(updater.ManifestModule.ModuleHandle);
var state = System.Environment.GetEnvironmentVariable("STATE");
var secret = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(System.Environment.GetEnvironmentVariable("CREDENTIAL")), null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
var nothing = updater.GetType("TorvaRix.EtcEngine.MachineCredentialFile").GetMethod("Write").Invoke(null, new object[] { System.IO.Path.Combine(state, "central-agent.json"), "{\"DeviceId\":\"" + System.Environment.GetEnvironmentVariable("DEVICE") + "\",\"ProtectedDeviceCredential\":\"" + System.Convert.ToBase64String(secret) + "\",\"ApiBaseUrl\":\"https://" + System.Environment.GetEnvironmentVariable("API_HOST") + "\",\"OrganizationId\":\"stand-in-store\"}" });
CS
)
[ -z "$written" ] || { echo "central-agent.json not written: $written" >&2; exit 1; }
}
if [ "$command" = register ]; then
  state=$(cd "${3:?state folder}" && pwd); export API_HOST=${4:-agent-portal.example}
  [ -f "$folder/transfer-authority/pin.json" ] || { echo "start the stand-in for $folder first" >&2; exit 1; }
  register "$folder/devices/$(printf %s "$state" | sha256sum | cut -c1-16).json" "$state"
  cp "$folder/transfer-authority/pin.json" "$state/transfer-authority-pin.json"
  echo "device $device registered in $state"; exit 0
fi
hosts="www.etc-updates.example www.updates.example api.updates.example agent-portal.example www.agent-portal.example api.agent-portal.example agent-api.example"
hosts="$hosts vendor-updates.example www.vendor-updates.example"; export API_HOST=${3:-agent-portal.example}
for host in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$host([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
tls=$folder/tls; mkdir -p "$tls"
if [ ! -f "$tls/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=TorvaRix central stand-in CA $(openssl rand -hex 4)" \
    -keyout "$tls/ca.key" -out "$tls/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=www.etc-updates.example" -keyout "$tls/server.key" -out "$tls/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' $hosts | sed 's/,$//')" > "$tls/server.ext"
  openssl x509 -req -in "$tls/server.csr" -CA "$tls/ca.pem" -CAkey "$tls/ca.key" -CAcreateserial -days 30 \
    -extfile "$tls/server.ext" -out "$tls/server.pem" 2>/dev/null
  cert-sync --user "$tls/ca.pem" >/dev/null
fi
state=$(csharp -e 'print(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData))')/TorvaRix/ETCAgent
register "$folder/device.json" "$state"
authority=$folder/transfer-authority
if [ ! -f "$authority/pin.json" ]; then
  (umask 077; mkdir -p "$authority"; openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:3072 -out "$authority/key.pem" 2>/dev/null)
  openssl pkey -in "$authority/key.pem" -pubout -out "$authority/public.pem"
  fingerprint=$(openssl pkey -in "$authority/key.pem" -pubout -outform DER | sha256sum | cut -c1-64 | tr a-f A-F)
  python3 -c 'import json,sys; key="stand-in-"+sys.argv[2][:16].lower(); print(json.dumps({"KeyId":key,"PublicKeyPem":open(sys.argv[1]).read(),"PublicKeySha256":sys.argv[2],"ConfigurationReference":"etc-transfer-authority/"+key}))' \
    "$authority/public.pem" "$fingerprint" > "$authority/pin.json"
fi
cp "$authority/pin.json" "$state/transfer-authority-pin.json"
"$0" stop "$folder"
nohup python3 "$here/central.py" "$folder" > "$folder/server.log" 2>&1 &
echo $! > "$folder/server.pid"
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && { echo "central stand-in serving $folder on https://*.example:443 (pid $(cat "$folder/server.pid"))"; exit 0; }
  sleep 0.1
done
echo "central stand-in did not start; see $folder/server.log" >&2; exit 1
