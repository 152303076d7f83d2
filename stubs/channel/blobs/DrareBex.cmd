@echo off
rem Stand-in for the DrareBex game, which is not part of this project.
echo DrareBex stand-in, started from %CD%
pause
