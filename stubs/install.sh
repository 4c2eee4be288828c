#!/usr/bin/env bash
# Installs the stand-ins of this project's macOS frameworks, tools and devices (see README):
# the native libraries, the tools on PATH, the update signing key and the driver socket folder.
# Run as root; running it again is harmless.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
[ "$(id -u)" = 0 ] || { echo "stubs/install.sh must run as root" >&2; exit 1; }

# Real tools the stand-ins and the Linux client use (lsmod: the firewall claim).
command -v gcc >/dev/null && command -v gpgv >/dev/null && command -v gpg >/dev/null && command -v lsmod >/dev/null || {
    apt-get update -qq && apt-get install -y -qq gcc gpg gpgv kmod >/dev/null
}

build() { gcc -O2 -Wall -shared -fPIC -o "$2" "$here/native/$1"; }
build credentialstorage.c /usr/local/lib/libcredentialstorage.so
build shim.c /usr/local/lib/libshim.so
build apple_log.c /usr/local/lib/libeldemex_apple_log.so
mkdir -p /System/Library/Frameworks/IOKit.framework
build iokit.c /System/Library/Frameworks/IOKit.framework/IOKit
ldconfig

install -m 755 "$here/tools/sw_vers" "$here/tools/defaults" "$here/tools/spctl" "$here/tools/networksetup" /usr/local/bin/
mkdir -p /opt/evsatix /var/lib/evsatix
install -m 755 "$here/tools/cx-sig.py" /opt/evsatix/cx-sig.py
# The stand-in host's application firewall preference (off), as macOS keeps it.
defaults read /Library/Preferences/com.apple.alf globalstate >/dev/null 2>&1 ||
    defaults write /Library/Preferences/com.apple.alf globalstate -int 0

# The key that signs client updates; its user id is the origin the macOS client trusts.
signer="Developer ID Application: ELDEMEX TECHNOLOGIES, INC. (YOUR_TEAM_ID)"
export GNUPGHOME=/opt/evsatix/gnupg
mkdir -p -m 700 "$GNUPGHOME"
if ! gpg --batch --list-secret-keys "$signer" >/dev/null 2>&1; then
    gpg --batch --quiet --passphrase '' --quick-gen-key "$signer" ed25519 sign never
fi
gpg --batch --yes --export "$signer" > /opt/evsatix/evsatix.gpg

# The Linux service is the driver daemon for both clients.
mkdir -p /var/run/evsatix
ln -sfn /var/run/evsatix/evsatix.sock /var/run/.evsatix.driver.socket
echo "stand-ins installed"
