#!/bin/sh
# Stand-in for a real printer: a CUPS queue "PDF" (cups-pdf) that writes each job as a PDF under ~/PDF.
# Starts cupsd when it is not running (no systemd here) and adds the queue once, as the default printer.
set -e
if ! lpstat -r 2>/dev/null | grep -q "scheduler is running"; then
    cupsd
    for attempt in 1 2 3 4 5 6 7 8 9 10; do
        lpstat -r 2>/dev/null | grep -q "scheduler is running" && break
        sleep 1
    done
fi
if ! lpstat -p PDF >/dev/null 2>&1; then
    model=$(lpinfo -m | grep -i 'cups-pdf/CUPS-PDF_opt' | cut -d ' ' -f 1)
    lpadmin -p PDF -E -v cups-pdf:/ -m "$model"
fi
lpadmin -d PDF
