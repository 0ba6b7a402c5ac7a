/*
 * Reads calibration tables from devices over J1939. Start sends one request through
 * J1939Protocol.TxDataHubJ1939 and arms a receive command, RxData collects numbered 8-byte packets
 * for each answering block, and Tic counts the timeout down on each Link tick. A block is complete
 * when packets 0 through 143 have arrived in order: 144 packets of 7 payload bytes give 1008
 * bytes, split into three 336-byte tables of up to 42 rows each. In single mode the first complete
 * block ends the read at once; otherwise every block completed before the timeout is reported
 * together. Start, Stop, RxData and Tic all share ListParam, dTime and IsWork.
 */
using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    /// <summary>
    /// Считывание таблицы семейства J1939
    /// </summary>
    class GetTableJ1939 : IOperation
    {
        // Implementing the IOperation interface
        public string Name { get; set; }
        /// <summary>
        /// Set only after the request has been sent. It is cleared by Stop, by a finished
        /// single-block read or by the timeout, and while it is true Start refuses a new run.
        /// </summary>
        public bool IsWork { get; set; } = false;
        public int PercentOfCompletion { get; }

        public delegate void Prgr(int percent, string message);
        public event Prgr Progress;

        /// <summary>
        /// Raised with true and the decoded blocks on success, or with false and null when the
        /// timeout passes with no complete block.
        /// </summary>
        public delegate void FinishExecStateHandler(bool b, List<TableJ1939_> pr);
        public event FinishExecStateHandler Completion;
        /// <summary>
        /// Receive state for one answering block. NumberBlock is the low byte of the frame
        /// identifier, IndexMes is the number of the last accepted packet, and DataMes holds 144
        /// packets of 8 bytes, with column 0 holding the packet number.
        /// </summary>
        private class DataTableIndividual
        {
            public int NumberBlock;
            public int IndexMes;
            public byte[,] DataMes;
        }

        /// <summary>
        /// Holds one entry for each block that has sent packet 0 since the last successful Start.
        /// </summary>
        private List<DataTableIndividual> ListParam;
        private J1939Command dCmdJ1939 = new J1939Command();
        /// <summary>
        /// dTimeout keeps the start value for the progress percentage. dTime counts down to zero in
        /// Tic, and a value of zero means no countdown is active.
        /// </summary>
        private int dTimeout = 0;
        private int dTime = 0;

        /// <summary>
        /// True when the read ends at the first complete block instead of waiting for the timeout.
        /// </summary>
        private bool dOne = false;

        /// <summary>
        /// Used only as a schema template: every decoded table is a Clone of it, so no rows are
        /// ever added to it directly.
        /// </summary>
        private DataTable dt;

        public GetTableJ1939()
        {
            // Receive filter of priority 3, PF 0xE6 and PS 0xF4 with every identifier bit
            // compared; matching frames arrive through RxData.
            dCmdJ1939.P = 0x03;
            dCmdJ1939.EDP = false;
            dCmdJ1939.DP = false;
            dCmdJ1939.PF = 0xE6;
            dCmdJ1939.PS = 0xF4;
            dCmdJ1939.ID_Mask = 0xFFFFFFFF;
            dCmdJ1939.Completion += new J1939Command.FinishExecStateHandler(RxData);

            dt = new DataTable();
            // Id is an auto-increment primary key starting at 1, so rows are added with null in
            // this column and are numbered 1, 2, 3 and so on.
            DataColumn dc1 = new DataColumn("Id", System.Type.GetType("System.Int32"))
            {
                AutoIncrement = true,
                AutoIncrementSeed = 1,
                AutoIncrementStep = 1,
            };
            DataColumn dc2 = new DataColumn("Pressure", System.Type.GetType("System.UInt16"));
            DataColumn dc3 = new DataColumn("Load", System.Type.GetType("System.Single"));
            dt.Columns.Add(dc1);
            dt.Columns.Add(dc2);
            dt.Columns.Add(dc3);
            dt.PrimaryKey = new DataColumn[] { dt.Columns["Id"] };

            Operation.OperationList.Add(this);
            Link.Tic += Tic;
            ListParam = new List<DataTableIndividual>();
        }

        /// <summary>
        ///  Запуск чтения
        /// </summary>
        /// <param name="timeout"> Время ответа, в сотнях мкс </param>
        public bool Start(byte adr, byte adr_mask, int timeout, bool one)
        {
            // Returns false without sending anything while a read is running. adr and adr_mask
            // become the SA and SAMask of the receive command.
            if (IsWork) return false;

            dOne = one;
            // буфер отправки в шину
            byte[] Temp = new byte[6];
            // Builds the 6-byte request payload: the 4 bytes of 0x08007C00 in machine byte order,
            // then the 2 bytes of 0xFC. 0xFC is 252, the same NumWord that SetTableJ19394 writes
            // for the full 1008-byte table.
            BitConverter.GetBytes(0x08007C00).CopyTo(Temp, 0);
            BitConverter.GetBytes((ushort)0xFC).CopyTo(Temp, 4);

            dCmdJ1939.SA = adr;
            dCmdJ1939.SAMask = adr_mask;

            // Lays out the 21-byte hub frame: PrefixTx in bytes 0-3, the envelope value in 4-7,
            // bytes 8-9 left at zero, then 4, 0 and the payload length 6 in bytes 10-12, the
            // payload in bytes 13-18, and bytes 19-20 at zero.
            byte[] TxData = new byte[21];
            Array.Copy(BitConverter.GetBytes(J1939Protocol.PrefixTx), TxData, 4);
            Array.Copy(BitConverter.GetBytes(0x04E7F000), 0, TxData, 4, 4);       // конверт
            TxData[10] = 4;
            TxData[11] = 0;
            TxData[12] = 6;     // кол-во данных в одном пакете J1939
            Temp.CopyTo(TxData, 13);

            if (J1939Protocol.TxDataHubJ1939(TxData, 21))
            {
                // Old partial blocks are dropped only after a successful send, so a failed Start
                // leaves the previous state untouched.
                ListParam.Clear();

                // NoReqest is cleared again by Stop, by the single-block finish and by the
                // timeout.
                dCmdJ1939.NoReqest = true;
                // With a timeout of 0, dTime stays 0 and Tic never counts down, so only a
                // single-mode read that completes a block can end the run.
                dTimeout = timeout;
                dTime = timeout;

                IsWork = true;

                EventProgress(1, Name + " - Выполняю...");
                return true;
            }
            else
            {
                EventProgress(0, Name + " - Ошибка!");
                return false;
            }
        }
        /// <summary>
        /// Uses address 0xF0 with mask 0x00 and collects until the timeout.
        /// </summary>
        public bool Start(int timeout)
        {
            return Start(0xF0, 0x00, timeout, false);
        }
        /// <summary>
        /// Uses an exact address with mask 0xFF and single mode, so the run ends at the first
        /// complete block.
        /// </summary>
        public bool Start(byte adr, int timeout)
        {
            return Start(adr, 0xFF, timeout, true);
        }
        public bool Start(int timeout, bool one)
        {
            return Start(0xF0, 0x00, timeout, one);
        }

        public void Stop()
        {
            if (IsWork)
            {
                dCmdJ1939.NoReqest = false;
                if (dCmdJ1939.Timeout != 0)
                    dCmdJ1939.Timeout = 0;
                dTime = 0;
                IsWork = false;
            }
            // Progress 100 is reported even when nothing was running.
            EventProgress(100, Name + " - Остановлена!");
        }

        private void RxData(CodeError error, byte[] b)
        {
            if (error == CodeError.NoneError)
            {
                // Bytes 0-3 hold the frame identifier, and its low byte tells the blocks apart.
                // Byte 9 is the packet number and bytes 10-16 are its payload.
                int id = BitConverter.ToInt32(b, 0);
                int index_p1 = id & 0xFF;

                if (ListParam.Count != 0)
                {
                    for (int i = 0; i < ListParam.Count; i++)
                    {
                        if (ListParam[i].NumberBlock == index_p1)
                        {
                            // Only the next packet in sequence is stored, and repeats and gaps are
                            // ignored, so a lost packet leaves the block incomplete until the
                            // timeout. Packet numbers stop at 143, which fills rows 1 to 143 of
                            // DataMes.
                            if (b[9] == ListParam[i].IndexMes + 1 && b[9] < 144)
                            {
                                ListParam[i].IndexMes++;
                                for (int j = 0; j < 8; j++)
                                    ListParam[i].DataMes[(ListParam[i].IndexMes), j] = b[9 + j];
                            }

                            // Single mode finishes here on the first block that reaches packet
                            // 143. Without single mode, complete blocks wait for Tic.
                            if (ListParam[i].IndexMes == 143 && dOne)
                            {
                                List<TableJ1939_> param = new List<TableJ1939_>();
                                TableJ1939_ p = new TableJ1939_
                                {
                                    DataTablCAN = new DataTable[3],
                                    BlockNumber = ListParam[i].NumberBlock,
                                };

                                int n = 1008;
                                byte[] DataTemp = new byte[n];
                                // Unpacks 7 payload bytes per packet and skips column 0. For
                                // example, j = 10 reads packet 1, column 4.
                                for (int j = 0; j < n; j++)
                                {
                                    int num_byte = j / 7;
                                    DataTemp[j] = ListParam[i].DataMes[num_byte, (j % 7) + 1];
                                }

                                RowTableDPS rtd = new RowTableDPS();
                                byte[] Buf = new byte[Marshal.SizeOf(rtd)];

                                // Decodes three tables of 336 bytes at offsets 0, 336 and 672 of
                                // DataTemp, each holding up to 42 rows of 8 bytes.
                                for (int j = 0; j < 3; j++)
                                {
                                    DataTable temp = dt.Clone();

                                    // Цикл запонения таблиц калибровки
                                    for (int k = 0; k < 42; k++)
                                    {
                                        // A row whose byte 3 is 0xFF ends the table, which matches
                                        // the 0xFF fill that SetTableJ19394 leaves after the last
                                        // row. For example, j = 1 and k = 2 checks DataTemp[339].
                                        if ((DataTemp[(j * 336) + ((k * 8) + 3)] == 0xFF) || k == 42)
                                            break;
                                        Array.Copy(DataTemp, (j * 336) + (k * 8), Buf, 0, 8);
                                        rtd = Link.ReadStruct<RowTableDPS>(Buf);

                                        // Passing null lets the Id column number the row.
                                        temp.Rows.Add(null, rtd.Pressure, rtd.Load);
                                    }
                                    p.DataTablCAN[j] = temp;
                                }
                                param.Add(p);

                                // Same teardown as the timeout path; setting dTime to 0 keeps Tic
                                // from reporting this run a second time.
                                dCmdJ1939.NoReqest = false;
                                dCmdJ1939.Timeout = 0;
                                dTime = 0;
                                IsWork = false;
                                Completion?.Invoke(true, param);
                                EventProgress(100, Name + " - Успешно выполнено!");
                            }

                            // Exits once the matching block is found, so each packet updates at
                            // most one entry.
                            break;
                        }
                        else if (i == (ListParam.Count - 1))
                        {
                            // No block matched and this is the last entry. A new block is started
                            // only by its packet 0, so later packets of unknown blocks are
                            // dropped.
                            if (b[9] == 0)
                            {
                                DataTableIndividual ETI = new DataTableIndividual();
                                ETI.NumberBlock = index_p1;
                                ETI.IndexMes = 0;
                                ETI.DataMes = new byte[144, 8];
                                for (int j = 0; j < 8; j++)
                                    ETI.DataMes[0, j] = b[9 + j];
                                ListParam.Add(ETI);
                            }
                            break;
                        }
                    }
                }
                else if (b[9] == 0)
                {
                    // The first block of a run is also started only by packet 0.
                    DataTableIndividual ETI = new DataTableIndividual();
                    ETI.NumberBlock = index_p1;
                    ETI.IndexMes = 0;
                    ETI.DataMes = new byte[144, 8];
                    for (int j = 0; j < 8; j++)
                        ETI.DataMes[0, j] = b[9 + j];
                    ListParam.Add(ETI);
                }
            }
        }

        private void Tic()
        {
            // Runs on every Link tick but does nothing unless a countdown is active.
            if (dTime != 0)
            {
                dTime--;

                // Computes the percent done. With dTimeout = 500 and dTime = 250, 250 / 5 = 50, so
                // 100 - 50 gives 50.
                EventProgress((int)(100 - (dTime / (dTimeout / 100f))), Name + " - Выполняю...");

                // When the timeout is reached the run is stopped before reporting, so handlers
                // already see IsWork as false.
                if (dTime == 0)
                {
                    dCmdJ1939.NoReqest = false;
                    dCmdJ1939.Timeout = 0;
                    dTime = 0;
                    IsWork = false;

                    if (ListParam.Count != 0)
                    {
                        List<TableJ1939_> param = new List<TableJ1939_>();
                        for (int i = 0; i < ListParam.Count; i++)
                        {
                            // Only blocks with all 144 packets are reported; partial blocks are
                            // discarded.
                            if (ListParam[i].IndexMes == 143)
                            {
                                TableJ1939_ p = new TableJ1939_
                                {
                                    DataTablCAN = new DataTable[3],
                                    BlockNumber = ListParam[i].NumberBlock,
                                };

                                int n = 1008;
                                byte[] DataTemp = new byte[n];
                                for (int j = 0; j < n; j++)
                                {
                                    int num_byte = j / 7;
                                    DataTemp[j] = ListParam[i].DataMes[num_byte, (j % 7) + 1];
                                }

                                RowTableDPS rtd = new RowTableDPS();
                                byte[] Buf = new byte[Marshal.SizeOf(rtd)];

                                for (int j = 0; j < 3; j++)
                                {
                                    DataTable temp = dt.Clone();

                                    // Цикл запонения таблиц калибровки
                                    for (int k = 0; k < 42; k++)
                                    {
                                        if ((DataTemp[(j * 336) + ((k * 8) + 3)] == 0xFF) || k == 42)
                                            break;
                                        Array.Copy(DataTemp, (j * 336) + (k * 8), Buf, 0, 8);
                                        rtd = Link.ReadStruct<RowTableDPS>(Buf);

                                        temp.Rows.Add(null, rtd.Pressure, rtd.Load);
                                    }
                                    p.DataTablCAN[j] = temp;
                                }
                                param.Add(p);
                            }
                        }
                        // Completion gets false and null both when blocks answered but none
                        // finished and when no block answered at all.
                        if (param.Count != 0)
                        {
                            Completion?.Invoke(true, param);
                            EventProgress(100, Name + " - Успешно выполнено!");
                        }
                        else
                        {
                            Completion?.Invoke(false, null);
                            EventProgress(100, Name + " - Ошибка!");
                        }
                    }
                    else
                    {
                        Completion?.Invoke(false, null);
                        EventProgress(100, Name + " - Ошибка!");
                    }
                }
            }
        }
        private void EventProgress(int percent, string message)
        {
            Progress?.Invoke(percent, message);
        }

        [DllImport("User32.dll", EntryPoint = "EnumDisplayDevices", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplayDevices(
            string lpDevice, uint iDevNum, ref RowTableDPS lpDisplayDevice, uint dwFlags);
    }
}
