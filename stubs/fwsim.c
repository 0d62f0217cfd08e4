/*
 * Stand-in for the monitor hardware: loads the FWSIM description, keeps the device registry,
 * routes the I2C bus of each monitor and answers DDC/CI like a monitor's scaler. Not vendor code.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fwsim.h"

#define MAX_DEVICES 64
#define MAX_HANDLES 16

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static const sim_device *devices[MAX_DEVICES];
static int ndevices;
static sim_monitor mons[SIM_MAX_MONITORS];
static int nmons, loaded;
static sim_rtk_state rtk;
static struct { sim_monitor *m; int used; } handles[MAX_HANDLES];

typedef struct { unsigned char buf[64]; int len; } ddc_reply;
static ddc_reply replies[SIM_MAX_MONITORS];

static const char *ddc_cats[] = { "mcu", "tbt", "hub", "scaler", "camera", "codec", "pd" };

void sim_lock(void) { pthread_mutex_lock(&lock); }
void sim_unlock(void) { pthread_mutex_unlock(&lock); }

void sim_log(const char *fmt, ...)
{
    if (!getenv("FWSIM_TRACE"))
        return;
    va_list ap;
    va_start(ap, fmt);
    fputs("fwsim: ", stderr);
    vfprintf(stderr, fmt, ap);
    fputc('\n', stderr);
    va_end(ap);
}

static void log_bytes(const char *what, sim_monitor *m, unsigned char addr, const unsigned char *b, int n)
{
    if (!getenv("FWSIM_TRACE"))
        return;
    char s[3 * 24 + 8] = "";
    for (int i = 0; i < n && i < 24; i++)
        sprintf(s + 3 * i, " %02X", b[i]);
    if (n > 24)
        strcat(s, " ...");
    sim_log("%s %s %02X [%d]%s", m->name, what, addr, n, s);
}

void sim_register(const sim_device *d)
{
    pthread_mutex_lock(&lock);
    if (ndevices < MAX_DEVICES)
        devices[ndevices++] = d;
    pthread_mutex_unlock(&lock);
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    return s;
}

static void copy(char *dst, size_t size, const char *src)
{
    snprintf(dst, size, "%s", src);
}

static unsigned num(const char *s)
{
    return (unsigned)strtoul(s, NULL, 0);
}

static void parse_part(sim_monitor *m, char *v, int line)
{
    char *save, *cat = strtok_r(v, " \t", &save), *idx = strtok_r(NULL, " \t", &save);
    char *chip = strtok_r(NULL, " \t", &save), *kv;
    int c;
    for (c = 0; cat && c < 7 && strcmp(cat, ddc_cats[c]); c++)
        ;
    if (!chip || c == 7 || m->nparts == SIM_MAX_PARTS) {
        fprintf(stderr, "fwsim: line %d: bad or too many part lines\n", line);
        return;
    }
    sim_part *p = &m->parts[m->nparts++];
    copy(p->category, sizeof p->category, cat);
    p->index = atoi(idx);
    copy(p->chip, sizeof p->chip, chip);
    p->flash_size = -1;
    while ((kv = strtok_r(NULL, " \t", &save))) {
        char *val = strchr(kv, '=');
        if (!val) {
            fprintf(stderr, "fwsim: line %d: '%s' is not key=value\n", line, kv);
            continue;
        }
        *val++ = 0;
        if (!strcmp(kv, "version")) copy(p->version, sizeof p->version, val);
        else if (!strcmp(kv, "serial")) copy(p->serial, sizeof p->serial, val);
        else if (!strcmp(kv, "function")) p->function = (int)num(val);
        else if (!strcmp(kv, "vid")) p->vid = num(val);
        else if (!strcmp(kv, "pid")) p->pid = num(val);
        else if (!strcmp(kv, "addr")) p->addr = (unsigned char)num(val);
        else if (!strcmp(kv, "size")) p->flash_size = (int)num(val);
        else fprintf(stderr, "fwsim: line %d: unknown part key '%s'\n", line, kv);
    }
}

static void finish_monitor(sim_monitor *m)
{
    if (m->scaler[0] && !sim_part_get(m, "scaler", 0) && m->nparts < SIM_MAX_PARTS) {
        sim_part *p = &m->parts[m->nparts++];
        strcpy(p->category, "scaler");
        copy(p->chip, sizeof p->chip, m->scaler);
        p->flash_size = -1;
    }
    for (int i = 0; i < m->nparts; i++) {
        sim_part *p = &m->parts[i];
        for (int d = 0; d < ndevices; d++)
            if (!strcmp(devices[d]->chip, p->chip))
                p->dev = devices[d];
        if (!p->addr && p->dev)
            p->addr = p->dev->addr;
        if (p->flash_size < 0)
            p->flash_size = p->dev ? p->dev->flash_size : 0;
        if (p->flash_size > 0 && (p->flash = malloc(p->flash_size)))
            memset(p->flash, 0xFF, p->flash_size);
        else
            p->flash_size = 0;
    }
}

static void load(void)
{
    if (loaded)
        return;
    loaded = 1;
    const char *path = getenv("FWSIM");
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    if (!f) {
        if (path && *path)
            fprintf(stderr, "fwsim: cannot read FWSIM=%s: no monitor\n", path);
        return;
    }
    char raw[512];
    sim_monitor *m = NULL;
    for (int line = 1; fgets(raw, sizeof raw, f); line++) {
        char *hash = strchr(raw, '#'), *s, *v;
        if (hash)
            *hash = 0;
        s = trim(raw);
        if (!*s)
            continue;
        if (!strcmp(s, "[monitor]")) {
            if (m)
                finish_monitor(m);
            m = nmons < SIM_MAX_MONITORS ? &mons[nmons] : NULL;
            if (!m) {
                fprintf(stderr, "fwsim: line %d: more than %d monitors\n", line, SIM_MAX_MONITORS);
                break;
            }
            m->state = &replies[nmons++];
            snprintf(m->name, sizeof m->name, "monitor%d", nmons);
            m->manufacturer = 'b';
            m->controller = 0x05;
            continue;
        }
        if (!m || !(v = strchr(s, '='))) {
            fprintf(stderr, "fwsim: line %d: expected [monitor] or key = value\n", line);
            continue;
        }
        *v++ = 0;
        char *k = trim(s);
        v = trim(v);
        if (!strcmp(k, "name")) copy(m->name, sizeof m->name, v);
        else if (!strcmp(k, "bridge")) {
            char type[16] = "";
            sscanf(v, "%15s %i %i", type, (int *)&m->vid, (int *)&m->pid);
            copy(m->bridge, sizeof m->bridge, type);
        }
        else if (!strcmp(k, "manufacturer")) m->manufacturer = *v;
        else if (!strcmp(k, "model_id")) m->model_id = (unsigned char)num(v);
        else if (!strcmp(k, "controller")) m->controller = (unsigned char)num(v);
        else if (!strcmp(k, "firmware")) {
            char *end;
            m->fw_hi = (unsigned char)strtoul(v, &end, 0);
            m->fw_lo = (unsigned char)strtoul(end, NULL, 0);
        }
        else if (!strcmp(k, "scaler")) copy(m->scaler, sizeof m->scaler, v);
        else if (!strcmp(k, "panel")) m->panel = (unsigned char)num(v);
        else if (!strcmp(k, "pd_chip")) copy(m->pd_chip, sizeof m->pd_chip, v);
        else if (!strcmp(k, "service_tag")) copy(m->service_tag, sizeof m->service_tag, v);
        else if (!strcmp(k, "part")) parse_part(m, v, line);
        else if (m->nextra < SIM_MAX_EXTRA) {
            copy(m->extra_key[m->nextra], sizeof m->extra_key[0], k);
            copy(m->extra_val[m->nextra++], sizeof m->extra_val[0], v);
        }
    }
    if (m)
        finish_monitor(m);
    fclose(f);
    sim_log("%d monitor(s) from %s", nmons, path);
}

int sim_monitor_count(void)
{
    sim_lock();
    load();
    sim_unlock();
    return nmons;
}

sim_monitor *sim_monitor_at(int i)
{
    return i >= 0 && i < sim_monitor_count() ? &mons[i] : NULL;
}

static int bridge_match(sim_monitor *m, const char *type, unsigned vid, unsigned pid)
{
    return (!type || !strcmp(m->bridge, type)) && (!vid || vid == m->vid) && (!pid || pid == m->pid);
}

sim_monitor *sim_find_bridge(const char *type, unsigned vid, unsigned pid, int index)
{
    for (int i = 0; i < sim_monitor_count(); i++)
        if (bridge_match(&mons[i], type, vid, pid) && index-- == 0)
            return &mons[i];
    return NULL;
}

int sim_count_bridge(const char *type, unsigned vid, unsigned pid)
{
    int n = 0;
    for (int i = 0; i < sim_monitor_count(); i++)
        n += bridge_match(&mons[i], type, vid, pid);
    return n;
}

sim_part *sim_part_get(sim_monitor *m, const char *category, int index)
{
    for (int i = 0; m && i < m->nparts; i++)
        if (!strcmp(m->parts[i].category, category) && m->parts[i].index == index)
            return &m->parts[i];
    return NULL;
}

const char *sim_get(sim_monitor *m, const char *key)
{
    for (int i = 0; m && i < m->nextra; i++)
        if (!strcmp(m->extra_key[i], key))
            return m->extra_val[i];
    return NULL;
}

void sim_save(sim_monitor *m, sim_part *p)
{
    const char *dir = getenv("FWSIM_OUT");
    if (!dir || !*dir || !p->flash)
        return;
    char path[512];
    snprintf(path, sizeof path, "%s/%s_%s%d.bin", dir, m->name, p->category, p->index);
    FILE *f = fopen(path, "wb");
    if (!f || fwrite(p->flash, 1, p->flash_size, f) != (size_t)p->flash_size)
        fprintf(stderr, "fwsim: cannot write %s\n", path);
    if (f)
        fclose(f);
    sim_log("saved %s", path);
}

/* ---- DDC/CI ---- */

