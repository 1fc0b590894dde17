#!/usr/bin/env bash
# Plugs the sample 40B0 dock out of / into the machine file WMI_REPOSITORY (under the WMI stand-in's lock),
# or plugs in the sample device file's 40AY dock, which dm-supported-docks.json does not list:
#   dock-plug.sh out | in | 40AY
set -euo pipefail
exec python3 - "$1" "${WMI_REPOSITORY:-/usr/share/wmi-repository/repository.json}" "$(dirname "$0")/../../stubs/Wmi/sample-machine.json" <<'EOF'
import json, os, sys, time
what, path, sample = sys.argv[1:4]
# The 40B0 dock's devices: its USB ids, its container id, the monitors on it.
marks = ("VID_17EF", "VID_0BDA", "{6F1D3C2A-9B8E-4F7A-A1B2-3C4D5E6F7A8B}", "UID4352", "UID4353")
def of_dock(instance): return any(m in json.dumps(instance) for m in marks)
# Only the machine's devices: what the provider publishes (root\Evritra\Dock_Manager) is the service's to revoke.
def devices(namespaces): return [(ns, classes) for ns, classes in namespaces.items() if ns.lower() in ("root\\cimv2", "root\\wmi")]
while True:
    try:
        lock = os.open(path + ".lock", os.O_CREAT | os.O_EXCL | os.O_WRONLY)
        break
    except FileExistsError:
        time.sleep(0.01)
try:
    root = json.load(open(path))
    if what == "40AY":
        root["root\\cimv2"]["Win32_PnPEntity"]["instances"].append({
            "Name": "USB Billboard Device", "Description": "USB Billboard Device", "PNPClass": "USBDevice",
            "ClassGuid": "{88bae032-5a81-49f0-bc3d-a4ff138216d6}", "Status": "OK",
            "DeviceID": "USB\\VID_17EF&PID_30A9\\1S40AY000US9Z9Y8X7W", "PNPDeviceID": "USB\\VID_17EF&PID_30A9\\1S40AY000US9Z9Y8X7W"})
    else:
        plugged = json.load(open(sample)) if what == "in" else {}
        for ns, classes in devices(plugged):
            for cls, body in classes.items():
                target = root.setdefault(ns, {}).setdefault(cls, {"instances": []})
                target.setdefault("instances", []).extend(i for i in body.get("instances", []) if of_dock(i))
        if what == "out":
            for ns, classes in devices(root):
                for body in classes.values():
                    if isinstance(body, dict) and "instances" in body:
                        body["instances"] = [i for i in body["instances"] if not of_dock(i)]
    json.dump(root, open(path, "w"), indent=2)
finally:
    os.close(lock)
    os.remove(path + ".lock")
EOF
