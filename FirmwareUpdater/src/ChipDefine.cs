namespace Firmware_Updater
{
    /// <summary>
    /// Byte values of the .UPG block headers: image types, hub, bus speed, secure type and MCU
    /// function, plus the I2C addresses the parts answer on.
    /// </summary>
    public enum ChipDefine : byte
    {
        // image types (the TYPE_* bytes of FirmWareUpdateForm)
        AUDIO_CODEC = 0x80,
        CAMERA = 0x90,
        TBT = 0xA0,
        SONIX_ENE_MICROCHIP_RTK = 0xB0,
        FOXCONN_PRIMAX_RTK_1 = 0xB1,
        FOXCONN_PRIMAX_RTK_2 = 0xB2,
        TBT_SONIX_ENE_SECONDARY = 0xB3,
        HUB = 0xC0,
        PD = 0xD0,
        SCALER = 0xE2,
        TBT_SCALER = 0xE3,
        SLAVE_SCALER = 0xF3,

        // hub byte of an image that needs no bridge of its own
        NO_HUB = 0x00,

        // bus speeds
        STANDARD = 0x00,
        DEFAULT = 0xFF,

        // secure types
        NORMAL = 0x01,
        RTK_SEC = 0x02,

        // MCU functions
        MAIN = 0x01,
        SECONDARY = 0x02,

        // NuMicro ISP I2C addresses
        NUMICRO_MAIN = 0x60,
        NUMICRO_SEC = 0x70,

        // slave scaler ISP addresses and masks
        IIC_ADDR_1 = 0x10,
        IIC_ADDR_2 = 0x4F,
        IIC_MASK_1 = 0xFE,
        IIC_MASK_2 = 0x3F
    }
}
