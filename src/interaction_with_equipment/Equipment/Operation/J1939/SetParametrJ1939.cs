/*
 * Writes a ParametrJ1939 to one block. Start wraps it in a WriteParamJ1939 with a fixed address
 * and its size in 4-byte words, serializes that with Link.RawSerialize, and sends it as a run of
 * frames with PF 0xE9 and the block as PS. Each frame carries a one-byte sequence number followed
 * by up to 7 data bytes. The send is synchronous, stops at the first failed frame, and never sets
 * IsWork.
 */
using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Runtime.InteropServices;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    /// <summary>
    /// Установка параметров датчика
    /// </summary>
    class SetParametrJ1939 : IOperation
    {
        public string Name { get; set; }
        public bool IsWork { get; set; } = false;
        public int PercentOfCompletion { get; }

        public int BlockNumber { get; set; }    //блок с которым работаем
        /// <summary>
        /// Replaced by the overload of Start that takes a block and parameters.
        /// </summary>
        public ParametrJ1939 Param = new ParametrJ1939();

        public SetParametrJ1939()
        {
            Operation.OperationList.Add(this);
        }

        public bool Start(int block, ParametrJ1939 p)
        {
            BlockNumber = block;
            Param = p;
            return Start();
        }

        public bool Start()
        {
            WriteParamJ1939 Wr = new WriteParamJ1939();
            Wr.Adress = 0x08007900;
            // Computed before Param is assigned; this is harmless because Marshal.SizeOf depends
            // only on the type.
            Wr.NumWord = (ushort)(Marshal.SizeOf(Wr.Param) / 4);
            Wr.Param = Param;

            byte[] tempStruct = new byte[Marshal.SizeOf(Wr)];
            Array.Copy(Link.RawSerialize(Wr), 0, tempStruct, 0, Marshal.SizeOf(Wr));

            uint ID = J1939Protocol.GetID(0x01, false, false, 0xE9, (byte)BlockNumber, 0x00);
            byte[] TxData = new byte[8];
            int counter = 0;
            // The frame count is the size divided by 7, rounded up. A 20-byte structure gives 2 +
            // 1 = 3 frames, the last carrying 6 data bytes with a length of 7.
            while (counter < Marshal.SizeOf(Wr) / 7 + (Marshal.SizeOf(Wr) % 7 == 0 ? 0 : 1))
            {
                int count_byte = Marshal.SizeOf(Wr) - (counter * 7) < 7 ? Marshal.SizeOf(Wr) - counter * 7 : 7;
                TxData[0] = (byte)counter;
                Array.Copy(tempStruct, counter * 7, TxData, 1, count_byte);
                // A false from any frame aborts the rest, so the device may have received only the
                // first frames.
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
    }
}
