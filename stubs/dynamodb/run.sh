#!/usr/bin/env bash
# Stand-in for Amazon DynamoDB: starts dynalite, an in-memory server of the DynamoDB API, on
# 127.0.0.1:8000, creates the table "Contact" (hash key ID, a string) that the configuration names,
# runs the command it is given with the AWS SDK's environment pointing at it, then stops the server.
# Usage: stubs/dynamodb/run.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
[ -d "$here/node_modules/dynalite" ] || (cd "$here" && npm ci --no-audit --no-fund >&2)

export AWS_ENDPOINT_URL_DYNAMODB=http://127.0.0.1:8000
export AWS_REGION=us-east-1
# dynalite checks no signature; the SDK only needs some credentials to sign with.
export AWS_ACCESS_KEY_ID=stand-in AWS_SECRET_ACCESS_KEY=stand-in

node "$here/node_modules/dynalite/cli.js" --host 127.0.0.1 --port 8000 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT

call() {
  curl -sf "$AWS_ENDPOINT_URL_DYNAMODB" -H "X-Amz-Target: DynamoDB_20120810.$1" \
    -H 'Content-Type: application/x-amz-json-1.0' -H 'X-Amz-Date: 20260101T000000Z' \
    -H "Authorization: AWS4-HMAC-SHA256 Credential=$AWS_ACCESS_KEY_ID/20260101/$AWS_REGION/dynamodb/aws4_request, SignedHeaders=host, Signature=0" \
    -d "$2"
}

for _ in $(seq 100); do call ListTables '{}' >/dev/null && break; sleep 0.1; done
call CreateTable '{"TableName":"Contact","AttributeDefinitions":[{"AttributeName":"ID","AttributeType":"S"}],
  "KeySchema":[{"AttributeName":"ID","KeyType":"HASH"}],"BillingMode":"PAY_PER_REQUEST"}' >/dev/null
until call DescribeTable '{"TableName":"Contact"}' | grep -q '"TableStatus":"ACTIVE"'; do sleep 0.1; done

"$@"
