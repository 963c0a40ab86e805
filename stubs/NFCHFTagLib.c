/*
 * Stand-in for the vendor's NFCHFTagLib.dll reader driver and its reader device, which this
 * repository cannot have. It simulates a reader with two ISO 15693 tags in its field, kept in
 * memory and set up fresh by NFCHFTagOpen:
 *   tag 0: UID E0 04 01 50 12 34 56 78, DSFID 0x00, AFI 0x01, IC reference 0x01
 *   tag 1: UID E0 07 02 00 AB CD EF 01, DSFID 0x10, AFI 0x02, IC reference 0x02
 * Each has 28 blocks of 4 bytes, all zero, and no block, AFI or DSFID locked.
 */
#define CARD_COUNT 2
#include "nfcstub.h"

#define NFC_PL_SAVE           1
#define NFC_PLMODE_NORMAL     0
#define NFC_PLMODE_MULTISTEP2 3
#define NFC_HFTAG_DEFAULT     0
#define NFC_HFTAG_SECURITY    1

#define BLOCKS     28
#define BLOCK_SIZE 4

static const unsigned char uids[CARD_COUNT][8] = {
    { 0xE0, 0x04, 0x01, 0x50, 0x12, 0x34, 0x56, 0x78 },
    { 0xE0, 0x07, 0x02, 0x00, 0xAB, 0xCD, 0xEF, 0x01 },
};
static const unsigned char ic_references[CARD_COUNT] = { 0x01, 0x02 };

static struct tag {
    unsigned char dsfid, afi, dsfid_locked, afi_locked;
    unsigned char locked[BLOCKS];
    unsigned char blocks[BLOCKS][BLOCK_SIZE];
} tags[CARD_COUNT];

static int matches_afi(int tag, int afi)
{
    return afi == 0 || tags[tag].afi == afi;
}

/* Finds the tag that a target argument names; buffers_ok is 0 when a buffer is null. */
static int find_tag(int target, int buffers_ok, struct tag **found)
{
    int tag = reader_target(target);
    CHECK_OPEN();
    if (!buffers_ok || tag < 0)
        return NFC_PRM;
    *found = &tags[tag];
    return NFC_OK;
}

/* As find_tag, and checks that count blocks from address lie on the tag. */
static int find_blocks(int address, int count, int target, int buffers_ok, struct tag **found)
{
    int result = find_tag(target, buffers_ok, found);
    if (result == NFC_OK && (address < 0 || count < 1 || address + count > BLOCKS))
        return NFC_PRM;
    return result;
}

static void fill_response(unsigned char *dsfid, unsigned char *uid)
{
    *dsfid = tags[rd.current].dsfid;
    memcpy(uid, uids[rd.current], 8);
}

int NFCHFTagOpen(void *hWnd)
{
    int result = reader_open();
    (void)hWnd;
    if (result != NFC_OK)
        return result;
    memset(tags, 0, sizeof tags);
    for (int tag = 0; tag < CARD_COUNT; tag++) {
        tags[tag].dsfid = tag * 0x10;
        tags[tag].afi = tag + 1;
    }
    return NFC_OK;
}

int NFCHFTagClose(void)
{
    return reader_close();
}

int NFCHFTagPolling(int dwTimeout, poll_callback fpCallBack, unsigned char byAFI, int dwParam, int dwReserved)
{
    (void)dwTimeout; (void)dwReserved;
    CHECK_OPEN();
    if (dwParam != 0 && dwParam != NFC_PL_SAVE)
        return NFC_PRM;
    return reader_poll(fpCallBack, matches_afi, byAFI);
}

int NFCHFTagStopPolling(void)
{
    CHECK_OPEN();
    return NFC_OK;
}

int NFCHFTagGetCardResponse(unsigned char *pbyDSFID, unsigned char *pbyUid, int dwReserved)
{
    (void)dwReserved;
    CHECK_OPEN();
    if (!pbyDSFID || !pbyUid)
        return NFC_PRM;
    if (rd.current < 0)
        return NFC_ERROR_NOCARD;
    fill_response(pbyDSFID, pbyUid);
    return NFC_OK;
}

int NFCHFTagRadioOff(void)
{
    return reader_radio_off();
}

int NFCHFTagRead(int dwBlockAddress, unsigned char *pbyData, int *pdwActualSize, int dwTargetNo, int dwOption)
{
    struct tag *tag;
    int result = find_blocks(dwBlockAddress, 1, dwTargetNo, pbyData != NULL, &tag);
    if (result != NFC_OK)
        return result;
    if (dwOption == NFC_HFTAG_SECURITY)
        *pbyData++ = tag->locked[dwBlockAddress];
    else if (dwOption != NFC_HFTAG_DEFAULT)
        return NFC_PRM;
    memcpy(pbyData, tag->blocks[dwBlockAddress], BLOCK_SIZE);
    *pdwActualSize = BLOCK_SIZE + (dwOption == NFC_HFTAG_SECURITY);
    return NFC_OK;
}

int NFCHFTagWrite(int dwBlockAddress, const unsigned char *pbyData, int dwWriteSize, int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_blocks(dwBlockAddress, 1, dwTargetNo, pbyData != NULL, &tag);
    (void)dwReserved;
    if (result != NFC_OK)
        return result;
    if (dwWriteSize != BLOCK_SIZE)
        return NFC_PRM;
    if (tag->locked[dwBlockAddress])
        return NFC_ERROR_RESPONSE;
    memcpy(tag->blocks[dwBlockAddress], pbyData, BLOCK_SIZE);
    return NFC_OK;
}

