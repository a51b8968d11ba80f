/*
 * Stand-in for wtsapi32.dll's session calls on Linux. The users with an active session are the
 * lines of the file "sessions" in the spool root (see spool.h); an empty file means nobody is
 * logged on. Without that file, the user running the program has the one active session.
 * Session ids count from 1; session 0 (services) is never listed.
 */
#include <pwd.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include "spool.h"

#define MAX_SESSIONS 64
#define WTS_USER_NAME 5

typedef struct { int32_t SessionId; char *pWinStationName; int32_t State; } WTS_SESSION_INFO;

static char users[MAX_SESSIONS][256];

static int read_sessions(void)
{
    char path[4096];
    int count = 0;
    FILE *file;
    spool_root(path, sizeof path - 16);
    strcat(path, "/sessions");
    file = fopen(path, "r");
    if (file == NULL)
    {
        struct passwd *me = getpwuid(getuid());
        snprintf(users[0], sizeof users[0], "%s", me != NULL ? me->pw_name : "user");
        return 1;
    }
    while (count < MAX_SESSIONS && fgets(users[count], sizeof users[count], file) != NULL)
    {
        users[count][strcspn(users[count], "\r\n")] = '\0';
        if (users[count][0] != '\0') count++;
    }
    fclose(file);
    return count;
}

int WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **sessions, int *count)
{
    int i, n = read_sessions();
    WTS_SESSION_INFO *list = calloc(n > 0 ? n : 1, sizeof *list);
    (void)server; (void)reserved; (void)version;
    if (list == NULL) return 0;
    for (i = 0; i < n; i++)
    {
        list[i].SessionId = i + 1;
        list[i].pWinStationName = "Console";
        list[i].State = 0; /* WTSActive */
    }
    *sessions = list;
    *count = n;
    return 1;
}

int WTSQuerySessionInformation(void *server, int session, int info_class, char **buffer, int *bytes)
{
    int n = read_sessions();
    (void)server;
    if (info_class != WTS_USER_NAME || session < 1 || session > n) return 0;
    *buffer = strdup(users[session - 1]);
    *bytes = (int)strlen(*buffer) + 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}
