#!/bin/bash
# Builds the program and checks each job through the built exe and the SQL Server stand-in.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src" -v q -nologo >/dev/null || { echo "build failed"; echo "0 passed, 1 failed"; exit 1; }
exe=$root/src/bin/Debug/net48/BrazilPhoenixValidation.exe
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$root/src/App.config"; }
export LC_ALL=C
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
passed=0 failed=0
check() { if eval "$2"; then echo "ok - $1"; passed=$((passed+1)); else echo "FAIL - $1"; failed=$((failed+1)); fi; }

# Group2 is left for the program to make; the program runs under a day-first culture.
mkdir -p "$work/run/out/Group1" "$work/run/out/Extra"
echo notes >"$work/run/out/Group1/notes.txt"
(cd "$work/run" && "$root/stubs/start.sh" "$root/db/sample.sql" env LC_ALL=en_GB.UTF-8 mono "$exe") >"$work/run.log" 2>&1
out=$work/run/out

# Sample settings: periods start 2024-01-01 and 2024-01-08; the second runs past EndTime 2024-01-10.
size=$(printf '%08x%08x' "$(setting Width)" "$(setting Height)")
png_ok() { [ "$(od -An -tx1 -N8 "$1" | tr -d ' ')" = 89504e470d0a1a0a ] && [ "$(od -An -tx1 -j16 -N8 "$1" | tr -d ' ')" = "$size" ]; }
charts() {
    for g in Group1 Group2; do
        [ "$(cd "$out/$g" && ls *.png | tr '\n' ' ')" = "2024-01-01.png 2024-01-08.png " ] || return 1
        for f in "$out/$g"/*.png; do png_ok "$f" || return 1; done
    done
}
check "charts: one PNG of Width x Height per cluster and period, Group folders made as needed" charts
check "charts: under a day-first culture every box's readings are queried without a SqlException" '! grep -q SqlException "$work/run.log"'

pages() {
    [ "$(grep -o 'href="Group[0-9]*/Default.Html"' "$out/Link.Html" | tr '\n' ' ')" = 'href="Group1/Default.Html" href="Group2/Default.Html" ' ] &&
    [ "$(grep -o 'src="[^"]*"' "$out/Group1/Default.Html" | tr '\n' ' ')" = 'src="2024-01-01.png" src="2024-01-08.png" ' ] &&
    ! grep -q notes.txt "$out/Group1/Default.Html" && [ -f "$out/Extra/Default.Html" ]
}
check "pages: Link.Html links each cluster, each folder gets Default.Html of its PNGs" pages

unreachable() {
    cp -r "$(dirname "$exe")" "$work/bin" && mkdir -p "$work/down/out/Group1" &&
    sed -i 's/127\.0\.0\.1,[0-9]*/127.0.0.1,1/' "$work/bin/BrazilPhoenixValidation.exe.config" &&
    (cd "$work/down" && mono "$work/bin/BrazilPhoenixValidation.exe") >"$work/down.log" 2>&1 &&
    grep -q SqlException "$work/down.log" && [ ! -e "$work/down/out/Link.Html" ]
}
check "database unreachable: prints the SqlException, writes no Link.Html, exits 0" unreachable

[ "$failed" = 0 ] || cat "$work/run.log"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
