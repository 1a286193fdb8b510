/*
 * Stands in for the Windows advapi32.dll entry point that the program imports, as
 * libadvapi32.so for Mono: ControlTraceW with EVENT_TRACE_CONTROL_QUERY (0), which
 * RoConnectionFilter.ReadLogger uses to read the identity of the ETW logger "PktMon".
 *
 * Here the only logger is the pktmon stand-in's capture. While one runs, the stand-in keeps its
 * identity in the file "logger" of $PKTMON_STANDIN_DIR (default /tmp/pktmon-standin) as
 * key=value lines: guid, handle (the HistoricalContext), thread (LoggerThreadId), mode (pktmon's
 * log mode) and pid (the capturing process). With no such file, or when that process is gone,
 * no logger runs and the query ends with ERROR_WMI_INSTANCE_NOT_FOUND.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_BAD_LENGTH 24
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201
#define EVENT_TRACE_CONTROL_QUERY 0

typedef struct {
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

/* EVENT_TRACE_PROPERTIES, beginning with its WNODE_HEADER. */
typedef struct {
    uint32_t BufferSize, ProviderId;
    uint64_t HistoricalContext;
    int64_t TimeStamp;
    GUID Guid;
    uint32_t ClientContext, Flags;
    uint32_t BufferSizeKb, MinimumBuffers, MaximumBuffers, MaximumFileSize, LogFileMode;
    uint32_t FlushTimer, EnableFlags;
    int32_t AgeLimit;
    uint32_t NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten, LogBuffersLost;
    uint32_t RealTimeBuffersLost;
    void *LoggerThreadId;
    uint32_t LogFileNameOffset, LoggerNameOffset;
} EVENT_TRACE_PROPERTIES;

/* pktmon's log modes as the LogFileMode flags of the logger they create. */
static const struct { const char *name; uint32_t flags; } log_modes[] = {
    { "circular", 0x00000002 },  /* EVENT_TRACE_FILE_MODE_CIRCULAR */
    { "multi-file", 0x00000008 }, /* EVENT_TRACE_FILE_MODE_NEWFILE */
    { "real-time", 0x00000100 }, /* EVENT_TRACE_REAL_TIME_MODE */
    { "memory", 0x00000400 },    /* EVENT_TRACE_BUFFERING_MODE */
};

/* Logger names compare without regard to ASCII case. */
static int is_pktmon(const uint16_t *name)
{
    static const char expected[] = "pktmon";
    for (size_t i = 0; i < sizeof expected; i++) {
        uint16_t c = name[i];
        if (c >= 'A' && c <= 'Z') c = (uint16_t)(c - 'A' + 'a');
        if (c != (uint16_t)(unsigned char)expected[i]) return 0;
    }
    return 1;
}

/* A process counts as alive while /proc shows it in any state but zombie or dead. */
static int process_alive(long pid)
{
    char path[64], text[512];
    if (pid <= 0) return 0;
    snprintf(path, sizeof path, "/proc/%ld/stat", pid);
    FILE *file = fopen(path, "re");
    if (!file) return 0;
    size_t n = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[n] = 0;
    char *end = strrchr(text, ')');
    return end && end[1] == ' ' && end[2] != 'Z' && end[2] != 'X' && end[2] != 0;
}

uint32_t ControlTraceW(uint64_t handle, const uint16_t *name, EVENT_TRACE_PROPERTIES *properties,
                       uint32_t control_code)
{
    /* The program always names the logger; a query by handle alone is not supported here. */
    (void)handle;
    if (!properties || !name) return ERROR_INVALID_PARAMETER;
    if (properties->BufferSize < sizeof *properties) return ERROR_BAD_LENGTH;
    if (control_code != EVENT_TRACE_CONTROL_QUERY) return ERROR_NOT_SUPPORTED;
    if (!is_pktmon(name)) return ERROR_WMI_INSTANCE_NOT_FOUND;

    const char *directory = getenv("PKTMON_STANDIN_DIR");
    char path[4096], line[256];
    snprintf(path, sizeof path, "%s/logger", directory && *directory ? directory : "/tmp/pktmon-standin");
    FILE *file = fopen(path, "re");
    if (!file) return ERROR_WMI_INSTANCE_NOT_FOUND;
    GUID guid = { 0 };
    unsigned long long context = 0, thread = 0;
    long pid = 0;
    uint32_t mode = 0;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        if (!strcmp(line, "guid"))
            sscanf(value, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &guid.Data1,
                   &guid.Data2, &guid.Data3, &guid.Data4[0], &guid.Data4[1], &guid.Data4[2],
                   &guid.Data4[3], &guid.Data4[4], &guid.Data4[5], &guid.Data4[6], &guid.Data4[7]);
        else if (!strcmp(line, "handle")) context = strtoull(value, NULL, 10);
        else if (!strcmp(line, "thread")) thread = strtoull(value, NULL, 10);
        else if (!strcmp(line, "pid")) pid = strtol(value, NULL, 10);
        else if (!strcmp(line, "mode"))
            for (size_t i = 0; i < sizeof log_modes / sizeof log_modes[0]; i++)
                if (!strcmp(value, log_modes[i].name)) mode = log_modes[i].flags;
    }
    fclose(file);
    /* A file left behind by a capture whose process has ended describes no running logger. */
    if (!process_alive(pid)) return ERROR_WMI_INSTANCE_NOT_FOUND;
    properties->HistoricalContext = context;
    properties->Guid = guid;
    properties->LogFileMode = mode;
    properties->LoggerThreadId = (void *)(uintptr_t)thread;
    return ERROR_SUCCESS;
}
