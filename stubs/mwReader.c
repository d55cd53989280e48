/*
 * Stand-in for mwReader.dll, the library of the X3-U040NN reader (an M1 card reader with a PIN
 * pad) that X3_U040NN calls. It is not the device's library: it holds one M1 card in memory
 * (m1card.h) and does on it what the reader class asks for. Functions return 0 or more on
 * success and a negative code on failure; getErrDescription turns a code into a short text.
 *
 * The PIN pad: mwPassGetInputExt takes the keys a person typed from the file named by the
 * environment variable MWREADER_KEYPAD, one line for each entry, read in turn (a line of
 * "1234" is the keys 1, 2, 3, 4 followed by Enter). Without that file, or when its lines are
 * used up, the pad times out.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "m1card.h"

#define MW_BAD_PARAM -1
#define MW_NOT_OPEN -2
#define MW_AUTH_FAILED -3
#define MW_NOT_AUTH -4
#define MW_TIMEOUT -5

/* The one reader; its address is the handle mwDevOpen gives out. */
static struct
{
    int open;
} device;

/* The file the PIN pad reads, and its name, kept open between entries. */
static FILE *keypad;
static char keypad_name[4096];

/* True when handle is the open reader. */
static int is_open(void *handle)
{
    return handle == &device && device.open;
}

/*
 * Writes the text for errcode into message, at most 16 characters and the NUL. The texts are
 * ASCII whatever the language code.
 */
int32_t getErrDescription(int32_t errcode, int32_t languageCode, char *message)
{
    const char *text;
    (void)languageCode;
    if (!message)
        return MW_BAD_PARAM;
    switch (errcode)
    {
    case 0:
        text = "ok";
        break;
    case MW_BAD_PARAM:
        text = "bad parameter";
        break;
    case MW_NOT_OPEN:
        text = "reader not open";
        break;
    case MW_AUTH_FAILED:
        text = "wrong key";
        break;
    case MW_NOT_AUTH:
        text = "not authorized";
        break;
    case MW_TIMEOUT:
        text = "keypad timeout";
        break;
    default:
        text = "unknown error";
        break;
    }
    snprintf(message, 17, "%s", text);
    return 0;
}

/* Opens the reader on the given port ("USB", "COM1", ...) and gives its handle. */
int32_t mwDevOpen(const char *port, const char *paras, void **handle)
{
    (void)paras;
    if (!port || !handle)
        return MW_BAD_PARAM;
    device.open = 1;
    *handle = &device;
    return 0;
}

int32_t mwDevClose(void *handle)
{
    if (!is_open(handle))
        return MW_NOT_OPEN;
    device.open = 0;
    return 0;
}

int32_t mwDevBeep(void *handle, int32_t beepTimes, int32_t interval, int32_t time)
{
    (void)beepTimes;
    (void)interval;
    (void)time;
    return is_open(handle) ? 0 : MW_NOT_OPEN;
}

/* Selects the card on the reader and copies its 4-byte serial number into cardUid. */
int32_t mwOpenCard(void *handle, int32_t openMode, unsigned char *cardUid)
{
    (void)openMode;
    if (!is_open(handle))
        return MW_NOT_OPEN;
    m1_select_uid(cardUid);
    return 0;
}

int32_t mwHalt(void *handle)
{
    return is_open(handle) ? 0 : MW_NOT_OPEN;
}

/* The value of one hex digit, or -1. */
static int hex_digit(char c)
{
    if (c >= '0' && c <= '9')
        return c - '0';
    if (c >= 'a' && c <= 'f')
        return c - 'a' + 10;
    if (c >= 'A' && c <= 'F')
        return c - 'A' + 10;
    return -1;
}

/*
 * Authenticates a sector with the key written as 12 hex digits (either case); mode 0 uses the
 * sector's key A, mode 1 its key B.
 */
int32_t mwMifareAuthHex(void *handle, int32_t mode, int32_t sectorNo, const char *strKey)
{
    unsigned char key[6];
    int i, hi, lo;
    if (!is_open(handle))
        return MW_NOT_OPEN;
    if ((mode != 0 && mode != 1) || !strKey || strlen(strKey) != 12)
        return MW_BAD_PARAM;
    for (i = 0; i < 6; i++)
    {
        hi = hex_digit(strKey[2 * i]);
        lo = hex_digit(strKey[2 * i + 1]);
        if (hi < 0 || lo < 0)
            return MW_BAD_PARAM;
        key[i] = (unsigned char)(hi * 16 + lo);
    }
    return m1_auth(sectorNo, mode, key) == 0 ? 0 : MW_AUTH_FAILED;
}

/* Reads one 16-byte block of the authenticated sector. */
int32_t mwMifareRead(void *handle, int32_t blockNo, unsigned char *blockData)
{
    if (!is_open(handle))
        return MW_NOT_OPEN;
    if (!blockData)
        return MW_BAD_PARAM;
    return m1_read(blockNo, blockData) == 0 ? 0 : MW_NOT_AUTH;
}

/* Writes one 16-byte block of the authenticated sector; writing the trailer sets its keys. */
int32_t mwMifareWrite(void *handle, int32_t blockNo, unsigned char *blockData)
{
    if (!is_open(handle))
        return MW_NOT_OPEN;
    if (!blockData)
        return MW_BAD_PARAM;
    return m1_write(blockNo, blockData) == 0 ? 0 : MW_NOT_AUTH;
}

/*
 * Waits for a person to type up to passwordLen keys (1 to 16) on the PIN pad and copies them,
 * followed by a NUL, into cpass; returns how many keys were typed. The keys come from the next
 * line of the file named by MWREADER_KEYPAD; keys past passwordLen on that line are dropped.
 * The timeout ctime and the prompt cmd do not change what is read.
 */
int32_t mwPassGetInputExt(void *handle, int32_t ctime, int32_t cmd, int32_t passwordLen,
                          unsigned char *cpass)
{
    const char *name = getenv("MWREADER_KEYPAD");
    char line[256];
    int n, c;
    (void)ctime;
    (void)cmd;
    if (!is_open(handle))
        return MW_NOT_OPEN;
    if (!cpass || passwordLen < 1 || passwordLen > 16)
        return MW_BAD_PARAM;
    if (!name || !*name)
        return MW_TIMEOUT;
    if (!keypad || strcmp(name, keypad_name) != 0)
    {
        if (keypad)
            fclose(keypad);
        snprintf(keypad_name, sizeof keypad_name, "%s", name);
        keypad = fopen(name, "r");
    }
    if (!keypad || !fgets(line, sizeof line, keypad))
        return MW_TIMEOUT;
    if (!strchr(line, '\n'))
        while ((c = fgetc(keypad)) != EOF && c != '\n')
            ;
    n = (int)strcspn(line, "\r\n");
    if (n > passwordLen)
        n = passwordLen;
    memcpy(cpass, line, n);
    cpass[n] = '\0';
    return n;
}
