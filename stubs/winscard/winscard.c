/*
 * Stand-in for Windows' winscard.dll (the Smart Card service) and the card readers, so that ToolsF's
 * WindowsSmartCardReader runs off Windows. It is not the real service and talks to no device.
 *
 * The readers are the files of the folder that the environment variable WINSCARD_READERS names: a file is
 * a reader of the file's name, its content is the ATR of the card on that reader in hex digits
 * (such as 3B0514001234AB), empty when no card is on it. Creating or deleting a file plugs or unplugs
 * a reader; writing or emptying it puts a card on it or takes it off.
 *
 * It holds only the four functions that WindowsSmartCardReader reaches, with Windows' ABI: 32-bit DWORD
 * and LONG, pointer-sized handles, ANSI strings, SCARD_READERSTATE with rgbAtr[36].
 * Built by gcc into libwinscard.so, which Mono loads for DllImport("winscard.dll").
 */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uintptr_t SCARDCONTEXT;

#define SCARD_S_SUCCESS 0
#define SCARD_E_CANCELLED 0x80100002
#define SCARD_E_INVALID_HANDLE 0x80100003
#define SCARD_E_NO_MEMORY 0x80100006
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_TIMEOUT 0x8010000A
#define SCARD_E_NO_SERVICE 0x8010001D
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E

#define SCARD_STATE_CHANGED 0x0002
#define SCARD_STATE_UNKNOWN 0x0004
#define SCARD_STATE_EMPTY 0x0010
#define SCARD_STATE_PRESENT 0x0020
#define INFINITE 0xFFFFFFFF
#define PNP_NOTIFICATION "\\\\?PnP?\\Notification"
#define MAX_CONTEXTS 256

typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATEA;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static SCARDCONTEXT contexts[MAX_CONTEXTS];
static SCARDCONTEXT lastContext;

static int is_live(SCARDCONTEXT hContext)
{
    int live = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CONTEXTS && !live; i++)
        live = hContext != 0 && contexts[i] == hContext;
    pthread_mutex_unlock(&lock);
    return live;
}

static int not_hidden(const struct dirent *entry)
{
    return entry->d_name[0] != '.';
}

/* The readers' names, sorted; -1 when the folder can't be read. */
static int list_readers(struct dirent ***names)
{
    const char *dir = getenv("WINSCARD_READERS");
    return dir ? scandir(dir, names, not_hidden, alphasort) : -1;
}

static void free_names(struct dirent **names, int count)
{
    for (int i = 0; i < count; i++)
        free(names[i]);
    free(names);
}

/* The reader's state now: UNKNOWN when there is no such reader, EMPTY, or PRESENT with the card's ATR. */
static DWORD reader_state(const char *reader, unsigned char *atr, DWORD *atrLength)
{
    char path[4096];
    *atrLength = 0;
    snprintf(path, sizeof path, "%s/%s", getenv("WINSCARD_READERS"), reader);
    FILE *file = strchr(reader, '/') ? NULL : fopen(path, "r");
    if (!file)
        return SCARD_STATE_UNKNOWN;
    int c, nibbles = 0;
    while ((c = fgetc(file)) != EOF && *atrLength < 36) {
        const char *digits = "0123456789abcdef", *digit = c ? strchr(digits, c | 0x20) : NULL;
        if (!digit)
            continue;
        if (nibbles++ % 2 == 0)
            atr[*atrLength] = (unsigned char)((digit - digits) << 4);
        else
            atr[(*atrLength)++] |= (unsigned char)(digit - digits);
    }
    fclose(file);
    return *atrLength ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
}

LONG SCardEstablishContext(DWORD dwScope, const void *pvReserved1, const void *pvReserved2, SCARDCONTEXT *phContext)
{
    const char *dir = getenv("WINSCARD_READERS");
    DIR *folder = dir ? opendir(dir) : NULL;
    if (!folder)
        return SCARD_E_NO_SERVICE;
    closedir(folder);
    LONG result = SCARD_E_NO_MEMORY;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CONTEXTS; i++) {
        if (contexts[i] == 0) {
            *phContext = contexts[i] = ++lastContext;
            result = SCARD_S_SUCCESS;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

LONG SCardReleaseContext(SCARDCONTEXT hContext)
{
    LONG result = SCARD_E_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CONTEXTS; i++) {
        if (hContext != 0 && contexts[i] == hContext) {
            contexts[i] = 0;
            result = SCARD_S_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

LONG SCardListReadersA(SCARDCONTEXT hContext, const char *mszGroups, char *mszReaders, DWORD *pcchReaders)
{
    if (!is_live(hContext))
        return SCARD_E_INVALID_HANDLE;
    struct dirent **names;
    int count = list_readers(&names);
    if (count < 0)
        return SCARD_E_NO_SERVICE;
    DWORD needed = 1;
    for (int i = 0; i < count; i++)
        needed += strlen(names[i]->d_name) + 1;
    LONG result = SCARD_S_SUCCESS;
    if (count == 0)
        result = SCARD_E_NO_READERS_AVAILABLE;
    else if (mszReaders && *pcchReaders < needed)
        result = SCARD_E_INSUFFICIENT_BUFFER;
    else if (mszReaders) {
        char *next = mszReaders;
        for (int i = 0; i < count; i++)
            next = stpcpy(next, names[i]->d_name) + 1;
        *next = '\0';
    }
    if (count > 0)
        *pcchReaders = needed;
    free_names(names, count);
    return result;
}

LONG SCardGetStatusChange(SCARDCONTEXT hContext, DWORD dwTimeout, SCARD_READERSTATEA *rgReaderStates, DWORD cReaders)
{
    struct timespec start, now, pause = {0, 100 * 1000 * 1000};
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        if (!is_live(hContext))
            return SCARD_E_CANCELLED;
        int changed = 0;
        for (DWORD i = 0; i < cReaders; i++) {
            SCARD_READERSTATEA *state = &rgReaderStates[i];
            DWORD now_state;
            if (strcmp(state->szReader, PNP_NOTIFICATION) == 0) {
                struct dirent **names;
                int count = list_readers(&names);
                if (count < 0)
                    return SCARD_E_NO_SERVICE;
                free_names(names, count);
                state->cbAtr = 0;
                now_state = (DWORD)count << 16;
            } else {
                now_state = reader_state(state->szReader, state->rgbAtr, &state->cbAtr);
            }
            if (state->dwCurrentState == 0 || now_state != (state->dwCurrentState & ~SCARD_STATE_CHANGED)) {
                now_state |= SCARD_STATE_CHANGED;
                changed = 1;
            }
            state->dwEventState = now_state;
        }
        if (changed)
            return SCARD_S_SUCCESS;
        clock_gettime(CLOCK_MONOTONIC, &now);
        long elapsed = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
        if (dwTimeout != INFINITE && elapsed >= (long)dwTimeout)
            return SCARD_E_TIMEOUT;
        nanosleep(&pause, NULL);
    }
}
