/*
 * Stand-in for the media-gateway engine's native IPC library (Melnoro.VoIPEngine.IPC.dll), which
 * this machine does not have. It exports IPCCall in the layout that IPC.cs writes:
 *   start name ...   keeps the callback and starts a thread that reads request lines
 *                    "COMMAND key=value ..." from the file or named pipe that MELNORO_IPC_IN names
 *                    and hands each to the callback as function, target, guid, msgGuid, command and
 *                    key/value pairs, with a fresh guid and msgGuid;
 *   post, send       write the message as one line "function target guid msgGuid command key=value ...";
 *   log text         writes "log text";
 *   stop             ends the reader thread.
 * Lines go to standard output, or to the file that MELNORO_IPC_OUT names; backslashes, newlines and
 * carriage returns in them are written as \\, \n and \r. send makes no reply. Unknown functions
 * return -1, the others 0.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*ipc_callback)(char **values, int count, void *userData);

static ipc_callback callback;
static void *callbackData;
static char moduleName[256];
static int inputFd = -1;
static volatile int running;
static pthread_t reader;
static pthread_mutex_t outputLock = PTHREAD_MUTEX_INITIALIZER;
static FILE *output;

static void write_field(const char *text)
{
    for (; *text; text++) {
        if (*text == '\\')
            fputs("\\\\", output);
        else if (*text == '\n')
            fputs("\\n", output);
        else if (*text == '\r')
            fputs("\\r", output);
        else
            fputc(*text, output);
    }
}

/* Writes args[0..4] separated by spaces, then the pairs from args[5] on as key=value. */
static void write_line(char **args, int count)
{
    int i;
    pthread_mutex_lock(&outputLock);
    if (output == NULL) {
        const char *path = getenv("MELNORO_IPC_OUT");
        output = path && *path ? fopen(path, "a") : NULL;
        if (output == NULL)
            output = stdout;
    }
    for (i = 0; i < count; i++) {
        if (i > 0)
            fputc(i > 5 && i % 2 == 0 ? '=' : ' ', output);
        write_field(args[i]);
    }
    fputc('\n', output);
    fflush(output);
    pthread_mutex_unlock(&outputLock);
}

static void new_guid(char *guid)
{
    unsigned char b[16];
    FILE *random = fopen("/dev/urandom", "rb");
    if (random == NULL || fread(b, 1, sizeof b, random) != sizeof b) {
        int i;
        for (i = 0; i < 16; i++)
            b[i] = (unsigned char)rand();
    }
    if (random != NULL)
        fclose(random);
    b[6] = (b[6] & 0x0f) | 0x40;
    b[8] = (b[8] & 0x3f) | 0x80;
    sprintf(guid, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
            b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7],
            b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
}

/* Splits "COMMAND key=value ..." in place and hands it to the callback. */
static void deliver(char *line)
{
    char guid[37], msgGuid[37];
    char *args[5 + 2 * 64];
    char *token, *save = NULL;
    int count = 5;

    token = strtok_r(line, " \t\r", &save);
    if (token == NULL)
        return;
    new_guid(guid);
    new_guid(msgGuid);
    args[0] = "post";
    args[1] = moduleName;
    args[2] = guid;
    args[3] = msgGuid;
    args[4] = token;
    while ((token = strtok_r(NULL, " \t\r", &save)) != NULL && count < 5 + 2 * 64) {
        char *equals = strchr(token, '=');
        args[count++] = token;
        args[count++] = equals ? (*equals = '\0', equals + 1) : "";
    }
    callback(args, count, callbackData);
}

/* Reads new lines as they come, like tail -f, until stop clears running. */
static void *read_requests(void *unused)
{
    char buffer[8192];
    size_t used = 0;
    (void)unused;
    while (running) {
        char *end;
        ssize_t n = read(inputFd, buffer + used, sizeof buffer - 1 - used);
        if (n <= 0) {
            if (n < 0 && errno != EAGAIN && errno != EINTR)
                break;
            usleep(50000);
            continue;
        }
        used += (size_t)n;
        buffer[used] = '\0';
        while ((end = memchr(buffer, '\n', used)) != NULL) {
            size_t length = (size_t)(end - buffer) + 1;
            *end = '\0';
            deliver(buffer);
            memmove(buffer, buffer + length, used - length);
            used -= length;
        }
        if (used == sizeof buffer - 1)
            used = 0;
    }
    return NULL;
}

static int start(char **args, int count, ipc_callback cb, void *userData)
{
    const char *path = getenv("MELNORO_IPC_IN");
    if (running || count < 2 || path == NULL)
        return -1;
    inputFd = open(path, O_RDONLY | O_NONBLOCK);
    if (inputFd < 0)
        return -1;
    snprintf(moduleName, sizeof moduleName, "%s", args[1]);
    callback = cb;
    callbackData = userData;
    running = 1;
    if (pthread_create(&reader, NULL, read_requests, NULL) != 0) {
        running = 0;
        close(inputFd);
        return -1;
    }
    return 0;
}

static int stop(void)
{
    if (running) {
        running = 0;
        pthread_join(reader, NULL);
        close(inputFd);
    }
    return 0;
}

int IPCCall(char **args, int count, ipc_callback cb, void *userData)
{
    if (count < 1)
        return -1;
    if (strcmp(args[0], "start") == 0)
        return start(args, count, cb, userData);
    if (strcmp(args[0], "stop") == 0)
        return stop();
    if (strcmp(args[0], "post") == 0 || strcmp(args[0], "send") == 0 || strcmp(args[0], "log") == 0) {
        write_line(args, count);
        return 0;
    }
    return -1;
}
