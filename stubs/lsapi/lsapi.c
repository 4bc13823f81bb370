/*
 * Stand-in for the Sentinel client library (lsapiw32) and the licence server behind it, neither
 * of which can be had here. It is built with gcc into liblsapiw32.so, which Mono loads for
 * [DllImport("lsapiw32.dll")]. It is this project's own code, written from SLMBucketInfo's calls.
 *
 * VLSFeatureInfo and VLSClientInfo below match the C# structs of the same names in
 * src/BelneLia/SLM/SLMDashboardInfo/SLM.cs field for field; VLSgetFeatureInfo refuses a structSz
 * other than sizeof(VLSFeatureInfo). Error codes are the values that SentinelErrorMessage lists.
 *
 * The server's state is the plain text licence file that the environment variable
 * LSAPI_LICENSE_FILE names, read again at every VLSsetContactServer. Blank lines and lines that
 * start with # are skipped. Every other line is a licence string, in the form written down in
 * stubs/SlmLicSummaryUtil/SlmLicenseDecoder.cs, or a client that now holds tokens:
 *   CLIENT FEATURE=f VERSION=v USER=u HOST=h UNITS=n START=yyyy-MM-ddTHH:mm:ss
 *          END=yyyy-MM-ddTHH:mm:ss COMMUTED=0|1 SHAREDID=id DISPLAY=name
 * Times are UTC. Birth and expiry days are taken at noon UTC, so the day stays the same in any
 * local time zone within eleven hours of UTC.
 *
 * Checkout always fails: LSRequest never grants a licence or a handle.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <netdb.h>

#define VLS_NO_LICENSE_GIVEN 0x0001
#define VLS_APP_UNNAMED 0x0002
#define VLS_HOST_UNKNOWN 0x0003
#define VLS_NO_SERVER_RUNNING 0x0005
#define VLS_NO_KEY_TO_RETURN 0x0007
#define VLS_NO_MORE_CLIENTS 0x0009
#define VLS_NO_MORE_FEATURES 0x000A
#define VLS_CALLING_ERROR 0x000B
#define VLS_NO_SUCH_FEATURE 0x0012
#define VLS_AMBIGUOUS_HANDLE 0x002A
#define VLS_LIBRARY_NOT_INITIALIZED 0x0083
#define LS_BUFFER_TOO_SMALL ((int)0xC800100E)

typedef struct
{
    int structSz;
    char feature_name[64];
    char version[64];
    int num_licenses;
    int lic_from_free_pool;
    int lic_from_resv;
    int is_standalone;
    int locking_crit;
    char cl_lock_info[256];
    char server_locking_info[256];
    int sharing_limit;
    int isCommuter;
    int commuted_keys;
    int commuter_keys_left;
    int isRedundant;
    int check_time_tamper;
    int key_life_time;
    char vendor_info[256];
    long long birth_day64;
    long long death_day64;
} VLSFeatureInfo;

typedef struct
{
    char user_name[64];
    char host_name[64];
    char x_display_name[64];
    char shared_id_name[64];
    int num_units;
    int is_commuted;
    int start_time;
    int end_time;
} VLSClientInfo;

#define MAX_ENTRIES 256
#define MAX_FIELDS 32

typedef struct
{
    VLSClientInfo info;
    char feature_name[64];
    char version[64];
} Client;

static int initialized;
static int server_down = 1;
static VLSFeatureInfo features[MAX_ENTRIES];
static int feature_count;
static Client clients[MAX_ENTRIES];
static int client_count;

typedef struct
{
    int count;
    char *keys[MAX_FIELDS];
    char *values[MAX_FIELDS];
} Fields;

/* Splits a line, in place, into its KEY=value fields. */
static void split_fields(char *line, Fields *fields)
{
    char *save = NULL;
    fields->count = 0;
    for (char *tok = strtok_r(line, " \t\r\n", &save); tok && fields->count < MAX_FIELDS; tok = strtok_r(NULL, " \t\r\n", &save))
    {
        char *eq = strchr(tok, '=');
        if (!eq)
            continue;
        *eq = '\0';
        fields->keys[fields->count] = tok;
        fields->values[fields->count++] = eq + 1;
    }
}

static const char *field(const Fields *fields, const char *key)
{
    for (int i = 0; i < fields->count; i++)
        if (strcmp(fields->keys[i], key) == 0)
            return fields->values[i];
    return "";
}

static int int_field(const Fields *fields, const char *key)
{
    return atoi(field(fields, key));
}

