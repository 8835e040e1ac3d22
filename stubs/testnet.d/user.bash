# Sourced by the test-network hooks 20-sshd.sh and 30-et1000.sh: a local user with a random password
# for the shared sshd. Runs of the test network that overlap share it (their $MVX_RUN folders are
# listed in /run/mvx-USER.runs); the last one to end removes the user with its home.
#   user_up USER HOME (sets $password), user_down USER
exec 9</run && flock 9
others() { grep -vxF "$MVX_RUN" "/run/mvx-$1.runs" 2>/dev/null | while read -r r; do [ -d "$r" ] && echo "$r"; done; }
user_up() {
    local runs=/run/mvx-$1.runs pw=/run/mvx-$1.password
    if [ ! -s "$pw" ]; then
        id "$1" >/dev/null 2>&1 && { echo "user $1 exists already"; return 1; }
        useradd -m -d "$2" -s /bin/bash "$1" && tr -dc A-Za-z0-9 </dev/urandom | head -c 16 >"$pw" &&
            echo "$1:$(cat "$pw")" | chpasswd || return 1
    fi
    { others "$1"; echo "$MVX_RUN"; } >"$runs.new" && mv "$runs.new" "$runs"
    password=$(cat "$pw")
}
user_down() {
    local runs=/run/mvx-$1.runs
    others "$1" >"$runs.new" && mv "$runs.new" "$runs"
    [ -s "$runs" ] || { userdel -r -f "$1" 2>/dev/null; rm -f "$runs" "/run/mvx-$1.password"; }
}
