using interaction_with_equipment.Equipment;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace interaction_with_equipment.Equipment.Operation
{
    /// <summary>
    /// Central progress reporting for all operations; the form must be assigned to Sinc before any
    /// report of 100 percent or more.
    /// </summary>
    static class Operation
    {
        private static System.Timers.Timer dTimerPrBar = new System.Timers.Timer();
        private static string prevmes = "";

        public static Form Sinc { get; set; }
        public delegate void Prgr(int percent, string message);
        public static event Prgr Progress;

        public static List<IOperation> OperationList { get; }

        static Operation()
        {
            OperationList = new List<IOperation>();
            // One-shot timer: if no new report arrives within 550 ms of a report at 100 percent or
            // more, progress is reset to 0 with the last message.
            dTimerPrBar.AutoReset = false;
            dTimerPrBar.Interval = 550;
            dTimerPrBar.Elapsed += DTimerPrBar_Elapsed;
        }

        private static void DTimerPrBar_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer fires on a thread-pool thread, so the reset is passed to the form thread
            // when Sinc needs it.
            if (Sinc.InvokeRequired)//Нужен вызов из другого потока
            {
                Sinc.BeginInvoke(new Prgr(InProgress), 0, prevmes);//Переназначаем вызов на поток формы
            }
            else//Или вызываем напрямую, если не требуется синхронизация.
            {
                InProgress(0, prevmes);
            }
        }

        /// <summary>
        /// Получить интерфейс ТЕКУЩЕЙ операции, если нет, то возвращает null
        /// </summary>
        /// <returns></returns>
        public static IOperation GetWorkOperation()
        {
            foreach(var value in OperationList)
            {
                if (value.IsWork) return value;//Возвращаем ТЕКУЩУЮ операцию
            }
            return null;
        }

        /// <summary>
        /// О ходе выполнения любой операции
        /// </summary>
        /// <param name="percent">Процент выполнения, -1=Ошибка</param>
        /// <param name="message">Сообщение о процессе</param>
        public static void InProgress(int percent, string message)
        {
            //Реализация общего тайм-аута терпения:
            if(percent >= 100)//В процессе, по таймауту сбрасываем в 0
            {
                prevmes = message;
                // Start on a running timer does not restart its interval, so it is stopped first:
                // the reset happens 550 ms after the last such report.
                dTimerPrBar.Stop();
                dTimerPrBar.Start();
            }
            else
            {
                // Any report below 100 percent cancels a pending reset.
                dTimerPrBar.Stop();//Чтоб не сработало при окончании процесса
            }

            Progress?.Invoke(percent, message);
        }
    }
}
