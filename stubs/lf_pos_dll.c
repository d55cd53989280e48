/*
 * Stand-in for lf_pos_dll.dll, the library of the 龙飞RF-01 reader (a low-frequency antenna with
 * an M1 card reader) that LFlf_01_M1 calls. It is not the device library: it holds one M1 card on
 * its reader in memory (m1card.h) for the life of the process. Mono looks for
 * DllImport("lf_pos_dll.dll") as liblf_pos_dll.so; this file builds into it. It exports only the
 * entry points the class calls, under their EntryPoint names.
 *
 * Keys are loaded into a slot per mode and sector (rf_load_key) and authenticating a sector
 * compares the slot's key with the sector's key A, or key B for the modes 4 to 7. Every function
 * returns 0 on success and a negative number on failure; the card functions fail while the reader
 * is not open, while closing, reset and beep always succeed.
 */
#include <stdint.h>
#include <string.h>
#include "m1card.h"

#define LF_HANDLE 1
#define LF_MODES 8

static int opened;
static unsigned char keys[LF_MODES][M1_SECTORS][6];
static unsigned char key_loaded[LF_MODES][M1_SECTORS];

/* True when icdev is the open reader. */
static int is_open(int16_t icdev)
{
    return opened && icdev == LF_HANDLE;
}

/* Authenticates a sector with the key loaded for the mode. Returns 0, or -1. */
static int authenticate(unsigned char mode, int sector)
{
    if (mode >= LF_MODES || sector < 0 || sector >= M1_SECTORS || !key_loaded[mode][sector])
        return -1;
    return m1_auth(sector, mode >= 4, keys[mode][sector]);
}

/* Opens the reader on a port; returns the device handle. */
int16_t lf_init(int32_t port, int32_t baud)
{
    (void)port;
    (void)baud;
    opened = 1;
    return LF_HANDLE;
}

/* Closes the reader. */
int16_t lf_exit(int16_t icdev)
{
    if (icdev == LF_HANDLE)
        opened = 0;
    return 0;
}

/* Resets the reader's RF field. */
int16_t lf_reset(int16_t icdev, uint16_t p_time)
{
    (void)icdev;
    (void)p_time;
    return 0;
}

/* Sounds the beeper for p_time x 10 ms. */
int16_t lf_beep(int16_t icdev, uint16_t p_time)
{
    (void)icdev;
    (void)p_time;
    return 0;
}

/* Finds the card on the reader and gives its serial number. */
int16_t lf_card(int16_t icdev, unsigned char mode, uint32_t *snr)
{
    (void)mode;
    if (!is_open(icdev) || !snr)
        return -1;
    *snr = m1_select();
    return 0;
}

/* Loads a 6-byte key into the reader's slot for mode and sector. */
int16_t rf_load_key(int16_t icdev, unsigned char mode, unsigned char sec, const unsigned char *key)
{
    if (!is_open(icdev) || mode >= LF_MODES || sec >= M1_SECTORS || !key)
        return -1;
    memcpy(keys[mode][sec], key, 6);
    key_loaded[mode][sec] = 1;
    return 0;
}

/* Authenticates a sector of the card with the key loaded for mode and that sector. */
int16_t rf_authentication(int16_t icdev, unsigned char mode, unsigned char sec)
{
    if (!is_open(icdev))
        return -1;
    return authenticate(mode, sec);
}

/* Reads a block of the authenticated sector into data (16 bytes). */
int16_t lf_read(int16_t icdev, unsigned char adr, unsigned char *data)
{
    if (!is_open(icdev) || !data)
        return -1;
    return m1_read(adr, data);
}

/* Writes data (16 bytes) to a block of the authenticated sector. */
int16_t lf_write(int16_t icdev, unsigned char adr, const unsigned char *data)
{
    if (!is_open(icdev) || !data)
        return -1;
    return m1_write(adr, data);
}

/*
 * Checks a write: selects the card again, which must be the one with serial number snr,
 * authenticates the block's sector with the key loaded for mode, and compares the block with
 * data. Returns 0 when they are the same.
 */
int16_t lf_check_write(int16_t icdev, uint32_t snr, unsigned char mode, unsigned char adr,
                       const unsigned char *data)
{
    unsigned char block[16];
    if (!is_open(icdev) || !data || m1_select() != snr)
        return -1;
    if (authenticate(mode, adr / 4) != 0 || m1_read(adr, block) != 0)
        return -1;
    return memcmp(block, data, 16) == 0 ? 0 : -2;
}

/*
 * Gives the authenticated sector set new keys A and B. The access bits b0 to b3 and bk are
 * taken as given: the card keeps its own.
 */
int16_t rf_changeb3Ex(int16_t icdev, unsigned char set, const unsigned char *keyA,
                      unsigned char b0, unsigned char b1, unsigned char b2, unsigned char b3,
                      unsigned char bk, const unsigned char *keyB)
{
    (void)b0;
    (void)b1;
    (void)b2;
    (void)b3;
    (void)bk;
    if (!is_open(icdev))
        return -1;
    return m1_set_keys(set, keyA, keyB);
}