static void set_reply(sim_monitor *m, const unsigned char *b, int n)
{
    ddc_reply *r = m->state;
    unsigned char cs = 0x50;
    memcpy(r->buf, b, n);
    for (int i = 0; i < n; i++)
        cs ^= b[i];
    r->buf[n] = cs;
    r->len = n + 1;
}

static void table_reply(sim_monitor *m, unsigned char op, unsigned char table, unsigned char group,
                        unsigned char cat, const unsigned char *pay, int n, int ok)
{
    unsigned char b[8 + SIM_DDC_MAX] = { 0x6E, (unsigned char)(0x80 | (5 + n)), op, table, group, cat, (unsigned char)ok };
    memcpy(b + 7, pay, n);
    set_reply(m, b, 7 + n);
}

static void vcp_get(sim_monitor *m, unsigned char code)
{
    unsigned v = 0, ok = 1;
    switch (code) {
    case 0xFD: v = (unsigned char)m->manufacturer; break;
    case 0xFE: v = m->model_id; break;
    case 0xC8: v = m->controller; break;
    case 0xC9: v = m->fw_hi << 8 | m->fw_lo; break;
    default: ok = 0;
    }
    unsigned char b[10] = { 0x6E, 0x88, 0x02, (unsigned char)!ok, code, 0x00, 0xFF, 0xFF,
                            (unsigned char)(v >> 8), (unsigned char)v };
    set_reply(m, b, 10);
}

