/*
 * Stand-in for the RTD1295PB-VB0-CG media processor's flash, 1 MiB; not vendor code. The part is
 * on USB only (its part line gives vid=0x0BDA pid=0x1295, RtdMcu's IDs) and speaks the HID ISP of
 * RtHIDlib_hub.c; its version is text.
 */
#include "fwsim.h"

SIM_DEVICE(rtd1295) { .chip = "RTD1295PB-VB0-CG", .flash_size = 0x100000 };
