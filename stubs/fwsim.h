/*
 * Stand-in for the monitor hardware: the shared simulated monitor state behind every vendor
 * library stand-in in this folder (libfwsim.so). Not vendor code.
 *
 * FWSIM names a plain text description of one or more monitors; without it no monitor exists.
 * FWSIM_OUT names a folder; each part's flash is saved there as <name>_<category><index>.bin
 * whenever a device finishes a write sequence (and at sim_save), so a run can be compared byte for
 * byte with the package's image.
 *
 * Description format (one [monitor] block per monitor, '#' starts a comment):
 *   [monitor]
 *   name = UP2720Q            file name prefix in FWSIM_OUT
 *   bridge = MCHP 0x0424 0x2734   type (TI | MCHP | MCHP_SEC | RTK), USB VID, PID
 *   manufacturer = b          VCP 0xFD low byte (a character)
 *   model_id = 0x07           VCP 0xFE low byte (MODEL_MAPPING key)
 *   controller = 0x05         VCP 0xC8 low byte
 *   firmware = 0x43 0x07      VCP 0xC9 high and low byte
 *   scaler = RTD2775TZ-VDL-CG vendor table 0xFE; also the master scaler part (category scaler 0)
 *   panel = 0x01              vendor table 0xFC
 *   pd_chip = TI TPS65987D    vendor table 0xFB (rest of the line)
 *   service_tag = ABC1234     scaler item 0x06
 *   part = <category> <index> <chip> [key=value ...]
 *       category: mcu tbt hub scaler camera codec pd (DDC categories 0..5; pd has none)
 *       keys: version=TEXT function=N vid=0xNNNN pid=0xNNNN serial=TEXT addr=0xNN size=N
 *   Any other key=value line is kept in the monitor's extra table (sim_get) for devices to read,
 *   e.g. release = 0x0102 (TI bridge release number), rtk_key_len = 16 (the one key length an
 *   RTK bridge's handshake accepts, default 16).
 *
 * Bus model: every bridge ends in sim_i2c_write / sim_i2c_read on a 7-bit address of one monitor.
 * 0x37 (DDC/CI) and 0x3E are answered by the core; every other address goes to the part whose
 * device (SIM_DEVICE below) answers on it. A device returns 0 for ACK, non-zero for NACK.
 * A zero-length write is an address probe: ACKed when something answers, the device not called.
 *
 * DDC/CI at 0x37: a write is sub-address 0x51, 0x80|n, n bytes, checksum (0x3F XOR the n+1 bytes
 * before it); a bad sub-address, length or checksum is NACKed. A write of the sub-address alone
 * is no command. The reply of the last command is read back until the next command (the null
 * message 6E 80 BE when there is none): VCP get (0xFD manufacturer, 0xFE model_id, 0xC8
 * controller, 0xC9 firmware, others unsupported) is the standard 11-byte reply; vendor table
 * and part requests answer 6E, 80|(5+n), opcode, table (0xFE/0xFF), index, category (vendor
 * code), status (1 answered, 0 not), n payload bytes, checksum (0x50 XOR all before).
 * Part get answers: the device's ddc_get, else the value last set on the item, else item 0 the
 * chip, 1 the version (slave scalers: one byte per digit), 3 the function, 6 the serial (scaler 0:
 * service_tag). Item 8 (prepare for ISP) once set answers {value, 1}.
 * A set the device's ddc_set refuses is not stored (status 0).
 * 0x3E (burn-in/factory) ACKs writes.
 */
#ifndef FWSIM_H
#define FWSIM_H

#include <stddef.h>

#define SIM_MAX_PARTS 16
#define SIM_MAX_MONITORS 8
#define SIM_MAX_EXTRA 16

typedef struct sim_monitor sim_monitor;
typedef struct sim_part sim_part;

typedef struct sim_device {
    const char *chip;          /* chip name as written in a part line */
    unsigned char addr;        /* default 7-bit I2C address, 0 = not on the I2C bus */
    int flash_size;            /* flash bytes, erased (0xFF) at load; part size= overrides */
    int (*i2c_write)(sim_monitor *m, sim_part *p, const unsigned char *buf, int len);
    int (*i2c_read)(sim_monitor *m, sim_part *p, unsigned char *buf, int len);
    /* optional DDC/CI hooks for items of this part: get returns the payload length (or -1 for
       the core's default answer), set returns 0 when taken */
    int (*ddc_get)(sim_monitor *m, sim_part *p, int item, unsigned char *out);
    int (*ddc_set)(sim_monitor *m, sim_part *p, int item, const unsigned char *val, int n);
} sim_device;

