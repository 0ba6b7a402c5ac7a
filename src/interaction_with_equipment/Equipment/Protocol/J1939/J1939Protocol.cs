using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace interaction_with_equipment.Equipment.Protocol.J1939
{
    /// <summary>
    /// Reassembles 21-byte frames from a raw byte stream and hands each matching frame to every
    /// waiting command. All state is static and driven from Link events on the form thread.
    /// </summary>
    static class J1939Protocol
    {
        /// <summary>
        /// dArray[i] and dIndex[i] always move together: dIndex[i] is the count of bytes already
        /// stored in candidate buffer dArray[i].
        /// </summary>
        private static byte[][] dArray = new byte[][] { new byte[21] };
        private static byte[] dIndex = new byte[1];//Счетчик индекса 
        private static uint dTimerByteRX = 0;//Таймер ожидания конца пакета

        /// <summary>
        /// Список команд J1939
        /// </summary>
        public static List<IJ1939Command> ListCommands { get; }

        /// <summary>
        /// Префикс в протоколе J1939 Tx
        /// </summary>
        public static UInt32 PrefixTx { get; set; }
        /// <summary>
        /// Префикс в протоколе J1939 Rx
        /// </summary>
        public static UInt32 PrefixRx { get; set; }

        static J1939Protocol()
        {
            ListCommands = new List<IJ1939Command>();
            // Subscribes in the static constructor, so nothing is received or counted until some
            // code first touches J1939Protocol.
            Link.Tic += Tic;
            Link.InByte += InByte;
        }

        

        /// <summary>
        /// Приём в свободном формате
        /// </summary>
        /// <param name="b"></param>
        public static void InByte(byte b)
        {
            // Every byte restarts a 15-tick window; if the stream pauses for 15 ticks, Tic
            // discards all partial frames.
            dTimerByteRX = 15;//Максимальная длина пакет = 21 байт. Поэтому,даём достаточно времени для приёма, а если в течении этого времени байты не прийдут, то сброс индекса.

            int k;
            #region ExtensionCount
            // Only the low byte of PrefixRx is compared here, so any data byte equal to it also
            // opens a new candidate buffer; wrong candidates are dropped later when the full
            // 4-byte prefix does not match.
            if (b == (byte)PrefixRx)//Найден префикс, добавляем ещё один индекс (Парсинг)
            {
                // With just one empty buffer the incoming prefix byte is stored into that buffer
                // directly, rather than opening a second one beside it.
                if (dIndex.Length != 1 || dIndex[0] != 0)//При первом приёме в буфере остаётся байт ожидания, удаляем его.
                {
                    byte[] IndexBuffer = new byte[dIndex.Length + 1];//Добавляем новый индекс
                    System.Array.Copy(dIndex, 0, IndexBuffer, 0, dIndex.Length);
                    IndexBuffer[dIndex.Length] = 0;
                    byte[][] Array = new byte[dIndex.Length + 1][];//Добавляем новый буфер
                    for (int i = 0; i < dIndex.Length + 1; i++)
                    {
                        Array[i] = new byte[21];
                    }

                    for (int i = 0; i < dIndex.Length; i++)//копируем данные в новую таблицу
                    {
                        // Only the first dIndex[i] bytes are copied; this is all the valid data in
                        // each buffer.
                        System.Array.Copy(dArray[i], 0, Array[i], 0, dIndex[i]);
                    }
                    dIndex = IndexBuffer;
                    dArray = Array;
                }

            }
            #endregion

            #region AccessIndex
            for (k = 0; k < dIndex.Length; k++)//Приём для каждого индекса
            {
                // Each byte is appended to every open candidate, so a frame can start at any
                // prefix-like byte in the stream. Example: with two candidates holding 5 and 0
                // bytes, the byte is written at positions 5 and 0.
                dArray[k][dIndex[k]++] = b;
            }
            #endregion

            #region ParsingBuffer
            for (k = 0; k < dIndex.Length; k++)//Парсинг для каждого буфера
            {
                if (dIndex[k] > 0)
                {
                    if (dArray[k][0] == (byte)PrefixRx)
                    {
                        if (dIndex[k] > 3)
                        {
                            // The whole 4-byte prefix is checked only after at least four bytes
                            // are stored; a mismatch discards only this candidate.
                            if (BitConverter.ToUInt32(dArray[k], 0) == PrefixRx)//Проверка префикса
                            {
                                // A frame is processed only at exactly 21 bytes. Because the
                                // length byte never shortens a frame, shorter messages must still
                                // be padded to 21.
                                if (dIndex[k] == 21)//Проверка длины
                                {
                                    foreach (var Command in ListCommands)//Перебираем список команд
                                    {
                                        // Commands marked NoReqest take every matching frame even
                                        // when they are not waiting for a reply.
                                        if (Command.Timeout != 0 || Command.NoReqest)//Если команда в ожидании ответа или запрашивается всегда:
                                        {
                                            uint rx = BitConverter.ToUInt32(dArray[k], 4);//Дальше проверка по идентификатору
                                            if ((rx & Command.ID_Mask) == (Command.ID & Command.ID_Mask))//Проверка идентификатора с учетом маски
                                            {
                                                Debug.WriteLine("CAN ID " + rx.ToString());
                                                byte[] postb = new byte[17];
                                                // The callback receives bytes 4-20 of the frame: the
                                                // identifier followed by the format, length and
                                                // payload bytes.
                                                Array.Copy(dArray[k], 4, postb, 0, 17);
                                                Command.FinishExecute(CodeError.NoneError, postb);
                                                // Once a command matches, all candidates are reset,
                                                // because bytes overlapping a complete frame cannot
                                                // belong to another valid frame; the remaining
                                                // commands in the list are still checked against the
                                                // same data.
                                                for (int i = 0; i < dIndex.Length; i++)
                                                {
                                                    dIndex[i] = 0;
                                                }
                                            }
                                        }
                                    }
                                    dIndex[k] = 0;
                                }
                            }
                            else { dIndex[k] = 0; }
                        }
                    }
                    else
                    {
                        // A buffer whose first byte is not the prefix is invalid and is dropped at
                        // once.
                        dIndex[k] = 0;
                    }
                }
                else
                {
                    dIndex[k] = 0;
                }
            }
            #endregion

            #region PrefixNumberCalculation
            // Empty buffers are compacted away; if every buffer is empty the result has zero
            // length, and the next prefix byte rebuilds a single buffer from scratch.
            k = 0;
            for (int i = 0; i < dIndex.Length; i++)
            {
                if (dIndex[i] == 0) k++;
            }
            // A lone buffer is kept even when empty, so dIndex always keeps at least one slot
            // while no prefix has been seen.
            if (dIndex.Length > 1 && k != 0)
            {
                byte[] IndexBuffer = new byte[dIndex.Length - k];
                byte[][] Array = new byte[dIndex.Length - k][];
                int j = 0;
                for (int i = 0; i < dIndex.Length; i++)//копируем данные в новую таблицу
                {
                    if (dIndex[i] != 0)
                    {
                        IndexBuffer[j] = dIndex[i];
                        Array[j] = dArray[i];
                        j++;
                    }
                }
                dIndex = IndexBuffer;
                dArray = Array;
            }
            #endregion
        }

        
        /// <summary>
        /// Обработка таймеров...1КГц
        /// </summary>
        public static void Tic()
        {
            // When the 15-tick gap expires, the state returns to one empty buffer so the next byte
            // starts framing cleanly.
            if(dTimerByteRX != 0)//Если что-то принялось, то по таймауту сбрасываем счетчик индексов
            {
                dTimerByteRX--;
                if (dTimerByteRX == 0)
                {
                    dIndex = new byte[1];
                    dIndex[0] = 0;
                    dArray = new byte[1][];
                    dArray[0] = new byte[21];
                }
            }

            // The cast to J1939Command throws if any other IJ1939Command implementation is ever
            // added to ListCommands.
            foreach (J1939Command Command in ListCommands)//Перебираем список команд
            {
                Command.Tic();
            }
        }
        
        /// <summary>
        /// Отправка пакета данных
        /// </summary>
        /// <param name="id">IDENTIFICATOR J1939</param>
        /// <param name="data">DATA</param>
        /// <param name="len">LENGHT</param>
        /// <returns></returns>
        public static bool TxDataJ1939(uint id, byte[] data, int len)
        {
            // Builds the same 21-byte frame as J1939Command.Execute but starts no reply wait; it
            // is used for one-way requests such as unlock and reset.
            byte[] dataTx;
            dataTx = new byte[21];//Размер пакета
            Array.Copy(BitConverter.GetBytes(J1939Protocol.PrefixTx), dataTx, 4);
            Array.Copy(BitConverter.GetBytes(id), 0, dataTx, 4, 4);//Идентификатора
            dataTx[10] = 0x04;//Формат данных 32 бита
            dataTx[11] = 0x00;
            dataTx[12] = (byte)(len);
            Array.Copy(data, 0, dataTx, 13, len);//Payload
            if (J1939Protocol.TxDataHubJ1939(dataTx, 21))//Пакет успешно был отправлен
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Передать данные в СОМ порт
        /// </summary>
        /// <param name="data"></param>
        public static bool TxDataHubJ1939(byte[] data, int len)
        {
            // The 3 ms sleep blocks the calling thread, which is the form thread when called from
            // event handlers, for every frame sent.
            Thread.Sleep(3);//Небольшая задержка для придачи устойчивости, но роняет производительность до 3-4 скоростей отправки( 1 байт в 3мс), в зависимости от скорости порта.
            return Link.TransmitData(data, len);
        }

        /// <summary>
        /// Сформировать ID пакета
        /// </summary>
        /// <param name="p">Приоритет сообщения. Значения изменяются от 0 (наивысший) до 7 (самый низкий)</param>
        /// <param name="edp">Расширенный бит DP. Используется для расширения номера PGN и выбора набора сообщений (0 - SAE J1939, 1 - ISO 15765)</param>
        /// <param name="dp">Бит DP используется для увеличения количества параметров групп для того, чтобы довести его до 2048 (2 DPx 8 PFx 8 PS)</param>
        /// <param name="pf">Старший байт номера PGN. Он определяет протокол обмена сообщениями (идентификация набора сообщений)</param>
        /// <param name="ps">Младший байт номера PGN (Группа N или адрес получателя). Этот байт определяет или групповую функцию, или адрес получателя сообщения</param>
        /// <param name="sa">Уникальный адрес источника команды (Адрес обращающегося устройства)</param>
        /// <returns></returns>
        public static uint GetID(byte p, bool edp, bool dp, byte pf, byte ps, byte sa)
        {
            // Bit layout: priority 26-28, EDP 25, DP 24, PF 16-23, PS 8-15, SA 0-7; priority is
            // masked to 3 bits. Example: p=1, pf=232, ps=5, sa=0 gives 0x04E80500.
            uint id = (((p) & 7u)<<26);
            if(edp)
            {
                id |= (1 << 25);
            }
            if (dp)
            {
                id |= (1 << 24);
            }
            id |= (UInt32)(pf<<16);
            id |= (UInt32)(ps << 8);
            id |= sa;
            return id;
        }

        /// <summary>
        /// Сформировать ID пакета
        /// </summary>
        /// <param name="p">Приоритет сообщения. Значения изменяются от 0 (наивысший) до 7 (самый низкий)</param>
        /// <param name="pgn">Номер группы параметра 0..262 143, зависит от типа протокола. Например, 61 444 (EEC1) - сообщение управления двигателем</param>
        /// <param name="sa">Уникальный адрес источника команды (Адрес обращающегося устройства)</param>
        /// <returns></returns>
        public static uint GetID(byte p, uint pgn, byte sa)
        {
            uint id = (((p) & 7u) << 26);
            // pgn is not masked, so values above 0x3FFFF spill into the priority bits.
            id |= (pgn << 8);
            id |= sa;
            return id;
        }

        //Функции извлечения отдельных параметров из пакета J1939
        public static uint GetPGN(uint id)
        {
            id >>= 8;
            // Keeps 18 bits, so EDP and DP are part of the PGN value; priority is excluded.
            id &= 0x3ffff;
            return id;
        }
        public static byte GetP(uint id)    { return (byte)((id >> 26) & 7); }
        public static bool GetEDP(uint id)  { return (id & (1 << 25))==0?false:true; }
        public static bool GetDP(uint id)   { return (id & (1 << 24))==0?false:true; }
        public static byte GetPF(uint id)   { return (byte)(id >> 16); }
        public static byte GetPS(uint id)   { return (byte)(id >> 8); }
        public static byte GetSA(uint id)   { return (byte)id; }


        //Функции сборки пакета J1939
        public static uint SetPGN(uint id, uint pgn)    { return (((uint)pgn) << 8)|((id & 0xfc0000ff)); }
        /// <summary>
        /// Each setter clears only its own field and keeps every other bit, so fields can be
        /// combined in any order.
        /// </summary>
        public static uint SetP(uint id, byte p)        { return ((((uint)p & 7)) << 26) | (id & ~(7u << 26)); }
        public static uint SetEDP(uint id, bool edp)
        {
            if (edp) { return (id | (1 << 25)); }
            else { return (id & ~(1u << 25)); }
        }
        public static uint SetDP(uint id, bool dp)
        {
            if (dp) { return (id | (1 << 24)); }
            else { return (id & ~(1u << 24)); }
        }
        public static uint SetPF(uint id, byte pf)      { return (((uint)pf) << 16) | (id & 0xff00ffff); }
        public static uint SetPS(uint id, byte ps)      { return (((uint)ps) << 8)  | (id & 0xffff00ff); }
        public static uint SetSA(uint id, byte sa)      { return ((uint)sa & 0xff) |(id & 0xffffff00); }
    }
}
