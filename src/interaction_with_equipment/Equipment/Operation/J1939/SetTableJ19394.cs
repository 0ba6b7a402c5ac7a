/*
 * Writes calibration tables to a block in the layout that GetTableJ1939 reads back: Pressure and
 * Load rows packed into 8-byte slots, 42 slots per 336-byte table, with unused slots left at 0xFF.
 * One overload writes a single table at offset index * 336, and the other writes three tables as
 * one 1008-byte image. Both serialize a write structure with Link.RawSerialize and send it
 * synchronously in numbered frames of up to 7 bytes, with PF 0xE9 and the block as PS; IsWork is
 * never set.
 */
using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    /// <summary>
    /// Установка данных функции преобразования семейства J1939
    /// </summary>
    class SetTableJ19394 : IOperation
    {
        // Implementing the IOperation interface
        public string Name { get; set; }
        public bool IsWork { get; set; } = false;
        public int PercentOfCompletion { get; }

        public SetTableJ19394()
        {
            Operation.OperationList.Add(this);
        }

        public bool Start(int BlockNumber, DataTable dt, int index)
        {
            // A null table returns false before anything is sent.
            if (dt == null)
                return false;

            // The 0xFF fill marks every unused row as the end of the table for the reader, which
            // stops at a row whose byte 3 is 0xFF.
            byte[] TabTemp = new byte[336];
            for (int i = 0; i < TabTemp.Length; i++)
                TabTemp[i] = 0xFF;

            WriteOneTableJ1939 Wr = new WriteOneTableJ1939();
            // index selects the table slot: index 2 gives 0x0800_7C00 + 672. NumWord 84 is the 336
            // bytes counted in 4-byte words.
            Wr.Adress = (uint)(0x0800_7C00 + (index * 336));
            Wr.NumWord = 84;
            // DataRow refers to TabTemp itself, so the rows copied below land in this buffer.
            Wr.DataRow = TabTemp;

            RowTableDPS rtd = new RowTableDPS();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Rows past the 42nd are dropped silently.
                if (i == 42) break;

                // Columns 1 and 2 are unboxed, so the cells must hold exactly UInt16 and Single,
                // as in tables cloned from the GetTableJ1939 schema; other types throw
                // InvalidCastException.
                rtd.Pressure = (ushort)dt.Rows[i][1];
                rtd.Load = (float)dt.Rows[i][2];
                Array.Copy(Link.RawSerialize(rtd), 0, Wr.DataRow, (i * 8), Marshal.SizeOf(rtd));
            }

            byte[] Item = new byte[Marshal.SizeOf(Wr)];
            Array.Copy(Link.RawSerialize(Wr), 0, Item, 0, Marshal.SizeOf(Wr));

            uint ID = J1939Protocol.GetID(0x01, false, false, 0xE9, (byte)BlockNumber, 0x00);
            byte[] TxData = new byte[8];
            uint counter = 0;
            // Same 7-byte chunking as the other writers, with the counter kept as uint.
            while (counter < (Marshal.SizeOf(Wr) / 7) + (Marshal.SizeOf(Wr) % 7 == 0 ? 0 : 1))
            {
                uint count_byte = (uint)(Marshal.SizeOf(Wr) - (counter * 7) < 7 ? Marshal.SizeOf(Wr) - ((int)counter) * 7 : 7);
                TxData[0] = (byte)counter;
                Array.Copy(Item, (counter * 7), TxData, 1, count_byte);
                if (!J1939Protocol.TxDataJ1939(ID, TxData, (int)count_byte + 1))
                    return false;
                counter++;
            }
            return true;           
        }

        public bool Start(int BlockNumber, DataTable[] dt)
        {
            if (dt == null)
                return false;
            // Fewer than three tables is refused, and any tables beyond the third are ignored.
            if (dt.Length < 3)
                return false;

            byte[] tableTemp = new byte[1008];
            for (int i = 0; i < tableTemp.Length; i++)
                tableTemp[i] = 0xFF;

            WriteTableJ1939 Wr = new WriteTableJ1939();
            Wr.Adress = 0x08007C00;
            // 252 words of 4 bytes cover all 1008 bytes, and the 0xFF fill again marks empty rows.
            Wr.NumWord = 252;
            Wr.DataRow = tableTemp;

            RowTableDPS rtd = new RowTableDPS();
            EnumDisplayDevices(null, 0, ref rtd, 0);
            for (int k = 0; k < 3; k++)
                for (int i = 0; i < dt[k].Rows.Count; i++)
                {
                    if (i == 42) break;
                    rtd.Pressure = (ushort)dt[k].Rows[i][1];
                    rtd.Load = (float)dt[k].Rows[i][2];
                    // Table k starts at k * 336 and row i at i * 8 within it, so k = 1 and i = 3
                    // writes at offset 360.
                    Array.Copy(Link.RawSerialize(rtd), 0, Wr.DataRow, (i * 8) + (k * 336), Marshal.SizeOf(rtd));
                }

            byte[] Item = new byte[Marshal.SizeOf(Wr)];
            Array.Copy(Link.RawSerialize(Wr), 0, Item, 0, Marshal.SizeOf(Wr));

            uint ID = J1939Protocol.GetID(0x01, false, false, 0xE9, (byte)BlockNumber, 0x00);
            byte[] TxData = new byte[8];
            int counter = 0;
            while (counter < Marshal.SizeOf(Wr) / 7 + (Marshal.SizeOf(Wr) % 7 == 0 ? 0 : 1))
            {
                int count_byte = Marshal.SizeOf(Wr) - (counter * 7) < 7 ? Marshal.SizeOf(Wr) - counter * 7 : 7;
                TxData[0] = (byte)counter;
                Array.Copy(Item, counter * 7, TxData, 1, count_byte);
                if (!J1939Protocol.TxDataJ1939(ID, TxData, count_byte + 0x01))
                    return false;
                counter++;
            }
            return true;
        }

        public void Stop()
        {
            if (IsWork)
            {
                IsWork = false;
            }
        }

        [DllImport("User32.dll", EntryPoint = "EnumDisplayDevices", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplayDevices(
            string lpDevice, uint iDevNum, ref RowTableDPS lpDisplayDevice, uint dwFlags);
    }
}
