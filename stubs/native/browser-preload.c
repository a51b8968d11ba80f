/*
 * Stand-in for the desktop's URL handler, for programs run under Mono on Linux.
 *
 * Mono 6.8's Process.Start(url, UseShellExecute = true) looks the URL up as an executable file
 * (access() and stat() in the working folder and on PATH) and, when none is found, fails even when
 * xdg-open exists. Preloaded with LD_PRELOAD, this library answers that look-up for a path holding
 * an http(s) URL as a found executable file, and turns the execve() that follows into running
 * $BROWSER with the URL.
 * Every other path is passed on unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static const char *url_in(const char *path)
{
    const char *url;
    if (path == NULL || getenv("BROWSER") == NULL) return NULL;
    url = strstr(path, "http://");
    return url != NULL ? url : strstr(path, "https://");
}

int access(const char *path, int mode)
{
    static int (*real_access)(const char *, int);
    if (url_in(path) != NULL) return 0;
    if (real_access == NULL) real_access = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return real_access(path, mode);
}

int stat(const char *path, struct stat *buf)
{
    static int (*real_stat)(const char *, struct stat *);
    if (url_in(path) != NULL)
    {
        memset(buf, 0, sizeof *buf);
        buf->st_mode = S_IFREG | 0755;
        return 0;
    }
    if (real_stat == NULL) real_stat = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    return real_stat(path, buf);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*real_execve)(const char *, char *const[], char *const[]);
    const char *url = url_in(path);
    if (real_execve == NULL)
        real_execve = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    if (url != NULL)
    {
        char *browser = getenv("BROWSER");
        char *const args[] = { browser, (char *)url, NULL };
        return real_execve(browser, args, envp);
    }
    return real_execve(path, argv, envp);
}
