/*
 * Requests the user settings block from J1939 devices and reassembles each reply. All sizes come
 * from the marshalled size of UserSettingsJ1939. Start sends a 21-byte request whose 16-bit field
 * is that size divided by four, then arms a countdown. RxData, fed by the J1939Command's
 * Completion, stores frames per block key in rows indexed by the sequence byte at offset 9; the
 * key is the low byte of the first four bytes. The row count is the size divided by 7, rounded up.
 * With the one-device flag the first complete block ends the run; otherwise Tic ends it at zero
 * and reports all complete blocks through Completion.
 */
using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    class GetUserSettingsJ1939 : IOperation
    {
        /// <summary>
        /// Blocks assembled in the current run. Start clears the list only after a successful send.
        /// </summary>
        private List<PreferIndividual> ListParam;

        /// <summary>
        /// Completion reports true with the decoded blocks, or false and null when the countdown
        /// ends without a complete block.
        /// </summary>
        public delegate void FinishExecStateHandler(bool b, List<UserSettingsJ1939_> pr);
        /// <summary>
        /// Событие отвечает за завершение процесса получения Пользовательских настроек
        /// </summary>
        public event FinishExecStateHandler Completion;

        public delegate void Prgr(int percent, string message);
        /// <summary>
        /// Событие отвечает за прогресс выполнения процесса получения Пользовательских настроек
        /// </summary>
        public event Prgr Progress;


        [DllImport("User32.dll")]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref UserSettingsJ1939 lpDisplayDevice, uint dwFlags);

        public string Name { set; get; }

        public bool IsWork { set; get; }

        public int PercentOfCompletion { get; }

        /// <summary>
        /// Receive-side command. The constructor sets priority, PF, PS and mask, Start sets the
        /// address and mask, and its Completion passes frames to RxData.
        /// </summary>
        private J1939Command dCmdJ1939 = new J1939Command();

        /// <summary>
        /// Remaining Tic calls. Zero means no countdown, so Tic does nothing.
        /// </summary>
        private int dTime = 0;

        /// <summary>
        /// When true, the first complete block ends the run instead of the countdown.
        /// </summary>
        private bool dOne = false;

        /// <summary>
        /// Registers the instance in Operation.OperationList and on Link.Tic. Nothing in this class
        /// removes either registration.
        /// </summary>
        public GetUserSettingsJ1939()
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
        /// Refused with false while a run is active. On a successful send it clears old blocks,
        /// sets NoReqest and the countdown, and marks the run active. A failed send returns false
        /// and changes nothing.
        /// </summary>
        public bool Start(byte adr, byte adr_mask, int timeout, bool one)
        {
            if (IsWork)
            {
                return false;
            }

            dOne = one;

            byte[] Command = new byte[6];

            Array.Copy(BitConverter.GetBytes((uint)0x08007800), Command, 4);
            // The 16-bit field is the struct size in 4-byte units, truncated: a 40-byte struct
            // gives 10, and a 42-byte one also gives 10.
            Array.Copy(BitConverter.GetBytes((ushort)(Marshal.SizeOf(typeof(UserSettingsJ1939)) / 4)), 0, Command, 4, 2);

            dCmdJ1939.SA = adr;
            dCmdJ1939.SAMask = adr_mask;

            // Frame layout: prefix at 0-3, identifier value at 4-7, zeros at 8-9, fixed bytes at
            // 10-12, the six command bytes at 13-18.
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

                // A timeout of 0 leaves dTime at 0, so the run ends only through dOne completion
                // or Stop.
                dTime = timeout;
                IsWork = true;
                return true;
            }
            else
            {

                return false;
            }
        }



        /// <summary>
        /// Address 0xF0, mask 0, one=false: waits for the countdown and reports every complete
        /// block.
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
        /// Resets the run unconditionally. Neither Completion nor Progress is raised.
        /// </summary>
        public void Stop()
        {
            dCmdJ1939.NoReqest = false;
            dCmdJ1939.Timeout = 0;
            dTime = 0;

            IsWork = false;
        }

        /// <summary>
        /// Handles each frame from dCmdJ1939; frames with an error code are ignored. b[9..16]
        /// becomes one row, with the sequence index in column 0 and payload in columns 1-7.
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
                            // Row count is size/7 rounded up. A 40-byte struct has 40%7=5, so
                            // 40/7+1 = 6 rows (indices 0-5), while 35 bytes gives exactly 5. The
                            // next index in order is stored while it stays below that count.
                            if ((b[9] == ListParam[i].IndexMes + 1) && (b[9] < ((Marshal.SizeOf(typeof(UserSettingsJ1939))%7) > 0 ? Marshal.SizeOf(typeof(UserSettingsJ1939))/7 + 1 : Marshal.SizeOf(typeof(UserSettingsJ1939))/7)))
                            {
                                ListParam[i].IndexMes++;

                                for (int j = 0; j < 8; j++)
                                {
                                    ListParam[i].DataMes[ListParam[i].IndexMes, j] = b[9 + j];
                                }
                            }
                            else
                            {
                                // An index 0 restarts the block at row 0, so a resent sequence is
                                // taken from its start. Later rows are overwritten as frames
                                // arrive, and other out-of-order indices leave the block
                                // unchanged.
                                Debug.WriteLine("Нарушена очередность!!!");
                                if (b[9] == 0)
                                {
                                    ListParam[i].IndexMes = 0;

                                    for (int j = 0; j < 8; j++)
                                    {
                                        ListParam[i].DataMes[ListParam[i].IndexMes, j] = b[9 + j];
                                    }
                                }
                            }

                            // The last row index is the row count minus 1, which is 5 for a
                            // 40-byte struct. With dOne, reaching it completes the run.
                            if((ListParam[i].IndexMes == ((Marshal.SizeOf(typeof(UserSettingsJ1939)) % 7) > 0 ? Marshal.SizeOf(typeof(UserSettingsJ1939)) / 7 + 1 : Marshal.SizeOf(typeof(UserSettingsJ1939)) / 7) - 1) && dOne)
                            {
                                UserSettingsJ1939 pCAN = new UserSettingsJ1939();

                                byte[] byData = new byte[Marshal.SizeOf(pCAN)];

                                EnumDisplayDevices(null, 0, ref pCAN, 0);

                                // Byte z comes from row z/7, column z%7+1. For 40 bytes the last,
                                // z=39, reads row 5, column 5, so columns 6-7 of that row are not
                                // used.
                                for (int z = 0; z < Marshal.SizeOf(pCAN); z++)
                                {
                                    int n1 = (z / 7);

                                    byData[z] = ListParam[i].DataMes[n1, (z % 7) + 1];
                                }

                                pCAN = Link.ReadStruct<UserSettingsJ1939>(byData);

                                UserSettingsJ1939_ pCAN_ = new UserSettingsJ1939_();
                                pCAN_.pCAN = pCAN;
                                pCAN_.BlockNumber = ListParam[i].NumberBlock;

                                List<UserSettingsJ1939_> list = new List<UserSettingsJ1939_>();
                                list.Add(pCAN_);

                                // State is reset before Completion, so a handler can call Start
                                // again without the IsWork refusal.
                                dCmdJ1939.NoReqest = false;
                                dCmdJ1939.Timeout = 0;
                                dTime = 0;
                                IsWork = false;

                                if (Completion != null)
                                {
                                    Completion(true, list);
                                }
                            }

                            // The matching block was handled, so the search stops whether or not
                            // the frame was stored.
                            break;
                        }

                        // Only after the last entry fails to match does index 0 open a new block,
                        // sized to the computed row count. Other indices for unknown blocks are
                        // dropped.
                        if ((i == ListParam.Count - 1) && (b[9] == 0))
                        {
                            PreferIndividual PI = new PreferIndividual();

                            PI.NumberBlock = nb;
                            PI.IndexMes = 0;
                            PI.DataMes = new byte[((Marshal.SizeOf(typeof(UserSettingsJ1939)) % 7) > 0 ? Marshal.SizeOf(typeof(UserSettingsJ1939)) / 7 + 1 : Marshal.SizeOf(typeof(UserSettingsJ1939)) / 7), 8];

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
                        PI.DataMes = new byte[((Marshal.SizeOf(typeof(UserSettingsJ1939)) % 7) > 0 ? Marshal.SizeOf(typeof(UserSettingsJ1939)) / 7 + 1 : Marshal.SizeOf(typeof(UserSettingsJ1939)) / 7), 8];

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
        /// Counts down once per Link.Tic without reporting progress. At zero it closes the run and
        /// decodes only the blocks whose last row was filled.
        /// </summary>
        private void Tic()
        {
            if (dTime != 0)
            {
                dTime--;

                if (dTime == 0)
                {
                    dCmdJ1939.NoReqest = false;
                    dCmdJ1939.Timeout = 0;
                    dTime = 0;
                    IsWork = false;

                    if (ListParam.Count != 0)
                    {
                        List<UserSettingsJ1939_> pr = new List<UserSettingsJ1939_>();

                        for (int i = 0; i < ListParam.Count; i++)
                        {
                            if (ListParam[i].IndexMes == ((Marshal.SizeOf(typeof(UserSettingsJ1939)) % 7) > 0 ? Marshal.SizeOf(typeof(UserSettingsJ1939)) / 7 + 1 : Marshal.SizeOf(typeof(UserSettingsJ1939)) / 7) - 1 )
                            {
                                UserSettingsJ1939 pCAN = new UserSettingsJ1939();

                                byte[] byData = new byte[Marshal.SizeOf(pCAN)];

                                EnumDisplayDevices(null, 0, ref pCAN, 0);

                                for (int z = 0; z < Marshal.SizeOf(pCAN); z++)
                                {
                                    int n1 = (z / 7);

                                    byData[z] = ListParam[i].DataMes[n1, (z % 7) + 1];
                                }

                                pCAN = Link.ReadStruct<UserSettingsJ1939>(byData);


                                UserSettingsJ1939_ pCAN_ = new UserSettingsJ1939_();
                                pCAN_.pCAN = pCAN;
                                pCAN_.BlockNumber = ListParam[i].NumberBlock;
                                pr.Add(pCAN_);
                            }
                        }
                        // At least one complete block gives true and the list. Otherwise, as with
                        // no blocks at all, Completion gets false and null.
                        if (pr.Count != 0)
                        {
                            if (Completion != null)
                            {
                                Completion(true, pr);
                            }
                        }
                        else
                        {
                            if (Completion != null)
                            {
                                Completion(false, null);
                            }
                        }
                    }

                    else
                    {
                        if (Completion != null)
                        {
                            Completion(false, null);
                        }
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
        /// Reassembly buffer for one block: the key byte, the last row filled, and the rows of 8
        /// received bytes sized from UserSettingsJ1939.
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
