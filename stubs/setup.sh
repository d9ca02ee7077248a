#!/bin/sh
# Prepares this machine for the relay stand-in: a test CA and a certificate for support.example in
# $1 (default /tmp/dalsario-relay), the CA in the system and Mono trust stores (cert-sync), and a
# hosts entry pointing support.example at 127.0.0.1. Needs root.
set -e
dir=${1:-/tmp/dalsario-relay}
mkdir -p "$dir" && cd "$dir"
if [ ! -f support.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=DalsaRio test CA" -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=support.example" -keyout support.key -out support.csr 2>/dev/null
  printf "subjectAltName=DNS:support.example,DNS:assistenza.example\nextendedKeyUsage=serverAuth\n" > ext.cnf
  openssl x509 -req -in support.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -extfile ext.cnf -out support.crt 2>/dev/null
fi
cp ca.crt /usr/local/share/ca-certificates/dalsario-test-ca.crt
update-ca-certificates >/dev/null 2>&1 || true
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
grep -q " support.example" /etc/hosts || echo "127.0.0.1 support.example assistenza.example" >> /etc/hosts
# Mono keeps the Windows registry in files: give this machine the MachineGuid that MachineIdentity reads.
csharp -e 'using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography")) { if (k.GetValue("MachineGuid") == null) k.SetValue("MachineGuid", System.Guid.NewGuid().ToString()); }'
