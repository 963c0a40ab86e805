/*
 * Shared part of the reader stand-ins in stubs/ (not a vendor header): the return codes and
 * setting values of the wrappers' Def classes, and the reader state that every stand-in keeps
 * in memory: whether it is open, its settings, and the cards that the last poll found in the
 * field. Each stand-in includes it once and defines CARD_COUNT, its number of cards, first.
 * Everything here is static, so a stand-in exports only its own entry points.
 */
#include <string.h>

#define NFC_OK                   0
#define NFC_PRM                  (-2)
#define NFC_ERROR_INVALID_ACCESS ((int)0xFFFF0711)
#define NFC_ERROR_TIMEOUT        ((int)0xFFFF0720)
#define NFC_NOT_ACTIVATION       ((int)0xFFFF0725)
#define NFC_ERROR_DUPLICATION    ((int)0xFFFF072A)
#define NFC_ERROR_RESPONSE       ((int)0xFFFF072B)
#define NFC_ERROR_NOCARD         ((int)0xFFFF072C)

#define NFC_DISABLE 0
#define NFC_EVENT   2

#define CHECK_OPEN() do { if (!rd.open) return NFC_NOT_ACTIVATION; } while (0)

typedef void (*poll_callback)(int result);

static struct {
    int open;
    int event_mode, auto_off, poll_mode, poll_num;
    int found[CARD_COUNT]; /* indexes of the cards found by the last poll, in field order */
    int found_count;
    int next_ex;           /* next found card that GetCardResponseEx hands out */
    int current;           /* card that Read and Write act on, -1 for none */
} rd;

static int reader_open(void)
{
    if (rd.open)
        return NFC_ERROR_DUPLICATION;
    memset(&rd, 0, sizeof rd);
    rd.open = 1;
    rd.poll_num = 1;
    rd.current = -1;
    return NFC_OK;
}

static int reader_close(void)
{
    CHECK_OPEN();
    rd.open = 0;
    return NFC_OK;
}

/* Searches the field at once for cards that match(card, key) accepts: the first one in the
   single mode (0), up to the polling count in any other mode. */
static int reader_poll(poll_callback callback, int (*match)(int card, int key), int key)
{
    int limit = rd.poll_mode == 0 ? 1 : rd.poll_num;
    int result;
    rd.found_count = 0;
    for (int card = 0; card < CARD_COUNT && rd.found_count < limit; card++)
        if (match(card, key))
            rd.found[rd.found_count++] = card;
    rd.next_ex = 0;
    rd.current = rd.found_count ? rd.found[0] : -1;
    result = rd.found_count ? NFC_OK : NFC_ERROR_TIMEOUT;
    if (callback)
        callback(result);
    return result;
}

static int reader_radio_off(void)
{
    CHECK_OPEN();
    rd.found_count = 0;
    rd.current = -1;
    return NFC_OK;
}

/* Makes the next card found by the last poll the current one, for GetCardResponseEx. */
static int reader_next_card(int *discovered)
{
    CHECK_OPEN();
    if (rd.next_ex >= rd.found_count)
        return NFC_ERROR_NOCARD;
    rd.current = rd.found[rd.next_ex++];
    *discovered = rd.found_count;
    return NFC_OK;
}

/* The card that a target argument names: an index into the cards found, -1 beyond them. */
static inline int reader_target(int target)
{
    return target >= 0 && target < rd.found_count ? rd.found[target] : -1;
}

static int reader_set_event(int mode)
{
    CHECK_OPEN();
    if (mode < NFC_DISABLE || mode > NFC_EVENT)
        return NFC_PRM;
    rd.event_mode = mode;
    return NFC_OK;
}

static int reader_get_event(int *mode)
{
    CHECK_OPEN();
    *mode = rd.event_mode;
    return NFC_OK;
}

static int reader_set_auto_off(int timeout)
{
    CHECK_OPEN();
    rd.auto_off = timeout;
    return NFC_OK;
}

static int reader_get_auto_off(int *timeout)
{
    CHECK_OPEN();
    *timeout = rd.auto_off;
    return NFC_OK;
}

static int reader_set_poll_mode(int mode, int num)
{
    CHECK_OPEN();
    rd.poll_mode = mode;
    rd.poll_num = num;
    return NFC_OK;
}

static int reader_get_poll_mode(int *mode, int *num, int *reserved)
{
    CHECK_OPEN();
    *mode = rd.poll_mode;
    *num = rd.poll_num;
    *reserved = 0;
    return NFC_OK;
}
