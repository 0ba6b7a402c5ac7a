/*
 * Collects short value blocks from devices over J1939 without sending a request of its own. Start
 * only arms the receive command and the countdown, RxData gathers packets 0 to 2 of each block (21
 * payload bytes), and Tic reports whenever the countdown runs out. The run does not end by itself:
 * after each report, in single mode after the first complete block and otherwise when dTime
 * reaches zero, dTime is reloaded and ListValue is cleared. Collection therefore repeats until
 * Stop clears IsWork, and while IsWork is false both RxData and Tic do nothing.
 */
using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    /// <summary>
    /// Считывание калибровочных настроек работы прибора
    /// </summary>
    class GetValueJ1939 : IOperation
    {
        // Implementing the IOperation interface
        public string Name { get; set; }
        public bool IsWork { get; set; } = false;
        public int PercentOfCompletion { get; }

        public delegate void Prgr(int percent, string message);
        public event Prgr Progress;

        /// <summary>
        /// Receives the decoded values, or null when a countdown ends with no complete block.
        /// </summary>
        public delegate void FinishExecStateHandler(List<ValueJ1939_> pr);
        public event FinishExecStateHandler Completion;

        private class ValueIndividual
        {   // Структура содержит параметры запроса 
            public int NumberBlock;         // Значение номера запрашиваемого блока
            public int IndexMes;            // Счётчик полученных пакетов
            public byte[,] DataMes;         // Буфер приёма запрашиваемого блока
        }

        private List<ValueIndividual> ListValue;    // Начальный указатель буфера с запрашиваемыми параметрами

        private J1939Command dCmdJ1939 = new J1939Command();   // Структура сетевой команды
        private int dTimeout = 0;       // Время ожидания ответа сетевой команды в отсчётах таймера
        private int dTime = 0;          // Время выполнения запроса в отсчётах таймера

        private bool dOne = false;      // Однократное выполнение команды

        public GetValueJ1939()
        {
            // Same receive filter as the table read except that PS is 0xF5.
            dCmdJ1939.P = 0x03;
            dCmdJ1939.EDP = false;
            dCmdJ1939.DP = false;
            dCmdJ1939.PF = 0xE6;
            dCmdJ1939.PS = 0xF5;
            dCmdJ1939.ID_Mask = 0xFFFFFFFF;
            dCmdJ1939.Completion += new J1939Command.FinishExecStateHandler(RxData);

            Operation.OperationList.Add(this);
            Link.Tic += Tic;
            ListValue = new List<ValueIndividual>();
        }

        /// <summary>
        ///  Запуск чтения
        /// </summary>
        /// <param name="timeout"> Время ответа, в сотнях мкс </param>
        public bool Start(byte adr, byte adr_mask, int timeout, bool one)
        {
            // IsWork is not checked, so calling Start again restarts the run and drops any
            // collected packets.
            dOne = one;

            dCmdJ1939.SA = adr;
            dCmdJ1939.SAMask = adr_mask;

            ListValue.Clear();

            dCmdJ1939.NoReqest = true;

            // With a timeout of 0, dTime stays 0 and Tic never reports, so results can only come
            // from single-mode completions in RxData.
            dTimeout = timeout;
            dTime = timeout;

            IsWork = true;

            // Always returns true, since nothing is sent here.
            return true;
        }
        public bool Start(int timeout)
        {
            return Start(0xF0, 0x00, timeout, false);
        }
        public bool Start(byte adr, int timeout)
        {
            return Start(adr, 0xFF, timeout, true);
        }
        public bool Start(int timeout, bool one)
        {
            return Start(0xF0, 0x00, timeout, one);
        }

        /// <summary>
        /// dTime is left as it was, but Tic ignores it while IsWork is false and the next Start
        /// reloads it.
        /// </summary>
        public void Stop()
        {
            if (IsWork)
            {
                dCmdJ1939.NoReqest = false;
                if (dCmdJ1939.Timeout != 0)
                    dCmdJ1939.Timeout = 0;
                IsWork = false;
            }
            EventProgress(100, Name + " - Остановлена!");
        }

        private void RxData(CodeError error, byte[] b)
        {
            // Frames that arrive after Stop are dropped.
            if (!IsWork) return;
            if (error == CodeError.NoneError)
            {
                int id = BitConverter.ToInt32(b, 0);
                int index_p1 = id & 0xFF;

                if (ListValue.Count != 0)
                {
                    for (int i = 0; i < ListValue.Count; i++)
                    {
                        if (ListValue[i].NumberBlock == index_p1)
                        {
                            // Only the next packet in order is accepted and numbers stop at 2, so
                            // rows 1 and 2 of DataMes follow row 0.
                            if (b[9] == ListValue[i].IndexMes + 1 && b[9] < 3)
                            {
                                ListValue[i].IndexMes++;
                                for (int j = 0; j < 8; j++)
                                    ListValue[i].DataMes[(ListValue[i].IndexMes), j] = b[9 + j];
                            }

                            // In single mode the block is decoded as soon as its packet 2 arrives.
                            if (ListValue[i].IndexMes == 2 && dOne)
                            {
                                ValueJ1939 value = new ValueJ1939();
                                byte[] valJ1939 = new byte[Marshal.SizeOf(value)];
                                EnumDisplayDevices(null, 0, ref value, 0);

                                // Unpacks 7 payload bytes per packet and skips the packet-number
                                // column, so j = 8 reads packet 1, column 2. It reads as many
                                // bytes as the marshalled size of ValueJ1939, which has to be at
                                // most 21 to stay within the 3 rows of DataMes.
                                for (int j = 0; j < Marshal.SizeOf(value); j++)
                                {
                                    int num_byte = j / 7;
                                    valJ1939[j] = ListValue[i].DataMes[num_byte, (j % 7) + 1];
                                }
                                value = Link.ReadStruct<ValueJ1939>(valJ1939);

                                ValueJ1939_ val_par = new ValueJ1939_
                                {
                                    Value = value,
                                    BlockNumber = ListValue[i].NumberBlock,
                                };
                                List<ValueJ1939_> list_par = new List<ValueJ1939_>();
                                list_par.Add(val_par);

                                // Restarts the countdown and the collection instead of ending the
                                // run, so the next report starts empty.
                                dTime = dTimeout;
                                ListValue.Clear();

                                Completion?.Invoke(list_par);
                            }

                            break;
                        }
                        else if (i == (ListValue.Count - 1))
                        {
                            // An unknown block is started only by its packet 0.
                            if (b[9] == 0)
                            {
                                ValueIndividual ETI = new ValueIndividual();
                                ETI.NumberBlock = index_p1;
                                ETI.IndexMes = 0;
                                ETI.DataMes = new byte[3, 8];
                                for (int j = 0; j < 8; j++)
                                    ETI.DataMes[0, j] = b[9 + j];
                                ListValue.Add(ETI);
                            }
                            break;
                        }
                    }
                }
                else if (b[9] == 0)
                {
                    ValueIndividual ETI = new ValueIndividual();
                    ETI.NumberBlock = index_p1;
                    ETI.IndexMes = 0;
                    ETI.DataMes = new byte[3, 8];
                    for (int j = 0; j < 8; j++)
                        ETI.DataMes[0, j] = b[9 + j];
                    ListValue.Add(ETI);
                }
            }
        }

        private void Tic()
        {
            // Runs on every Link tick, but only while the run is active.
            if (!IsWork) return;
            if (dTime != 0)
            {
                dTime--;
                if (dTime == 0)
                {
                    if (ListValue.Count != 0)
                    {
                        List<ValueJ1939_> value = new List<ValueJ1939_>();
                        for (int i = 0; i < ListValue.Count; i++)
                        {
                            // Only blocks that received all three packets are decoded.
                            if (ListValue[i].IndexMes == 2)
                            {
                                ValueJ1939 val = new ValueJ1939();
                                byte[] valJ1939 = new byte[Marshal.SizeOf(val)];
                                EnumDisplayDevices(null, 0, ref val, 0);

                                for (int j = 0; j < Marshal.SizeOf(val); j++)
                                {
                                    int num_byte = j / 7;
                                    valJ1939[j] = ListValue[i].DataMes[num_byte, (j % 7) + 1];
                                }
                                val = Link.ReadStruct<ValueJ1939>(valJ1939);

                                ValueJ1939_ val_par = new ValueJ1939_
                                {
                                    Value = val,
                                    BlockNumber = ListValue[i].NumberBlock,
                                };

                                value.Add(val_par);
                            }
                        }
                        // Handlers get null, not an empty list, when no block completed.
                        if (value.Count != 0)
                        {
                            Completion?.Invoke(value);
                        }
                        else
                        {
                            Completion?.Invoke(null);
                        }
                    }
                    else
                    {
                        Completion?.Invoke(null);
                    }
                    // Reloaded in every case, so reports repeat every dTimeout ticks until Stop.
                    dTime = dTimeout;
                    ListValue.Clear();
                }
            }
        }
        /// <summary>
        /// In this class only Stop raises Progress.
        /// </summary>
        private void EventProgress(int percent, string message)
        {
            Progress?.Invoke(percent, message);
        }

        [DllImport("User32.dll", EntryPoint = "EnumDisplayDevices", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplayDevices(
            string lpDevice, uint iDevNum, ref ValueJ1939 lpDisplayDevice, uint dwFlags);
    }
}
