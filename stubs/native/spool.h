/*
 * Shared by the Windows stand-ins in this folder (winspool.c, kernel32.c, wtsapi32.c), which let
 * the Watcher's print-spooler and session calls run on Linux. The spooler is a plain folder:
 * ${BRALERO_SPOOL_DIR:-/tmp/BraleroSignPrinter/Spool}/<printer name>/<job id>.job, each job file
 * holding three lines: job id, user name, document name. stubs/bin/bralero-print writes them.
 */
#ifndef SPOOL_H
#define SPOOL_H

#include <stdio.h>
#include <stdlib.h>

/* A waitable handle is a pointer to a file descriptor that is readable while signalled. */
typedef struct { int fd; } waitable;

static inline void spool_root(char *out, size_t size)
{
    const char *dir = getenv("BRALERO_SPOOL_DIR");
    snprintf(out, size, "%s", dir != NULL && *dir != '\0' ? dir : "/tmp/BraleroSignPrinter/Spool");
}

#endif
