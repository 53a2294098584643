/*
 * Stand-in for the Windows DLLs that SchedulerTasksHelper calls (kernel32, wintrust, advapi32,
 * wtsapi32, userenv), so that it runs under Mono on Linux. SchedulerTasksHelper.dll.config maps
 * those DLL names to this library. It holds only the calls the scheduler makes, each under its
 * Windows export name; each part below says what it stands in for.
 */
#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <uchar.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef char16_t WCHAR;
typedef void *HANDLE;

extern char **environ;

/* Converts len bytes between two encodings; the result is malloc'd and ends in zero bytes. */
static char *recode(const char *to, const char *from, const void *in, size_t len)
{
    iconv_t cd = iconv_open(to, from);
    size_t left = len * 4 + 4;
    char *out = calloc(1, left), *op = out, *ip = (char *)in;
    if (cd == (iconv_t)-1 || out == NULL) {
        free(out);
        return NULL;
    }
    iconv(cd, &ip, &len, &op, &left);
    iconv_close(cd);
    return out;
}

static size_t len16(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

static char *utf8(const WCHAR *s)
{
    return s ? recode("UTF-8", "UTF-16LE", s, len16(s) * 2) : NULL;
}

/* ---- kernel32 GetShortPathNameW: Linux has no short names, so the path comes back as it is. */

DWORD GetShortPathNameW(const WCHAR *longPath, WCHAR *shortPath, DWORD size)
{
    struct stat st;
    char *path = utf8(longPath);
    int found = path && stat(path, &st) == 0;
    DWORD n = longPath ? len16(longPath) : 0;
    free(path);
    if (!found)
        return 0;
    if (shortPath == NULL || size < n + 1)
        return n + 1;
    memcpy(shortPath, longPath, (n + 1) * sizeof(WCHAR));
    return n;
}

/* ---- kernel32 LoadLibraryW, GetProcAddress, FreeLibrary: dlopen, dlsym, dlclose. */

HANDLE LoadLibraryW(const WCHAR *fileName)
{
    char *name = utf8(fileName);
    HANDLE module = name ? dlopen(name, RTLD_NOW) : NULL;
    free(name);
    return module;
}

void *GetProcAddress(HANDLE module, const char *procName)
{
    return dlsym(module, procName);
}

BOOL FreeLibrary(HANDLE module)
{
    return dlclose(module) == 0;
}

/*
 * ---- wintrust WinVerifyTrust, for a WINTRUST_DATA that names a file. It holds no trusted roots:
 * a file with an embedded Authenticode signature gets CERT_E_UNTRUSTEDROOT, any other file
 * TRUST_E_NOSIGNATURE. Under Mono the file path arrives in UTF-8 (Marshal.StringToCoTaskMemAuto).
 */

#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define TRUST_E_NOSIGNATURE 0x800B0100u
#define CERT_E_UNTRUSTEDROOT 0x800B0109u
#define WTD_CHOICE_FILE 1

typedef struct {
    DWORD cbStruct;
    const char *pcwszFilePath;
    HANDLE hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    DWORD cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    DWORD dwUIChoice;
    DWORD fdwRevocationChecks;
    DWORD dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    DWORD dwStateAction;
    HANDLE hWVTStateData;
    WCHAR *pwszURLReference;
    DWORD dwProvFlags;
    DWORD dwUIContext;
} WINTRUST_DATA;

static uint32_t read32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* True when the file is a PE image whose certificate table (data directory 4) is not empty. */
static int has_embedded_signature(const char *path)
{
    unsigned char b[4096];
    size_t n = 0, opt, dirs;
    FILE *f = fopen(path, "rb");
    if (f) {
        n = fread(b, 1, sizeof b, f);
        fclose(f);
    }
    if (n < 64 || b[0] != 'M' || b[1] != 'Z')
        return 0;
    opt = (size_t)read32(b + 0x3C) + 24;
    if (opt + 2 > n || memcmp(b + opt - 24, "PE\0\0", 4) != 0)
        return 0;
    if (b[opt] == 0x0B && b[opt + 1] == 0x01)
        dirs = opt + 96;
    else if (b[opt] == 0x0B && b[opt + 1] == 0x02)
        dirs = opt + 112;
    else
        return 0;
    if (dirs + 5 * 8 > n || read32(b + dirs - 4) < 5)
        return 0;
    return read32(b + dirs + 4 * 8) != 0 && read32(b + dirs + 4 * 8 + 4) != 0;
}

DWORD WinVerifyTrust(HANDLE hwnd, void *actionId, WINTRUST_DATA *data)
{
    if (data->dwUnionChoice != WTD_CHOICE_FILE || data->pFile == NULL)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    return has_embedded_signature(data->pFile->pcwszFilePath) ? CERT_E_UNTRUSTEDROOT : TRUST_E_NOSIGNATURE;
}

/*
 * ---- The Windows session host: one signed-in session, the user running this process, as
 * session 1. Handles are entries of a small table: the user tokens and the processes handed out.
 */

#define STILL_ACTIVE 259
#define CREATE_UNICODE_ENVIRONMENT 0x00000400
#define HANDLE_BASE 0x1000
#define MAX_HANDLES 256
enum { TOKEN = 1, PROCESS };

static struct {
    int kind;
    pid_t pid;
    int exited;
    DWORD exitCode;
} handles[MAX_HANDLES];
static pthread_mutex_t handlesLock = PTHREAD_MUTEX_INITIALIZER;

static HANDLE new_handle(int kind, pid_t pid)
{
    HANDLE h = NULL;
    pthread_mutex_lock(&handlesLock);
    for (int i = 0; i < MAX_HANDLES && h == NULL; i++) {
        if (handles[i].kind == 0) {
            handles[i].kind = kind;
            handles[i].pid = pid;
            handles[i].exited = 0;
            h = (HANDLE)(intptr_t)(HANDLE_BASE + i);
        }
    }
    pthread_mutex_unlock(&handlesLock);
    return h;
}

/* The table index of a handle of that kind (0: any kind), or -1; call with handlesLock held. */
static int find_handle(HANDLE h, int kind)
{
    intptr_t i = (intptr_t)h - HANDLE_BASE;
    if (i < 0 || i >= MAX_HANDLES || handles[i].kind == 0 || (kind && handles[i].kind != kind))
        return -1;
    return (int)i;
}

/* kernel32 CloseHandle: releases a handle of this table; a zero handle is answered TRUE too. */
BOOL CloseHandle(HANDLE h)
{
    int i;
    if (h == NULL)
        return 1;
    pthread_mutex_lock(&handlesLock);
    i = find_handle(h, 0);
    if (i >= 0)
        handles[i].kind = 0;
    pthread_mutex_unlock(&handlesLock);
    return i >= 0;
}

/* kernel32 WTSGetActiveConsoleSessionId */
DWORD WTSGetActiveConsoleSessionId(void)
{
    return 1;
}

/* wtsapi32 WTSEnumerateSessionsW: the one session, active, in a buffer for WTSFreeMemory. */
typedef struct {
    DWORD SessionId;
    const WCHAR *pWinStationName;
    int State;
} WTS_SESSION_INFOW;

static const WTS_SESSION_INFOW sessions[] = { { 1, u"Console", 0 /* WTSActive */ } };

BOOL WTSEnumerateSessionsW(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFOW **info, DWORD *count)
{
    *info = malloc(sizeof sessions);
    if (*info == NULL)
        return 0;
    memcpy(*info, sessions, sizeof sessions);
    *count = 1;
    return 1;
}

/* wtsapi32 WTSFreeMemory */
void WTSFreeMemory(void *memory)
{
    free(memory);
}

/* wtsapi32 WTSQueryUserToken: a token for the user of session 1; any other session fails. */
BOOL WTSQueryUserToken(DWORD sessionId, HANDLE *token)
{
    if (sessionId != 1)
        return 0;
    *token = new_handle(TOKEN, 0);
    return *token != NULL;
}

/* advapi32 DuplicateTokenEx: a copy of a token that this table handed out. */
BOOL DuplicateTokenEx(HANDLE existing, DWORD access, void *attributes, int level, int type, HANDLE *token)
{
    int i;
    pthread_mutex_lock(&handlesLock);
    i = find_handle(existing, TOKEN);
    pthread_mutex_unlock(&handlesLock);
    if (i < 0)
        return 0;
    *token = new_handle(TOKEN, 0);
    return *token != NULL;
}

/* userenv CreateEnvironmentBlock: this process's environment as a UTF-16 block. */
BOOL CreateEnvironmentBlock(void **environment, HANDLE token, BOOL inherit)
{
    size_t len = 0;
    char *block, *p;
    for (char **e = environ; *e; e++)
        len += strlen(*e) + 1;
    p = block = malloc(len + 1);
    if (block == NULL)
        return 0;
    for (char **e = environ; *e; e++)
        p = stpcpy(p, *e) + 1;
    *environment = recode("UTF-16LE", "UTF-8", block, len);
    free(block);
    return *environment != NULL;
}

/* userenv DestroyEnvironmentBlock */
BOOL DestroyEnvironmentBlock(void *environment)
{
    free(environment);
    return 1;
}

/* Waits for a child that CreateProcessAsUserW started, and keeps its exit code. */
static void *reap(void *arg)
{
    pid_t pid = (pid_t)(intptr_t)arg;
    int status = 0;
    while (waitpid(pid, &status, 0) < 0 && errno == EINTR)
        ;
    pthread_mutex_lock(&handlesLock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (handles[i].kind == PROCESS && handles[i].pid == pid) {
            handles[i].exited = 1;
            handles[i].exitCode = WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
        }
    }
    pthread_mutex_unlock(&handlesLock);
    return NULL;
}

typedef struct {
    HANDLE hProcess;
    HANDLE hThread;
    DWORD dwProcessId;
    DWORD dwThreadId;
} PROCESS_INFORMATION;

/*
 * advapi32 CreateProcessAsUserW: runs the command line through /bin/sh -c as the user of this
 * process, for a token that this table handed out, in the given folder, with the given UTF-16
 * environment block.
 */
BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *applicationName, const WCHAR *commandLine,
                          void *processAttributes, void *threadAttributes, BOOL inheritHandles,
                          DWORD creationFlags, const WCHAR *environment, const WCHAR *currentDirectory,
                          void *startupInfo, PROCESS_INFORMATION *processInformation)
{
    char *command = utf8(commandLine), *directory = utf8(currentDirectory);
    char *argv[] = { "sh", "-c", command, NULL };
    char **envp = environ;
    size_t count = 0;
    struct stat st;
    pthread_t thread;
    pid_t pid = -1;
    HANDLE process = NULL;
    int i;

    pthread_mutex_lock(&handlesLock);
    i = find_handle(token, TOKEN);
    pthread_mutex_unlock(&handlesLock);
    if (environment && (creationFlags & CREATE_UNICODE_ENVIRONMENT)) {
        for (const WCHAR *e = environment; *e; e += len16(e) + 1)
            count++;
        envp = calloc(count + 1, sizeof(char *));
        count = 0;
        for (const WCHAR *e = environment; envp && *e; e += len16(e) + 1)
            envp[count++] = utf8(e);
    }
    if (i >= 0 && command && envp && (!directory || (stat(directory, &st) == 0 && S_ISDIR(st.st_mode))))
        pid = fork();
    if (pid == 0) {
        if (directory)
            chdir(directory);
        execve("/bin/sh", argv, envp);
        _exit(127);
    }
    if (pid > 0) {
        process = new_handle(PROCESS, pid);
        if (pthread_create(&thread, NULL, reap, (void *)(intptr_t)pid) == 0)
            pthread_detach(thread);
        processInformation->hProcess = process;
        processInformation->hThread = NULL;
        processInformation->dwProcessId = (DWORD)pid;
        processInformation->dwThreadId = 0;
    }
    if (envp != environ) {
        for (size_t e = 0; envp && e < count; e++)
            free(envp[e]);
        free(envp);
    }
    free(command);
    free(directory);
    return pid > 0;
}

/* kernel32 GetExitCodeProcess: the exit code once the process has ended, STILL_ACTIVE before. */
BOOL GetExitCodeProcess(HANDLE process, DWORD *exitCode)
{
    int i;
    pthread_mutex_lock(&handlesLock);
    i = find_handle(process, PROCESS);
    if (i >= 0)
        *exitCode = handles[i].exited ? handles[i].exitCode : STILL_ACTIVE;
    pthread_mutex_unlock(&handlesLock);
    return i >= 0;
}
