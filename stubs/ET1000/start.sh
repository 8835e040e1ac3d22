#!/bin/sh
# Stand-in for the ET1000 display's player start script (/home/player/start.sh): the player notes
# in ~/player.log that it started with the first line of the playlist ~/nxplay.ini (none: default).
echo "start $(head -n 1 "$HOME/nxplay.ini" 2>/dev/null)" >>"$HOME/player.log"
