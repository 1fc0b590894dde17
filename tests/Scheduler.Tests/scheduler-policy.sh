#!/usr/bin/env bash
# Writes dockmgr.schd's scheduler policy into Mono's registry (HKLM, the policy key Program.cs reads
# first), replacing what was there:  scheduler-policy.sh Frequency=WEEKLY RunOn=Monday,Friday RunAt=08:00
# With no arguments the key is removed.
key='SOFTWARE\Policies\Evritra\Dock Manager\User Settings\Scheduler'
code="var r = Microsoft.Win32.Registry.LocalMachine; r.DeleteSubKeyTree(@\"$key\", false);"
if [ $# -gt 0 ]; then
  code+=" using (var k = r.CreateSubKey(@\"$key\")) {"
  for pair in "$@"; do code+=" k.SetValue(\"${pair%%=*}\", \"${pair#*=}\");"; done
  code+=" }"
fi
csharp -e "$code"
