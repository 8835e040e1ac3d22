#!/usr/bin/env bash
# Test-network hook: the one shared OpenSSH server on port 22 in the device namespace (its config,
# host key and pid under $MVX_RUN/sshd; password logins for any local user), and on it the stand-in
# ET350 device of stubs/ET350/ as user pi, whose home /home/pi is, for this sshd, $MVX_RUN/pi. Login,
# password, that folder and the host key's fingerprint go to $MVX_RUN/et350.env for the tests and
# the example.
#   usage: 20-sshd.sh up|down   (run by stubs/testnet.sh)
set -u
run="$MVX_RUN/sshd" user=pi home=/home/pi stub="$MVX_ROOT/stubs/ET350"
. "$MVX_ROOT/stubs/testnet.d/user.bash"
case "${1:-}" in
up)
    mkdir -p "$run"
    ssh-keygen -q -t rsa -b 2048 -N '' -f "$run/host_rsa_key" || exit 1
    printf '%s\n' "Port 22" "HostKey $run/host_rsa_key" "PidFile $run/sshd.pid" "UsePAM no" \
        "PasswordAuthentication yes" "PermitRootLogin no" "Subsystem sftp internal-sftp" >"$run/sshd_config"
    user_up "$user" "$home" || exit 1
    # The device's files: a home of this run's own, mounted on /home/pi for this sshd only, which
    # also gets a /run of its own for its privilege separation folder /run/sshd.
    dev="$MVX_RUN/$user"
    install -d -o "$user" -g "$user" "$dev" "$dev/ET350" "$dev/ET350/lib_cpp" "$dev/ET350/Images" "$dev/ET350_linux" "$dev/ET350_linux/lib_cpp"
    install -m 755 -o "$user" -g "$user" "$stub/ET350" "$dev/ET350/lib_cpp/ET350"
    install -m 644 -o "$user" -g "$user" "$stub/bashrc" "$dev/.bashrc"
    echo '. ~/.bashrc' >"$dev/.bash_profile"
    install -m 644 -o "$user" -g "$user" <(echo IBCV0100) "$dev/ET350_linux/version"
    chmod a-w "$dev/ET350_linux/lib_cpp"      # read-only until "rw"
    # The device's radio address and name follow its interface's address.
    id=$(ip -n "$MVX_DEV_NS" -o link show "$MVX_DEV_IF" | sed -n 's/.*link\/ether ..:..:..:\(..\):\(..\):\(..\).*/\1\2\3/p')
    printf 'mac=00124B0000%s\nname=ET350-%s\n' "${id^^}" "${id^^}" >"$dev/ET350/lib_cpp/ET350.conf"
    ip netns exec "$MVX_DEV_NS" sh -c 'mount --bind "$1" "$2" && mount -t tmpfs none /run && mkdir /run/sshd &&
        exec /usr/sbin/sshd -f "$3/sshd_config" -E "$4"' sshd "$dev" "$home" "$run" "$MVX_RUN/sshd.log" 9>&- || exit 1
    printf 'ET350_LOGIN=%s\nET350_PASSWORD=%s\nET350_HOME=%s\n' "$user" "$password" "$dev" >"$MVX_RUN/et350.env"
    sed 's/^mac=/ET350_MAC=/; s/^name=/ET350_NAME=/' "$dev/ET350/lib_cpp/ET350.conf" >>"$MVX_RUN/et350.env"
    ssh-keygen -l -E md5 -f "$run/host_rsa_key.pub" | awk '{ sub("MD5:", "", $2); print "ET350_FINGERPRINT=\"ssh-rsa " $1 " " $2 "\"" }' >>"$MVX_RUN/et350.env"
    ;;
down)
    user_down "$user" ;;
esac
exit 0
