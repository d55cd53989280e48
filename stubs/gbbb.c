/*
 * Stand-in for gbbb.dll, the card reader library of the T2 cash register (TBOX) that the TBOX
 * reader class calls: SetBaud and TaxComm. It is not the device's library: it holds one M1 card
 * in memory (m1card.h) for the life of the process.
 *
 * TaxComm(command, ...) passes each command's data through the file GBTAX in the current
 * directory: the caller writes the request there before the call, and a reply is written back to
 * it. The layouts, as TBOX.cs writes and reads them (sector, block within the sector, bytes):
 *   RF_FIND_CARD      no data; selects the card.
 *   RF_LOAD_PWD       key[6]; the key the next commands authenticate with (key A).
 *   RF_READ_CARD_EX   sector, block; the reply is the block's 16 bytes.
 *   RF_WRITE_CARD_EX  sector, block, data[16].
 *   RF_MODIFY_PWD_EX  sector, key[6]; gives the sector that key A (key B stays).
 * Only data blocks 0 to 2 of a sector are read and written. TaxComm returns 0, or -1 when GBTAX
 * cannot be read or written or is too short, -2 when no key was loaded or it does not open the
 * sector, -3 for a block outside 0 to 2 and -4 for a command it does not know.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include "m1card.h"

#define GBTAX "GBTAX"

static unsigned char loaded_key[6];
static int key_loaded;

/* Reads up to size bytes of GBTAX into buf. Returns the count read, or -1. */
static int read_gbtax(unsigned char *buf, int size)
{
    FILE *f = fopen(GBTAX, "rb");
    int n;
    if (!f)
        return -1;
    n = (int)fread(buf, 1, size, f);
    fclose(f);
    return n;
}

/* Replaces GBTAX with the n bytes of buf. Returns 0, or -1. */
static int write_gbtax(const unsigned char *buf, int n)
{
    FILE *f = fopen(GBTAX, "wb");
    int ok;
    if (!f)
        return -1;
    ok = (int)fwrite(buf, 1, n, f) == n;
    return fclose(f) == 0 && ok ? 0 : -1;
}

/* Authenticates the sector with the loaded key. Returns 0, or -2. */
static int auth(int sector)
{
    if (!key_loaded || m1_auth(sector, 0, loaded_key) != 0)
        return -2;
    return 0;
}

/* The card block for block 0 to 2 of the sector, or -1. */
static int data_block(int sector, int block)
{
    if (block < 0 || block > 2)
        return -1;
    return sector * 4 + block;
}

int16_t SetBaud(int16_t iComNo, uint16_t pmBaud)
{
    return 0;
}

int16_t TaxComm(const char *strCmd, int16_t bDD, int16_t zero)
{
    unsigned char buf[18];
    int block;

    if (!strCmd)
        return -4;
    if (strcmp(strCmd, "RF_FIND_CARD") == 0)
    {
        m1_select();
        return 0;
    }
    if (strcmp(strCmd, "RF_LOAD_PWD") == 0)
    {
        if (read_gbtax(buf, 6) < 6)
            return -1;
        memcpy(loaded_key, buf, 6);
        key_loaded = 1;
        return 0;
    }
    if (strcmp(strCmd, "RF_READ_CARD_EX") == 0)
    {
        if (read_gbtax(buf, 2) < 2)
            return -1;
        block = data_block(buf[0], buf[1]);
        if (block < 0)
            return -3;
        if (auth(buf[0]) != 0 || m1_read(block, buf) != 0)
            return -2;
        return (int16_t)write_gbtax(buf, 16);
    }
    if (strcmp(strCmd, "RF_WRITE_CARD_EX") == 0)
    {
        if (read_gbtax(buf, 18) < 18)
            return -1;
        block = data_block(buf[0], buf[1]);
        if (block < 0)
            return -3;
        if (auth(buf[0]) != 0 || m1_write(block, buf + 2) != 0)
            return -2;
        return 0;
    }
    if (strcmp(strCmd, "RF_MODIFY_PWD_EX") == 0)
    {
        if (read_gbtax(buf, 7) < 7)
            return -1;
        if (auth(buf[0]) != 0 || m1_set_keys(buf[0], buf + 1, NULL) != 0)
            return -2;
        return 0;
    }
    return -4;
}
