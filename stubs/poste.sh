#!/bin/sh
# Poste de remplacement : prépare DOSSIER comme un poste Windows (ce qui y est déjà reste),
# puis y lance COMMANDE, stubs/ en tête du PATH, avec le registre et le journal d'événements
# de Mono dans DOSSIER.
# Usage : stubs/poste.sh DOSSIER COMMANDE...
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
cd "$1"
shift
# les outils du poste, sous leurs deux noms pour Process.Start de Mono
mkdir -p c:/config
for outil in shutdown.exe message.exe; do
	cp "$stubs/$outil" "c:/config/$outil"
	ln -sf "c:/config/$outil" "c:\\config\\$outil"
done
# boot.ini de Windows et celui de l'image (WinPE)
[ -e 'c:\config\boot.ok' ] || printf '[boot loader]\r\ndefault=multi(0)disk(0)rdisk(0)partition(1)\\WINDOWS\r\n' > 'c:\config\boot.ok'
[ -e 'c:\config\boot.gho' ] || printf '[boot loader]\r\ndefault=multi(0)disk(0)rdisk(0)partition(2)\\MININT\r\n' > 'c:\config\boot.gho'
mkdir -p "registre/LocalMachine/software/microsoft/windows nt/currentversion/winlogon" evenements
export PATH="$stubs:$PATH" MONO_REGISTRY_PATH="$PWD/registre" MONO_EVENTLOG_TYPE="local:$PWD/evenements"
exec "$@"
