#!/bin/bash
# Builds and tests the three programs and starts each one with the stand-in game; see README.md.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=$ROOT/run
GAME=$RUN/game
ELSEWHERE=$RUN/elsewhere
export MONO_IOMAP=all MONO_REGISTRY_PATH=$RUN/registry

install() {
	local missing=
	for package in mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth xdotool; do
		dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"
	done
	if [ -n "$missing" ]; then
		local sudo=; [ "$(id -u)" = 0 ] || sudo=sudo
		$sudo apt-get update -qq
		DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq $missing >/dev/null
	fi
}

build() {
	install
	dotnet build "$ROOT/AW.slnx" -nologo -v q
}

# The stand-in game folder, kept between runs (so that an update stays); "clean" removes it.
layout() {
	if [ ! -d "$GAME" ]; then
		mkdir -p "$GAME/Game/Patches" "$ELSEWHERE" "$RUN/bin"
		cp -r "$ROOT/stubs/game/." "$GAME"
		cp "$ROOT/stubs/ArenaWars/bin/Debug/net48/ArenaWars.exe" "$GAME"
		cp "$GAME/ArenaWars.exe" "$GAME/ArenaWars"	# the bare name that the replay manager starts
		chmod +x "$GAME/ArenaWars.exe"
	fi
	cp "$ROOT/001_AWEditor/bin/Debug/net48/AWEditor.exe" "$ROOT/003_AWReplayManager/bin/Debug/net48/AWReplayManager.exe" "$GAME"
	cp "$ROOT"/002_AWPatcher/bin/Debug/net48/* "$GAME/Game/Patches"
	sed -i 's/"PatchServerIP" value="[^"]*"/"PatchServerIP" value="127.0.0.1"/' "$GAME/Game/Patches/AWPatcher.exe.config"
	cp "$ROOT/stubs/xdg-open" "$RUN/bin"
	rm -rf "$MONO_REGISTRY_PATH"
}

# The value that the game's installer writes.
registry() {
	mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/arenawars"
	echo "<values><value name=\"Install_Dir\" type=\"string\">$GAME</value></values>" \
		> "$MONO_REGISTRY_PATH/LocalMachine/software/arenawars/values.xml"
}

# Runs a window program on this display, or under Xvfb when there is none; then shows what the
# game stand-in and the URL opener stand-in were handed.
start() {
	local lines=$(cat "$GAME/ArenaWars.log" 2>/dev/null | wc -l)
	if [ -n "$DISPLAY" ]; then "$@"; else xvfb-run -a "$@"; fi
	sleep 2
	tail -n +$((lines + 1)) "$GAME/ArenaWars.log" 2>/dev/null | sed 's/^/game started: /'
	cat "$RUN/bin/xdg-open.log" 2>/dev/null | sed 's/^/URL opener got: /' && rm -f "$RUN/bin/xdg-open.log"
}

server() {
	exec mono "$ROOT/stubs/PatchServer/bin/Debug/net48/PatchServer.exe" "${@:-$GAME}"
}

command=$1
shift || true
case "$command" in
test)
	build
	xvfb-run -a dotnet test "$ROOT/tests/AWTests/AWTests.csproj" --no-build
	;;
editor)
	build; layout; registry
	case "$1" in
	--elsewhere) shift; cd "$ELSEWHERE" ;;
	--no-game) shift; rm -rf "$MONO_REGISTRY_PATH"; cd "$ELSEWHERE" ;;
	*) cd "$GAME" ;;
	esac
	start mono "$GAME/AWEditor.exe" "$@"
	;;
replay)
	build; layout
	if [ "$1" = --no-game ]; then cd "$ELSEWHERE"; else cd "$GAME"; fi
	start mono "$GAME/AWReplayManager.exe"
	;;
patcher)
	build; layout; registry
	folder=$GAME/Game/Patches
	case "$1" in
	--in-game-folder) shift; folder=$GAME ;;
	--no-registry) shift; rm -rf "$MONO_REGISTRY_PATH" ;;
	--no-server) shift; no_server=1 ;;
	esac
	if [ -z "$no_server" ]; then
		server "$@" &
		trap "kill $!" EXIT
	fi
	cd "$folder"
	PATH="$GAME:$RUN/bin:$PATH" start mono "$GAME/Game/Patches/AWPatcher.exe"
	;;
server)
	build
	server "$@"
	;;
clean)
	rm -rf "$RUN"
	;;
*)
	echo "usage: $0 test | editor [--elsewhere|--no-game] [map] | replay [--no-game]"
	echo "       | patcher [--in-game-folder|--no-registry|--no-server] [latest game folder [update file ...]]"
	echo "       | server [latest game folder [update file ...]] | clean"
	exit 2
	;;
esac
