#!/usr/bin/env python3
"""Stand-in for the package signature checker: cx-sig.py -K KEYRING -C FILE checks the OpenPGP
signature of FILE (a gpg --sign file) with gpgv against KEYRING and prints gpgv's status lines;
a good signature gives a GOODSIG line. The exit code is gpgv's."""
import subprocess, sys

args = sys.argv[1:]
if len(args) != 4 or args[0] != "-K" or args[2] != "-C":
    sys.stderr.write("usage: cx-sig.py -K KEYRING -C FILE\n")
    sys.exit(2)
result = subprocess.run(["gpgv", "--keyring", args[1], "--status-fd", "1", args[3]], capture_output=True, text=True)
sys.stdout.write(result.stdout)
sys.exit(result.returncode)
