#!/bin/bash
# Builds the launcher, the stand-ins from stubs/, the launcher's app folder (build/stage/app) and
# the installer that embeds it as payload.zip. `./build.sh test` then runs the tests.
set -e
cd "$(dirname "$0")"
dotnet build Ets2Wheel/Ets2Wheel.csproj -c Release -nologo -v q

app=build/stage/app
rm -rf build/stage
mkdir -p $app/python $app/server $app/tools/adb $app/tools/drivers
cp Ets2Wheel/bin/Release/net48/ETS2手机方向盘.exe Ets2Wheel/bin/Release/net48/ETS2手机方向盘.exe.config $app/
mcs -nologo -out:$app/python/python.exe stubs/python/python.cs
mcs -nologo -out:$app/tools/adb/adb.exe stubs/tools/adb/adb.cs
mcs -nologo -out:$app/tools/drivers/vJoySetup.exe stubs/tools/drivers/vJoySetup.cs
mcs -nologo -out:$app/tools/drivers/ViGEmBusSetup.exe stubs/tools/drivers/ViGEmBusSetup.cs
cp stubs/tools/adb/devices.txt $app/tools/adb/
cp stubs/server/main.py $app/server/
cp stubs/update-url.txt stubs/license-url.txt $app/

dotnet build Installer/Installer.csproj -c Release -nologo -v q
echo "built: build/stage/app (launcher app folder), Installer/bin/Release/net48/安装器.exe"

if [ "$1" = "test" ]; then
    dotnet build tests/Tests.csproj -c Release -nologo -v q
    if [ -z "$DISPLAY" ]; then
        Xvfb :97 -screen 0 1280x900x24 >/dev/null 2>&1 &
        xvfb=$!
        trap 'kill $xvfb' EXIT
        export DISPLAY=:97
        sleep 1
    fi
    runner=$(ls ~/.nuget/packages/xunit.runner.console/*/tools/net48/xunit.console.exe | tail -1)
    # The tests keep their profile, game folder and registry in a fresh home of their own.
    export MONO_IOMAP=all HOME=$(mktemp -d)
    export MONO_REGISTRY_PATH=$HOME/machine-registry
    set +e
    mono "$runner" tests/bin/Release/net48/Tests.dll -parallel none -noshadow | tee build/test.log
    rc=${PIPESTATUS[0]}
    total=$(sed -n 's/.*Total: \([0-9]*\), Errors: [0-9]*, Failed: \([0-9]*\).*/\1 \2/p' build/test.log | tail -1)
    set -- $total
    echo "$(( ${1:-0} - ${2:-0} )) passed, ${2:-0} failed"
    exit $rc
fi
