/* Stand-in for Windows' wintrust.dll, built as libwintrust.so for mono's DllImport("wintrust.dll").
 * WinVerifyTrust verifies (action 1) by handing the file to Debian's `osslsigncode verify`, which
 * checks its Authenticode signature and chain against the machine's trusted roots; close (action 2)
 * returns 0. The structs match TrustFile and TrustData in both helpers. */
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <fcntl.h>

extern char **environ;

struct trust_file { uint32_t size; const uint16_t *path; void *handle; void *subject; };
struct trust_data {
    uint32_t size; void *policy; void *sip; uint32_t ui; uint32_t revocation;
    uint32_t choice; struct trust_file *file; uint32_t action; void *state; void *url;
    uint32_t flags; uint32_t context;
};

#define TRUST_E_SUBJECT_NOT_TRUSTED ((int)0x800B0004)

/* UTF-16 (the helpers' CharSet.Unicode) to UTF-8 for the command line. */
static char *utf8(const uint16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *cursor = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *cursor++ = c;
        else if (c < 0x800) { *cursor++ = 0xC0 | c >> 6; *cursor++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *cursor++ = 0xE0 | c >> 12; *cursor++ = 0x80 | (c >> 6 & 0x3F); *cursor++ = 0x80 | (c & 0x3F); }
        else { *cursor++ = 0xF0 | c >> 18; *cursor++ = 0x80 | (c >> 12 & 0x3F); *cursor++ = 0x80 | (c >> 6 & 0x3F); *cursor++ = 0x80 | (c & 0x3F); }
    }
    *cursor = 0;
    return out;
}

int WinVerifyTrust(void *window, void *action, struct trust_data *data) {
    if (data->action == 2) return 0;
    char *path = utf8(data->file->path);
    char *argv[] = { "osslsigncode", "verify", "-in", path, NULL };
    /* The helper's standard output carries its JSON line, so osslsigncode's report goes nowhere. */
    posix_spawn_file_actions_t quiet;
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&quiet, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int status = -1;
    if (posix_spawnp(&pid, "osslsigncode", &quiet, NULL, argv, environ) != 0 || waitpid(pid, &status, 0) != pid) status = -1;
    posix_spawn_file_actions_destroy(&quiet);
    free(path);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
