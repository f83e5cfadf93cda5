#!/usr/bin/env bash
# Builds Security and starts it with its stand-ins, all on 127.0.0.1; installs the Debian packages it needs.
# Run-time files (logs, pids, certificate, mailed messages) go to /tmp/cyvetia-security;
# database.log there shows the application's error-log rows.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=/tmp/cyvetia-security
SITE=$ROOT/001_VisualStudioSolutionProjectManag/src

PACKAGES="curl openssl nginx-light mono-fastcgi-server4 mono-mcs libmono-system-web4.0-cil
  libmono-system-web-applicationservices4.0-cil libmono-system-web-services4.0-cil libmono-system-data4.0-cil
  libmono-system-ldap4.0-cil libmono-ldap4.0-cil python3-aiosmtpd slapd ldap-utils"
missing=""
for package in $PACKAGES; do
  dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
  SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
  $SUDO apt-get update
  $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

"$ROOT/scripts/stop.sh"
rm -rf "$RUN/mail"
mkdir -p "$RUN/nginx"
dotnet build "$ROOT/Security.slnx" -nologo -v quiet

wait_for_port() {
  for _ in $(seq 1 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.2
  done
  echo "nothing listens on port $1; see $RUN" >&2
  return 1
}

# Application database stand-in (TDS on 1433), seeded with the application users.
dotnet "$ROOT/stubs/ApplicationDatabase/bin/Debug/net10.0/ApplicationDatabase.dll" 1433 "$ROOT/stubs/ApplicationDatabase/users.json" \
  >"$RUN/database.log" 2>&1 & echo $! >"$RUN/database.pid"
wait_for_port 1433

# Directory stand-in for Active Directory: slapd on 3890 with its own config and a fresh database from the LDIF.
rm -rf "$RUN/ldap"
mkdir -p "$RUN/ldap"
cat > "$RUN/slapd.conf" <<CONF
include $ROOT/stubs/directory/directory.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $RUN/slapd.pid
database mdb
suffix "dc=cyvetia,dc=fensania,dc=edu"
rootdn "cn=admin,dc=cyvetia,dc=fensania,dc=edu"
directory $RUN/ldap
access to attrs=userPassword by anonymous auth by self read by * none
access to * by * read
CONF
slapadd -f "$RUN/slapd.conf" -l "$ROOT/stubs/directory/directory.ldif"
slapd -f "$RUN/slapd.conf" -h ldap://127.0.0.1:3890/
wait_for_port 3890

# CAS server stand-in on 8088; its users are the directory's.
dotnet "$ROOT/stubs/Cas/bin/Debug/net10.0/Cas.dll" http://127.0.0.1:8088/cas/ ldap://127.0.0.1:3890 \
  ou=Users,dc=cyvetia,dc=fensania,dc=edu >"$RUN/cas.log" 2>&1 & echo $! >"$RUN/cas.pid"
wait_for_port 8088

# Mail: Mono's SmtpClient ignores a pickup folder setting, so an SMTP server on 2525 (aiosmtpd) writes
# each message as a file into the Maildir $RUN/mail (new/).
aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/mail" >"$RUN/mail.log" 2>&1 & echo $! >"$RUN/mail.pid"
wait_for_port 2525

# SharePoint site stand-in, laid out as a SharePoint solution deployment would: the main code's login page, settings
# (ApplicationType SharePoint), auth config and assemblies, the web parts' assembly, the admin user controls under
# the web parts' class resource path, and the stand-in's web-part page.
SP=$RUN/sharepoint
rm -rf "$SP"
mkdir -p "$SP/bin" "$SP/App_Data" "$SP/wpresources/edu.fensania.cyvetia.auth.FBAAdmin" "$RUN/eventlog"
cp "$SITE"/bin/*.dll "$ROOT"/002_FBAAdminWebpart/src/FBAAdminWebpart/FBAAdminWebpart/bin/Debug/net48/edu.fensania.cyvetia.auth.FBAAdmin.dll "$SP/bin/"
cp "$SITE/Login.aspx" "$ROOT/stubs/sharepoint/Default.aspx" "$SP/"
cp "$SITE/App_Data/AuthConfig.xml" "$SP/App_Data/"
cp "$SITE"/FBAProcess*.ascx "$SP/wpresources/edu.fensania.cyvetia.auth.FBAAdmin/"
sed -e 's/key="ApplicationType" value="AspNet"/key="ApplicationType" value="SharePoint"/' \
  -e 's/key="SecurePort" value="8443"/key="SecurePort" value="8444"/' "$SITE/web.config" >"$SP/web.config"

# Web host: nginx in front of fastcgi-mono-server4: the site on http 8080 and https 8443 (fastcgi 9000), the
# SharePoint site on http 8081 and https 8444 (fastcgi 9001); the certificate is self-signed.
server() { # <http port> <https port> <web root> <fastcgi port>
  cat <<CONF
  server {
    listen 127.0.0.1:$1;
    listen 127.0.0.1:$2 ssl;
    server_name 127.0.0.1;
    ssl_certificate $RUN/site.crt;
    ssl_certificate_key $RUN/site.key;
    root $3;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$4;
    }
  }
CONF
}
[ -f "$RUN/site.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
  -keyout "$RUN/site.key" -out "$RUN/site.crt" 2>/dev/null
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/nginx; proxy_temp_path $RUN/nginx; fastcgi_temp_path $RUN/nginx;
  uwsgi_temp_path $RUN/nginx; scgi_temp_path $RUN/nginx;
$(server 8080 8443 "$SITE" 9000)
$(server 8081 8444 "$SP" 9001)
}
CONF
(cd "$SITE" && exec fastcgi-mono-server4 --applications="/:$SITE" --socket=tcp:127.0.0.1:9000 \
  >"$RUN/fastcgi.log" 2>&1) & echo $! >"$RUN/fastcgi.pid"
(cd "$SP" && MONO_EVENTLOG_TYPE="local:$RUN/eventlog" exec fastcgi-mono-server4 --applications="/:$SP" \
  --socket=tcp:127.0.0.1:9001 >"$RUN/sharepoint.log" 2>&1) & echo $! >"$RUN/sharepoint.pid"
wait_for_port 9000
wait_for_port 9001
nginx -c "$RUN/nginx.conf"
wait_for_port 8444
for login in https://127.0.0.1:8443/Login.aspx https://127.0.0.1:8444/Login.aspx; do
  curl -ksf -o /dev/null "$login" || { echo "$login does not answer; see $RUN" >&2; exit 1; }
done

echo "Security is running: https://127.0.0.1:8443/Login.aspx (http://127.0.0.1:8080 redirects there)"
echo "SharePoint site stand-in with the admin web parts: https://127.0.0.1:8444/Default.aspx"
