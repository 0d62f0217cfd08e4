/*
 * Enumerations naming the hardware generations, port counts and firmware sections.
 */
namespace Firmware_Updater {
	using System;

	/// <summary>
	/// Obsolete with error set to true makes any use a compile error, but the three members still
	/// take values 0 to 2, so DSL6540_6340 stays 3.
	/// </summary>
	public enum HwGeneration {
		[Obsolete("Unsupported HW", true)]
		DSL4510_4410,
		[Obsolete("Unsupported HW", true)]
		DSL5520_5320,
		[Obsolete("Unsupported HW", true)]
		DSL5110,
		DSL6540_6340,
		JHL6240,
		JHL6540_6340,
		JHL7540_7440_7340
	}

    public enum HwType {
        _2Ports,
        _1Port
    }

    public enum Sections {
        Digital,
        DROM,
        DRAMUCode,
        ArcParams,
        Ee2TarDma,
        Pd
    }
}
