#!/bin/sh
# Stand-in game: the launcher's update target; it only says that it started.
echo "Stand-in game started in $(pwd)"
