/*
 * Mirrors the data layouts of the native UPGDLL.dll and declares its cdecl exports, so an upgrade
 * file can be loaded and its header and per-block information read into C#. The structs use
 * sequential layout with Pack=1: fields sit back to back with no padding and have to match the
 * native declarations byte for byte. Variable-length parts stay as IntPtr fields holding native
 * addresses. Most exports take no arguments, so what they return is kept inside the library
 * between calls.
 */
namespace Firmware_Updater {
    using System;
    using System.Runtime.InteropServices;

    internal class UpgParser {

        /// <summary>
        /// With Pack=1 the fields add up to 91 bytes plus four pointers, so the struct is 107 bytes
        /// in a 32-bit process and 123 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct BlockInfo {
            public byte binType;
            /// <summary>
            /// ByValArray stores exactly 24 bytes inline in the struct, not a pointer to an array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=24)]
            public byte[] chipIC;
            public byte updateFrom;
            public int fwStartAddress;
            public int fwLength;
            public int infoAddress;
            public int fwFlashingAddress;
            public int aa55Position;
            public short checksum;
            public byte secureType;
            public byte fromHub;
            public byte i2cHubSpeed;
            public short blockChecksum;
            /// <summary>
            /// binData and next hold native addresses. Reading what they point to needs Marshal
            /// calls such as Marshal.PtrToStructure; they cannot be dereferenced as managed
            /// references.
            /// </summary>
            public IntPtr binData;
            public InfoScaler infoScaler;
            public InfoPd infoPD;
            public InfoRtkHub infoRTKHub;
            public InfoStMcu infoSTMCU;
            public InfoTiMcu infoTIMCU;
            public InfoTbt infoTBT;
            public IntPtr next;
        }

        /// <summary>
        /// Packed to 5 bytes: a 4-byte int followed directly by one length byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct InfoPd {
            public int version;
            public byte versionLength;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct InfoRtkHub {
            public short version;
            public byte versionLength;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct InfoScaler {
            public IntPtr model;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=6)]
            public byte[] version;
            public byte panel;
            public byte pd;
            public byte binType;
            public byte modelLength;
            public byte versionLength;
            public byte panelLength;
            public byte pdLength;
            public byte binTypeLength;
        }

        /// <summary>
        /// The pointer between two bytes makes this struct 7 bytes in a 32-bit process and 11 in a
        /// 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct InfoStMcu {
            public byte function;
            public IntPtr version;
            public byte functionLength;
            public byte versionLength;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct InfoTbt {
            public short version;
            public byte versionLength;
        }

        /// <summary>
        /// 1 + 2 + 4 + 3 bytes give 10 bytes in all, with the short and the int left unaligned by
        /// Pack=1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct InfoTiMcu {
            public byte function;
            public short version;
            public int checksum;
            public byte functionLength;
            public byte versionLength;
            public byte checksumLength;
        }

        /// <summary>
        /// Two inline 8-byte arrays, two bytes and a short come to 20 bytes, plus a pointer: 24 or
        /// 28 bytes, depending on process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct UpgInfo {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
            public byte[] version;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
            public byte[] model;
            public byte upgVersion;
            public byte blockNumber;
            public short upgChecksum;
            public IntPtr blockInfoList;
        }
        
        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern ushort BLOCKINFO_getCheckSum();

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern ushort BLOCKINFO_getBlockCheckSum();

        /// <summary>
        /// With no MarshalAs attribute, the bool return is read as a four-byte Win32 BOOL, where
        /// any nonzero value means true.
        /// </summary>
        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool BLOCKINFO_isCheckSumCorrect();

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool BLOCKINFO_isBlockCheckSumCorrect();

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern byte UPGINFO_getUPGVersion();

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern byte UPGINFO_getBlockNumber();

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern ushort UPGINFO_getUPGCheckSum();

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern ushort UPGINFO_calcUPGTotalCheckSum();

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void UPGINFO_getBlockInfo(byte index);

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern IntPtr UPGINFO_getVersion();

        /// <summary>
        /// Because the struct holds byte arrays it is not blittable. The marshaller copies it to
        /// native memory, lets the call fill it, then copies the result back into upgInfoStruct.
        /// </summary>
        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void UPGINFO_fillInBlockInfoStruct(ref UpgInfo upgInfoStruct);        

        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool UPGINFO_isCheckSumCorrect();

        /// <summary>
        /// The file name is sent as a null-terminated ANSI string, so characters outside the
        /// current code page may not survive the conversion.
        /// </summary>
        [DllImport("UPGDLL.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void UPGINFO_loadUPGFile([MarshalAs(UnmanagedType.LPStr)] string fileName);
    }
}
