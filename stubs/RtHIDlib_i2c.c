/*
 * Stand-in for the Realtek hub HID library (RtHIDlib.dll), its bridge part: opening a monitor's
 * Realtek USB-to-I2C bridge, vendor commands, the OEM-key handshake and I2C through it.
 * Not vendor code. Slave addresses are 8-bit; 0 is success, 1 nothing open or vendor commands
 * off, 2 NACK, 3 handshake missing or made with a key the bridge refuses.
 * The bridge accepts one key length (description key rtk_key_len, default 16).
 */
#include <stdlib.h>
#include "fwsim.h"

static unsigned short list_vid, list_pid;
static int listed;

int Get_mutiHID(unsigned short vid, unsigned short pid)
{
    sim_lock();
    list_vid = vid;
    list_pid = pid;
    listed = sim_count_bridge(NULL, vid, pid);
    sim_unlock();
    return listed;
}

void Put_mutiHID(void)
{
    listed = 0;
}

int Open_mutiHID(int index)
{
    sim_lock();
    sim_monitor *m = index < listed ? sim_find_bridge(NULL, list_vid, list_pid, index) : NULL;
    if (m) {
        sim_rtk_state *s = sim_rtk();
        s->m = m;
        s->part = NULL;
        s->vdcmd = s->key_ok = 0;
    }
    sim_unlock();
    return m ? 0 : 1;
}

void Close_HID(void)
{
    sim_lock();
    sim_rtk_state *s = sim_rtk();
    s->m = NULL;
    s->part = NULL;
    s->vdcmd = s->key_ok = 0;
    sim_unlock();
}

int HID_vdcmdenable(unsigned char on)
{
    sim_rtk_state *s = sim_rtk();
    if (!s->m)
        return 1;
    s->vdcmd = on != 0;
    return 0;
}

int HID_handshakeauth2(unsigned char *key, unsigned char len)
{
    sim_rtk_state *s = sim_rtk();
    if (!s->m || !key)
        return 1;
    const char *want = sim_get(s->m, "rtk_key_len");
    s->key_ok = len == (want ? atoi(want) : 16);
    return 0;
}

static int ready(sim_rtk_state *s)
{
    return !s->m || s->part || !s->vdcmd ? 1 : !s->key_ok ? 3 : 0;
}

int HID_i2cwrite(unsigned char *buf, unsigned char len, unsigned char slave, unsigned char speed)
{
    (void)speed;
    sim_lock();
    sim_rtk_state *s = sim_rtk();
    int r = ready(s);
    if (!r && sim_i2c_write(s->m, slave >> 1, buf, len))
        r = 2;
    sim_unlock();
    return r;
}

int HID_i2cread2(unsigned char *reg, unsigned char reg_len, unsigned char *buf, unsigned char len,
                 unsigned char slave, unsigned char speed, unsigned int timeout)
{
    (void)speed; (void)timeout;
    sim_lock();
    sim_rtk_state *s = sim_rtk();
    int r = ready(s);
    if (!r && reg_len && sim_i2c_write(s->m, slave >> 1, reg, reg_len))
        r = 2;
    if (!r && sim_i2c_read(s->m, slave >> 1, buf, len))
        r = 2;
    sim_unlock();
    return r;
}
