#!/bin/sh
# STAND-IN for the Windows shell (explorer.exe), which these machines lack: a process named
# explorer that only waits, so that DriverCommunicationService.Connect finds the shell with
# Process.GetProcessesByName("explorer"). Mono matches the name of the running executable
# file, so this runs a copy of sleep named explorer.
dir=$(mktemp -d)
cp "$(command -v sleep)" "$dir/explorer"
PATH="$dir:$PATH" exec explorer infinity