#define SIM_DDC_MAX 32            /* room in ddc_get's out buffer */

struct sim_part {
    char category[16];
    int index;
    char chip[32];
    char version[32];
    char serial[32];
    int function;
    unsigned vid, pid;
    unsigned char addr;
    unsigned char *flash;
    int flash_size;
    unsigned char items[16][32];  /* DDC item values set by the host */
    int item_len[16];
    const sim_device *dev;
    void *state;                  /* device-private, owned by the device */
};

struct sim_monitor {
    char name[32];
    char bridge[16];
    unsigned vid, pid;
    char manufacturer;
    unsigned char model_id, controller, fw_hi, fw_lo, panel;
    char scaler[32];
    char pd_chip[32];
    char service_tag[16];
    sim_part parts[SIM_MAX_PARTS];
    int nparts;
    char extra_key[SIM_MAX_EXTRA][32];
    char extra_val[SIM_MAX_EXTRA][64];
    int nextra;
    void *state;                  /* per-monitor core state */
};

/* register a device at load time: SIM_DEVICE(name) { .chip = "...", ... }; */
void sim_register(const sim_device *d);
#define SIM_DEVICE(var) \
    static const sim_device var; \
    __attribute__((constructor)) static void var##_register(void) { sim_register(&var); } \
    static const sim_device var =

int sim_monitor_count(void);
sim_monitor *sim_monitor_at(int i);
/* the index-th monitor (0-based) behind bridges of this type and VID/PID (type NULL, vid/pid 0 =
   any) */
sim_monitor *sim_find_bridge(const char *type, unsigned vid, unsigned pid, int index);
int sim_count_bridge(const char *type, unsigned vid, unsigned pid);
/* the part of a category and index (NULL when absent) */
sim_part *sim_part_get(sim_monitor *m, const char *category, int index);
const char *sim_get(sim_monitor *m, const char *key);   /* extra key, NULL when absent */

int sim_i2c_write(sim_monitor *m, unsigned char addr7, const unsigned char *buf, int len);
int sim_i2c_read(sim_monitor *m, unsigned char addr7, unsigned char *buf, int len);

/* write a part's flash to FWSIM_OUT/<name>_<category><index>.bin */
void sim_save(sim_monitor *m, sim_part *p);
void sim_log(const char *fmt, ...);   /* to stderr when FWSIM_TRACE is set */

/* scaler flash helpers (dev_rtkscaler.c): CRC-32 (zlib), erase, program, range check */
unsigned scaler_crc32(unsigned crc, const unsigned char *p, long n);
int scaler_erase(sim_monitor *m, sim_part *p, long addr, long len);
int scaler_program(sim_monitor *m, sim_part *p, long addr, const unsigned char *d, long len);
int scaler_in_flash(sim_part *p, long addr, long len);
/* a reflashed part reports the version in its flash at 0x200 (dev_usbparts.c) */
void usb_flashed_version(sim_part *p, int hex);

/* One recursive lock serialises the core; bridges hold it around their own state. */
void sim_lock(void);
void sim_unlock(void);

/* bridge handles (USBtoI2C OpenDeviceWithID): NULL when no free slot; sim_handle_monitor
   returns NULL for a handle that is not open */
void *sim_handle_open(sim_monitor *m);
sim_monitor *sim_handle_monitor(void *h);
int sim_handle_close(void *h);          /* 0 when h was open */

/* the one Realtek HID device RtHIDlib has open: the monitor behind an RTK bridge
   (Open_mutiHID) or a part found by USB VID/PID (Open_HID); Close_HID zeroes it */
typedef struct sim_rtk_state {
    sim_monitor *m;
    sim_part *part;               /* NULL for a bridge */
    int vdcmd;                    /* HID_vdcmdenable(1) done */
    int key_ok;                   /* last HID_handshakeauth2 used the accepted key length */
} sim_rtk_state;
sim_rtk_state *sim_rtk(void);

#endif
