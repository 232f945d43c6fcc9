#!/usr/bin/env bash
# Starts an SMTP server (Debian's python3-aiosmtpd) and the licence server's replacement on
# 127.0.0.1, runs the example host, prints what the SMTP server received, and stops both.
set -u
cd "$(dirname "$0")"
smtp_port=${SMTP_PORT:-2525}
licence_port=${LICENCE_PORT:-8765}
build=$(dotnet build MailerHost.csproj -nologo -v q 2>&1) || { echo "$build"; exit 1; }
out=$(mktemp -d)
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:$smtp_port > "$out/smtp.txt" 2>&1 &
smtp=$!
python3 -u ../../stubs/LicenceServer/serwer_licencji.py $licence_port > "$out/licencja.txt" 2>&1 &
licence=$!
trap 'kill $smtp $licence 2>/dev/null; rm -rf "$out"' EXIT
sleep 1
dotnet run --no-build --project MailerHost.csproj -- $smtp_port $licence_port "$out"
echo "===== serwer licencji ====="
cat "$out/licencja.txt"
echo "===== serwer SMTP otrzymał ====="
cat "$out/smtp.txt"
