/*
 * Stand-in for Windows' wintrust.dll, for running SnugViewUpdate on Linux under Mono.
 * It exports only WinVerifyTrust. A verify call hands the real Authenticode check on to
 * Debian's osslsigncode, trusting the roots in the file named by WINTRUST_CAFILE
 * (default /etc/ssl/certs/ca-certificates.crt); a close call does nothing.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_SUBJECT_NOT_TRUSTED ((int)0x800B0004)

/* Mirrors TrustFile in SnugViewUpdate.cs: sequential layout, natural alignment. */
struct trust_file {
    uint32_t size;
    const uint16_t *path;
    void *file_handle;
    void *known_subject;
};

/* Mirrors TrustData in SnugViewUpdate.cs. */
struct trust_data {
    uint32_t size;
    void *policy_callback;
    void *sip_client;
    uint32_t ui_choice;
    uint32_t revocation_checks;
    uint32_t union_choice;
    struct trust_file *file;
    uint32_t state_action;
    void *state;
    void *url;
    uint32_t provider_flags;
    uint32_t ui_context;
    void *signature_settings;
};

/* Converts a NUL-terminated UTF-16 string to a newly allocated UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    if (!result) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xF0 | c >> 18);
            *out++ = (char)(0x80 | (c >> 12 & 0x3F));
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = '\0';
    return result;
}

/* Runs osslsigncode verify on the file, its output discarded; returns its exit status. */
static int run_osslsigncode(const char *path) {
    const char *ca = getenv("WINTRUST_CAFILE");
    if (!ca || !*ca) ca = "/etc/ssl/certs/ca-certificates.crt";
    pid_t child = fork();
    if (child < 0) return -1;
    if (child == 0) {
        int null = open("/dev/null", O_RDWR);
        if (null >= 0) {
            dup2(null, STDIN_FILENO);
            dup2(null, STDOUT_FILENO);
            dup2(null, STDERR_FILENO);
        }
        execlp("osslsigncode", "osslsigncode", "verify", "-in", path, "-CAfile", ca, (char *)NULL);
        _exit(127);
    }
    int status;
    while (waitpid(child, &status, 0) < 0) {
        if (errno != EINTR) return -1;
    }
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

int WinVerifyTrust(void *window, void *action, void *data) {
    struct trust_data *trust = data;
    (void)window;
    (void)action;
    if (trust->state_action == 2) return 0; /* WTD_STATEACTION_CLOSE */
    char *path = utf16_to_utf8(trust->file->path);
    if (!path) return TRUST_E_SUBJECT_NOT_TRUSTED;
    int status = run_osslsigncode(path);
    free(path);
    return status == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
