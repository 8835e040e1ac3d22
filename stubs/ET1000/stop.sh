#!/bin/sh
# Stand-in for the ET1000 display's player stop script (/home/player/stop.sh): the player only
# notes in ~/player.log that it stopped.
echo stop >>"$HOME/player.log"
