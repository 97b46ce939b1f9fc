#!/bin/sh
# Lays the stand-ins where the launcher looks under Mono: wallet-server.js beside the built exe;
# the Electron and Chrome stand-ins in the current folder (the one the launcher is started from)
# under their literal Windows names, which File.Exists reads there. Electron, started without shell
# execute, is also run as ./C:/...; Chrome, started with shell execute, as /Program Files/...
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
ln -sf "$stubs/wallet-server.js" "$stubs/../bin/Debug/net48/wallet-server.js"
mkdir -p "C:/Cysania IDE" "/Program Files/Google/Chrome/Application"
ln -sf "$stubs/electron" 'C:\Cysania IDE\Cysania IDE.exe'
ln -sf "$stubs/electron" 'C:/Cysania IDE/Cysania IDE.exe'
ln -sf "$stubs/chrome" 'C:\Program Files\Google\Chrome\Application\chrome.exe'
ln -sf "$stubs/chrome" '/Program Files/Google/Chrome/Application/chrome.exe'
