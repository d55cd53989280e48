/*
 * Stand-in for mwpd_32.dll, the library of the X3-U110LM reader that X3_U110LM_M1 calls. It is
 * not the device's library: it holds one M1 card in memory (m1card.h) and does on it what the
 * reader class asks for. Only the functions the class calls are here. ic_init gives a device
 * number (0 or more) or a negative code; the others return 0 on success and a negative code on
 * failure.
 */
#include <stdint.h>
#include "m1card.h"

#define PD_DEVICE 3
#define PD_BAD_PARAM -1
#define PD_NOT_OPEN -2
#define PD_AUTH_FAILED -3
#define PD_NOT_AUTH -4

static int device_open;

/* True when icdev is the number ic_init gave and the reader is still open. */
static int is_open(int32_t icdev)
{
    return icdev == PD_DEVICE && device_open;
}

/* Opens the reader on port (a COM port number from 0, or 1 for USB); gives its device number. */
int32_t ic_init(int16_t port)
{
    if (port < 0)
        return PD_BAD_PARAM;
    device_open = 1;
    return PD_DEVICE;
}

int16_t ic_exit(int32_t icdev)
{
    if (!is_open(icdev))
        return PD_NOT_OPEN;
    device_open = 0;
    return 0;
}

int16_t dv_beep(int32_t icdev, int16_t time)
{
    (void)time;
    return is_open(icdev) ? 0 : PD_NOT_OPEN;
}

/*
 * Selects the card on the reader: copies its 4-byte serial number into snr and its length into
 * snrlen[0].
 */
int16_t rf_card(int32_t icdev, int16_t mode, unsigned char *snr, unsigned char *snrlen)
{
    (void)mode;
    if (!is_open(icdev))
        return PD_NOT_OPEN;
    m1_select_uid(snr);
    if (snrlen)
        snrlen[0] = 4;
    return 0;
}

/*
 * Authenticates the sector of block blocknr with the 6-byte key; mode 0 uses the sector's key A,
 * mode 1 its key B.
 */
int16_t rf_authentication_key(int32_t icdev, int16_t mode, int16_t blocknr, unsigned char *key)
{
    if (!is_open(icdev))
        return PD_NOT_OPEN;
    if ((mode != 0 && mode != 1) || blocknr < 0 || blocknr >= M1_BLOCKS || !key)
        return PD_BAD_PARAM;
    return m1_auth(blocknr / 4, mode, key) == 0 ? 0 : PD_AUTH_FAILED;
}

/* Reads one 16-byte block of the authenticated sector. */
int16_t rf_read(int32_t icdev, int16_t blocknr, unsigned char *data)
{
    if (!is_open(icdev))
        return PD_NOT_OPEN;
    if (!data)
        return PD_BAD_PARAM;
    return m1_read(blocknr, data) == 0 ? 0 : PD_NOT_AUTH;
}

/* Writes one 16-byte block of the authenticated sector; writing the trailer sets its keys. */
int16_t rf_write(int32_t icdev, int16_t blocknr, unsigned char *data)
{
    if (!is_open(icdev))
        return PD_NOT_OPEN;
    if (!data)
        return PD_BAD_PARAM;
    return m1_write(blocknr, data) == 0 ? 0 : PD_NOT_AUTH;
}
