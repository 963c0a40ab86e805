/*
 * Stand-in for the vendor's NFCFelicaLib.dll reader driver, its reader device and the SAM in
 * it, which this repository cannot have. It simulates a reader with two FeliCa cards in its
 * field, kept in memory and set up fresh by NFCFelicaOpen:
 *   card 0: IDm 01 01 02 03 04 05 06 07, PMm 00 F1 00 00 00 01 43 00, system code 0x0003
 *   card 1: IDm 02 FE 10 20 30 40 50 60, PMm 03 01 4B 02 4F 49 93 FF, system code 0x12FC
 * Each card has the services 0x1009 (no key: plain Read and Write) and 0x1008 (with key: only
 * through the SAM, by Authentication and the encrypted read and write), each of 4 blocks of 16
 * bytes, all zero. The SAM has slots 0 to 3.
 */
#define CARD_COUNT 2
#include "nfcstub.h"

#define BLOCKS       4
#define SLOTS        4
#define MAX_SERVICES 16
#define SERVICE_KEYED 0x1008

static const unsigned char idms[CARD_COUNT][8] = {
    { 0x01, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07 },
    { 0x02, 0xFE, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 },
};
static const unsigned char pmms[CARD_COUNT][8] = {
    { 0x00, 0xF1, 0x00, 0x00, 0x00, 0x01, 0x43, 0x00 },
    { 0x03, 0x01, 0x4B, 0x02, 0x4F, 0x49, 0x93, 0xFF },
};
static const int system_codes[CARD_COUNT] = { 0x0003, 0x12FC };
static const int service_codes[2] = { 0x1009, SERVICE_KEYED };

static unsigned char memory[CARD_COUNT][2][BLOCKS][16];

static struct {
    int open, powered[SLOTS], authenticated[SLOTS];
} sam;

/* The card authentication made through the SAM: its slot (-1 for none), card and services. */
static struct {
    int slot, card, service_count;
    int services[MAX_SERVICES]; /* indexes into service_codes */
} card_auth;

static int service_index(int code)
{
    for (int i = 0; i < 2; i++)
        if (service_codes[i] == code)
            return i;
    return -1;
}

static int matches_system_code(int card, int code)
{
    return code == 0xFFFF || system_codes[card] == code;
}

static void fill_response(unsigned char *idm, unsigned char *pmm, int *system_code)
{
    memcpy(idm, idms[rd.current], 8);
    memcpy(pmm, pmms[rd.current], 8);
    *system_code = system_codes[rd.current];
}

/* Finds the block that a plain Read or Write of the current card names. */
static int plain_block(int service, int block, const unsigned char *data, unsigned char **found)
{
    int index = service_index(service);
    CHECK_OPEN();
    if (!data)
        return NFC_PRM;
    if (rd.current < 0)
        return NFC_ERROR_NOCARD;
    if (index < 0 || block < 0 || block >= BLOCKS)
        return NFC_ERROR_RESPONSE;
    if (service == SERVICE_KEYED)
        return NFC_ERROR_INVALID_ACCESS;
    *found = memory[rd.current][index][block];
    return NFC_OK;
}

/* Finds the blocks that an encrypted read or write's block list names. */
static int encrypted_blocks(int slot, int count, const unsigned char *list, const unsigned char *data,
                            int target, unsigned char **found)
{
    int card = reader_target(target);
    CHECK_OPEN();
    if (slot < 0 || slot >= SLOTS || !list || !data || card < 0)
        return NFC_PRM;
    if (card_auth.slot != slot || card_auth.card != card)
        return NFC_ERROR_INVALID_ACCESS;
    for (int i = 0; i < count; i++) {
        int element = list[2 * i], block = list[2 * i + 1];
        if (!(element & 0x80) || (element & 0x7F) >= card_auth.service_count || block >= BLOCKS)
            return NFC_ERROR_RESPONSE;
        found[i] = memory[card][card_auth.services[element & 0x7F]][block];
    }
    return NFC_OK;
}

