#!/bin/sh
# Stand-in for the main program that the update helper relaunches (restart_exe, by default
# fensaDexASR.exe): copied or staged into the install folder under that name, it confirms its
# start by writing the file named by TWOBYTEASR_UPDATE_CONFIRM, when that is set, then exits 0.
if [ -n "$TWOBYTEASR_UPDATE_CONFIRM" ]; then
    echo '{"started":true}' > "$TWOBYTEASR_UPDATE_CONFIRM"
fi
exit 0
