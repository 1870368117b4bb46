#!/usr/bin/env bash
# Builds everything and runs the tests: starts MariaDB and the SQL Server stand-in, sets up a registry, folders
# and database of its own under .run/ (stubs/setup.sh), runs the tests under Xvfb, then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Dralanix.slnx
/etc/init.d/mariadb start
rm -rf .run
export MONO_IOMAP=all MONO_REGISTRY_PATH=$PWD/.run/registry MONO_EVENTLOG_TYPE=local:$PWD/.run/eventlog
export DRALANIX_DIR=$PWD/.run DRALANIX_DB=DralanixTest DRALANIX_LOGIN=dralanix_test DRALANIX_SERVER=127.0.0.1,14330
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 &
trap "kill $!" EXIT
bash stubs/setup.sh
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
# -ac: the test host runs in its own folder, where a cookie file under a relative TMPDIR is not found.
# -noreset: without it, about one run in twenty could not open the display.
timeout 5m xvfb-run -a -s "-ac -noreset" dotnet test Dralanix.slnx --no-build
