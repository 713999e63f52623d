#!/usr/bin/env bash
# Stand-in for the sign-in service: prints a bearer token for a run by hand, signed HS256 with the Jwt
# settings of src/appsettings.json (environment variables Jwt__Key, Jwt__Issuer, Jwt__Audience win).
set -euo pipefail
[ $# -ge 2 ] || { echo "usage: $0 APPLICATION_ID USER_ID [ROLE ...] (perm:NAME for a permission)" >&2; exit 2; }
settings="$(dirname "$0")/../src/appsettings.json"
key="${Jwt__Key:-$(jq -r .Jwt.Key "$settings")}"
issuer="${Jwt__Issuer:-$(jq -r .Jwt.Issuer "$settings")}"
audience="${Jwt__Audience:-$(jq -r .Jwt.Audience "$settings")}"
app_id=$1 user_id=$2; shift 2
now=$(date +%s)
b64url() { openssl base64 -A | tr '+/' '-_' | tr -d '='; }
header=$(printf '{"alg":"HS256","typ":"JWT"}' | b64url)
payload=$(jq -cn --arg sub "$user_id" --arg app "$app_id" --arg sid "$(cat /proc/sys/kernel/random/uuid)" \
  --arg iss "$issuer" --arg aud "$audience" --argjson now "$now" \
  '{sub: $sub, name: ("user-" + $sub[0:8]), application_id: $app, sid: $sid, iss: $iss, aud: $aud,
    iat: $now, nbf: $now, exp: ($now + 28800),
    role: [$ARGS.positional[] | select(startswith("perm:") | not)],
    permission: [$ARGS.positional[] | select(startswith("perm:")) | .[5:]]}' --args "$@" | b64url)
signature=$(printf '%s.%s' "$header" "$payload" | openssl dgst -sha256 -hmac "$key" -binary | b64url)
printf '%s.%s.%s\n' "$header" "$payload" "$signature"
