#!/usr/bin/env bash
# Starts the site and stops it again on Ctrl-C or TERM: an SMTP server on 127.0.0.1:25 that
# keeps each mail as a file in WORK_DIR/mail/new, fastcgi-mono-server4 on 127.0.0.1:PORT+1 and
# nginx on 127.0.0.1:PORT, which refuses /App_Data as ASP.NET's own host does.
# Usage: ./start.sh [PORT [SITE_DIR [WORK_DIR]]]   (defaults: 8080, site, run)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
site=$(realpath "${2:-$here/site}")
work=$(realpath -m "${3:-$here/run}")
mkdir -p "$work/mail/tmp" "$work/mail/new" "$work/mail/cur" "$work/nginx"
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
cat > "$work/nginx.conf" <<CONF
daemon off;
pid $work/nginx.pid;
error_log $work/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $work/nginx/body;
  fastcgi_temp_path $work/nginx/fastcgi;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location ^~ /App_Data { return 404; }
    location / {
      fastcgi_pass 127.0.0.1:$((port + 1));
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$work/mail" &
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1)) &
nginx -e "$work/nginx/error.log" -c "$work/nginx.conf" &
echo "Serving http://127.0.0.1:$port/Default.aspx; mails land in $work/mail/new"
wait
