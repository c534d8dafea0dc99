#!/bin/sh
# Makes the S3 stand-in's certificate for 127.0.0.1 and localhost and adds it to this machine's trusted certificates,
# so that S3Uploader reaches the stand-in over HTTPS with every check in force. Needs root.
set -e
[ -f /usr/local/share/ca-certificates/s3server.crt ] && exit 0
mkdir -p /etc/ssl/private /usr/local/share/ca-certificates
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
  -keyout /etc/ssl/private/s3server.key -out /usr/local/share/ca-certificates/s3server.crt 2>/dev/null
update-ca-certificates >/dev/null
