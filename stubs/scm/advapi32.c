/*
 * Stand-in for the Windows service manager (Advapi32.dll), which these machines lack: the five
 * calls OrionConnector.exe makes for /register and /unregister. Mono loads it as libAdvapi32.so
 * beside the program. Each service is one file, named by the service name, in the folder given by
 * ORION_SCM_DIR (default: ~/.orion-scm), holding its display name, binary path with arguments,
 * start type and account. Errors are the Win32 codes, set in errno for Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_EXISTS 1073

typedef struct { char path[4096]; } handle_t;

static handle_t *new_handle(const char *dir, const char *name)
{
    handle_t *h = calloc(1, sizeof(handle_t));
    if (h) snprintf(h->path, sizeof h->path, name ? "%s/%s" : "%s", dir, name);
    return h;
}

void *OpenSCManager(const char *machine, const char *db, unsigned desiredAccess)
{
    char dir[4096];
    const char *env = getenv("ORION_SCM_DIR");
    if (env && *env) snprintf(dir, sizeof dir, "%s", env);
    else snprintf(dir, sizeof dir, "%s/.orion-scm", getenv("HOME") ? getenv("HOME") : ".");
    if (mkdir(dir, 0755) != 0 && errno != EEXIST) return NULL;
    return new_handle(dir, NULL);
}

void *CreateService(handle_t *manager, const char *name, const char *display, unsigned desiredAccess,
                    unsigned type, unsigned start, unsigned errorControl, const char *binPath,
                    const char *group, const char *tag, const char *deps, const char *account,
                    const char *password)
{
    handle_t *h = new_handle(manager->path, name);
    int fd = open(h->path, O_WRONLY | O_CREAT | O_EXCL, 0644);
    if (fd < 0) {
        int e = errno;
        free(h);
        errno = e == EEXIST ? ERROR_SERVICE_EXISTS : e;
        return NULL;
    }
    dprintf(fd, "DisplayName=%s\nBinaryPath=%s\nStartType=%u\nAccount=%s\n",
            display ? display : "", binPath ? binPath : "", start, account ? account : "");
    close(fd);
    return h;
}

void *OpenService(handle_t *manager, const char *name, unsigned desiredAccess)
{
    handle_t *h = new_handle(manager->path, name);
    if (access(h->path, F_OK) != 0) {
        free(h);
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return h;
}

int DeleteService(handle_t *service)
{
    if (unlink(service->path) == 0) return 1;
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return 0;
}

int CloseServiceHandle(handle_t *h)
{
    free(h);
    return 1;
}
