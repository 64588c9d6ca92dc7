#!/bin/bash
# Private network for the Freebox stand-ins: runs COMMAND in a new namespace with only loopback (multicast on), a private /etc/hosts and a run-time CA trusted for https://content.example.
set -euo pipefail
[ "$(id -u)" = 0 ] || { echo "netns.sh: must be run as root" >&2; exit 1; }
[ $# -gt 0 ] || { echo "usage: netns.sh COMMAND [ARGS...]" >&2; exit 2; }
[ -n "${FREEBOX_NETNS:-}" ] || exec env FREEBOX_NETNS=1 unshare -n -m --propagation private bash "$(realpath "$0")" "$@"
unset FREEBOX_NETNS
ip link set lo up
ip link set lo multicast on
ip route add 224.0.0.0/4 dev lo
dir=$(mktemp -d /tmp/freebox-netns.XXXXXX)
{ echo "127.0.0.1 localhost"; echo "::1 localhost"
  echo "127.0.0.1 mafreebox.freebox.fr $(printf 'hd%d.freebox.fr ' 1 2 3 4 5 6 7 8)content.example"; } > "$dir/hosts"
mount --bind "$dir/hosts" /etc/hosts
ec=(-newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes)
openssl req -x509 "${ec[@]}" -keyout "$dir/ca.key" -out "$dir/ca.pem" -days 2 -subj "/CN=Freebox stand-in CA" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign" 2>/dev/null
openssl req -new "${ec[@]}" -keyout "$dir/content.key" -out "$dir/content.csr" -subj "/CN=content.example" 2>/dev/null
printf 'subjectAltName=DNS:content.example\nextendedKeyUsage=serverAuth\n' > "$dir/ext"
openssl x509 -req -in "$dir/content.csr" -CA "$dir/ca.pem" -CAkey "$dir/ca.key" -CAcreateserial -days 2 -extfile "$dir/ext" -out "$dir/content.pem" 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt "$dir/ca.pem" > "$dir/bundle.pem"
export CONTENT_CERT="$dir/content.pem" CONTENT_KEY="$dir/content.key" SSL_CERT_FILE="$dir/bundle.pem"
# Removes the temp dir once COMMAND (which takes this shell's pid) has ended.
(while kill -0 $$ 2>/dev/null; do sleep 1; done; rm -rf "$dir") </dev/null >/dev/null 2>&1 &
exec "$@"
