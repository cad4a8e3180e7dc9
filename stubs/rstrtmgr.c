/*
 * Stand-in for the Windows Restart Manager (rstrtmgr.dll) on Linux, built with the program into
 * rstrtmgr.dll.so. It holds only the four functions GTFileLockUtil calls. RmGetList does the real
 * work: it lists the processes that hold a registered file, i.e. one of whose open descriptors or
 * whose executable is that file (same device and inode), read from /proc.
 * Entries follow the native layout (UTF-16 names, 668 bytes an entry); only the process id is
 * filled.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_MORE_DATA 234
#define MAX_SESSIONS 64

typedef struct {
    int32_t dwProcessId;
    uint32_t ProcessStartTime[2];
    uint16_t strAppName[256];
    uint16_t strServiceShortName[64];
    int32_t ApplicationType;
    uint32_t AppStatus;
    uint32_t TSSessionId;
    int32_t bRestartable;
} RM_PROCESS_INFO;

typedef struct {
    dev_t dev;
    ino_t ino;
} file_id;

typedef struct {
    int used;
    unsigned count;
    file_id *files;
} session;

static session sessions[MAX_SESSIONS];

static session *get_session(uint32_t handle) {
    return handle < MAX_SESSIONS && sessions[handle].used ? &sessions[handle] : NULL;
}

/* File names arrive as UTF-16 (LPWStr); stat() wants UTF-8. */
static char *utf16_to_utf8(const uint16_t *s) {
    size_t n = 0;
    while(s[n]) {
        n++;
    }
    char *out = malloc(n * 3 + 1), *o = out;
    if(!out) {
        return NULL;
    }
    for(size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if(c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if(c < 0x80) {
            *o++ = (char) c;
        } else if(c < 0x800) {
            *o++ = (char) (0xC0 | c >> 6);
            *o++ = (char) (0x80 | (c & 0x3F));
        } else if(c < 0x10000) {
            *o++ = (char) (0xE0 | c >> 12);
            *o++ = (char) (0x80 | (c >> 6 & 0x3F));
            *o++ = (char) (0x80 | (c & 0x3F));
        } else {
            *o++ = (char) (0xF0 | c >> 18);
            *o++ = (char) (0x80 | (c >> 12 & 0x3F));
            *o++ = (char) (0x80 | (c >> 6 & 0x3F));
            *o++ = (char) (0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

static int is_registered(const session *s, const char *path) {
    struct stat st;
    if(stat(path, &st) != 0) {
        return 0;
    }
    for(unsigned i = 0; i < s->count; i++) {
        if(s->files[i].dev == st.st_dev && s->files[i].ino == st.st_ino) {
            return 1;
        }
    }
    return 0;
}

/* Whether the process's executable or one of its open descriptors is a registered file; a process
 * whose descriptors cannot be read is skipped. */
static int holds_file(const session *s, const char *pid) {
    char path[300];
    snprintf(path, sizeof path, "/proc/%s/fd", pid);
    DIR *fds = opendir(path);
    if(!fds) {
        return 0;
    }
    snprintf(path, sizeof path, "/proc/%s/exe", pid);
    int found = is_registered(s, path);
    struct dirent *fd;
    while(!found && (fd = readdir(fds))) {
        snprintf(path, sizeof path, "/proc/%s/fd/%s", pid, fd->d_name);
        found = fd->d_name[0] != '.' && is_registered(s, path);
    }
    closedir(fds);
    return found;
}

int RmStartSession(uint32_t *pSessionHandle, int dwSessionFlags, const void *strSessionKey) {
    for(uint32_t i = 0; i < MAX_SESSIONS; i++) {
        if(!sessions[i].used) {
            sessions[i] = (session) {1, 0, NULL};
            *pSessionHandle = i;
            return ERROR_SUCCESS;
        }
    }
    return ERROR_OUTOFMEMORY;
}

int RmEndSession(uint32_t dwSessionHandle) {
    session *s = get_session(dwSessionHandle);
    if(!s) {
        return ERROR_INVALID_HANDLE;
    }
    free(s->files);
    *s = (session) {0, 0, NULL};
    return ERROR_SUCCESS;
}

/* Files that do not exist are accepted and can have no holder. */
int RmRegisterResources(uint32_t dwSessionHandle, uint32_t nFiles, const uint16_t **rgsFilenames,
                        uint32_t nApplications, const void *rgApplications,
                        uint32_t nServices, const uint16_t **rgsServiceNames) {
    session *s = get_session(dwSessionHandle);
    if(!s) {
        return ERROR_INVALID_HANDLE;
    }
    for(uint32_t i = 0; i < nFiles; i++) {
        char *name = utf16_to_utf8(rgsFilenames[i]);
        struct stat st;
        int exists = name && stat(name, &st) == 0;
        free(name);
        if(!exists) {
            continue;
        }
        file_id *files = realloc(s->files, (s->count + 1) * sizeof(file_id));
        if(!files) {
            return ERROR_OUTOFMEMORY;
        }
        s->files = files;
        s->files[s->count++] = (file_id) {st.st_dev, st.st_ino};
    }
    return ERROR_SUCCESS;
}

int RmGetList(uint32_t dwSessionHandle, uint32_t *pnProcInfoNeeded, uint32_t *pnProcInfo,
              RM_PROCESS_INFO *rgAffectedApps, uint32_t *lpdwRebootReasons) {
    session *s = get_session(dwSessionHandle);
    if(!s) {
        return ERROR_INVALID_HANDLE;
    }
    DIR *proc = opendir("/proc");
    if(!proc) {
        return ERROR_OUTOFMEMORY;
    }
    /* Entries are written while they fit in the caller's buffer; all holders are counted. */
    uint32_t count = 0;
    struct dirent *entry;
    while((entry = readdir(proc))) {
        if(entry->d_name[0] < '1' || entry->d_name[0] > '9' || !holds_file(s, entry->d_name)) {
            continue;
        }
        if(count < *pnProcInfo) {
            memset(&rgAffectedApps[count], 0, sizeof(RM_PROCESS_INFO));
            rgAffectedApps[count].dwProcessId = atoi(entry->d_name);
        }
        count++;
    }
    closedir(proc);

    *pnProcInfoNeeded = count;
    *lpdwRebootReasons = 0;
    if(count > *pnProcInfo) {
        return ERROR_MORE_DATA;
    }
    *pnProcInfo = count;
    return ERROR_SUCCESS;
}
