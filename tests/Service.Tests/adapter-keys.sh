#!/usr/bin/env bash
# Gives each network adapter of a machine file (default $WMI_REPOSITORY) its driver key in Mono's registry, as Windows
# has it: HKLM\SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\<Index, 4 digits> with
# DeviceInstanceID (its PNPDeviceID). The MAC address clone writes the NetworkAddress override there.
set -euo pipefail
machine="${1:-${WMI_REPOSITORY:?machine file}}"
code=$(python3 - "$machine" <<'PY'
import json, sys
m = json.load(open(sys.argv[1]))
cls = {k.lower(): v for k, v in m.get("root\\cimv2", {}).items()}.get("win32_networkadapter", {})
for a in cls.get("instances", []):
    key = "SYSTEM\\\\CurrentControlSet\\\\Control\\\\Class\\\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\\\%04d" % a["Index"]
    print('Microsoft.Win32.Registry.LocalMachine.CreateSubKey("%s").SetValue("DeviceInstanceID", "%s");'
          % (key, a["PNPDeviceID"].replace("\\", "\\\\")))
PY
)
csharp -e "$code"
