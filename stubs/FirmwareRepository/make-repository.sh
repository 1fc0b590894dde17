#!/usr/bin/env bash
# Stand-in for the firmware repository server's content: builds, signs and lays out the dock firmware packages.
# Usage: make-repository.sh [--trust]   (env: FW_REPO_DIR output folder, FW_REPO_PORT port the catalogs name,
#        FW_MACHINE_TYPES docks to serve, FW_OLD_VERSION / FW_NEW_VERSION the two package versions)
# Makes fresh test certificates (a trusted root and signer, and an untrusted pair), the dock's firmware tool and each
# package's self-extracting installer (Authenticode-signed), the package XML (enveloped XML signature) and readme,
# each file's SHA-256 in <CRC>, and under $FW_REPO_DIR one folder per repository form:
#   good/ badsha/ unsigned/ untrusted/   online catalogs  <folder>/download.evritra.com/catalog/<machinetype>_<Win10|Win11>.xml
#   custom/                              custom repository  database.xml (read as a folder, as the service reads one)
# Serve with: python3 -m http.server $FW_REPO_PORT --bind 127.0.0.1 --directory $FW_REPO_DIR
# The extract folder is single-quoted in ExtractCommand: Mono splits a process's arguments as a shell does, where
# a backslash (the code ends the folder with one) escapes the next character.
# --trust puts the test root into Mono's machine Trust store (removing test roots of earlier runs).
set -euo pipefail
shopt -s inherit_errexit
here="$(cd "$(dirname "$0")" && pwd)"
tools="$here/../FirmwareTools"
out="${FW_REPO_DIR:-$here/bin/www}"
port="${FW_REPO_PORT:-8707}"
types="${FW_MACHINE_TYPES:-40B0}"
old="${FW_OLD_VERSION:-1.0.12}"
new="${FW_NEW_VERSION:-1.0.22}"
work="$here/bin/work"
rm -rf "$out" "$work"
mkdir -p "$out" "$work"
cd "$work"
q() { "$@" </dev/null >/dev/null; }

# Certificates: the subject must start with CN=Evritra (CertificateStruct.CheckFrimwareXMLIsValid).
for chain in trusted untrusted; do
  name=$([ $chain = trusted ] && echo "Evritra Dock Test" || echo "Evritra Untrusted Test")
  q makecert -r -n "CN=$name Root" -sv $chain-root.pvk $chain-root.cer
  q makecert -n "CN=$name Signer" -iv $chain-root.pvk -ic $chain-root.cer -sv $chain.pvk -sky signature -eku 1.3.6.1.5.5.7.3.3 $chain.cer
  q cert2spc $chain.cer $chain-root.cer $chain.spc
done
cp trusted-root.cer "$here/bin/root.cer"

q mcs -out:signxml.exe -r:System.Security.dll -r:Mono.Security.dll "$tools/SignPackageXml.cs"
q mcs -out:dockfwu.exe -r:System.Web.Extensions.dll "$tools/DockFirmwareTool.cs"
sign_exe() { if [ "$1" != unsigned ]; then q signcode -spc "$1.spc" -v "$1.pvk" "$2"; rm -f "$2.bak"; fi; }
date_of() { [ "$1" = "$old" ] && echo 2026-03-01 || echo 2026-06-01; }
sha() { sha256sum "$1" | cut -d' ' -f1; }

