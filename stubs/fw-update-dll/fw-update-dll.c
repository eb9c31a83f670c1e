/*
 * Stand-in for the vendor's native card library fw-update-dll.dll, for running
 * FirmwareUpdater on Linux. It drives no card reader and flashes nothing: the
 * cards are the lines of the text file that the environment variable
 * FWU_STUB_DISKS names, read again at every call, one card a line:
 *
 *   serial;firmware;latest firmware;update path length;model;image availability;
 *   form factor;upgrades;downgrades;latest;incomplete;capacity bytes;
 *   read-only;NVMe;destructive update path
 *
 * Build: gcc -shared -fPIC -pthread -o fw-update-dll.dll fw-update-dll.c
 */
#include <errno.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define SERIAL_LEN 20
#define MODEL_LEN 40
#define FIRMWARE_LEN 8
#define FIELD_COUNT 15
#define COMPATIBLE_IMAGES_FOUND 2

typedef void (*disk_count_changed_f)(size_t count);
typedef void (*update_finished_f)(bool success);
typedef void (*status_changed_f)(const char *message);

typedef struct {
    char serial[SERIAL_LEN];
    char firmware[FIRMWARE_LEN];
    char firmware_latest[FIRMWARE_LEN];
    int update_path_length;
    char model[MODEL_LEN];
    int image_availability;
    int form_factor;
    int upgrades, downgrades, latest, incomplete;
    uint64_t capacity;
    int read_only, nvme, destructive;
} card_t;

/* Atomic, as the monitor thread reads them while the caller's thread sets them. */
static _Atomic(disk_count_changed_f) count_changed_cb;
static _Atomic(update_finished_f) finished_cb;
static _Atomic(status_changed_f) status_cb;
static atomic_int monitor_running;
static pthread_t monitor_thread;

/* Without out: the number of non-empty lines of the cards file. With out: copies the non-empty
 * line at wanted into out and returns nonzero, or returns 0 when there is no such line. */
static uint32_t read_lines(uint32_t wanted, char *out, size_t out_size)
{
    const char *path = getenv("FWU_STUB_DISKS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024];
    uint32_t count = 0;

    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0')
            continue;
        if (out && count == wanted) {
            snprintf(out, out_size, "%s", line);
            fclose(f);
            return 1;
        }
        count++;
    }
    fclose(f);
    return out ? 0 : count;
}

static int parse_int(const char *s, long min, long max, int *value)
{
    char *end;
    long parsed;

    errno = 0;
    parsed = strtol(s, &end, 10);
    *value = (int)parsed;
    return *s != '\0' && *end == '\0' && errno == 0 && parsed >= min && parsed <= max;
}

static int parse_flag(const char *s, int *value)
{
    return parse_int(s, 0, 1, value);
}

/* Writes src NUL-terminated within size bytes, cutting what does not fit. */
static void copy_text(char *dst, size_t size, const char *src)
{
    snprintf(dst, size, "%s", src);
}

/* Fills card with the line at index; returns 0 when there is no such line or it does not parse. */
static int get_card(uint32_t index, card_t *card)
{
    char line[1024];
    char *fields[FIELD_COUNT];
    char *rest = line;
    char *end;
    int n = 0;

    if (!read_lines(index, line, sizeof line))
        return 0;
    for (char *field; n < FIELD_COUNT && (field = strsep(&rest, ";")) != NULL; n++)
        fields[n] = field;
    if (n != FIELD_COUNT || rest != NULL)
        return 0;
    if (!parse_int(fields[3], 0, INT32_MAX, &card->update_path_length)
        || !parse_int(fields[5], 0, 3, &card->image_availability)
        || !parse_int(fields[6], 0, 6, &card->form_factor)
        || !parse_flag(fields[7], &card->upgrades) || !parse_flag(fields[8], &card->downgrades)
        || !parse_flag(fields[9], &card->latest) || !parse_flag(fields[10], &card->incomplete)
        || !parse_flag(fields[12], &card->read_only) || !parse_flag(fields[13], &card->nvme)
        || !parse_flag(fields[14], &card->destructive))
        return 0;
    errno = 0;
    card->capacity = strtoull(fields[11], &end, 10);
    if (fields[11][0] == '\0' || fields[11][0] == '-' || *end != '\0' || errno != 0)
        return 0;
    copy_text(card->serial, sizeof card->serial, fields[0]);
    copy_text(card->firmware, sizeof card->firmware, fields[1]);
    copy_text(card->firmware_latest, sizeof card->firmware_latest, fields[2]);
    copy_text(card->model, sizeof card->model, fields[4]);
    return 1;
}

