/*
 * Defines packed write frames for device memory. Each frame begins with a 32-bit Adress and a
 * 16-bit NumWord, six bytes together, followed by the payload. With Pack = 1 the frames are 1014
 * bytes for the large table, 342 for the single table, 90 for parameters, 50 for user settings and
 * 30 for production settings.
 */
using System;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    //------------------запись данных в память-------------------
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct WriteTableJ1939
    {
        public UInt32 Adress;
        public UInt16 NumWord;
        /// <summary>
        /// The managed DataRow must hold exactly 1008 bytes when the frame is marshalled.
        /// WriteOneTableJ1939 has the same shape but uses 336 bytes.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1008)] public byte[] DataRow;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct WriteOneTableJ1939
    {
        public UInt32 Adress;
        public UInt16 NumWord; 
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 336)] public byte[] DataRow;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct WriteParamJ1939
    {
        public UInt32 Adress;
        public UInt16 NumWord;
        /// <summary>
        /// Embeds the 84-byte packed parameter block inline, including its fixed-size arrays.
        /// </summary>
        public ParametrJ1939 Param;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct WritePreferUserJ1939
    {
        public UInt32 Adress;
        public UInt16 NumWord;
        public UserSettingsJ1939 Settings;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct WritePreferJ1939
    {
        public UInt32 Adress;
        public UInt16 NumWord;
        public ProdSettingsJ1939 Settings;
    }

}
