#!/bin/sh
# Stand-in for the NSF-to-PST scanner of the mail migration wizard, an outside program
# that needs Lotus Notes and Outlook and cannot be had here.
# It prints the one argument that it is given (csv,production file,password,batch,merge),
# stays alive a moment as a scan would, and exits 0.
echo "scanner: $1"
sleep 2
exit 0
