#!/bin/sh
# Stand-in for the readers and cards: pcscd with one vpcd virtual reader per name, VirtualCards as the cards.
set -e
cd "$(dirname "$0")"
dir=${TMPDIR:-/tmp}/telsalia-readers
if [ ! -e /usr/lib/pcsc/drivers/serial/libifdvpcd.so ] || ! command -v pcscd >/dev/null; then
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq pcscd vsmartcard-vpcd >/dev/null
fi
if ! pgrep -f "pcscd -f -c $dir/conf" >/dev/null; then
	pkill -x pcscd || true
	pkill -f VirtualCards.dll || true
	rm -rf "$dir"
	mkdir -p "$dir/conf"
	port=35963
	for name in "SCM Microsystems Inc. SDI010 Contactless Reader" "SCM Microsystems Inc. SDI011G Contactless Reader" \
		"SCM Microsystems Inc. SCL011 Contactless Reader" "ACS ACR122U PICC Interface" "ACS ACR1252 Dual Reader PICC" \
		"NXP NFC CARD READER" "Generic Contact Reader"; do
		cp /usr/lib/pcsc/drivers/serial/libifdvpcd.so "$dir/vpcd$port.so"
		printf 'FRIENDLYNAME "%s"\nDEVICENAME /dev/null:%s\nLIBPATH %s\nCHANNELID %s\n' "$name" $port "$dir/vpcd$port.so" $port >>"$dir/conf/reader.conf"
		port=$((port + 2))
	done
	pcscd -f -c "$dir/conf" >"$dir/pcscd.log" 2>&1 &
fi
if ! pgrep -f VirtualCards.dll >/dev/null; then
	dotnet build --nologo -v q -o "$dir/cards" VirtualCards
	nohup dotnet "$dir/cards/VirtualCards.dll" >"$dir/cards.log" 2>&1 &
fi
for i in $(seq 120); do
	sleep 1
	[ "$(sort -u "$dir/cards.log" | grep -c ATR)" = 7 ] && sleep 1 && exit 0
done
exit 1
