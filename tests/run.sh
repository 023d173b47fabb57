#!/usr/bin/env bash
# Builds the loader, then builds and runs the tests in tests/out, beside copies of the built files.
set -e
cd "$(dirname "$0")/.."
xbuild /nologo /verbosity:quiet src/OneBitLoader.csproj
rm -rf tests/out && mkdir tests/out
cp bin/OneBitLoader.exe bin/*.def bin/*.hex bin/modem_lines.so src/OneBitLoader.ini tests/out/
mcs -nologo -out:tests/out/Tests.exe -r:tests/out/OneBitLoader.exe -r:System.Windows.Forms -r:System.Drawing tests/Tests.cs
cd tests/out
xvfb-run -a env MONO_IOMAP=all LD_PRELOAD="$PWD/modem_lines.so" mono Tests.exe
