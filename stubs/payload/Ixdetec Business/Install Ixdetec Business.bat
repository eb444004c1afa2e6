@echo off
rem Stand-in for the real Ixdetec Business installer, which is not in this repository.
echo Install Ixdetec Business %*
