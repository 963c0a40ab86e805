/*
 * Stand-in for the vendor's NFCMifareLib.dll reader driver and its reader device, which this
 * repository cannot have. It simulates a reader with two Mifare Classic 1K cards in its field,
 * kept in memory and set up fresh by NFCMifareOpen:
 *   card 0: UID 04 A1 B2 C3 (4 bytes), ATQ 04 00, SAK 08
 *   card 1: UID 04 11 22 33 44 55 66 (7 bytes), ATQ 44 00, SAK 08
 * Each has 64 blocks of 16 bytes in 16 sectors of 4. Block 0 holds the UID; each sector's
 * last block (its trailer) holds key A, the access bytes FF 07 80 69 and key B, both keys
 * FF FF FF FF FF FF; every other block is zero.
 */
#define CARD_COUNT 2
#include "nfcstub.h"

#define NFC_MIFARE_KEYA      1
#define NFC_MIFARE_KEYB      2
#define NFC_MIFARE_INCREMENT 1
#define NFC_MIFARE_RESTORE   3

#define BLOCKS 64

static const unsigned char uids[CARD_COUNT][7] = {
    { 0x04, 0xA1, 0xB2, 0xC3 },
    { 0x04, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 },
};
static const unsigned char uid_lengths[CARD_COUNT] = { 4, 7 };
static const unsigned char atqs[CARD_COUNT][2] = { { 0x04, 0x00 }, { 0x44, 0x00 } };
static const unsigned char trailer[16] = {
    0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF
};

static unsigned char memory[CARD_COUNT][BLOCKS][16];
static int auth_sector; /* sector of the current card authenticated since the poll, -1 for none */

static int any_card(int card, int key)
{
    (void)card; (void)key;
    return 1;
}

/* NFC_OK when the current card's block may be read or written. */
static int check_access(int block)
{
    if (block < 0 || block >= BLOCKS)
        return NFC_PRM;
    return rd.current >= 0 && block / 4 == auth_sector ? NFC_OK : NFC_ERROR_INVALID_ACCESS;
}

static int fill_response(unsigned char *atq, unsigned char *sak, unsigned char *uid, unsigned char *uid_len)
{
    memcpy(atq, atqs[rd.current], 2);
    *sak = 0x08;
    memcpy(uid, uids[rd.current], uid_lengths[rd.current]);
    *uid_len = uid_lengths[rd.current];
    return NFC_OK;
}

int NFCMifareOpen(void *hWnd)
{
    int result = reader_open();
    (void)hWnd;
    if (result != NFC_OK)
        return result;
    memset(memory, 0, sizeof memory);
    for (int card = 0; card < CARD_COUNT; card++) {
        memcpy(memory[card][0], uids[card], uid_lengths[card]);
        for (int block = 3; block < BLOCKS; block += 4)
            memcpy(memory[card][block], trailer, 16);
    }
    auth_sector = -1;
    return NFC_OK;
}

int NFCMifareClose(void)
{
    return reader_close();
}

int NFCMifarePolling(int dwTimeout, poll_callback fpCallBack, int dwReserved)
{
    (void)dwTimeout; (void)dwReserved;
    CHECK_OPEN();
    auth_sector = -1;
    return reader_poll(fpCallBack, any_card, 0);
}

int NFCMifareStopPolling(void)
{
    CHECK_OPEN();
    return NFC_OK;
}

int NFCMifareGetCardResponse(unsigned char *pATQ, unsigned char *pSAK, unsigned char *pUid, unsigned char *pUidLen, int dwReserved)
{
    (void)dwReserved;
    CHECK_OPEN();
    if (!pATQ || !pSAK || !pUid)
        return NFC_PRM;
    if (rd.current < 0)
        return NFC_ERROR_NOCARD;
    return fill_response(pATQ, pSAK, pUid, pUidLen);
}

int NFCMifareRadioOff(void)
{
    auth_sector = -1;
    return reader_radio_off();
}

int NFCMifareAuthentication(int dwMode, const unsigned char *pKey, int dwBlockNumber, int dwReserved)
{
    const unsigned char *stored;
    (void)dwReserved;
    CHECK_OPEN();
    if ((dwMode != NFC_MIFARE_KEYA && dwMode != NFC_MIFARE_KEYB) || !pKey || dwBlockNumber < 0 || dwBlockNumber >= BLOCKS)
        return NFC_PRM;
    if (rd.current < 0)
        return NFC_ERROR_NOCARD;
    stored = memory[rd.current][dwBlockNumber | 3] + (dwMode == NFC_MIFARE_KEYA ? 0 : 10);
    if (memcmp(stored, pKey, 6) != 0) {
        auth_sector = -1;
        return NFC_ERROR_RESPONSE;
    }
    auth_sector = dwBlockNumber / 4;
    return NFC_OK;
}

