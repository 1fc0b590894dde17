#!/usr/bin/env bash
# Points the service at the firmware repository stand-in: writes the service's firmware settings into Mono's registry
# (the key FileHandlerRegistry reads, HKLM\Software\WOW6432Node\Evritra\Dock Manager\User Settings\General), e.g.
#   service-settings.sh RepositoryLocation=http://127.0.0.1:8707/good/download.evritra.com/catalog/ AskBeforeFirmwareUpdate=NO
# A NAME= with no value removes that value. The service reads them when it starts.
key='Software\WOW6432Node\Evritra\Dock Manager\User Settings\General'
code="using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"$key\")) {"
for pair in "$@"; do
  if [ -n "${pair#*=}" ]; then code+=" k.SetValue(\"${pair%%=*}\", \"${pair#*=}\");"; else code+=" k.DeleteValue(\"${pair%%=*}\", false);"; fi
done
csharp -e "$code }"