int NFCFelicaOpen(void *hWnd)
{
    int result = reader_open();
    (void)hWnd;
    if (result != NFC_OK)
        return result;
    memset(memory, 0, sizeof memory);
    memset(&sam, 0, sizeof sam);
    card_auth.slot = -1;
    return NFC_OK;
}

int NFCFelicaClose(void)
{
    return reader_close();
}

int NFCFelicaPolling(int dwTimeout, poll_callback fpCallBack, int dwSystemCode, int dwReserved)
{
    (void)dwTimeout; (void)dwReserved;
    CHECK_OPEN();
    card_auth.slot = -1;
    return reader_poll(fpCallBack, matches_system_code, dwSystemCode);
}

int NFCFelicaStopPolling(void)
{
    CHECK_OPEN();
    return NFC_OK;
}

int NFCFelicaGetCardResponse(unsigned char *pIDm, unsigned char *pPMm, int *pSystemCode, int dwReserved)
{
    (void)dwReserved;
    CHECK_OPEN();
    if (!pIDm || !pPMm)
        return NFC_PRM;
    if (rd.current < 0)
        return NFC_ERROR_NOCARD;
    fill_response(pIDm, pPMm, pSystemCode);
    return NFC_OK;
}

int NFCFelicaRadioOff(void)
{
    card_auth.slot = -1;
    return reader_radio_off();
}

int NFCFelicaRead(int iServiceCode, int iBlockNumber, unsigned char *pData, int iReserved)
{
    unsigned char *block;
    int result = plain_block(iServiceCode, iBlockNumber, pData, &block);
    (void)iReserved;
    if (result == NFC_OK)
        memcpy(pData, block, 16);
    return result;
}

int NFCFelicaWrite(int iServiceCode, int iBlockNumber, const unsigned char *pData, int iReserved)
{
    unsigned char *block;
    int result = plain_block(iServiceCode, iBlockNumber, pData, &block);
    (void)iReserved;
    if (result == NFC_OK)
        memcpy(block, pData, 16);
    return result;
}

int NFCFelicaSetEventNotification(int iMode)
{
    return reader_set_event(iMode);
}

int NFCFelicaGetEventNotification(int *pMode)
{
    return reader_get_event(pMode);
}

int NFCFelicaSetAutoRadioOff(int dwTimeout)
{
    return reader_set_auto_off(dwTimeout);
}

int NFCFelicaGetAutoRadioOff(int *pTimeout)
{
    return reader_get_auto_off(pTimeout);
}

int NFCFelicaSetPollingMode(int dwMode, int dwNum, int dwReserved)
{
    (void)dwReserved;
    return reader_set_poll_mode(dwMode, dwNum);
}

int NFCFelicaGetPollingMode(int *pdwMode, int *pdwNum, int *pReserved)
{
    return reader_get_poll_mode(pdwMode, pdwNum, pReserved);
}

int NFCFelicaGetCardResponseEx(unsigned char *pIDm, unsigned char *pPMm, int *pSystemCode, int *pDiscoverdNum, int *pReserved)
{
    int result;
    CHECK_OPEN();
    if (!pIDm || !pPMm)
        return NFC_PRM;
    if ((result = reader_next_card(pDiscoverdNum)) != NFC_OK)
        return result;
    *pReserved = 0;
    fill_response(pIDm, pPMm, pSystemCode);
    return NFC_OK;
}

int NFCFelicaSamOpen(void)
{
    CHECK_OPEN();
    if (sam.open)
        return NFC_ERROR_DUPLICATION;
    sam.open = 1;
    return NFC_OK;
}

int NFCFelicaSamClose(void)
{
    CHECK_OPEN();
    if (!sam.open)
        return NFC_NOT_ACTIVATION;
    memset(&sam, 0, sizeof sam);
    card_auth.slot = -1;
    return NFC_OK;
}

