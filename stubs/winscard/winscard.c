/*
 * Stand-in for a device: the PC/SC card reader (winscard.dll), not the real library.
 * It exports the calls PcscReaderService imports, with the argument sizes of its DllImports, for
 * one reader. StandInPlaceCard puts a card (its UID bytes) on the reader or, with no bytes, takes
 * it off. StandInRestartService restarts the reader service, so contexts made before it stop
 * working. Linux builds it as winscard.dll.so, a name .NET probes for "winscard.dll".
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((int32_t)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_UNKNOWN_READER ((int32_t)0x80100009)
#define SCARD_E_NO_SMARTCARD ((int32_t)0x8010000C)
#define SCARD_W_REMOVED_CARD ((int32_t)0x80100069)
#define SCARD_PROTOCOL_T1 2

/* Reader names as a multi-string: each name ends in a NUL, the list in one more. */
static const char reader_names[] = "Stand-in Reader 0\0";

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint8_t card_uid[10];
static int32_t card_length;
/* Grows with every card placed, so a handle to a card that was taken off stops working. */
static uintptr_t card_number;
/* The context handle is the service's run number; a restart makes older handles invalid. */
static uintptr_t service_run = 1;

void StandInPlaceCard(const uint8_t *uid, int32_t length)
{
    pthread_mutex_lock(&lock);
    card_length = (uid != NULL && length > 0) ? (length > 10 ? 10 : length) : 0;
    if (card_length > 0) memcpy(card_uid, uid, (size_t)card_length);
    card_number++;
    pthread_mutex_unlock(&lock);
}

void StandInRestartService(void)
{
    pthread_mutex_lock(&lock);
    service_run++;
    pthread_mutex_unlock(&lock);
}

int32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, void **context_out)
{
    (void)scope; (void)reserved1; (void)reserved2;
    *context_out = (void *)service_run;
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(void *context_handle)
{
    return (uintptr_t)context_handle == service_run ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

int32_t SCardListReadersA(void *context_handle, const char *groups, char *readers, int32_t *length)
{
    (void)groups;
    if ((uintptr_t)context_handle != service_run) return SCARD_E_INVALID_HANDLE;
    int32_t needed = (int32_t)sizeof(reader_names);
    if (readers != NULL)
    {
        if (*length < needed) return SCARD_E_INSUFFICIENT_BUFFER;
        memcpy(readers, reader_names, sizeof(reader_names));
    }
    *length = needed;
    return SCARD_S_SUCCESS;
}

int32_t SCardConnectA(void *context_handle, const char *reader, uint32_t share_mode, uint32_t protocols, void **card_out, uint32_t *active_protocol)
{
    (void)share_mode; (void)protocols;
    if ((uintptr_t)context_handle != service_run) return SCARD_E_INVALID_HANDLE;
    if (strcmp(reader, reader_names) != 0) return SCARD_E_UNKNOWN_READER;
    pthread_mutex_lock(&lock);
    int32_t result = SCARD_E_NO_SMARTCARD;
    if (card_length > 0)
    {
        *card_out = (void *)card_number;
        *active_protocol = SCARD_PROTOCOL_T1;
        result = SCARD_S_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int32_t SCardDisconnect(void *card, uint32_t disposition)
{
    (void)card; (void)disposition;
    return SCARD_S_SUCCESS;
}

/* Answers Get UID (FF CA 00 00 00) with the UID and 90 00, any other command with 6D 00. */
int32_t SCardTransmit(void *card, const void *send_pci, const uint8_t *send, int32_t send_length, void *recv_pci, uint8_t *recv, int32_t *recv_length)
{
    static const uint8_t get_uid[] = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
    (void)send_pci; (void)recv_pci;
    pthread_mutex_lock(&lock);
    int32_t result = SCARD_S_SUCCESS;
    if (card_length == 0 || (uintptr_t)card != card_number)
    {
        result = SCARD_W_REMOVED_CARD;
    }
    else if (send_length == (int32_t)sizeof(get_uid) && memcmp(send, get_uid, sizeof(get_uid)) == 0)
    {
        if (*recv_length < card_length + 2)
        {
            result = SCARD_E_INSUFFICIENT_BUFFER;
        }
        else
        {
            memcpy(recv, card_uid, (size_t)card_length);
            recv[card_length] = 0x90;
            recv[card_length + 1] = 0x00;
            *recv_length = card_length + 2;
        }
    }
    else if (*recv_length < 2)
    {
        result = SCARD_E_INSUFFICIENT_BUFFER;
    }
    else
    {
        recv[0] = 0x6D;
        recv[1] = 0x00;
        *recv_length = 2;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
