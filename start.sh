#!/usr/bin/env bash
# Starts BotWhatsApp as its users run it: prepares the machine (setup.sh), builds into run/, links Debian's
# chromedriver into run/chromedriver/VERSION/ and runs `mono BotWhatsApp.exe` there under Xvfb with openbox.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet build src -c Release -o run --nologo -v q -clp:ErrorsOnly
VERSAO=$(chromedriver --version | awk '{print $2}')
mkdir -p "run/chromedriver/$VERSAO"
ln -sfn /usr/bin/chromedriver "run/chromedriver/$VERSAO/chromedriver"
cd run
DISPLAY=:99 exec mono BotWhatsApp.exe
