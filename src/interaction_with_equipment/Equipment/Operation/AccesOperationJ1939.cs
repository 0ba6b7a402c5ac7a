using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Text;

namespace interaction_with_equipment.Equipment.Operation
{
    /// <summary>
    /// Sends an unlock frame with PF 232 and PS equal to the block number, carrying the password as
    /// four little-endian bytes. No reply is awaited, so the result shows only whether the send
    /// succeeded.
    /// </summary>
    class AccesOperationJ1939 : IOperation
    {
        public delegate void FinishExecStateHandler(bool b);//Сообщает об успешном выполнении операции
        public event Prgr Progress;//Для общей прогресс строки
        public delegate void Prgr(int percent, string message);

        /// <summary>
        /// Имя операции
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Определяет выполняется ли операция в данный момент
        /// </summary>
        public bool IsWork { get; set; } = false;

        /// <summary>
        /// Never assigned, so it is always 0.
        /// </summary>
        public int PercentOfCompletion { get; }
        /// <summary>
        /// Пароль для доступа к контроллеру
        /// </summary>
        public UInt32 Password { get; set; }

        /// <summary>
        /// Номер блока для коррекции
        /// </summary>
        public UInt32 BlockNumber { get; set; }

        /// <summary>
        /// Registers itself in Operation.OperationList for GetWorkOperation; the instance is never
        /// removed.
        /// </summary>
        public AccesOperationJ1939()
        {
            Operation.OperationList.Add(this);
        }

        private void EventProgress(int percent, string message)
        {
            if (Progress != null) Progress(percent, message);
            Operation.InProgress(percent, message);
        }

        /// <summary>
        /// Запуск процесса (разблокировка контроллера)
        /// </summary>
        /// <returns>False - Ошибка</returns>
        public bool Start()// Старт с сохранённым ID сенсора
        {
            // BlockNumber is cut to its low byte, so only values 0-255 address distinct devices.
            return J1939Protocol.TxDataJ1939(J1939Protocol.GetID(1, false, false, 232, (byte)BlockNumber, 0x00), BitConverter.GetBytes(Password), 4);
        }

        /// <summary>
        /// Старт операции
        /// </summary>
        /// <param name="password">Пароль для разблокировки</param>
        /// <param name="block">Номер блока для разблокировки</param>
        public bool Start(UInt32 password, UInt32 block)// Для определённого ID сенсора
        {
            Password = password;
            BlockNumber = block;
            return Start();
        }

        /// <summary>
        /// Остановить операцию разблокировки контроллера
        /// </summary>
        public void Stop()
        {
            // IsWork is never set to true here, so Stop has no effect unless other code sets
            // IsWork.
            if (IsWork)
            {
                IsWork = false;
            }
        }
    }
}