# package <folder> <machine type> <version> <signing: trusted|untrusted|unsigned> [bad]: writes <folder>/<id>/<id>.xml and its files
package() {
  local dir="$1" mt="$2" ver="$3" signer="$4" id="${2}_fw_${3//./}"
  local pkg="$dir/$id" stage="$work/$signer-$id"
  mkdir -p "$pkg" "$stage"
  if [ ! -f "$stage/$id.exe" ]; then
    cp dockfwu.exe "$stage/"; sign_exe "$signer" "$stage/dockfwu.exe"
    printf 'machine_type=%s\nversion=%s\n' "$mt" "$ver" > "$stage/firmware.img"
    (cd "$stage" && q mcs -out:"$id.exe" -resource:dockfwu.exe -resource:firmware.img "$tools/PackageExtractor.cs")
    sign_exe "$signer" "$stage/$id.exe"
  fi
  cp "$stage/$id.exe" "$pkg/"
  cat > "$pkg/$id.txt" <<EOF
Evritra $mt Dock Firmware $ver

Return codes of the version check before an update (dockfwu.exe /ShowVer):
0: Dock found, version shown
1: No $mt dock attached

Return codes of the firmware update (dockfwu.exe /Update):
0: Firmware update successful
1: No $mt dock attached
2: Firmware image missing or damaged
3: Wrong command line
4: Cannot write the new firmware to the dock
EOF
  local crc; crc=$(sha "$pkg/$id.exe"); [ "${5:-}" = bad ] && crc=$(printf 'other content' | sha256sum | cut -d' ' -f1)
  cat > "$work/$id.xml" <<EOF
<?xml version="1.0" encoding="UTF-8"?>
<Package id="$id" name="$id" version="$ver" hide="False">
  <Title default="EN"><Desc id="EN">Evritra $mt Dock Firmware</Desc></Title>
  <ReleaseDate>$(date_of $ver)</ReleaseDate>
  <Dependencies>
    <And>
      <_ExternalDetection rc="0">%PACKAGEPATH%\\$id\\dockfwu.exe /ShowVer</_ExternalDetection>
    </And>
  </Dependencies>
  <ExtractCommand>$id.exe /VERYSILENT /SUPPRESSMSGBOXES /DIR='%PACKAGEPATH%'</ExtractCommand>
  <Install rc="0" type="cmd" default="YES">
    <Cmdline>%PACKAGEPATH%\\dockfwu.exe /Update</Cmdline>
  </Install>
  <Files>
    <Installer><File><Name>$id.exe</Name><CRC>$crc</CRC><Size>$(stat -c %s "$pkg/$id.exe")</Size></File></Installer>
    <Readme><File><Name>$id.txt</Name><CRC>$(sha "$pkg/$id.txt")</CRC><Size>$(stat -c %s "$pkg/$id.txt")</Size></File></Readme>
  </Files>
</Package>
EOF
  if [ "$signer" = unsigned ]; then cp "$work/$id.xml" "$pkg/$id.xml"
  else q mono signxml.exe "$work/$id.xml" "$pkg/$id.xml" "$signer.cer" "$signer.pvk"; fi
  echo "$id"
}

db=""
for mt in $types; do
  for form in good badsha unsigned untrusted; do
    base="$out/$form/download.evritra.com"
    signer=$([ $form = untrusted ] && echo untrusted || ([ $form = unsigned ] && echo unsigned) || echo trusted)
    entries=""
    for ver in $old $new; do
      bad=$([ $form = badsha ] && [ $ver = $new ] && echo bad || echo "")
      id=$(package "$base/dock" "$mt" "$ver" "$signer" $bad)
      entries+="  <package><location>http://127.0.0.1:$port/$form/download.evritra.com/dock/$id/$id.xml</location><category>Product Firmware</category></package>"$'\n'
    done
    # A non-firmware entry that the catalog selection must pass over (it has no package behind it).
    entries+="  <package><location>http://127.0.0.1:$port/$form/download.evritra.com/dock/${mt}_audio/${mt}_audio.xml</location><category>Audio</category></package>"$'\n'
    mkdir -p "$base/catalog"
    for os in Win10 Win11; do printf '<?xml version="1.0" encoding="UTF-8"?>\n<packages>\n%s</packages>\n' "$entries" > "$base/catalog/${mt}_$os.xml"; done
  done

  for ver in $old $new; do
    id=$(package "$out/custom" "$mt" "$ver" trusted)
    db+="  <Package id=\"$id\" name=\"$id\" description=\"Evritra $mt Dock Firmware for Windows\">
    <Version>$ver</Version>
    <ReleaseDate>$(date_of $ver)</ReleaseDate>
    <FileName>$id.xml</FileName>
    <LocalPath>\\$id\\$id.xml</LocalPath>
    <SystemCompatibility>
      <System mtm=\"$mt\" os=\"Windows 10\" />
      <System mtm=\"$mt\" os=\"Windows 11\" />
    </SystemCompatibility>
  </Package>"$'\n'
  done
done
# one database.xml for every machine type
printf '<?xml version="1.0" encoding="UTF-8"?>\n<Database version="1">\n%s</Database>\n' "$db" > "$out/custom/database.xml"

if [ "${1:-}" = --trust ]; then
  for hash in $(certmgr -list -c -m Trust </dev/null | awk '/Subject Name:/ {s=$0} /Unique Hash:/ && s ~ /CN=Evritra Dock Test Root/ {print $3}'); do
    q certmgr -del -c -m Trust "$hash"
  done
  q certmgr -add -c -m Trust "$here/bin/root.cer"
fi
echo "firmware repository in $out (catalogs name 127.0.0.1:$port)"
