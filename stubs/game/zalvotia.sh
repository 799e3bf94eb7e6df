#!/bin/sh
# Stand-in game: the real game is outside this project. It records its start and stays up a few
# seconds so the launcher's running state can be seen.
echo "stand-in game started in $(pwd)" >> game.log
sleep "${ZALVOTIA_GAME_SECONDS:-5}"
