/* Stand-in for the host program's native entry points (Features.DLL, FeaturesBridge.DLL, Appcore.DLL):
   QBPC_GetData answers a command from the environment variable QBPC_<command>, as the host answers from
   its settings; every command the host is sent is written as a line "<command> <data>" to the file named
   by QBPC_HOST_LOG (else to stderr). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *m_strData; unsigned int m_nSize; } stOutData;

static void record(const char *cmd, const char *data)
{
    const char *path = getenv("QBPC_HOST_LOG");
    FILE *f = path ? fopen(path, "a") : stderr;
    if (!f)
        return;
    fprintf(f, "%s %s\n", cmd, data ? data : "");
    if (f != stderr)
        fclose(f);
}

int QBPC_GetData(const char *cmd, stOutData *data)
{
    char name[128];
    const char *value;
    if (strcmp(cmd, "LogError") == 0) {
        record(cmd, data->m_strData);
        return 1;
    }
    snprintf(name, sizeof name, "QBPC_%s", cmd);
    value = getenv(name);
    if (!value)
        return 0;
    /* The caller's marshaller reads the string back from this pointer and frees it. */
    data->m_strData = strdup(value);
    data->m_nSize = (unsigned int)strlen(value);
    return 1;
}

int QBPC_ExecuteCmd(const char *cmd, const char *data)
{
    record(cmd, data);
    return 1;
}

int StartWorksExecuteQBCommand(const char *cmd)
{
    record("StartWorksExecuteQBCommand", cmd);
    return 1;
}

void TrackFormObjEvent(unsigned long long code)
{
    char text[24];
    snprintf(text, sizeof text, "%llu", code);
    record("TrackFormObjEvent", text);
}
