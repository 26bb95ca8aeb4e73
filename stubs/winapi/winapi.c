/*
 * Stand-in of the Windows pdh.dll and kernel32.dll calls that WindowsCpuUsageReader makes, built
 * as pdh.dll.so and kernel32.dll.so. Both measure processor time from Linux's /proc/stat.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define ERROR_SUCCESS 0u
#define PDH_CSTATUS_NO_OBJECT 0xC0000BB8u
#define PDH_INVALID_HANDLE 0xC0000BBCu
#define PDH_INVALID_DATA 0xC0000BC6u

typedef struct { uint64_t idle, total; } cpu_sample;
typedef struct { cpu_sample last, current; int samples; } pdh_query;
typedef struct { uint32_t low, high; } file_time;
typedef struct { uint32_t status; uint32_t pad; double value; } pdh_value;

/* Reads the aggregate cpu line: idle is idle plus iowait, total is every field. */
static int read_cpu(cpu_sample *s, uint64_t *user, uint64_t *kernel)
{
    unsigned long long v[8] = {0};
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    fclose(f);
    if (n < 4) return 0;
    s->idle = v[3] + v[4];
    s->total = v[0] + v[1] + v[2] + v[3] + v[4] + v[5] + v[6] + v[7];
    if (user) *user = v[0] + v[1];
    if (kernel) *kernel = s->total - (v[0] + v[1]);
    return 1;
}

static int equals_ascii(const uint16_t *wide, const char *text)
{
    while (*text && *wide == (unsigned char)*text) { wide++; text++; }
    return *wide == 0 && *text == 0;
}

uint32_t PdhOpenQuery(const uint16_t *source, intptr_t user, intptr_t *query)
{
    (void)source; (void)user;
    *query = (intptr_t)calloc(1, sizeof(pdh_query));
    return *query ? ERROR_SUCCESS : PDH_INVALID_HANDLE;
}

uint32_t PdhAddEnglishCounter(intptr_t query, const uint16_t *path, intptr_t user, intptr_t *counter)
{
    (void)user;
    if (!query) return PDH_INVALID_HANDLE;
    if (!equals_ascii(path, "\\Processor Information(_Total)\\% Processor Utility")
        && !equals_ascii(path, "\\Processor(_Total)\\% Processor Time"))
        return PDH_CSTATUS_NO_OBJECT;
    *counter = query;
    return ERROR_SUCCESS;
}

uint32_t PdhCollectQueryData(intptr_t query)
{
    pdh_query *q = (pdh_query *)query;
    if (!q) return PDH_INVALID_HANDLE;
    cpu_sample s;
    if (!read_cpu(&s, NULL, NULL)) return PDH_INVALID_DATA;
    q->last = q->current;
    q->current = s;
    q->samples++;
    return ERROR_SUCCESS;
}

uint32_t PdhGetFormattedCounterValue(intptr_t counter, uint32_t format, uint32_t *type, pdh_value *value)
{
    (void)format;
    pdh_query *q = (pdh_query *)counter;
    if (!q) return PDH_INVALID_HANDLE;
    if (q->samples < 2) return PDH_INVALID_DATA;
    uint64_t total = q->current.total - q->last.total;
    uint64_t idle = q->current.idle - q->last.idle;
    if (type) *type = 0;
    value->status = 0;
    value->value = total ? (double)(total - idle) * 100.0 / (double)total : 0.0;
    return ERROR_SUCCESS;
}

uint32_t PdhCloseQuery(intptr_t query)
{
    free((void *)query);
    return ERROR_SUCCESS;
}

/* Times in 100 ns units; kernel time includes idle time, as on Windows. */
int32_t GetSystemTimes(file_time *idle, file_time *kernel, file_time *user)
{
    cpu_sample s;
    uint64_t u, k;
    if (!read_cpu(&s, &u, &k)) return 0;
    uint64_t scale = 10000000ull / (uint64_t)sysconf(_SC_CLK_TCK);
    uint64_t times[3] = { s.idle * scale, k * scale, u * scale };
    file_time *out[3] = { idle, kernel, user };
    for (int i = 0; i < 3; i++) { out[i]->low = (uint32_t)times[i]; out[i]->high = (uint32_t)(times[i] >> 32); }
    return 1;
}