/* Checks a Sam call's slot; NFC_OK when the SAM is open and the slot exists. */
static int check_slot(int slot)
{
    CHECK_OPEN();
    if (!sam.open)
        return NFC_NOT_ACTIVATION;
    return slot >= 0 && slot < SLOTS ? NFC_OK : NFC_PRM;
}

int NFCFelicaSamPowerUp(int dwSlotNumber, int dwReserved)
{
    int result = check_slot(dwSlotNumber);
    (void)dwReserved;
    if (result == NFC_OK)
        sam.powered[dwSlotNumber] = 1;
    return result;
}

int NFCFelicaSamPowerDown(int dwSlotNumber, int dwReserved)
{
    int result = check_slot(dwSlotNumber);
    (void)dwReserved;
    if (result != NFC_OK)
        return result;
    sam.powered[dwSlotNumber] = sam.authenticated[dwSlotNumber] = 0;
    if (card_auth.slot == dwSlotNumber)
        card_auth.slot = -1;
    return NFC_OK;
}

int NFCFelicaSamAuthentication(int dwSlotNumber, int dwReserved)
{
    int result = check_slot(dwSlotNumber);
    (void)dwReserved;
    if (result != NFC_OK)
        return result;
    if (!sam.powered[dwSlotNumber])
        return NFC_ERROR_INVALID_ACCESS;
    sam.authenticated[dwSlotNumber] = 1;
    return NFC_OK;
}

int NFCFelicaAuthentication(int dwSlotNumber, int dwSystemCode, unsigned short wSystemKeyVer, unsigned char byAreaNum,
                            const unsigned char *pbyAreaCode, unsigned char byServiceNum,
                            const unsigned char *pbyServiceCode, int dwTargetNo, int dwReserved)
{
    int card = reader_target(dwTargetNo);
    (void)wSystemKeyVer; (void)dwReserved;
    CHECK_OPEN();
    if (dwSlotNumber < 0 || dwSlotNumber >= SLOTS || (byAreaNum && !pbyAreaCode) || !pbyServiceCode
        || byServiceNum > MAX_SERVICES || card < 0)
        return NFC_PRM;
    card_auth.slot = -1;
    if (!sam.authenticated[dwSlotNumber] || system_codes[card] != dwSystemCode)
        return NFC_ERROR_RESPONSE;
    for (int i = 0; i < byServiceNum; i++) {
        card_auth.services[i] = service_index(pbyServiceCode[2 * i] | pbyServiceCode[2 * i + 1] << 8);
        if (card_auth.services[i] < 0)
            return NFC_ERROR_RESPONSE;
    }
    card_auth.slot = dwSlotNumber;
    card_auth.card = card;
    card_auth.service_count = byServiceNum;
    return NFC_OK;
}

int NFCFelicaReadWithEncryption(int dwSlotNumber, unsigned char byBlockNum, const unsigned char *pbyBlockList,
                                unsigned char *pbyData, unsigned char *pbyActualNum, int dwTargetNo, int dwReserved)
{
    unsigned char *blocks[256];
    int result = encrypted_blocks(dwSlotNumber, byBlockNum, pbyBlockList, pbyData, dwTargetNo, blocks);
    (void)dwReserved;
    if (result != NFC_OK)
        return result;
    for (int i = 0; i < byBlockNum; i++)
        memcpy(pbyData + 16 * i, blocks[i], 16);
    *pbyActualNum = byBlockNum;
    return NFC_OK;
}

int NFCFelicaWriteWithEncryption(int dwSlotNumber, unsigned char byBlockNum, const unsigned char *pbyBlockList,
                                 const unsigned char *pbyData, int dwTargetNo, int dwReserved)
{
    unsigned char *blocks[256];
    int result = encrypted_blocks(dwSlotNumber, byBlockNum, pbyBlockList, pbyData, dwTargetNo, blocks);
    (void)dwReserved;
    if (result != NFC_OK)
        return result;
    for (int i = 0; i < byBlockNum; i++)
        memcpy(blocks[i], pbyData + 16 * i, 16);
    return NFC_OK;
}
