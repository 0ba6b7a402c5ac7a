using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Text;

namespace interaction_with_equipment.Equipment.Protocol.J1939
{
    /// <summary>
    /// Each instance registers itself in J1939Protocol.ListCommands on construction and is never
    /// removed, so every reply is matched against it for the life of the process.
    /// </summary>
    class J1939Command : IJ1939Command
    {
        /// <summary>
        /// Создать команду
        /// </summary>
        public J1939Command()
        {
            // Registration happens before any field is set, so a reply arriving now is compared
            // against ID and ID_Mask of zero; a zero mask matches every identifier.
            J1939Protocol.ListCommands.Add(this);
        }

        /// <summary>
        /// Событие после выполнения команды
        /// </summary>
        public event FinishExecStateHandler Completion = null;//Событие после выполнения команды

        /// <summary>
        /// True - Команда формируется, но не выполняется. 
        /// </summary>
        public bool NoReqest { get; set; } = false;

        /// <summary>
        /// сopy иденификатора команды,декомпозировано
        /// </summary>
        private UInt32 dID = 0;
        /// <summary>
        /// ID идентификатора команды
        /// </summary>
        public UInt32 ID { get { return dID; } set { dID = value; } }

        /// <summary>
        /// сopy маски, задаёт игнорируемые биты приёма  команды,декомпозировано
        /// </summary>
        private UInt32 dID_Mask = 0;
        /// <summary>
        /// ID_Mask маски, задаёт игнорируемые биты приёма  команды
        /// </summary>
        public uint ID_Mask { get { return dID_Mask; } set { dID_Mask = value; } }

        /// <summary>
        /// Each field property rewrites only its own bits of dID through the protocol helpers, so
        /// fields can be set in any order without disturbing one another.
        /// </summary>
        public byte P { get { return J1939Protocol.GetP(dID); } set { dID = J1939Protocol.SetP(dID, value); } }
        public bool EDP { get { return J1939Protocol.GetEDP(dID); } set { dID = J1939Protocol.SetEDP(dID, value); } }
        public bool DP { get { return J1939Protocol.GetDP(dID); } set { dID = J1939Protocol.SetDP(dID, value); } }
        public byte PF { get { return J1939Protocol.GetPF(dID); } set { dID = J1939Protocol.SetPF(dID, value); } }
        public byte PS { get { return J1939Protocol.GetPS(dID); } set { dID = J1939Protocol.SetPS(dID, value); } }
        public byte SA { get { return J1939Protocol.GetSA(dID); } set { dID = J1939Protocol.SetSA(dID, value); } }

        /// <summary>
        /// A set bit in the mask means that bit of the received identifier must equal the same bit
        /// of ID; a cleared bit is ignored during matching.
        /// </summary>
        public byte PMask { get { return J1939Protocol.GetP(dID_Mask); } set { dID_Mask = J1939Protocol.SetP(dID_Mask, value); } }
        public bool EDPMask { get { return J1939Protocol.GetEDP(dID_Mask); } set { dID_Mask = J1939Protocol.SetEDP(dID_Mask, value); } }
        public bool DPMask { get { return J1939Protocol.GetDP(dID_Mask); } set { dID_Mask = J1939Protocol.SetDP(dID_Mask, value); } }
        public byte PFMask { get { return J1939Protocol.GetPF(dID_Mask); } set { dID_Mask = J1939Protocol.SetPF(dID_Mask, value); } }
        public byte PSMask { get { return J1939Protocol.GetPS(dID_Mask); } set { dID_Mask = J1939Protocol.SetPS(dID_Mask, value); } }
        public byte SAMask { get { return J1939Protocol.GetSA(dID_Mask); } set { dID_Mask = J1939Protocol.SetSA(dID_Mask, value); } }

        /// <summary>
        /// Таймаут выполнения входящего сообщения J1939,по умолчанию =0 (бесконечность)
        /// </summary>
        public int Timeout { get; set; } = 0;

        /// <summary>
        /// Called once per protocol tick (about 15.6 ms), so Timeout counts down in ticks; zero means
        /// no reply is awaited and nothing is counted.
        /// </summary>
        public void Tic()
        {
            if (Timeout != 0)//Если таймаут включен, то...
            {
                // Completion is raised with TimeOutError only on the tick that brings Timeout from
                // 1 to 0, so it fires once per Execute.
                Timeout--;
                if (Timeout == 0)//Таймаут сработал!
                {
                    if (Completion != null) Completion(CodeError.TimeOutError,new byte[0]);
                }
            }
        }

        /// <summary>
        /// The error and the received bytes go together; on timeout the array is empty, on a
        /// matched reply it holds 17 bytes starting at the identifier.
        /// </summary>
        public delegate void FinishExecStateHandler(CodeError error, byte[] b);

        public void FinishExecute(CodeError error, byte[] b)
        {
            // Clearing Timeout first stops the command from matching further replies and keeps Tic
            // from later reporting a timeout for the same request.
            Timeout = 0;//Команда выполненна
            if (Completion != null) Completion(error, b);
        }

        /// <summary>
        /// Начать выполнение команды
        /// </summary>
        /// <param name="id">Идентификатор J1939</param>
        /// <param name="data">Данные</param>
        /// <param name="len">Длина данных</param>
        /// <param name="timeout">Таймаут ожидания ответа в мс.</param>
        /// <returns>ComPortError - ошибка при отправке сообщения</returns>
        public CodeError Execute(uint id, byte[] data, int len, int timeout)
        {
            // Frame layout: bytes 0-3 prefix, 4-7 identifier (little-endian), 10 format, 11 zero,
            // 12 payload length, 13-20 payload; bytes 8 and 9 stay zero.
            byte[] dataTx;
            dataTx = new byte[21];//Размер пакета
            Array.Copy(BitConverter.GetBytes(J1939Protocol.PrefixTx), dataTx, 4);
            Array.Copy(BitConverter.GetBytes(id), 0, dataTx, 4, 4);//Идентификатора
            dataTx[10] = 0x04;//Формат данных 32 бита
            dataTx[11] = 0x00;
            dataTx[12] = (byte)(len);
            // len must not exceed 8 and data must hold at least len bytes, otherwise Array.Copy
            // throws because the payload area ends at byte 20.
            Array.Copy(data, 0, dataTx, 13, len);//Payload
            if (J1939Protocol.TxDataHubJ1939(dataTx, 21))//Пакет успешно был отправлен
            {
                // The wait starts only after a successful send; on a port error Timeout keeps its
                // old value and no completion is raised.
                Timeout = timeout;
                return CodeError.NoneError;
            }
            else
            {
                return CodeError.ComPortError;
            }
        }

        /// <summary>
        /// Sends with the identifier held in ID, so the fields or ID must be set before calling.
        /// </summary>
        public CodeError Execute(byte[] data, int len, int timeout)
        {
            return Execute(ID, data, len, timeout);
        }
    }
}
