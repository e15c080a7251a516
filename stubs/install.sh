#!/bin/sh
# Puts the stand-ins where the Watch calls them (run as root):
#   /usr/local/bin/mirerio                        the mirerio CLI stand-in
#   /usr/local/bin/systemctl                      the service manager stand-in; it hands units other
#                                                 than brarevel-agent to /usr/bin/systemctl
#   /usr/local/libexec/brarevel/watch-helper      the Watch's privileged helper stand-in
# /usr/local/bin comes before /usr/bin both on the usual PATH and in sudo's secure_path, so plain
# and sudo calls reach the stand-ins. Needs the Debian package sudo.
# `install.sh --remove` takes the links away again.
set -e
here=$(cd "$(dirname "$0")" && pwd)

if [ "$1" = "--remove" ]; then
    rm -f /usr/local/bin/mirerio /usr/local/bin/systemctl /usr/local/libexec/brarevel/watch-helper
    exit 0
fi

chmod +x "$here/mirerio/mirerio" "$here/systemctl/systemctl" "$here/watch-helper/watch-helper" \
    "$here/agent/brarevel-agent"
ln -sfn "$here/mirerio/mirerio" /usr/local/bin/mirerio
ln -sfn "$here/systemctl/systemctl" /usr/local/bin/systemctl
mkdir -p /usr/local/libexec/brarevel
ln -sfn "$here/watch-helper/watch-helper" /usr/local/libexec/brarevel/watch-helper
echo "Installed mirerio, systemctl and watch-helper stand-ins from $here."
