#!/bin/sh
# Stand-in for the Discord desktop client, for tries and tests: lays out an install under DIR as
# Discord's installer does under %LOCALAPPDATA%. Update.exe --processStart NAME runs the newest
# app-*/NAME; Discord.exe is a native program that runs until it is killed, so that it is found by
# its name. Usage: discord.sh DIR
set -e
root="$1/Discord"
app="$root/app-1.0.9001"
mkdir -p "$app/resources"
echo "stand-in for Discord's app.asar" > "$app/resources/app.asar"
echo 'int main(void) { for (;;) pause(); }' | gcc -include unistd.h -x c -o "$app/Discord.exe" -
# Update.exe stays as Discord.exe's parent instead of exec'ing it: Mono doesn't find a process it
# started itself by its plain name, and this shell reaps the client when it is killed.
cat > "$root/Update.exe" <<'SCRIPT'
#!/bin/sh
[ "$1" = "--processStart" ] || exit 1
cd "$(dirname "$0")"
"$(ls -d app-* | sort -V | tail -n 1)/$2"
SCRIPT
chmod +x "$root/Update.exe"
