#!/usr/bin/env bash
# Run as root: installs Mono, poppler-utils and CUPS with the virtual printer PDF as the default.
set -e
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete cups printer-driver-cups-pdf poppler-utils
sed -i 's|^#\?Out .*|Out /var/spool/cups-pdf/out|' /etc/cups/cups-pdf.conf
mkdir -p /var/spool/cups-pdf/out
pgrep -x cupsd >/dev/null || cupsd
lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
