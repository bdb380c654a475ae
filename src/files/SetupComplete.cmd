@echo off
rem Run once by Windows Setup at its end: removes the workspace partition and the boot entry.
powershell -NoProfile -ExecutionPolicy Bypass -File C:\CyreDex\cleanup.ps1 > C:\CyreDex\setupcomplete_log.txt 2>&1
