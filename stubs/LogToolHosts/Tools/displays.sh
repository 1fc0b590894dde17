# Stand-in helper for the dock's display tools: prints the displays of the device file (DOCK_DISPLAYS_FILE, else Tools/displays.txt) in the tools' two dump formats.
displays_file="${DOCK_DISPLAYS_FILE:-$(dirname "$0")/../displays.txt}"
displays() { grep -v '^#' "$displays_file" | grep -v '^[[:space:]]*$'; }
# VMM tools: "Product name: <name>, Product ID: <id>" then "Serial No: <serial>, ..." for each display.
vmm_dump() {
  n=0
  displays | while IFS='|' read -r name id serial built; do
    n=$((n + 1))
    printf 'Display %d\n  Product name: %s, Product ID: %s\n  Serial No: %s, Built: %s\n' "$n" "$name" "$id" "$serial" "$built"
  done
}
# DisplayLink tool: one block a display, manufacturer code and product code split from the product ID.
dl_dump() {
  n=0
  displays | while IFS='|' read -r name id serial built; do
    n=$((n + 1))
    printf 'Monitor %d\nName: %s\nManufacturer: %s\nProductCode: %s\nSerial: %s\nBuilt: %s\n' "$n" "$name" "$(printf %s "$id" | cut -c1-3)" "$(printf %s "$id" | cut -c4- | sed 's/^ *//')" "$serial" "$built"
  done
}
