#!/bin/sh
# Stand-in for the outside program startsims.cmd that the service starts: notes its name and the time in
# startsims.cmd.txt in its folder, then ends.
echo "startsims.cmd $(date '+%Y-%m-%d %H:%M:%S')" >> "$(dirname "$0")/startsims.cmd.txt"
