@echo off
echo Example payload started for session %FD_LAUNCH_SESSION%.
type "%~dp0readme.txt"
