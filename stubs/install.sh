#!/usr/bin/env bash
# Stand-in for Velopack's installer: lays out what `dotnet build` built as Velopack installs it in DIR:
# DIR/Update.exe, DIR/current/ with both programs, sq.version, the launcher and the mono binary that runs them.
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
current="$1/current"
mkdir -p "$current/launcher"
cp -r "$top/001_part/bin/Debug/net48/." "$top/002_part/bin/Debug/net48/." "$current/"
cp -r "$top/stubs/SOLBETECLauncher/bin/Debug/net48/." "$current/launcher/"
cp "$top/stubs/Update/bin/Debug/net48/Update.exe" "$1/Update.exe"
cp -L "$(command -v mono)" "$current/mono"
cat > "$current/sq.version" <<'NUSPEC'
<?xml version="1.0" encoding="utf-8"?>
<package><metadata><id>SOLBETEC</id><version>1.0.0</version><channel>win</channel><title>SOLBETEC</title><authors>SOLBETEC</authors><description>SOLBETEC</description><mainExe>SOLBETECProf.exe</mainExe></metadata></package>
NUSPEC
# Mono has no shell32.dll: Velopack's call to SetCurrentProcessExplicitAppUserModelID goes to a harmless one.
cat > "$current/Velopack.dll.config" <<'CONFIG'
<configuration><dllmap dll="shell32.dll"><dllentry dll="libc.so.6" name="SetCurrentProcessExplicitAppUserModelID" target="getpid"/></dllmap></configuration>
CONFIG
