using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Windows.Forms;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    /// <summary>
    /// Sends a reset frame with PF 235 addressed to the block number and no payload; no reply is
    /// awaited.
    /// </summary>
    class DefaultJ1939 : IOperation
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

        public int PercentOfCompletion { get; }

        /// <summary>
        /// Номер блока для сброса
        /// </summary>
        public int BlockNumber { get; set; }

        public DefaultJ1939()
        {
            Operation.OperationList.Add(this);
        }

        private void EventProgress(int percent, string message)
        {
            if (Progress != null) Progress(percent, message);
            Operation.InProgress(percent, message);
        }


        /// <summary>
        /// Запуск процесса (сброс контроллера)
        /// </summary>
        /// <returns>False - Ошибка</returns>
        public bool Start()// Старт с сохранённым ID сенсора
        {
            // BlockNumber is cut to its low byte; the payload length is 0, so frame bytes 13-20
            // stay zero.
            return J1939Protocol.TxDataJ1939(J1939Protocol.GetID(1, false, false, 235, (byte)BlockNumber, 0x00), new byte[0], 0);
        }

        /// <summary>
        /// Старт сброса
        /// </summary>
        /// <param name="block">Номер блока для сброса</param>
        public bool Start(int block)// Для определённого ID сенсора
        {
            BlockNumber = block;
            // A progress of 100 arms the 550 ms reset timer in Operation, because this operation
            // never reports completion.
            EventProgress(100, Name + " - Выполняю...");
            return Start();
        }

        /// <summary>
        /// Остановить операцию
        /// </summary>
        public void Stop()
        {
            if (IsWork)
            {
                IsWork = false;
            }
        }
    }
}