static int text(unsigned char *out, const char *s)
{
    int n = (int)strlen(s);
    if (n > SIM_DDC_MAX)
        n = SIM_DDC_MAX;
    memcpy(out, s, n);
    return n;
}

static void part_get(sim_monitor *m, int cat, int index, int item)
{
    unsigned char out[SIM_DDC_MAX + 1];
    int n = -1;
    sim_part *p = cat < 6 ? sim_part_get(m, ddc_cats[cat], index) : NULL;
    if (p && item < 16) {
        if (p->dev && p->dev->ddc_get)
            n = p->dev->ddc_get(m, p, item, out);
        if (n < 0 && p->item_len[item]) {
            n = p->item_len[item];
            memcpy(out, p->items[item], n);
            if (item == 8)
                out[n++] = 0x01;
        }
        if (n < 0) {
            switch (item) {
            case 0: n = text(out, p->chip); break;
            case 1:
                n = text(out, p->version);
                if (cat == 3 && index > 0)
                    for (int i = 0; i < n; i++)
                        if (isdigit(out[i]))
                            out[i] -= '0';
                break;
            case 3: out[0] = (unsigned char)p->function; n = 1; break;
            case 6: n = text(out, p->serial[0] || cat != 3 || index ? p->serial : m->service_tag); break;
            }
        }
    }
    if (n < 0)
        n = 0;
    table_reply(m, 0x01, 0xFE, (unsigned char)index, (unsigned char)cat, out, n, p && n > 0);
}

static void part_set(sim_monitor *m, int cat, int index, int item, const unsigned char *val, int n)
{
    sim_part *p = cat < 6 ? sim_part_get(m, ddc_cats[cat], index) : NULL;
    int ok = p && item < 16 && n <= 32;
    if (ok && p->dev && p->dev->ddc_set)
        ok = p->dev->ddc_set(m, p, item, val, n) == 0;
    if (ok) {
        memcpy(p->items[item], val, n);
        p->item_len[item] = n;
    }
    table_reply(m, 0x03, 0xFE, (unsigned char)index, (unsigned char)cat, NULL, 0, ok);
}

