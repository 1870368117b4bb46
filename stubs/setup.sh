#!/usr/bin/env bash
# Set-up stand-in: does on this machine what the product's main program sets up on a customer machine: the
# registry values of Dralanix\Paths, the Reports folder with its report files, the Dashboard folder with the
# Flash chart files (blank placeholders), and the database with its login, schema and rows.
# Settings (environment): DRALANIX_DIR, DRALANIX_DB, DRALANIX_LOGIN, DRALANIX_PASSWORD, DRALANIX_SERVER,
# MONO_REGISTRY_PATH (Mono's registry, /etc/mono/registry when unset).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${DRALANIX_DIR:-$HOME/dralanix}
db=${DRALANIX_DB:-Dralanix}
login=${DRALANIX_LOGIN:-dralanix}
password=${DRALANIX_PASSWORD:-Dashboard1}
server=${DRALANIX_SERVER:-127.0.0.1,1433}

mkdir -p "$dir/Reports" "$dir/Dashboard/Flash" "$dir/Dashboard/Dashboard/Flash"
touch "$dir"/Dashboard/{,Dashboard/}Flash/{Pie3D,Column3D}.swf
echo "SELECT RecordID, Name, Dashboard FROM Report ORDER BY RecordID" > "$dir/Reports/Reports.rpt"
echo "SELECT Program, ComputerName, Version FROM Version ORDER BY Program" > "$dir/Reports/Versions.rpt"

# decryptAC reads each character back as its code page 1252 byte less 114.
encrypted=$(printf '%s' "$password" | iconv -t CP1252 | od -An -v -tu1 |
    LC_ALL=C awk '{ for (i = 1; i <= NF; i++) printf "%c", $i + 114 }' | iconv -f CP1252 -t UTF-8)
key=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/wow6432node/dralanix/paths
mkdir -p "$key"
{
    echo "<values>"
    for value in "SERVER=$server" "DATABASENAME=$db" "LOGIN=$login" "PASSWORD=$encrypted" "WinAuth=0" \
        "Reports=$dir/Reports" "Dashboard=$dir/Dashboard"; do
        echo "<value name=\"${value%%=*}\" type=\"string\">${value#*=}</value>"
    done
    echo "</values>"
} > "$key/values.xml"

mysql -u root <<SQL
DROP DATABASE IF EXISTS \`$db\`;
CREATE DATABASE \`$db\`;
CREATE OR REPLACE USER '$login'@'localhost' IDENTIFIED BY '$password';
GRANT ALL ON \`$db\`.* TO '$login'@'localhost';
SQL
cat "$root/schema.sql" "$root/stubs/SqlServer/getdate.sql" - <<'SQL' | mysql -u root "$db"
INSERT Company (DesignComp) VALUES (@@hostname);
INSERT Report (RecordID, Name, Dashboard, MyGroup) VALUES (1, 'Reports.rpt', 1, 'Dashboard'), (2, 'Versions.rpt', 2, 'Dashboard'), (3, 'Reports.rpt', 3, 'Sales');
INSERT CustomDashboard (ComputerName, Finished) VALUES (@@hostname, 0);
SQL