/* yyyy-MM-dd (at noon) or yyyy-MM-ddTHH:mm:ss, UTC, to seconds since the epoch; 0 if neither. */
static long long time_field(const Fields *fields, const char *key)
{
    struct tm tm;
    memset(&tm, 0, sizeof tm);
    tm.tm_hour = 12;
    if (sscanf(field(fields, key), "%d-%d-%dT%d:%d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min, &tm.tm_sec) < 3)
        return 0;
    tm.tm_year -= 1900;
    tm.tm_mon -= 1;
    return (long long)timegm(&tm);
}

static void copy(char *dst, size_t size, const char *src)
{
    snprintf(dst, size, "%s", src ? src : "");
}

static void add_feature(const Fields *f)
{
    VLSFeatureInfo *fi = &features[feature_count++];
    memset(fi, 0, sizeof *fi);
    fi->structSz = sizeof *fi;
    copy(fi->feature_name, sizeof fi->feature_name, field(f, "FEATURE"));
    copy(fi->version, sizeof fi->version, field(f, "VERSION"));
    fi->num_licenses = int_field(f, "LICENSES");
    fi->birth_day64 = time_field(f, "BIRTH");
    fi->death_day64 = time_field(f, "EXPIRY");
    fi->is_standalone = strcmp(field(f, "MODE"), "standalone") == 0;
    fi->locking_crit = int_field(f, "LOCKCRIT");
    if (fi->is_standalone)
        copy(fi->cl_lock_info, sizeof fi->cl_lock_info, field(f, "LOCKINFO"));
    else
        copy(fi->server_locking_info, sizeof fi->server_locking_info, field(f, "LOCKINFO"));
    fi->sharing_limit = int_field(f, "SHARE");
    fi->isCommuter = int_field(f, "COMMUTER");
    fi->isRedundant = int_field(f, "REDUNDANT");
    fi->check_time_tamper = int_field(f, "TAMPER");
    fi->key_life_time = int_field(f, "LIFETIME");
    copy(fi->vendor_info, sizeof fi->vendor_info, field(f, "VENDOR"));
}

static void add_client(const Fields *f)
{
    Client *c = &clients[client_count++];
    memset(c, 0, sizeof *c);
    copy(c->feature_name, sizeof c->feature_name, field(f, "FEATURE"));
    copy(c->version, sizeof c->version, field(f, "VERSION"));
    copy(c->info.user_name, sizeof c->info.user_name, field(f, "USER"));
    copy(c->info.host_name, sizeof c->info.host_name, field(f, "HOST"));
    copy(c->info.x_display_name, sizeof c->info.x_display_name, field(f, "DISPLAY"));
    copy(c->info.shared_id_name, sizeof c->info.shared_id_name, field(f, "SHAREDID"));
    c->info.num_units = int_field(f, "UNITS");
    c->info.is_commuted = int_field(f, "COMMUTED");
    c->info.start_time = (int)time_field(f, "START");
    c->info.end_time = (int)time_field(f, "END");
}

static int matches(const char *name, const char *version, const char *wantName, const char *wantVersion)
{
    return strcmp(name, wantName) == 0 && strcmp(version, wantVersion ? wantVersion : "") == 0;
}

/* Reads the licence file; 0 on success. The in-use counts are summed from the client lines. */
static int load_license_file(void)
{
    const char *path = getenv("LSAPI_LICENSE_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024];
    feature_count = client_count = 0;
    if (!file)
        return -1;
    while (fgets(line, sizeof line, file))
    {
        Fields f;
        int isClient = strncmp(line, "CLIENT ", 7) == 0;
        if (line[0] == '#')
            continue;
        split_fields(line, &f);
        if (*field(&f, "FEATURE") == '\0')
            continue;
        if (isClient && client_count < MAX_ENTRIES)
            add_client(&f);
        else if (!isClient && feature_count < MAX_ENTRIES)
            add_feature(&f);
    }
    fclose(file);
    for (int i = 0; i < feature_count; i++)
    {
        VLSFeatureInfo *fi = &features[i];
        for (int j = 0; j < client_count; j++)
        {
            if (!matches(clients[j].feature_name, clients[j].version, fi->feature_name, fi->version))
                continue;
            fi->lic_from_free_pool += clients[j].info.num_units;
            if (clients[j].info.is_commuted)
                fi->commuted_keys += clients[j].info.num_units;
        }
        fi->commuter_keys_left = fi->isCommuter ? fi->num_licenses - fi->lic_from_free_pool - fi->lic_from_resv : 0;
    }
    return 0;
}

int VLSinitialize(void)
{
    initialized = 1;
    return 0;
}

int VLScleanup(void)
{
    if (!initialized)
        return VLS_LIBRARY_NOT_INITIALIZED;
    initialized = 0;
    return 0;
}

int VLSerrorHandle(int flag)
{
    (void)flag;
    return 0;
}

int VLSdisableLocalRenewal(void)
{
    return 0;
}

/* "no_net" is standalone mode, which holds no licences here. */
int VLSsetContactServer(const char *serverName)
{
    struct addrinfo *addresses = NULL;
    if (serverName && strcmp(serverName, "no_net") == 0)
    {
        feature_count = client_count = 0;
        server_down = 0;
        return 0;
    }
    if (!serverName || getaddrinfo(serverName, NULL, NULL, &addresses) != 0)
        return VLS_HOST_UNKNOWN;
    freeaddrinfo(addresses);
    server_down = load_license_file() != 0;
    return 0;
}

/* The feature's versions, separated by spaces; the Default bucket's empty version is left out. */
int VLSgetVersions(const char *featureName, int bufferSize, char *versions, const char *status)
{
    char list[MAX_ENTRIES * 64 + MAX_ENTRIES] = "";
    int found = 0;
    (void)status;
    if (server_down)
        return VLS_NO_SERVER_RUNNING;
    if (!featureName || !versions)
        return VLS_APP_UNNAMED;
    for (int i = 0; i < feature_count; i++)
    {
        if (strcmp(features[i].feature_name, featureName) != 0)
            continue;
        found = 1;
        if (features[i].version[0] == '\0')
            continue;
        if (list[0])
            strcat(list, " ");
        strcat(list, features[i].version);
    }
    if (!found)
        return VLS_NO_SUCH_FEATURE;
    if ((int)strlen(list) >= bufferSize)
        return LS_BUFFER_TOO_SMALL;
    strcpy(versions, list);
    return 0;
}

/* With no name, the index-th feature of all; with a name, that feature in that version. */
int VLSgetFeatureInfo(const char *featureName, const char *version, int index, const char *unitId, VLSFeatureInfo *featureInfo)
{
    (void)unitId;
    if (!featureInfo || featureInfo->structSz != (int)sizeof(VLSFeatureInfo))
        return VLS_CALLING_ERROR;
    if (server_down)
        return VLS_NO_SERVER_RUNNING;
    if (!featureName)
    {
        if (index < 0 || index >= feature_count)
            return VLS_NO_MORE_FEATURES;
        *featureInfo = features[index];
        return 0;
    }
    for (int i = 0; i < feature_count; i++)
    {
        if (matches(features[i].feature_name, features[i].version, featureName, version))
        {
            *featureInfo = features[i];
            return 0;
        }
    }
    return VLS_NO_SUCH_FEATURE;
}

/* The index-th client of the feature in that version. */
int VLSgetClientInfo(const char *featureName, const char *version, int index, const char *hostId, VLSClientInfo *clientInfo)
{
    (void)hostId;
    if (server_down)
        return VLS_NO_SERVER_RUNNING;
    if (!featureName || !clientInfo)
        return VLS_APP_UNNAMED;
    for (int i = 0; i < client_count; i++)
    {
        if (matches(clients[i].feature_name, clients[i].version, featureName, version) && index-- == 0)
        {
            *clientInfo = clients[i].info;
            return 0;
        }
    }
    return VLS_NO_MORE_CLIENTS;
}

/* A licence server stand-in grants nothing. */
int LSRequest(const char *licenseSystem, const char *publisher, const char *featureName, const char *version,
    unsigned int *unitsReqd, const char *logComment, void *challenge, int *lshandle)
{
    (void)licenseSystem; (void)publisher; (void)featureName; (void)version;
    (void)unitsReqd; (void)logComment; (void)challenge; (void)lshandle;
    return VLS_NO_LICENSE_GIVEN;
}

/* No handle was ever granted, so every handle is unknown. */
int VLSdisableAutoTimer(int lshandle, int state)
{
    (void)lshandle; (void)state;
    return VLS_AMBIGUOUS_HANDLE;
}

int LSUpdate(int lshandle, unsigned int unitsConsumed, int *newUnitsConsumed, const char *logComment, void *challenge)
{
    (void)lshandle; (void)unitsConsumed; (void)newUnitsConsumed; (void)logComment; (void)challenge;
    return VLS_AMBIGUOUS_HANDLE;
}

int LSRelease(int lshandle, unsigned int unitsConsumed, const char *logComment)
{
    (void)lshandle; (void)unitsConsumed; (void)logComment;
    return VLS_NO_KEY_TO_RETURN;
}
