#!/bin/sh
# Stand-in for TRIPsql's ODBC driver tools InstallOdbc32.exe and InstallOdbc64.exe:
# copied into TARGETDIR/bin under those names, it prints what it was asked to do.
echo "$(basename "$0" .exe): asked to $* the TRIP ODBC driver"
