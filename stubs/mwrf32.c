/*
 * Stand-in for mwrf32.dll, the library of the M1 (MIFARE Classic) card readers that
 * RW_X86_MW_RF35LT_M1 (also behind SMARTCARD D3-U and URF-35H) and RW_X86_MW_U010_M3 call.
 * It is not the vendor's library: it holds one M1 card on its reader in memory (m1card.h) for
 * the life of the process and exports only the functions those classes call. Every function
 * returns 0 on success and a negative value on failure; rf_check_write returns 1 when the
 * block differs from the data given.
 */
#include <stdint.h>
#include "m1card.h"

/* The keys loaded into the reader: [0] key A, [1] key B, per sector. */
static unsigned char keys[2][M1_SECTORS][6];
static int loaded[2][M1_SECTORS];

/* Authenticates a sector with the key loaded for it (key A when mode is 0, else key B). */
static int authenticate(unsigned char mode, unsigned char sec)
{
    int k = mode ? 1 : 0;
    if (sec >= M1_SECTORS || !loaded[k][sec])
        return -1;
    return m1_auth(sec, k, keys[k][sec]);
}

/* Opens the reader on a port: returns a handle. */
int16_t rf_init(int32_t port, int32_t baud)
{
    (void)port;
    (void)baud;
    return 1;
}

/* Closes the reader. */
int16_t rf_exit(int16_t icdev)
{
    (void)icdev;
    return 0;
}

/* Resets the reader's antenna for p_time. */
int16_t rf_reset(int16_t icdev, uint16_t p_time)
{
    (void)icdev;
    (void)p_time;
    return 0;
}

/* Beeps for p_time. */
int16_t rf_beep(int16_t icdev, uint16_t p_time)
{
    (void)icdev;
    (void)p_time;
    return 0;
}

/* Stores a 6-byte key in the reader for sector sec: key A when mode is 0, else key B. */
int16_t rf_load_key(int16_t icdev, unsigned char mode, unsigned char sec, const unsigned char *key)
{
    int k = mode ? 1 : 0;
    (void)icdev;
    if (sec >= M1_SECTORS || !key)
        return -1;
    memcpy(keys[k][sec], key, 6);
    loaded[k][sec] = 1;
    return 0;
}

/* Selects the card on the reader and gives its serial number. */
int16_t rf_card(int16_t icdev, unsigned char mode, uint32_t *snr)
{
    (void)icdev;
    (void)mode;
    if (!snr)
        return -1;
    *snr = m1_select();
    return 0;
}

/* Authenticates sector sec with the key loaded for it. */
int16_t rf_authentication(int16_t icdev, unsigned char mode, unsigned char sec)
{
    (void)icdev;
    return authenticate(mode, sec) == 0 ? 0 : -1;
}

/* Reads 16 bytes from block adr of the authenticated sector. */
int16_t rf_read(int16_t icdev, unsigned char adr, unsigned char *data)
{
    (void)icdev;
    if (!data)
        return -1;
    return m1_read(adr, data) == 0 ? 0 : -1;
}

/* Writes 16 bytes to block adr of the authenticated sector. */
int16_t rf_write(int16_t icdev, unsigned char adr, const unsigned char *data)
{
    (void)icdev;
    if (!data)
        return -1;
    return m1_write(adr, data) == 0 ? 0 : -1;
}

/*
 * Checks a write: authenticates the block's sector of the card with serial snr with the loaded
 * key (mode as in rf_authentication) and compares the block with data. 0 when they are equal.
 */
int16_t rf_check_write(int16_t icdev, uint32_t snr, unsigned char mode, unsigned char adr,
    const unsigned char *data)
{
    unsigned char block[16];
    (void)icdev;
    if (!data || snr != m1.serial || authenticate(mode, adr / 4) != 0 || m1_read(adr, block) != 0)
        return -1;
    return memcmp(block, data, 16) == 0 ? 0 : 1;
}

/*
 * Gives the authenticated sector sec the new keys key_a and key_b. The access bytes b0..b3 and
 * bk are taken as given and leave the card's access bits as they are.
 */
int16_t rf_changeb3(int16_t icdev, unsigned char sec, const unsigned char *key_a, unsigned char b0,
    unsigned char b1, unsigned char b2, unsigned char b3, unsigned char bk, const unsigned char *key_b)
{
    (void)icdev;
    (void)b0;
    (void)b1;
    (void)b2;
    (void)b3;
    (void)bk;
    return m1_set_keys(sec, key_a, key_b) == 0 ? 0 : -1;
}
