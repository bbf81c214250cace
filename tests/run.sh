#!/bin/bash
# Builds and runs the tests. Starts the servers the tests use and stops them at the end.
set -u
cd "$(dirname "$0")/.."
dotnet test tests/taldalio.Tests 2>&1 | tee /tmp/taldalio-test.log
exit ${PIPESTATUS[0]}