int NFCHFTagLock(int dwBlockAddress, int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_blocks(dwBlockAddress, 1, dwTargetNo, 1, &tag);
    (void)dwReserved;
    if (result == NFC_OK)
        tag->locked[dwBlockAddress] = 1;
    return result;
}

int NFCHFTagReadMulti(int dwBlockAddress, int dwBlockNumber, unsigned char *pbyData, int *pdwActualSize, int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_blocks(dwBlockAddress, dwBlockNumber, dwTargetNo, pbyData != NULL, &tag);
    (void)dwReserved;
    if (result != NFC_OK)
        return result;
    memcpy(pbyData, tag->blocks[dwBlockAddress], dwBlockNumber * BLOCK_SIZE);
    *pdwActualSize = dwBlockNumber * BLOCK_SIZE;
    return NFC_OK;
}

/* Writes the AFI or the DSFID (value) unless it is locked. */
static int write_byte(unsigned char *value, const unsigned char *locked, unsigned char byte)
{
    if (*locked)
        return NFC_ERROR_RESPONSE;
    *value = byte;
    return NFC_OK;
}

int NFCHFTagWriteAFI(unsigned char byAFI, int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_tag(dwTargetNo, 1, &tag);
    (void)dwReserved;
    return result != NFC_OK ? result : write_byte(&tag->afi, &tag->afi_locked, byAFI);
}

int NFCHFTagLockAFI(int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_tag(dwTargetNo, 1, &tag);
    (void)dwReserved;
    if (result == NFC_OK)
        tag->afi_locked = 1;
    return result;
}

int NFCHFTagWriteDSFID(unsigned char byDSFID, int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_tag(dwTargetNo, 1, &tag);
    (void)dwReserved;
    return result != NFC_OK ? result : write_byte(&tag->dsfid, &tag->dsfid_locked, byDSFID);
}

int NFCHFTagLockDSFID(int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_tag(dwTargetNo, 1, &tag);
    (void)dwReserved;
    if (result == NFC_OK)
        tag->dsfid_locked = 1;
    return result;
}

int NFCHFTagGetSystemInfo(unsigned char *pbyInfo, unsigned char *pbyUID, unsigned char *pbyDSFID, unsigned char *pbyAFI,
                          unsigned char *pbyMemSize, unsigned char *pbyICRef, int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_tag(dwTargetNo, pbyInfo && pbyUID && pbyDSFID && pbyAFI && pbyMemSize && pbyICRef, &tag);
    (void)dwReserved;
    if (result != NFC_OK)
        return result;
    *pbyInfo = 0x0F; /* DSFID, AFI, memory size and IC reference present */
    memcpy(pbyUID, uids[tag - tags], 8);
    *pbyDSFID = tag->dsfid;
    *pbyAFI = tag->afi;
    pbyMemSize[0] = BLOCKS - 1;
    pbyMemSize[1] = BLOCK_SIZE - 1;
    *pbyICRef = ic_references[tag - tags];
    return NFC_OK;
}

int NFCHFTagGetSecurityStatus(int dwBlockAddress, int dwBlockNumber, unsigned char *pbyStatus, int *pdwActualSize, int dwTargetNo, int dwReserved)
{
    struct tag *tag;
    int result = find_blocks(dwBlockAddress, dwBlockNumber, dwTargetNo, pbyStatus != NULL, &tag);
    (void)dwReserved;
    if (result != NFC_OK)
        return result;
    memcpy(pbyStatus, tag->locked + dwBlockAddress, dwBlockNumber);
    *pdwActualSize = dwBlockNumber;
    return NFC_OK;
}

int NFCHFTagSetEventNotification(int dwMode)
{
    return reader_set_event(dwMode);
}

int NFCHFTagGetEventNotification(int *pdwMode)
{
    return reader_get_event(pdwMode);
}

int NFCHFTagSetAutoRadioOff(int dwTimeout)
{
    return reader_set_auto_off(dwTimeout);
}

int NFCHFTagGetAutoRadioOff(int *pdwTimeout)
{
    return reader_get_auto_off(pdwTimeout);
}

int NFCHFTagSetPollingMode(int dwMode, int dwNum, int dwReserved)
{
    (void)dwReserved;
    CHECK_OPEN();
    if (dwMode < NFC_PLMODE_NORMAL || dwMode > NFC_PLMODE_MULTISTEP2)
        return NFC_PRM;
    return reader_set_poll_mode(dwMode, dwNum);
}

int NFCHFTagGetPollingMode(int *pdwMode, int *pdwNum, int *pdwReserved)
{
    return reader_get_poll_mode(pdwMode, pdwNum, pdwReserved);
}

int NFCHFTagGetCardResponseEx(unsigned char *pbyDSFID, unsigned char *pbyUid, int *pdwDiscoveredNum, int *pdwReserved)
{
    int result;
    CHECK_OPEN();
    if (!pbyDSFID || !pbyUid)
        return NFC_PRM;
    if ((result = reader_next_card(pdwDiscoveredNum)) != NFC_OK)
        return result;
    *pdwReserved = 0;
    fill_response(pbyDSFID, pbyUid);
    return NFC_OK;
}
