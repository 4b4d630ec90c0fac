/* Stand-in for the Windows host that LormeVia calls through DllImport: the Service Control Manager
 * (advapi32.dll), DPAPI (crypt32.dll) and LocalFree (kernel32.dll). Built by the Makefile beside it into
 * bin/advapi32.dll.so, bin/crypt32.dll.so and bin/kernel32.dll.so, which .NET on Linux loads from LD_LIBRARY_PATH.
 * The DPAPI stand-in does no encryption: a "protected" blob is MARKER followed by the plain data. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MARKER "DPAPI-STANDIN\n"

typedef void (*service_main_fn)(int argc, void *argv);
typedef int (*handler_ex_fn)(int control, int event_type, void *event_data, void *context);

typedef struct { void *service_name; service_main_fn service_proc; } SERVICE_TABLE_ENTRY;
typedef struct { int type, state, accepted, exit_code, specific_exit_code, check_point, wait_hint; } SERVICE_STATUS;
typedef struct { int size; unsigned char *data; } DATA_BLOB;

static handler_ex_fn handler;
static void *handler_context;

/* Reads control lines from standard input, as `sc stop` would send them, and hands them to the handler. */
static void *read_controls(void *unused)
{
    char line[64];
    while (fgets(line, sizeof line, stdin)) {
        int control = strncmp(line, "stop", 4) == 0 ? 1 : strncmp(line, "shutdown", 8) == 0 ? 5 : 0;
        if (control && handler) handler(control, 0, NULL, handler_context);
    }
    return unused;
}

int StartServiceCtrlDispatcher(SERVICE_TABLE_ENTRY *table)
{
    pthread_t reader;
    pthread_create(&reader, NULL, read_controls, NULL);
    pthread_detach(reader);
    table[0].service_proc(0, NULL);
    return 1;
}

void *RegisterServiceCtrlHandlerEx(void *service_name, handler_ex_fn handler_proc, void *context)
{
    handler = handler_proc;
    handler_context = context;
    return (void *)1;
}

int SetServiceStatus(void *handle, SERVICE_STATUS *status)
{
    static const char *names[] = { "?", "stopped", "start pending", "stop pending", "running" };
    fprintf(stderr, "service status: %s\n", status->state >= 1 && status->state <= 4 ? names[status->state] : names[0]);
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *descr, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *out)
{
    size_t marker = strlen(MARKER);
    if (in->size < (int)marker || memcmp(in->data, MARKER, marker) != 0) return 0;
    out->size = in->size - (int)marker;
    out->data = malloc(out->size + 1);
    memcpy(out->data, in->data + marker, out->size);
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
