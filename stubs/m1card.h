/*
 * The one M1 (MIFARE Classic 1K) card that a stand-in reader holds, in memory for the life of
 * the process: 16 sectors of 4 blocks of 16 bytes, each sector's last block (the trailer) holding
 * key A, the access bits and key B, all keys FF FF FF FF FF FF when new, and a serial number.
 * Each stand-in library includes this file and so has a card of its own. A sector's blocks can be
 * read and written only after that sector was authenticated with its key A (or key B), and
 * selecting the card again drops the authentication, as on a real card.
 */
#ifndef M1CARD_H
#define M1CARD_H

#include <string.h>

#define M1_SECTORS 16
#define M1_BLOCKS (M1_SECTORS * 4)

static struct
{
    unsigned char block[M1_BLOCKS][16];
    unsigned int serial;
    int authenticated; /* the sector last authenticated, or -1 */
    int made;
} m1;

/* Gives the card its factory state the first time it is used. */
static inline void m1_card(void)
{
    static const unsigned char trailer[16] = {
        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
    int s;
    if (m1.made)
        return;
    memset(m1.block, 0, sizeof m1.block);
    for (s = 0; s < M1_SECTORS; s++)
        memcpy(m1.block[s * 4 + 3], trailer, 16);
    m1.serial = 0x5A3C9E17;
    m1.authenticated = -1;
    m1.made = 1;
}

/* Selects the card: returns its serial number and drops any authentication. */
static inline unsigned int m1_select(void)
{
    m1_card();
    m1.authenticated = -1;
    return m1.serial;
}

/* Selects the card and, unless uid is null, copies its serial number into uid[0..3], low byte first. */
static inline void m1_select_uid(unsigned char *uid)
{
    unsigned int serial = m1_select();
    int i;
    for (i = 0; uid && i < 4; i++)
        uid[i] = (unsigned char)(serial >> (8 * i));
}

/* Authenticates a sector with key A (use_key_b 0) or key B. Returns 0, or -1 for a wrong key. */
static inline int m1_auth(int sector, int use_key_b, const unsigned char *key)
{
    m1_card();
    m1.authenticated = -1;
    if (sector < 0 || sector >= M1_SECTORS || !key)
        return -1;
    if (memcmp(m1.block[sector * 4 + 3] + (use_key_b ? 10 : 0), key, 6) != 0)
        return -1;
    m1.authenticated = sector;
    return 0;
}

/* Reads one block of the authenticated sector. Returns 0, or -1. */
static inline int m1_read(int block, unsigned char *data)
{
    m1_card();
    if (block < 0 || block >= M1_BLOCKS || block / 4 != m1.authenticated)
        return -1;
    memcpy(data, m1.block[block], 16);
    return 0;
}

/* Writes one block of the authenticated sector. Returns 0, or -1. */
static inline int m1_write(int block, const unsigned char *data)
{
    m1_card();
    if (block < 0 || block >= M1_BLOCKS || block / 4 != m1.authenticated)
        return -1;
    memcpy(m1.block[block], data, 16);
    return 0;
}

/*
 * Sets the keys of the authenticated sector (a null key B keeps the old one); the access bits
 * stay as they are. Returns 0, or -1.
 */
static inline int m1_set_keys(int sector, const unsigned char *key_a, const unsigned char *key_b)
{
    unsigned char *trailer;
    m1_card();
    if (sector < 0 || sector >= M1_SECTORS || sector != m1.authenticated || !key_a)
        return -1;
    trailer = m1.block[sector * 4 + 3];
    memcpy(trailer, key_a, 6);
    if (key_b)
        memcpy(trailer + 10, key_b, 6);
    return 0;
}

#endif
