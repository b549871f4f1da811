/* Stand-in for the native torrovio_producer library and the server it sends to (not the real library):
   each send delivers one record by appending a tab-separated line to outbox.log in the working directory:
   mode, call, key, file path, file size, message. */
#include <stdio.h>
#include <string.h>
#include <pthread.h>

enum { NOT_INITIALIZED = 1, DESTROYED = 2, NO_DATA = 3, FILE_UNREADABLE = 4, OUTBOX_UNWRITABLE = 5 };
enum { NONE, TEST, LIVE, ENDED };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int session = NONE;
static char device_id[256];

int get_version(char **version)
{
    strcpy(*version, "torrovio_producer stand-in 1.0");
    return 0;
}

int initialize(int is_test)
{
    session = is_test ? TEST : LIVE;
    return 0;
}

int set_deviceid(const char *id)
{
    if (!id || !*id)
        return NO_DATA;
    snprintf(device_id, sizeof device_id, "%s", id);
    return 0;
}

/* 0 while a session is open, else why there is none */
static int session_error(void)
{
    if (session == TEST || session == LIVE)
        return 0;
    return session == NONE ? NOT_INITIALIZED : DESTROYED;
}

int destroy(void)
{
    int ret = session_error();
    if (ret == 0)
        session = ENDED;
    return ret;
}

/* path and text are required when the call takes them (uses_path, uses_text) */
static int deliver(const char *call, const char *key, int uses_path, const char *path, int uses_text, const char *text)
{
    char size[32] = "";
    int ret;
    if ((uses_path && (!path || !*path)) || (uses_text && (!text || !*text)))
        return NO_DATA;
    pthread_mutex_lock(&lock);
    ret = session_error();
    if (ret == 0 && uses_path) {
        FILE *f = fopen(path, "rb");
        if (!f || fseek(f, 0, SEEK_END) != 0)
            ret = FILE_UNREADABLE;
        else
            snprintf(size, sizeof size, "%ld", ftell(f));
        if (f)
            fclose(f);
    }
    if (ret == 0) {
        FILE *out = fopen("outbox.log", "a");
        if (!out)
            ret = OUTBOX_UNWRITABLE;
        else {
            fprintf(out, "%s\t%s\t%s\t%s\t%s\t%s\n", session == LIVE ? "live" : "test", call, key ? key : "",
                    uses_path ? path : "", size, uses_text ? text : "");
            fclose(out);
        }
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

int send_msg(const char *message, const char *key) { return deliver("send_msg", key, 0, NULL, 1, message); }

int send_file(const char *file_path, const char *key) { return deliver("send_file", key, 1, file_path, 0, NULL); }

int send_m2m_data(const char *file_path, const char *m2m_data) { return deliver("send_m2m_data", device_id, 1, file_path, 1, m2m_data); }

int send_ts_data(const char *file_path, const char *test_csv) { return deliver("send_ts_data", device_id, 1, file_path, 1, test_csv); }

int send_ts_msg(const char *test_csv) { return deliver("send_ts_msg", device_id, 0, NULL, 1, test_csv); }