uint32_t fwu_get_disk_count(void)
{
    return read_lines(0, NULL, 0);
}

int fwu_get_nvme_serialnumber_len(void) { return SERIAL_LEN; }
int fwu_get_nvme_modelname_len(void) { return MODEL_LEN; }
int fwu_get_nvme_firmware_version_len(void) { return FIRMWARE_LEN; }

int fwu_get_disk_info(uint32_t index, char *serial, char *firmware, char *firmware_latest,
                      int *update_path_length, char *model, int *image_availability,
                      int *form_factor, int *upgrades, int *downgrades, int *latest,
                      int *incomplete, uint64_t *capacity)
{
    card_t card;

    if (!get_card(index, &card))
        return 0;
    copy_text(serial, SERIAL_LEN, card.serial);
    copy_text(firmware, FIRMWARE_LEN, card.firmware);
    copy_text(firmware_latest, FIRMWARE_LEN, card.firmware_latest);
    copy_text(model, MODEL_LEN, card.model);
    *update_path_length = card.update_path_length;
    *image_availability = card.image_availability;
    *form_factor = card.form_factor;
    *upgrades = card.upgrades;
    *downgrades = card.downgrades;
    *latest = card.latest;
    *incomplete = card.incomplete;
    *capacity = card.capacity;
    return 1;
}

int fwu_get_disk_is_readonly(uint32_t index, int *ro)
{
    card_t card;

    if (!get_card(index, &card))
        return 0;
    *ro = card.read_only;
    return 1;
}

int fwu_is_nvme_disk(uint32_t index)
{
    card_t card;
    return get_card(index, &card) && card.nvme;
}

int fwu_firmware_update_path_contains_quirk_destructive(uint32_t index, int *destructive)
{
    card_t card;

    if (!get_card(index, &card))
        return 0;
    *destructive = card.destructive;
    return 1;
}

int fwu_on_windows11(void)
{
    return 0;
}

void fwu_subscribe_to_disk_count_changed_event(disk_count_changed_f callback)
{
    count_changed_cb = callback;
}

void fwu_unsubscribe_from_disk_count_changed_event(void)
{
    count_changed_cb = NULL;
}

void fwu_subscribe_to_update_finished_event(update_finished_f callback)
{
    finished_cb = callback;
}

void fwu_subscribe_to_update_status_event(status_changed_f callback)
{
    status_cb = callback;
}

static void *monitor(void *first_count)
{
    uint32_t last = (uint32_t)(uintptr_t)first_count;
    const struct timespec period = { 0, 100 * 1000 * 1000 };

    while (monitor_running) {
        nanosleep(&period, NULL);
        uint32_t count = fwu_get_disk_count();
        if (count != last) {
            last = count;
            disk_count_changed_f callback = count_changed_cb;
            if (callback)
                callback(count);
        }
    }
    return NULL;
}

int fwu_start_disk_monitor(void)
{
    if (monitor_running)
        return 1;
    monitor_running = 1;
    /* The count at the start is taken here, so a card plugged right after this call is seen. */
    if (pthread_create(&monitor_thread, NULL, monitor, (void *)(uintptr_t)fwu_get_disk_count()) != 0) {
        monitor_running = 0;
        return 0;
    }
    return 1;
}

int fwu_stop_disk_monitor(void)
{
    if (!monitor_running)
        return 1;
    monitor_running = 0;
    return pthread_join(monitor_thread, NULL) == 0;
}

static int finish_update(int success)
{
    update_finished_f callback = finished_cb;
    if (callback)
        callback(success != 0);
    return success;
}

int fwu_do_update(uint32_t index)
{
    card_t card;
    char message[64];

    if (!get_card(index, &card) || card.image_availability != COMPATIBLE_IMAGES_FOUND
        || !(card.upgrades || card.incomplete) || card.read_only)
        return finish_update(0);
    for (int step = 1; step <= card.update_path_length; step++) {
        snprintf(message, sizeof message, "Update step %d of %d", step, card.update_path_length);
        status_changed_f callback = status_cb;
        if (callback)
            callback(message);
    }
    return finish_update(1);
}