static int ddc_write(sim_monitor *m, const unsigned char *b, int len)
{
    if (len == 0 || (len == 1 && b[0] == 0x51))
        return 0;
    if (len < 3)
        return 1;
    int n = b[1] & 0x7F;
    unsigned char cs = 0x3F;
    for (int i = 1; i < len - 1; i++)
        cs ^= b[i];
    if (b[0] != 0x51 || !(b[1] & 0x80) || len != n + 3 || n < 1 || cs != b[len - 1]) {
        sim_log("%s DDC/CI request refused (sub-address, length or checksum)", m->name);
        return 1;
    }
    const unsigned char *c = b + 2;
    if (c[0] == 0x01 && n == 2)
        vcp_get(m, c[1]);
    else if (c[0] == 0x01 && n == 3 && c[1] == 0xFF) {
        unsigned char out[SIM_DDC_MAX];
        int k = 0;
        switch (c[2]) {
        case 0xFE: k = text(out, m->scaler); break;
        case 0xFC: out[0] = m->panel; k = 1; break;
        case 0xFB: k = text(out, m->pd_chip); break;
        }
        table_reply(m, 0x01, 0xFF, 0, c[2], out, k, k > 0);
    }
    else if (c[0] == 0x01 && n == 5 && c[1] == 0xFE)
        part_get(m, c[2], c[3], c[4]);
    else if (c[0] == 0x03 && n >= 5 && c[1] == 0xFE)
        part_set(m, c[2], c[3], c[4], c + 5, n - 5);
    else
        ((ddc_reply *)m->state)->len = 0;
    return 0;
}

static int ddc_read(sim_monitor *m, unsigned char *b, int len)
{
    static const unsigned char null_msg[] = { 0x6E, 0x80, 0xBE };
    ddc_reply *r = m->state;
    const unsigned char *src = r->len ? r->buf : null_msg;
    int n = r->len ? r->len : 3;
    memset(b, 0, len);
    memcpy(b, src, n < len ? n : len);
    return 0;
}

/* ---- bus routing ---- */

static sim_part *at_addr(sim_monitor *m, unsigned char addr)
{
    for (int i = 0; i < m->nparts; i++) {
        sim_part *p = &m->parts[i];
        if (!p->dev)
            continue;
        if (p->addr == addr)
            return p;
    }
    return NULL;
}

int sim_i2c_write(sim_monitor *m, unsigned char addr7, const unsigned char *buf, int len)
{
    int r = 1;
    sim_lock();
    load();
    if (m) {
        log_bytes("W", m, addr7, buf, len);
        sim_part *p;
        if (addr7 == 0x37)
            r = ddc_write(m, buf, len);
        else if (addr7 == 0x3E)
            r = 0;
        else if ((p = at_addr(m, addr7)) && p->dev->i2c_write)
            r = len == 0 ? 0 : p->dev->i2c_write(m, p, buf, len);
        if (r)
            sim_log("%s NACK at %02X", m->name, addr7);
    }
    sim_unlock();
    return r;
}

int sim_i2c_read(sim_monitor *m, unsigned char addr7, unsigned char *buf, int len)
{
    int r = 1;
    sim_lock();
    load();
    if (m) {
        sim_part *p;
        if (addr7 == 0x37)
            r = ddc_read(m, buf, len);
        else if ((p = at_addr(m, addr7)) && p->dev->i2c_read)
            r = p->dev->i2c_read(m, p, buf, len);
        if (r)
            sim_log("%s NACK at %02X (read)", m->name, addr7);
        else
            log_bytes("R", m, addr7, buf, len);
    }
    sim_unlock();
    return r;
}

/* ---- bridge state shared by the bridge libraries ---- */

void *sim_handle_open(sim_monitor *m)
{
    void *h = NULL;
    sim_lock();
    for (int i = 0; i < MAX_HANDLES && !h && m; i++)
        if (!handles[i].used) {
            handles[i].used = 1;
            handles[i].m = m;
            h = &handles[i];
        }
    sim_unlock();
    return h;
}

static int handle_index(void *h)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (h == (void *)&handles[i] && handles[i].used)
            return i;
    return -1;
}

sim_monitor *sim_handle_monitor(void *h)
{
    sim_lock();
    int i = handle_index(h);
    sim_unlock();
    return i < 0 ? NULL : handles[i].m;
}

int sim_handle_close(void *h)
{
    sim_lock();
    int i = handle_index(h);
    if (i >= 0)
        handles[i].used = 0;
    sim_unlock();
    return i < 0;
}

sim_rtk_state *sim_rtk(void) { return &rtk; }