int NFCMifareRead(int dwBlockNumber, unsigned char *pData, int dwReserved)
{
    int result;
    (void)dwReserved;
    CHECK_OPEN();
    if (!pData)
        return NFC_PRM;
    if ((result = check_access(dwBlockNumber)) != NFC_OK)
        return result;
    memcpy(pData, memory[rd.current][dwBlockNumber], 16);
    return NFC_OK;
}

static int write_bytes(int block, const unsigned char *data, int size)
{
    int result;
    CHECK_OPEN();
    if (!data)
        return NFC_PRM;
    if ((result = check_access(block)) != NFC_OK)
        return result;
    memcpy(memory[rd.current][block], data, size);
    return NFC_OK;
}

int NFCMifareWrite(int dwBlockNumber, const unsigned char *pData, int dwReserved)
{
    (void)dwReserved;
    return write_bytes(dwBlockNumber, pData, 16);
}

int NFCMifareWrite4(int dwBlockNumber, const unsigned char *pData, int dwReserved)
{
    (void)dwReserved;
    return write_bytes(dwBlockNumber, pData, 4);
}

static unsigned int le32(const unsigned char *bytes)
{
    return bytes[0] | bytes[1] << 8 | bytes[2] << 16 | (unsigned int)bytes[3] << 24;
}

/* Value block: value, its inverse, the value again, then address, inverse, address, inverse. */
static int is_value_block(const unsigned char *block)
{
    unsigned int value = le32(block);
    return le32(block + 4) == ~value && le32(block + 8) == value
        && block[12] == block[14] && block[13] == block[15] && (block[12] ^ block[13]) == 0xFF;
}

int NFCMifareValue(int dwMode, int dwBlockNumber, const unsigned char *pValue, int dwTransBlock, int dwReserved)
{
    unsigned char *source, *target;
    unsigned int value;
    int result;
    (void)dwReserved;
    CHECK_OPEN();
    if (dwMode < NFC_MIFARE_INCREMENT || dwMode > NFC_MIFARE_RESTORE || !pValue)
        return NFC_PRM;
    if ((result = check_access(dwBlockNumber)) != NFC_OK || (result = check_access(dwTransBlock)) != NFC_OK)
        return result;
    source = memory[rd.current][dwBlockNumber];
    target = memory[rd.current][dwTransBlock];
    if (!is_value_block(source))
        return NFC_ERROR_RESPONSE;
    value = le32(source);
    if (dwMode == NFC_MIFARE_INCREMENT)
        value += le32(pValue);
    else if (dwMode != NFC_MIFARE_RESTORE)
        value -= le32(pValue);
    memmove(target + 12, source + 12, 4);
    for (int i = 0; i < 4; i++) {
        target[i] = target[8 + i] = (unsigned char)(value >> 8 * i);
        target[4 + i] = (unsigned char)~target[i];
    }
    return NFC_OK;
}

int NFCMifareSetEventNotification(int dwMode)
{
    return reader_set_event(dwMode);
}

int NFCMifareGetEventNotification(int *pMode)
{
    return reader_get_event(pMode);
}

int NFCMifareSetAutoRadioOff(int dwTimeout)
{
    return reader_set_auto_off(dwTimeout);
}

int NFCMifareGetAutoRadioOff(int *pTimeout)
{
    return reader_get_auto_off(pTimeout);
}

int NFCMifareSetPollingMode(int dwMode, int dwNum, int dwReserved)
{
    (void)dwReserved;
    return reader_set_poll_mode(dwMode, dwNum);
}

int NFCMifareGetPollingMode(int *pdwMode, int *pdwNum, int *pdwReserved)
{
    return reader_get_poll_mode(pdwMode, pdwNum, pdwReserved);
}

int NFCMifareGetCardResponseEx(unsigned char *pATQ, unsigned char *pSAK, unsigned char *pUid, unsigned char *pUidLen, int *pDiscoveredNum, int *pReserved)
{
    int result;
    CHECK_OPEN();
    if (!pATQ || !pSAK || !pUid)
        return NFC_PRM;
    if ((result = reader_next_card(pDiscoveredNum)) != NFC_OK)
        return result;
    auth_sector = -1;
    *pReserved = 0;
    return fill_response(pATQ, pSAK, pUid, pUidLen);
}
