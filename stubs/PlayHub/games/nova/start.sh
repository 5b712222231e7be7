#!/bin/sh
# Stand-in game of the PlayHub stand-in server: succeeds when started in its own folder.
test -f data.txt
