/*
 * Requests a parameter block from J1939 devices and reassembles each multi-frame reply. Start
 * sends one 21-byte request through J1939Protocol.TxDataHubJ1939 and arms a countdown. RxData
 * receives frames through the subscribed J1939Command. It groups them into per-block buffers keyed
 * by the low byte of their first four bytes, and orders them by the sequence byte at offset 9.
 * With the one-device flag, the first block to fill all 12 rows ends the run at once. Otherwise
 * Tic, driven by Link.Tic, decrements the countdown and at zero decodes every full block into a
 * ParametrJ1939 and raises Completion.
 */
using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    class GetParametrJ1939 : IOperation
    {
        /// <summary>
        /// Blocks being assembled during the current run. The list is cleared only when a new
        /// request has been sent successfully.
        /// </summary>
        private List<ParamIndividual> ListParam;

        /// <summary>
        /// Completion reports true with the decoded blocks. It reports false with a null list when
        /// the countdown ends without any complete block.
        /// </summary>
        public delegate void FinishExecStateHandler(bool b, List<ParametrJ1939_> pr);
        /// <summary>
        /// Событие отвечает за завершение процесса получения Параметров
        /// </summary>
        public event FinishExecStateHandler Completion;

        public delegate void Prgr(int percent, string message);
        /// <summary>
        /// Событие отвечает за прогресс выполнения процесса получения Параметров
        /// </summary>
        public event Prgr Progress;

        [DllImport("User32.dll")]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref ParametrJ1939 lpDisplayDevice, uint dwFlags);

        public string Name { set; get; }

        public bool IsWork { set; get; }

        public int PercentOfCompletion { get; }

        /// <summary>
        /// Receive-side command. The constructor sets its priority, PF, PS and mask fields, and
        /// Start sets the source address and its mask. Its Completion delivers each incoming frame,
        /// with an error code, to RxData.
        /// </summary>
        private J1939Command dCmdJ1939 = new J1939Command();

        /// <summary>
        /// Length of the run in Tic calls, kept so Tic can turn the remaining count into a
        /// percentage.
        /// </summary>
        private int dTimeout = 0;
        /// <summary>
        /// Remaining Tic calls. Zero means no countdown is running, so Tic does nothing.
        /// </summary>
        private int dTime = 0;

        /// <summary>
        /// When true, the run ends as soon as one block is complete instead of waiting for the
        /// countdown.
        /// </summary>
        private bool dOne = false;

        /// <summary>
        /// Each instance adds itself to Operation.OperationList and subscribes to Link.Tic here.
        /// Nothing in this class removes either registration.
        /// </summary>
        public GetParametrJ1939()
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
            ListParam = new List<ParamIndividual>();
        }

        /// <summary>
        /// Sends the request and, only if the send succeeds, arms the run: it clears old blocks,
        /// sets NoReqest, loads the countdown and reports 1%. It returns false without sending
        /// while a run is in progress. It returns false with a 0% error progress when
        /// TxDataHubJ1939 fails; IsWork then stays false and the previous blocks are kept.
        /// </summary>
        public bool Start(byte adr, byte adr_mask, int timeout, bool one)
        {

            if (IsWork)
            {                
                return false;
            }

            dOne = one;

            // Six-byte command: a 32-bit code followed by a 16-bit value, both in host byte order
            // from BitConverter.
            byte[] Command = new byte[6];

            Array.Copy(BitConverter.GetBytes((uint)0x08007900), Command, 4);
            Array.Copy(BitConverter.GetBytes((ushort)0x15), 0, Command, 4, 2);

            // Address and mask are set before the send, so they are already in place when replies
            // start arriving.
            dCmdJ1939.SA = adr;
            dCmdJ1939.SAMask = adr_mask;



            // Frame layout: bytes 0-3 hold J1939Protocol.PrefixTx, 4-7 a 32-bit identifier value,
            // 8-9 stay zero, 10-12 fixed header bytes, 13-18 the command, and 19-20 stay zero but
            // still count in the 21-byte length.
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

                // With timeout 200, Tic runs 200 times before the run ends. A timeout of 0 leaves
                // dTime at 0, so only Stop or an early dOne completion clears IsWork.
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
        /// Address 0xF0 with mask 0 and one=false: the run lasts until the countdown ends (or Stop)
        /// and then reports every complete block.
        /// </summary>
        public bool Start(int timeout)
        {
            return Start(0xF0, 0, timeout, false);
        }

        /// <summary>
        /// Given address with mask 0xFF and one=true: the first complete block ends the run.
        /// </summary>
        public bool Start(byte adr, int timeout)
        {
            return Start(adr, 0xFF, timeout, true);
        }

        public bool Start(int timeout, bool one)
        {
            return Start(0xF0, 0, timeout, one);
        }

        /// <summary>
        /// Only a running operation is reset. The "stopped" progress at 100% is raised even when
        /// nothing was running, and Completion is not raised.
        /// </summary>
        public void Stop()
        {
            if (IsWork)
            {
                dCmdJ1939.NoReqest = false;
                if (dCmdJ1939.Timeout != 0)
                {
                    dCmdJ1939.Timeout = 0;
                }
                dTime = 0;
                IsWork = false;
            }
            EventProgress(100, Name + " - Остановлена!");
        }

        /// <summary>
        /// Handles each frame from dCmdJ1939; frames with an error code are ignored. The low byte
        /// of the 32-bit value at offset 0 selects the block. Bytes b[9..16] are stored as one
        /// 8-byte row, so column 0 of each row holds the sequence index and columns 1-7 hold
        /// payload.
        /// </summary>
        private void RxData(CodeError error, byte[] b)
        {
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
                            // Only the next index in order is accepted, and only up to 11, so a
                            // block fills rows 0-11 in sequence. Example: with IndexMes 4, b[9]=5
                            // is stored, while a repeated 5 or a jump to 7 is dropped without
                            // changing the block.
                            if ((b[9] == ListParam[i].IndexMes + 1) && (b[9] < 12))
                            {
                                ListParam[i].IndexMes++;

                                for (int j = 0; j < 8; j++)
                                {
                                    ListParam[i].DataMes[ListParam[i].IndexMes, j] = b[9 + j];
                                }
                            }

                            // Row 11 filled means all 12 frames arrived. With dOne the block is
                            // decoded and the run ends here instead of at the countdown.
                            if ((ListParam[i].IndexMes == 11) && dOne)
                            {                               

                                ParametrJ1939 pCAN = new ParametrJ1939();

                                byte[] byData = new byte[Marshal.SizeOf(pCAN)];

                                EnumDisplayDevices(null, 0, ref pCAN, 0);

                                // Payload is rebuilt by skipping column 0 of each row: byte z
                                // comes from row z/7, column z%7+1, so z=15 reads row 2, column 2.
                                // The 12 rows hold 84 payload bytes, so the struct must marshal to
                                // at most 84 bytes.
                                for (int z = 0; z < Marshal.SizeOf(pCAN); z++)
                                {
                                    int n1 = (z / 7);

                                    byData[z] = ListParam[i].DataMes[n1, (z % 7) + 1];
                                }

                                // Link.ReadStruct turns the reassembled bytes into the
                                // ParametrJ1939 structure.
                                pCAN = Link.ReadStruct<ParametrJ1939>(byData);

                                ParametrJ1939_ pCAN_ = new ParametrJ1939_();
                                pCAN_.pCAN = pCAN;
                                pCAN_.BlockNumber = ListParam[i].NumberBlock;

                                List<ParametrJ1939_> list = new List<ParametrJ1939_>();
                                list.Add(pCAN_);

                                // State is reset before Completion is raised, so a handler may
                                // call Start again without being refused by the IsWork check.
                                dCmdJ1939.NoReqest = false;
                                dCmdJ1939.Timeout = 0;
                                dTime = 0;
                                IsWork = false;

                                if(Completion != null)
                                {
                                    Completion(true, list);
                                }
                                
                                EventProgress(100, Name + " - Успешно выполнено!");
                            }

                            // A matching block was found, so the search stops whether or not the
                            // frame was accepted.
                            break;
                        }

                        // Reached only when no earlier entry matched. After the last entry is
                        // checked, a frame with index 0 opens a new block; a frame with any other
                        // index for an unknown block is dropped.
                        if ((i == ListParam.Count - 1) && (b[9] == 0))
                        {
                            ParamIndividual PI = new ParamIndividual();

                            PI.NumberBlock = nb;
                            PI.IndexMes = 0;
                            PI.DataMes = new byte[12, 8];

                            for (int j = 0; j < 8; j++)
                            {
                                PI.DataMes[0, j] = b[9 + j];
                            }

                            // The break after adding keeps the loop from visiting the entry it
                            // just appended.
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
                        ParamIndividual PI = new ParamIndividual();

                        PI.NumberBlock = nb;
                        PI.IndexMes = 0;
                        PI.DataMes = new byte[12, 8];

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
        /// Runs on every Link.Tic. While dTime is non-zero it counts down and reports progress as
        /// 100 - dTime / (dTimeout / 100). With dTimeout 200 and dTime 150 after the decrement,
        /// that gives 100 - 75 = 25%.
        /// </summary>
        private void Tic()
        {
            if (dTime != 0)
            {
                dTime--;
                EventProgress((int)(100.0 - dTime / ((float)dTimeout / 100.0)), Name + " - Выполняю...");

                // Countdown reached zero. The run is closed first, then every block whose row 11
                // was filled is decoded; incomplete blocks are discarded.
                if (dTime == 0)
                {
                    dCmdJ1939.NoReqest = false;
                    dCmdJ1939.Timeout = 0;
                    dTime = 0;
                    IsWork = false;

                    if (ListParam.Count != 0)
                    {
                        List<ParametrJ1939_> pr = new List<ParametrJ1939_>();

                        for (int i = 0; i < ListParam.Count; i++)
                        {
                            if (ListParam[i].IndexMes == 11)
                            {
                                ParametrJ1939 pCAN = new ParametrJ1939();

                                byte[] byData = new byte[Marshal.SizeOf(pCAN)];

                                EnumDisplayDevices(null, 0, ref pCAN, 0);

                                for (int z = 0; z < Marshal.SizeOf(pCAN); z++)
                                {
                                    int n1 = (z / 7);

                                    byData[z] = ListParam[i].DataMes[n1, (z % 7) + 1];
                                }

                                pCAN = Link.ReadStruct<ParametrJ1939>(byData);


                                ParametrJ1939_ pCAN_ = new ParametrJ1939_();
                                pCAN_.pCAN = pCAN;
                                pCAN_.BlockNumber = ListParam[i].NumberBlock;
                                pr.Add(pCAN_);
                            }
                        }

                        // Success needs at least one complete block. Otherwise, as in the
                        // no-blocks branch below, Completion gets false and null, and progress
                        // reports an error at 100%.
                        if (pr.Count != 0)
                        {
                            if(Completion != null)
                            {
                                Completion(true, pr);
                            }
                            
                            EventProgress(100, Name + " - Успешно выполнено!");
                        }
                        else
                        {
                            if (Completion != null)
                            {
                                Completion(false, null);
                            }
                            EventProgress(100, Name + " - Ошибка!");
                        }
                    }

                    else
                    {
                        if (Completion != null)
                        {
                            Completion(false, null);
                        }
                        EventProgress(100, Name + " - Ошибка!");
                    }

                }
            }
        }


        #region Вспомогательные методы

        /// <summary>
        /// Raises Progress only when a handler is subscribed.
        /// </summary>
        private void EventProgress(int percent, string message)
        {
            if (Progress != null)
            {
                Progress(percent, message);
            }
        }

        /// <summary>
        /// Reassembly buffer for one block. NumberBlock is the low identifier byte that keys it,
        /// IndexMes is the last row filled (0-11), and DataMes holds 12 rows of 8 received bytes.
        /// </summary>
        private class ParamIndividual
        {
            public int NumberBlock;
            public int IndexMes;
            public byte[,] DataMes;
        }

        #endregion
    }
}
