/*
 * Requests the production settings block from J1939 devices and reassembles each reply from four
 * frames. Start sends a 21-byte request and, on success, sets IsWork and a countdown. RxData is
 * fed by the J1939Command's Completion. It files frames into per-block buffers keyed by the low
 * byte of their first four bytes, ordered by the sequence byte at offset 9. RxData and Tic both
 * return at once while IsWork is false. With the one-device flag the first complete block ends the
 * run; otherwise Tic, driven by Link.Tic, ends it at zero and hands all complete blocks, or null,
 * to Completion.
 */
using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    class GetProductionSettingsJ1939 : IOperation
    {
        /// <summary>
        /// Blocks assembled in the current run. Start clears the list only after a successful send.
        /// </summary>
        private List<PreferIndividual> ListParam;

        /// <summary>
        /// Completion receives the decoded blocks, or null when the countdown ended with no
        /// complete block.
        /// </summary>
        public delegate void FinishExecStateHandler(List<ProdSettingsJ1939_> pr);
        /// <summary>
        /// Событие отвечает за завершение процесса получения Производственных настроек
        /// </summary>
        public event FinishExecStateHandler Completion;

        public delegate void Prgr(int percent, string message);
        /// <summary>
        /// Событие отвечает за прогресс выполнения процесса получения Производственных настроек
        /// </summary>
        public event Prgr Progress;

        [DllImport("User32.dll")]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref ProdSettingsJ1939 lpDisplayDevice, uint dwFlags);

        public string Name { set; get; }

        public bool IsWork { set; get; }

        public int PercentOfCompletion { get; }

        /// <summary>
        /// Receive-side command. The constructor fixes its priority, PF, PS and mask, and Start
        /// sets the source address and mask. Its Completion delivers each frame to RxData.
        /// </summary>
        private J1939Command dCmdJ1939 = new J1939Command();

        /// <summary>
        /// Unsigned countdown length, kept for the progress percentage. A timeout of 0 leaves dTime
        /// at 0, so the run can only end early through dOne or through Stop.
        /// </summary>
        private uint dTimeout = 0;
        private uint dTime = 0;

        /// <summary>
        /// When true, the first complete block ends the run instead of the countdown.
        /// </summary>
        private bool dOne = false;

        /// <summary>
        /// Each instance registers itself in Operation.OperationList and on Link.Tic here. Nothing
        /// in this class removes either registration.
        /// </summary>
        public GetProductionSettingsJ1939()
        {
            dCmdJ1939.P = 3;
            dCmdJ1939.EDP = false;
            dCmdJ1939.DP = false;
            dCmdJ1939.PF = 0xE6;
            dCmdJ1939.PS = 0xF4;
            dCmdJ1939.ID_Mask = 0xFFFFFFFF;
            dCmdJ1939.Completion += RxData;

            Operation.OperationList.Add(this);

            Link.Tic += Tic;
            ListParam = new List<PreferIndividual>();
        }

        /// <summary>
        /// There is no IsWork check. A call during a run sends the request again and, if the send
        /// succeeds, clears the collected blocks and restarts the countdown. On a failed send the
        /// earlier state, including IsWork, is left as it was and a 0% error progress is raised.
        /// </summary>
        public bool Start(byte adr, byte adr_mask, uint timeout, bool one)
        {
            dOne = one;

            // Six-byte command: a 32-bit code followed by the 16-bit value 0x06, both in host byte
            // order from BitConverter.
            byte[] Command = new byte[6];

            Array.Copy(BitConverter.GetBytes((uint)0x08007400), Command, 4);
            Array.Copy(BitConverter.GetBytes((ushort)0x06), 0, Command, 4, 2);

            dCmdJ1939.SA = adr;
            dCmdJ1939.SAMask = adr_mask;

            // Same 21-byte frame layout: prefix at 0-3, identifier value at 4-7, zeros at 8-9,
            // fixed bytes at 10-12, command at 13-18.
            byte[] Data = new byte[21];

            Array.Copy(BitConverter.GetBytes(J1939Protocol.PrefixTx), Data, 4);
            Array.Copy(BitConverter.GetBytes(0x04E7F000), 0, Data, 4, 4);
            Data[10] = 0x04;
            Data[11] = 0x00;
            Data[12] = 0x06;

            Array.Copy(Command, 0, Data, 13, 6);

            if (J1939Protocol.TxDataHubJ1939(Data, 21))
            {
                ListParam.Clear();

                dCmdJ1939.NoReqest = true;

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
        /// Address 0xF0, mask 0, one=false: the run waits for the countdown and then reports every
        /// complete block.
        /// </summary>
        public bool Start(uint timeout)
        {
            return Start(0xF0, 0, timeout, false);
        }

        /// <summary>
        /// Given address with mask 0xFF and one=true: the first complete block ends the run.
        /// </summary>
        public bool Start(byte adr, uint timeout)
        {
            return Start(adr, 0xFF, timeout, true);
        }

        public bool Start(uint timeout, bool one)
        {
            return Start(0xF0, 0, timeout, one);
        }

        /// <summary>
        /// Clears IsWork and the receive command state unconditionally but leaves dTime. Tic
        /// returns early while IsWork is false, so the countdown freezes until the next Start
        /// overwrites it. Completion is not raised.
        /// </summary>
        public void Stop()
        {
            dCmdJ1939.NoReqest = false;
            dCmdJ1939.Timeout = 0;

            IsWork = false;

            EventProgress(100, Name + " - Остановлена!");
        }

        /// <summary>
        /// Handles each frame from dCmdJ1939; frames arriving outside a run are ignored. The low
        /// byte of the first four bytes keys the block, and b[9..16] is stored as a row whose
        /// column 0 is the sequence index and columns 1-7 are payload.
        /// </summary>
        private void RxData(CodeError error, byte[] b)
        {
            if (!IsWork) return;

            if (error == CodeError.NoneError)
            {
                int id = BitConverter.ToInt32(b, 0);
                int nb = id & 0xFF;

                if (ListParam.Count != 0)
                {
                    for (int i = 0; i < ListParam.Count; i++)
                    {
                        if (ListParam[i].NumberBlock == nb)
                        {
                            // Accepts only the next index, up to 3, so a block fills rows 0-3 in
                            // order. Example: with IndexMes 1, b[9]=2 is stored, while a repeat of
                            // 1 or a jump to 3 is dropped.
                            if ((b[9] == ListParam[i].IndexMes + 1) && (b[9] < 4))
                            {
                                ListParam[i].IndexMes++;

                                for (int j = 0; j < 8; j++)
                                {
                                    ListParam[i].DataMes[ListParam[i].IndexMes, j] = b[9 + j];
                                }
                            }

                            // Row 3 filled means all four frames arrived. With dOne the block is
                            // decoded and the run ends here.
                            if ((ListParam[i].IndexMes == 3) && dOne)
                            {
                                ProdSettingsJ1939 pCAN = new ProdSettingsJ1939();

                                byte[] byData = new byte[Marshal.SizeOf(pCAN)];

                                EnumDisplayDevices(null, 0, ref pCAN, 0);

                                // Byte z comes from row z/7, column z%7+1, so z=9 reads row 1,
                                // column 3. Four rows give 28 payload bytes, so ProdSettingsJ1939
                                // must marshal to at most 28 bytes.
                                for (int z = 0; z < Marshal.SizeOf(pCAN); z++)
                                {
                                    int n1 = (z / 7);

                                    byData[z] = ListParam[i].DataMes[n1, (z % 7) + 1];
                                }

                                pCAN = Link.ReadStruct<ProdSettingsJ1939>(byData);

                                ProdSettingsJ1939_ pCAN_ = new ProdSettingsJ1939_();
                                pCAN_.pCAN = pCAN;
                                pCAN_.BlockNumber = ListParam[i].NumberBlock;

                                List<ProdSettingsJ1939_> list = new List<ProdSettingsJ1939_>();
                                list.Add(pCAN_);

                                // Clearing IsWork before Completion also makes RxData and Tic
                                // ignore any further frames and ticks of this run.
                                dCmdJ1939.NoReqest = false;
                                dCmdJ1939.Timeout = 0;
                                dTime = 0;
                                IsWork = false;

                                if (Completion != null)
                                {
                                    Completion(list);
                                }
                                
                                EventProgress(100, Name + " - Успешно выполнено!");
                            }

                            // The matching block was handled, so the search stops whether or not
                            // the frame was stored.
                            break;
                        }

                        // Only after the last entry fails to match does a frame with index 0 open
                        // a new block. Other indices for unknown blocks are dropped, and the break
                        // keeps the loop off the new entry.
                        if ((i == ListParam.Count - 1) && (b[9] == 0))
                        {
                            PreferIndividual PI = new PreferIndividual();

                            PI.NumberBlock = nb;
                            PI.IndexMes = 0;
                            PI.DataMes = new byte[4, 8];

                            for (int j = 0; j < 8; j++)
                            {
                                PI.DataMes[0, j] = b[9 + j];
                            }

                            ListParam.Add(PI);

                            break;
                        }
                    }
                }
                else
                {
                    // With no blocks yet, only a first frame (index 0) can start one.
                    if ((b[9] == 0))
                    {
                        PreferIndividual PI = new PreferIndividual();

                        PI.NumberBlock = nb;
                        PI.IndexMes = 0;
                        PI.DataMes = new byte[4, 8];

                        for (int j = 0; j < 8; j++)
                        {
                            PI.DataMes[0, j] = b[9 + j];
                        }

                        ListParam.Add(PI);

                    }
                }
            }
        }

        /// <summary>
        /// Counts down once per Link.Tic during a run. Example: dTimeout 50 and dTime 40 after the
        /// decrement give 40 / 0.5 = 80, so progress is 20%.
        /// </summary>
        private void Tic()
        {
            if (!IsWork) return;

            if (dTime != 0)
            {
                dTime--;
                EventProgress((int)(100.0 - dTime / ((float)dTimeout / 100.0)), Name + " - Выполняю...");

                // Countdown reached zero. The run is closed first, then only blocks whose row 3
                // was filled are decoded.
                if (dTime == 0)
                {
                    dCmdJ1939.NoReqest = false;
                    dCmdJ1939.Timeout = 0;
                    dTime = 0;
                    IsWork = false;

                    if (ListParam.Count != 0)
                    {
                        List<ProdSettingsJ1939_> pr = new List<ProdSettingsJ1939_>();

                        for (int i = 0; i < ListParam.Count; i++)
                        {
                            if (ListParam[i].IndexMes == 3)
                            {
                                ProdSettingsJ1939 pCAN = new ProdSettingsJ1939();

                                byte[] byData = new byte[Marshal.SizeOf(pCAN)];

                                EnumDisplayDevices(null, 0, ref pCAN, 0);

                                for (int z = 0; z < Marshal.SizeOf(pCAN); z++)
                                {
                                    int n1 = (z / 7);

                                    byData[z] = ListParam[i].DataMes[n1, (z % 7) + 1];
                                }

                                pCAN = Link.ReadStruct<ProdSettingsJ1939>(byData);


                                ProdSettingsJ1939_ pCAN_ = new ProdSettingsJ1939_();
                                pCAN_.pCAN = pCAN;
                                pCAN_.BlockNumber = ListParam[i].NumberBlock;
                                pr.Add(pCAN_);
                            }
                        }

                        // Completion gets the list of complete blocks. An empty result is reported
                        // as null together with an error progress.
                        if (pr.Count != 0)
                        {
                            if (Completion != null)
                            {
                                Completion(pr);
                            }
                        }
                        else
                        {
                            if (Completion != null)
                            {
                                Completion(null);
                            }
                            EventProgress(100, Name + " - Ошибка!");
                        }
                    }

                    else
                    {
                        if (Completion != null)
                        {
                            Completion(null);
                        }
                        EventProgress(100, Name + " - Ошибка!");
                    }

                }
            }
        }


        #region Вспомогательные методы

        private void EventProgress(int percent, string message)
        {
            if (Progress != null)
            {
                Progress(percent, message);
            }
        }

        /// <summary>
        /// Reassembly buffer for one block: the key byte, the last row filled (0-3), and 4 rows of
        /// 8 received bytes.
        /// </summary>
        private class PreferIndividual
        {
            public int NumberBlock;
            public int IndexMes;
            public byte[,] DataMes;
        }

        #endregion
    }
}
