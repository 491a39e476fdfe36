# Sourced by the stand-ins: finds the fake PC ($GHOST_PC), seeds it from the described PC
# here (stubs/pc) when it isn't seeded yet, and records the call in its calls.log.
GHOST_PC="${GHOST_PC:-${TMPDIR:-/tmp}/ghost-pc}"; export GHOST_PC
if [ ! -f "$GHOST_PC/registry.json" ]; then
  pc="$(dirname "${BASH_SOURCE[0]}")"
  mkdir -p "$GHOST_PC"
  cp "$pc"/*.json "$pc"/*.txt "$GHOST_PC/"
  # Big files are made sparse, so they take no real space, and old, so the clean-up takes them.
  while read -r size f; do
    mkdir -p "$GHOST_PC/${f%/*}"; truncate -s "$size" "$GHOST_PC/$f"; touch -d '3 days ago' "$GHOST_PC/$f"
  done < "$pc/files.list"
fi
echo "${0##*/} $*" >> "$GHOST_PC/calls.log"
