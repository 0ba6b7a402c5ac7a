/*
 * Updates device firmware over J1939 from a .cod file, either for one unit or for a group
 * addressed through 240. Start loads and checks the file, resets the target and arms a tick
 * countdown. Tic, driven by Link.Tic, steps through three states (0 waiting after reset, 1 waiting
 * after a re-sent boot request, 2 transferring) and retries or fails when the countdown runs out.
 * RxDataStartBOOT collects bootloader replies and, once the expected units have answered, confirms
 * the start and loads the first row. RxDataDataFirmware then sends the next row, or in group mode
 * the next frame, on each acknowledgement and rearms the timeout; results go out through
 * Completion and Progress.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using interaction_with_equipment.Equipment.Protocol.J1939;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    /// <summary>
    /// The constructor registers every instance with Operation.OperationList and Link.Tic. The
    /// whole transfer state lives in fields shared by Start, Tic and the two receive handlers.
    /// </summary>
    class WriteFirmwareJ1939 : IOperation
    {
        /// <summary>
        /// One record per replying unit, keyed by NumberBlock, the low byte of the reply
        /// identifier; DataMes holds the eight bytes read from b[9] onward of its first reply.
        /// </summary>
        private class InfoBootIndividual
        {
            public int NumberBlock;
            public int IndexMes;
            public byte[,] DataMes;
        }
        /// <summary>
        /// Group members: the group moves on only when each of these addresses is among the replies
        /// collected in ListBoot.
        /// </summary>
        byte[] dAdrDev; //для группового обновления
        public string Name
        {
            set;
            get;
        }
        public bool IsWork
        {
            get;
            set;
        }
        public int PercentOfCompletion
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Destination of the boot requests and data frames; 240 in group mode.
        /// </summary>
        byte dAdr;
        byte dDeviceType;
        bool dFullErase = false;
        string fileName;

        /// <summary>
        /// Made of consecutive rows, each opened by a length byte L of at most 16 and taking L+5
        /// bytes. The last six bytes are not counted as rows, and the fourth byte from the end must
        /// equal the device type.
        /// </summary>
        byte[] FWdata;      //данные прошивки
        byte[] FWstrdata;   //строка прошивки без ее кода 
        /// <summary>
        /// Counts the frames of the current row already sent; once it reaches the row length
        /// divided by 7 and rounded up, the row is fully sent.
        /// </summary>
        int dIndexCAN = 0;      //индекс CAN сообщения для вывода в конкретную строку
        int dIndexFWdata = 0;   //индекс строки для доступа к конкретной строке из массива bFWdata 
        J1939Command dCmdJ1939StartBOOT = new J1939Command(); //команда запуска загрузчика
        J1939Command dCmdJ1939DataFirmware = new J1939Command(); //команда передачи данных прошивки
        ResetJ1939 dOperResetDevice = new ResetJ1939();
        
        public WriteFirmwareJ1939()
        {
            // Registration happens at construction, so Tic runs on every link tick even before
            // Start.
            Operation.OperationList.Add(this);
            Link.Tic += Tic;

            dCmdJ1939StartBOOT.P = 3; //приоритет сообщения запуска загрузчика
            dCmdJ1939StartBOOT.EDP = false; //расширения отсутствуют
            dCmdJ1939StartBOOT.DP = false; //нет данных
            dCmdJ1939StartBOOT.PF = 230; //PF команды запуска загрузчика
            dCmdJ1939StartBOOT.PS = 250; //PS команды запуска загрузчика
            dCmdJ1939StartBOOT.ID_Mask = 0x1FFFFF00; //маска приема второго сообщения запуска загрузчика
            dCmdJ1939StartBOOT.Completion += RxDataStartBOOT; //принятие команды

            

            //---------------
            dCmdJ1939DataFirmware.P = 3;
            dCmdJ1939DataFirmware.EDP = false;
            dCmdJ1939DataFirmware.DP = false;
            dCmdJ1939DataFirmware.PF = 230; 
            // Same settings as the start command except PS 251, which matches the PS used by the
            // data frames sent in RxDataDataFirmware.
            dCmdJ1939DataFirmware.PS = 251;
            dCmdJ1939DataFirmware.ID_Mask = 0x1FFFFF00; 
            dCmdJ1939DataFirmware.Completion += RxDataDataFirmware; 
        }

        int dStr = 0;      //номер строки
        int dNumStr = 0;   //количество строк
        int dStatus = 0;   //статус обновления (0-старт, 1-доп.сообщение запуска, 2-передача данных прошивки)
        /// <summary>
        /// Armed with a positive tick count; Tic fires the current state's timeout on the tick that
        /// brings it to zero.
        /// </summary>
        private int dTimeOut = 0;  //таймаут посылок
        bool dGroupUpdate = false; //групповое обновление

        /// <summary>
        /// Emptied after a confirmed start and after each group frame; in single mode it keeps its
        /// one entry for the rest of the transfer.
        /// </summary>
        List<InfoBootIndividual> ListBoot = new List<InfoBootIndividual>(); //список загрузок от блоков для подтверждения приема прошивки

        //прием пакета данных запуска загрузчика
        private void RxDataStartBOOT(CodeError error, byte[] b)        
        {
            // Receive errors are dropped here, and a missing reply is left to Tic's countdown. The
            // first four bytes of b form the identifier, and its low byte (number) names the
            // replying unit.
            if (error != CodeError.NoneError) return;
            int id = BitConverter.ToInt32(b, 0);
            int number = id&0xFF;

            //для группового обновления
            if (ListBoot.Count != 0)
            {
                // A unit already in the list adds nothing. An unknown unit is added only if the
                // loop reaches the last entry without a match and b[9] is 0, while an empty list
                // takes the first reply whatever b[9] holds.
                for (int i = 0; i < ListBoot.Count; i++)
                {
                    if (ListBoot[i].NumberBlock == number)
                    {
                        if (b[9] == ListBoot[i].IndexMes + 1 && b[9] < 1)
                        {
                            ListBoot[i].IndexMes++;
                            for (int k = 0; k < 8; k++)
                                ListBoot[i].DataMes[ListBoot[i].IndexMes, k] = b[9 + k];
                        }
                        break;
                    }
                    if (i == ListBoot.Count - 1 && b[9] == 0)
                    {
                        InfoBootIndividual dSInfoBoot = new InfoBootIndividual();
                        dSInfoBoot.NumberBlock = number;
                        dSInfoBoot.IndexMes = 0;
                        dSInfoBoot.DataMes = new byte[1, 8];
                        for (int k = 0; k < 8; k++)
                            dSInfoBoot.DataMes[0, k] = b[9 + k];
                        ListBoot.Add(dSInfoBoot);
                        break;
                    }
                }
            }
            else
            {
                InfoBootIndividual dSInfoBoot = new InfoBootIndividual();
                dSInfoBoot.NumberBlock = number;
                dSInfoBoot.IndexMes = 0;
                dSInfoBoot.DataMes = new byte[1, 8];
                for (int k = 0; k < 8; k++)
                    dSInfoBoot.DataMes[0, k] = b[9 + k];
                ListBoot.Add(dSInfoBoot);
            }

            //запрос подтверждения запуска обновления ПО
            if (ListBoot.Count != 0 && !dGroupUpdate)
            {
                // In single mode any reply confirms the start, sending the device type and the
                // erase mode (2 full, 1 otherwise). The state moves to 2 with a 2000-tick timeout
                // only if this send succeeds; otherwise nothing changes and Tic's countdown
                // carries on.
                if (J1939Protocol.TxDataJ1939(J1939Protocol.GetID(1, false, false, 250, (byte)dAdr, 0),
                    new byte[2] { (byte)dDeviceType, (byte)(dFullErase == true ? 2 : 1) }, 2))
                {
                    dCmdJ1939StartBOOT.NoReqest = false;    //отмена начальной команды
                    dCmdJ1939DataFirmware.NoReqest = true;  //отмена чтения программ
                    dStatus = 2; //переход к передаче данных прошивки
                    dTimeOut = 2000; //таймаут исполнения

                    // dIndexFWdata is 0 after Start, so this copies row 0 with its L+5 bytes, for
                    // example 21 bytes when L is 16.
                    FWstrdata = new byte[FWdata[dIndexFWdata] + 5];
                    Array.Copy(FWdata, dIndexFWdata, FWstrdata, 0, FWdata[dIndexFWdata] + 5); //копирование первой строки прошивки

                    ListBoot.Clear();
                }
            }
                //запрос подтверждения запуска обновления ПО для группового обновления
            else
                if (dGroupUpdate)
                if (ListBoot.Count == dAdrDev.Length)
                {
                    // Runs only once the list holds as many entries as dAdrDev. Each address in
                    // dAdrDev must match some NumberBlock; otherwise nothing is sent and the list
                    // is kept.
                    bool flagCorrectAccept = false;
                    for (int j = 0; j < ListBoot.Count; j++)
                    {
                        flagCorrectAccept = false;
                        for (int i = 0; i < ListBoot.Count; i++)
                        {
                            if (dAdrDev[j] == ListBoot[i].NumberBlock) flagCorrectAccept = true;
                        }
                        if (!flagCorrectAccept) break;
                    }
                    if (flagCorrectAccept)
                    {
                        // Same confirmation as in single mode, sent to the group address.
                        if (J1939Protocol.TxDataJ1939(J1939Protocol.GetID(1, false, false, 250, (byte)dAdr, 0),
                        new byte[2] { (byte)dDeviceType, (byte)(dFullErase == true ? 2 : 1) }, 2))
                        {
                            dCmdJ1939StartBOOT.NoReqest = false;    //отмена начальной команды
                            dCmdJ1939DataFirmware.NoReqest = true;  //отмена чтения программ
                            dStatus = 2; //переход к передаче данных прошивки
                            dTimeOut = 2000; //таймаут исполнения

                            FWstrdata = new byte[FWdata[dIndexFWdata] + 5];
                            Array.Copy(FWdata, dIndexFWdata, FWstrdata, 0, FWdata[dIndexFWdata] + 5); //копирование первой строки прошивки

                            ListBoot.Clear();
                        }
                    }
                }

        }

        //прием пакетов данных прошивки
        private void RxDataDataFirmware(CodeError error, byte[] b)
        {
            // Collects acknowledgements into ListBoot by the same rules as RxDataStartBOOT, then
            // sends the next data.
            if (error != CodeError.NoneError) return;
            int id = BitConverter.ToInt32(b, 0);
            int number = id & 0xFF;


            //для группового обновления
            if (ListBoot.Count != 0)
            {
                for (int i = 0; i < ListBoot.Count; i++)
                {
                    if (ListBoot[i].NumberBlock == number)
                    {
                        if (b[9] == ListBoot[i].IndexMes + 1 && b[9] < 1)
                        {
                            ListBoot[i].IndexMes++;
                            for (int k = 0; k < 8; k++)
                                ListBoot[i].DataMes[ListBoot[i].IndexMes, k] = b[9 + k];
                        }
                        break;
                    }
                    if (i == ListBoot.Count - 1 && b[9] == 0)
                    {
                        InfoBootIndividual dSInfoBoot = new InfoBootIndividual();
                        dSInfoBoot.NumberBlock = number;
                        dSInfoBoot.IndexMes = 0;
                        dSInfoBoot.DataMes = new byte[1, 8];
                        for (int k = 0; k < 8; k++)
                            dSInfoBoot.DataMes[0, k] = b[9 + k];
                        ListBoot.Add(dSInfoBoot);
                        break;
                    }
                }
            }
            else
            {
                InfoBootIndividual dSInfoBoot = new InfoBootIndividual();
                dSInfoBoot.NumberBlock = number;
                dSInfoBoot.IndexMes = 0;
                dSInfoBoot.DataMes = new byte[1, 8];
                for (int k = 0; k < 8; k++)
                    dSInfoBoot.DataMes[0, k] = b[9 + k];
                ListBoot.Add(dSInfoBoot);
            }

            //прием подтвержденения записи данных
            if (ListBoot.Count != 0 && !dGroupUpdate)
            {
                // Progress is the share of rows finished before this send: with 200 rows and dStr
                // 50 it reports 25%.
                EventProgress((int)(100d / dNumStr * dStr), Name + " - Выполняю...");

                // After a row is fully sent, dIndexCAN equals its frame count, so the next
                // acknowledgement moves dIndexFWdata past that row (L+5 bytes) and copies the next
                // one. On the first acknowledgement after the start, dIndexCAN is 0, so row 0 is
                // sent.
                if (dIndexCAN == (FWstrdata.Length % 7 == 0 ? FWstrdata.Length / 7 : FWstrdata.Length / 7 + 1))
                {
                    dIndexFWdata += FWdata[dIndexFWdata] + 5;
                    FWstrdata = new byte[FWdata[dIndexFWdata] + 5];
                    Array.Copy(FWdata, dIndexFWdata, FWstrdata, 0, FWdata[dIndexFWdata] + 5); //копирование следующей строки прошивки
                    dIndexCAN = 0;
                }

                //запись строки прошивки в flash
                byte[] dData = new byte[8];
                // Sends the whole row at once and leaves dIndexCAN at the frame count, which
                // triggers the move to the next row on the next acknowledgement.
                for (int i = 0; i < (FWstrdata.Length % 7 == 0 ? FWstrdata.Length / 7 : FWstrdata.Length / 7 + 1); i++, dIndexCAN++) //чтобы вывести дополнительно сообщение с нулевым содержанием
                {
                    // Each frame is the frame index followed by up to 7 row bytes: a 15-byte row
                    // gives frames 0 and 1 with 8 bytes each and frame 2 with 2 bytes (the index
                    // plus one data byte).
                    int dFact = (byte)(FWstrdata.Length - dIndexCAN * 7 > 7 ? (8) : (FWstrdata.Length - dIndexCAN * 7 + 1)); //факт. кол. байт в пакете
                    dData[0] = (byte)dIndexCAN;
                    for (int j = 0; j < (FWstrdata.Length - dIndexCAN * 7 > 7 ? (7) : (FWstrdata.Length - dIndexCAN * 7)); j++) //котоаче n количетво байт остается
                    {
                        dData[1 + j] = FWstrdata[dIndexCAN * 7 + j];
                    }
                    //вывод в CAN
                    if (!J1939Protocol.TxDataJ1939(J1939Protocol.GetID(1, false, false, 251, dAdr, 0),
                            dData, dFact))
                    {
                        // A failed send ends the whole update at once with Completion(false).
                        Stop();
                        Completion?.Invoke(false);
                        EventProgress(100, Name + " - Ошибка!");
                        return;
                    }
                }

                // Single mode counts a row as done once its frames are sent, so the update
                // succeeds right after the last row goes out.
                dStr++;

                //конец выполнения
                if (dStr == dNumStr)
                {
                    Stop();
                    Completion?.Invoke(true);
                    EventProgress(100, Name + " - Успешно выполнено!");
                    return;
                }

                // Each acknowledgement rearms the state 2 timeout; 500 ticks without one make Tic
                // fail the update.
                dTimeOut = 500; //таймаут посылок
            }

            //прием подтвержденения записи данных для группового обновления
            else if (dGroupUpdate)
                if (ListBoot.Count == dAdrDev.Length)
                {
                    // Waits, as at the start, until every group address has acknowledged.
                    bool flagCorrectAccept = false;
                    for (int j = 0; j < ListBoot.Count; j++)
                    {
                        flagCorrectAccept = false;
                        for (int i = 0; i < ListBoot.Count; i++)
                        {
                            if (dAdrDev[j] == ListBoot[i].NumberBlock) flagCorrectAccept = true;
                        }
                        if (!flagCorrectAccept) break;
                    }
                    if (flagCorrectAccept)
                    {
                        EventProgress((int)(100d / dNumStr * dStr), Name + " - Выполняю...");

                        // Here the row counter advances only when an acknowledgement finds every
                        // frame of the row sent, so success comes once the last frame of the last
                        // row is acknowledged. dStr is checked before the copy, so the bytes after
                        // the last row are never read as a row.
                        if (dIndexCAN == (FWstrdata.Length % 7 == 0 ? FWstrdata.Length / 7 : FWstrdata.Length / 7 + 1))
                        {
                            dStr++;
                            dIndexFWdata += FWdata[dIndexFWdata] + 5;

                            //конец выполнения
                            if (dStr == dNumStr)
                            {
                                Stop();
                                Completion?.Invoke(true);
                                EventProgress(100, Name + " - Успешно выполнено!");
                                return;
                            }

                            FWstrdata = new byte[FWdata[dIndexFWdata] + 5];
                            Array.Copy(FWdata, dIndexFWdata, FWstrdata, 0, FWdata[dIndexFWdata] + 5); //копирование следующей строки прошивки
                            dIndexCAN = 0;
                        }

                        //запись строки прошивки в flash
                        byte[] dData = new byte[8];
                        // Same frame layout as in single mode, but only the frame at dIndexCAN is
                        // sent.
                        int dFact = (byte)(FWstrdata.Length - dIndexCAN * 7 > 7 ? (8) : (FWstrdata.Length - dIndexCAN * 7 + 1)); //факт. кол. байт в пакете
                        dData[0] = (byte)dIndexCAN;
                        for (int j = 0; j < (FWstrdata.Length - dIndexCAN * 7 > 7 ? (7) : (FWstrdata.Length - dIndexCAN * 7)); j++) //котоаче n количетво байт остается
                        {
                            dData[1 + j] = FWstrdata[dIndexCAN * 7 + j];
                        }
                        //вывод в CAN
                        if (!J1939Protocol.TxDataJ1939(J1939Protocol.GetID(1, false, false, 251, dAdr, 0),
                                dData, dFact))
                        {
                            Stop();
                            Completion?.Invoke(false);
                            EventProgress(100, Name + " - Ошибка!");
                            return;
                        }
                        // In group mode each acknowledgement advances by one frame rather than one
                        // row; every unit answers each frame again.
                        dIndexCAN++;
                        // Clearing the list makes every group member acknowledge this frame before
                        // the next one is sent.
                        ListBoot.Clear();

                        dTimeOut = 500; //таймаут посылок
                    }
                }
        }

        //запуск обновления программы для одной блочной платы
        public bool Start(byte blockNumber, byte typeDevice, bool fullErase)
        {
            //запросим файл прошивки *.cod
            OpenFileDialog dialog = new OpenFileDialog();
            // Returns false when the dialog is cancelled, the file can't be read, the device type
            // does not match or a row is longer than 16.
            dialog.Filter = "cod files (*.cod)|*.cod";
            dialog.FilterIndex = 1;
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog() == DialogResult.OK)
                fileName = dialog.FileName;
            else
                return false;
            try
            {
                FWdata = File.ReadAllBytes(fileName);
            }
            catch (Exception)
            {
                return false;
            }
            //проверка совместимости прошивки и устройства
            if (FWdata[FWdata.Length - 4] != typeDevice) { return false; }
            
            //подсчет кол-ва строк (исключая контрольную сумму и код БП)
            dIndexFWdata = 0;
            // Rows are walked by their length bytes: with L values 16 and 16 and six trailing
            // bytes (48 in all), i goes 0, 21, 42 and stops, giving two rows.
            dNumStr = 0;
            dStr = 0;
            dIndexCAN = 0;
            for (int i = 0; i < FWdata.Length - 6; )
            {
                // A length byte above 16 makes the file invalid.
                if (FWdata[i] > 16) return false;
                dNumStr++;
                i += FWdata[i] + 5;
            }
            //--------------------
            dGroupUpdate = false; /*отмена группового обновления*/
            //--------------------

            //перезагрузка блока
            if (dOperResetDevice.Start(blockNumber)) //если включен контроль связи
            {
                // Reached only if the reset request went out. State 0 with 50 ticks means Tic
                // re-sends the boot request if no bootloader reply comes in time.
                dStatus = 0; //запуск обновления
                dTimeOut = 50; //таймаут

                IsWork = true;
                dAdr = blockNumber;
                dDeviceType = typeDevice;
                dFullErase = fullErase;

                EventProgress(0, Name + " - Перезагрузка...");
                
                return true;
            }
            else
                return false;
        }
        //запуск группового обновления программ
        public bool Start(byte[] devAdr, byte typeDevice, bool fullErase)
        {
            // dAdr becomes 240 even if the inner Start fails. dGroupUpdate is set after the inner
            // Start, because that call clears it.
            dAdrDev = devAdr;
            dAdr = 240; // адр. группового запуска
            bool started = Start(240, typeDevice, fullErase);
            dGroupUpdate = started;
            return started;
        }
        //тиковый таймер для отсчета таймаутов исполнения
        private void Tic()
        {
            // Post-decrement: a count of 50 fires on the 50th tick, the one that takes it from 1
            // to 0.
            if (dTimeOut-- != 0) //если отчет таймаута запущен
                if (dTimeOut == 0) //если таймаут наступил
                {
                    // State 0 expired: switches to state 1 and re-sends the boot request with 0 in
                    // place of the erase mode, then waits 30 ticks.
                    if (dStatus == 0) //если таймаут для приема первого сообщения от загрузчика
                    {
                        dCmdJ1939StartBOOT.NoReqest = true; //отмена начальной команды
                        //Запуск ожидания второго сообщения подтверждения старта загр.
                        dStatus = 1;
                        dTimeOut = 30; //таймаут посылок
                        //--------------------
                        //отправка запроса на вход в загрузчик для повторной попытки
                        if (!J1939Protocol.TxDataJ1939(J1939Protocol.GetID(1, false, false, 250, dAdr, 0),
                            new byte[2] { (byte)dDeviceType, (byte)0 }, 2))
                        {
                            Stop();
                            Completion?.Invoke(false);
                            EventProgress(100, Name + " - Ошибка! (Таймаут входа в загрузчик)");
                            return;
                        }
                        //--------------------

                        EventProgress(0, Name + " - Получаем информацию о загрузчике...");
                    }
                    else if (dStatus == 1) //таймаут для приема второго сообщения от загрузчика
                    {
                        // State 1 expired: resets the unit again and returns to state 0 with 30
                        // ticks, so states 0 and 1 alternate until a reply arrives or a send
                        // fails.
                        if (!dOperResetDevice.Start(dAdr))
                        {
                            Stop();
                            Completion?.Invoke(false);
                            EventProgress(100, Name + " - Ошибка! (Таймаут подтверждения входа в загрузчик)");
                            return;
                        }
                        dStatus = 0;
                        dTimeOut = 30; //таймаут посылок

                        EventProgress(0, Name + " - Перезагрузка...");
                    }
                    else if (dStatus == 2) //таймаут для приема подтверждения записи во flash
                    {
                        // State 2 expired: no acknowledgement came in time, so the update fails.
                        Stop();
                        Completion?.Invoke(false);
                        EventProgress(100, Name + " - Ошибка! (Таймаут запроса данных прошивки)");
                    }
                }
        }

        public void Stop()
        {
            // Does nothing when no update is running; otherwise it disarms the countdown and
            // clears NoReqest and Timeout on both commands.
            if (!IsWork) return;
            IsWork = false;
            dTimeOut = 0;
            dCmdJ1939StartBOOT.NoReqest = false;
            dCmdJ1939StartBOOT.Timeout = 0;
            dCmdJ1939DataFirmware.NoReqest = false;
            dCmdJ1939DataFirmware.Timeout = 0;
        }

        #region Progress
        /// <summary>
        /// Reports the final result once: true after the last row, false after a failed send or a
        /// timeout.
        /// </summary>
        public event FinishExecStateHandler Completion;
        public delegate void FinishExecStateHandler(bool b);

        public event Prgr Progress;
        public delegate void Prgr(int percent, string message);

        /// <summary>
        /// Sends each progress update both to Progress subscribers and to Operation.InProgress.
        /// </summary>
        private void EventProgress(int percent, string message)
        {
            Progress?.Invoke(percent, message);
            Operation.InProgress(percent, message);
        }
        #endregion

    }
}
