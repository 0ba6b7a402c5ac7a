/*
 * Describes the byte layouts of data blocks read from the device: measured values, production
 * settings, user settings, chassis parameters and pressure-to-load table rows. Sequential layout
 * with Pack = 1 puts fields back to back with no padding. Each struct's marshalled size is
 * therefore the plain sum of its fields, so it can be copied to or from a raw device buffer. Each
 * underscore-suffixed type pairs such a payload with a BlockNumber and carries no packing
 * attribute.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using interaction_with_equipment.Equipment.Protocol;

namespace interaction_with_equipment.Equipment.Operation.J1939
{   
    /// <summary>
    /// Eight 16-bit fields, so the packed block is 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ValueJ1939
    { 
        public UInt16 SensorVoltage;
        public UInt16 SensorPressure;
        public Int16 Load1;
        public Int16 Temp1;
        public Int16 Load2;
        public Int16 Temp2;
        public Int16 Load3;
        public Int16 Temp3;
    }
    public struct ValueJ1939_
    {
        public ValueJ1939 Value;
        public int BlockNumber;
    }

    /// <summary>
    /// Packed size is 4 + 4×1 + 4 + 4 + 4 + 4 = 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ProdSettingsJ1939 
    {
        public UInt32 ProdPassword;
        public byte ConfigVer;
        public byte FirmwareVer;
        public byte ProtocolVer;
        public byte HardwareVer;
        public UInt32 TypeDevice;
        public UInt32 SerialNumber;
        /// <summary>
        /// ByValArray with SizeConst = 4 embeds four bytes inline. The managed array must be
        /// exactly that long when the struct is marshalled, and a default struct leaves it null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Date1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Date2;
    }
    public struct ProdSettingsJ1939_
    {
        public ProdSettingsJ1939 pCAN;
        public int BlockNumber;
    }
    /// <summary>
    /// Packed size: six UInt32 (24) + four UInt16 (8) + two 4-byte arrays (8) + one int (4) = 44
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UserSettingsJ1939
    {
        public UInt32 UserPassword;
        public UInt32 Config;
        public UInt32 ID1;
        public UInt32 ID2;
        public UInt32 ID3;
        public UInt32 PeriodTx;
        public UInt16 FilterSize;
        public UInt16 DetectorSize;
        public UInt16 PorogMax;
        public UInt16 PorogMin;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Date1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Date2;
        public int OffsetADC;
    }
    public struct UserSettingsJ1939_
    {
        public UserSettingsJ1939 pCAN;
        public int BlockNumber;
    }

    /// <summary>
    /// Packed size works out to 84 bytes: 16 from the four 4-byte fields, 34 from seventeen 16-bit
    /// fields, 8 single bytes, then 18 + 8 for the VIN and plate arrays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ParametrJ1939
    {
        public UInt32 ChassisId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] ConfigDate;
        public UInt32 Algoritm;
        public UInt32 UserFlags;
        public UInt16 UserId;
        public UInt16 ChassisWeight;
        public Int16 PlatformPosition;
        public UInt16 PlatformLength;
        public Int16 CouplingPosition1;
        public Int16 CouplingPosition2;
        public Int16 Axle1Position;
        public UInt16 Axle1LoadEmpty;
        public UInt16 Axle1LoadMax;
        public Int16 Axle2Position;
        public UInt16 Axle2LoadEmpty;
        public UInt16 Axle2LoadMax;
        public Int16 Axle3Position;
        public UInt16 Axle3LoadEmpty;
        public UInt16 Axle3LoadMax;
        public UInt16 SensorValueMin;
        public UInt16 SensorValueMax;
        public byte SensorLocationFlags;
        public byte SensorType;
        public byte AxlesTotal;
        public byte AxlesFrontTotal;
        public byte AxlesBackTotal;
        public byte AxlesSuspensionType;
        public byte AxlesLiftType;
        public byte CsassisType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public byte[] ChassisVin;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] ChassisRegPlate;
    }
    public struct ParametrJ1939_
    {
        public ParametrJ1939 pCAN;
        public int BlockNumber;
    }

    /// <summary>
    /// Each table row is 8 bytes: a 32-bit pressure followed by a 4-byte float load.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RowTableDPS
    {
        public UInt32 Pressure;
        public float Load;
    }

    /// <summary>
    /// Holds DataTable references, which cannot be laid out as raw bytes, so unlike the packed
    /// structs this is not a marshallable block.
    /// </summary>
    public struct TableJ1939_ 
    {
        public DataTable[] DataTablCAN;
        public int BlockNumber;
    }

}
