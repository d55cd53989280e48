/*
 * Stand-in for YLE280_API.dll, the library of the YLE-280 contactless IC card reader that YLE_280
 * calls. It is not the device library: it holds one M1 card on its reader in memory (m1card.h)
 * for the life of the process. Mono looks for DllImport("YLE280_API.dll") as libYLE280_API.so;
 * this file builds into it. It exports only the functions the class calls.
 *
 * A key is loaded per sector (YLE280_TransKey) and authenticating a sector compares it with the
 * sector's key A (mode 0) or key B (mode 1). Every function returns 0 on success and -1 on
 * failure; the card functions fail while the reader is not open, while closing and the buzzer
 * always succeed.
 */
#include <stdint.h>
#include <string.h>
#include "m1card.h"

static int opened;
static unsigned char keys[M1_SECTORS][6];
static unsigned char key_loaded[M1_SECTORS];

/* Opens the reader's port (any port: the USB reader ignores it). */
int32_t YLE280_Open(int16_t port)
{
    (void)port;
    opened = 1;
    return 0;
}

/* Closes the reader's port. */
int32_t YLE280_Close(void)
{
    opened = 0;
    return 0;
}

int32_t YLE280_BuzzerOn(void)
{
    return 0;
}

int32_t YLE280_BuzzerOff(void)
{
    return 0;
}

/* Sounds the buzzer for time x 10 ms. */
int32_t YLE280_PlayBuzzer(int32_t time)
{
    (void)time;
    return 0;
}

/* Looks for a card in the reader's field: there is always the one card. */
int32_t YLE280_Request(int32_t mode)
{
    (void)mode;
    return opened ? 0 : -1;
}

/* Gives the card's 4-byte serial number, low byte first. */
int32_t YLE280_GetSerialNo(unsigned char *serial)
{
    if (!opened || !serial)
        return -1;
    m1_select_uid(serial);
    return 0;
}

/* Selects the card with the given 4-byte serial number. */
int32_t YLE280_SelectCard(const unsigned char *serial)
{
    unsigned int snr;
    if (!opened || !serial)
        return -1;
    snr = serial[0] | serial[1] << 8 | serial[2] << 16 | (unsigned int)serial[3] << 24;
    return m1_select() == snr ? 0 : -1;
}

/* Loads a 6-byte key into the reader for a sector. */
int32_t YLE280_TransKey(int32_t sector, const unsigned char *key)
{
    if (!opened || sector < 0 || sector >= M1_SECTORS || !key)
        return -1;
    memcpy(keys[sector], key, 6);
    key_loaded[sector] = 1;
    return 0;
}

/*
 * Authenticates a sector, named by its number and one of its blocks, with the key loaded for it:
 * as key A (mode 0) or key B (mode 1).
 */
int32_t YLE280_Authentication(int32_t sector, int32_t block, int32_t mode)
{
    if (!opened || sector < 0 || sector >= M1_SECTORS || block / 4 != sector || !key_loaded[sector])
        return -1;
    if (mode != 0 && mode != 1)
        return -1;
    return m1_auth(sector, mode, keys[sector]);
}

/* Reads a block (0-63) of the authenticated sector into buf (16 bytes). */
int32_t YLE280_ReadBlock(int32_t block, unsigned char *buf, int32_t mode)
{
    if (!opened || !buf || (mode != 0 && mode != 1))
        return -1;
    return m1_read(block, buf);
}

/* Writes buf (16 bytes) to a block (0-63) of the authenticated sector. */
int32_t YLE280_WriteBlock(int32_t block, const unsigned char *buf, int32_t mode)
{
    if (!opened || !buf || (mode != 0 && mode != 1))
        return -1;
    return m1_write(block, buf);
}

/*
 * Gives a sector new keys A and B. block is the number of the sector's last block (its
 * trailer), and the sector must be authenticated. The control word (access bits) and the mode
 * are taken as given: the card keeps its own access bits.
 */
int32_t YLE280_ModifyKey(int32_t block, const unsigned char *key_a, const unsigned char *key_b,
                         const unsigned char *ctrl, int32_t mode)
{
    (void)ctrl;
    (void)mode;
    if (!opened || block < 0 || block >= M1_BLOCKS || block % 4 != 3)
        return -1;
    return m1_set_keys(block / 4, key_a, key_b);
}
