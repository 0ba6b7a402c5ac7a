using interaction_with_equipment.Equipment.Operation.J1939;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;

namespace interaction_with_equipment.Equipment.Operation
{
    /// <summary>
    /// Drives sensor search: picks a COM port, requests production settings, unlocks the chosen
    /// sensor and polls its values. While EnableSearch is set, the link tick restarts the search
    /// whenever no sensor is connected.
    /// </summary>
    class SearchJ1939
    {
        /// <param name="pr">Массив параметров от подключлённых датчиков</param>
        /// <param name="index">Номер в массиве *pr*, с каким датчиком в текущий момент взаимодействие</param>
        public delegate void FinishExecStateHandler(List<ProdSettingsJ1939_> pr, int index);
        public delegate void ValueRx(ValueJ1939 value);
        public event FinishExecStateHandler Completion = null;//Выполнение операции, по подсоединению к датчику
        public event ValueRx Value = null;//Каждый приём валидного значения

        public delegate void FinishMultipleSensors(List<ProdSettingsJ1939_> pr);
        public event FinishMultipleSensors MultipleSensors = null;

        /// <summary>
        /// Определяет включино ли ожидания подключения датчика
        /// </summary>
        public bool EnableSearch { get; set; }
        /// <summary>
        /// True - Датчик подключен
        /// </summary>
        private bool dFlagConnect = false;
        /// <summary>
        /// Текущий номер датчика
        /// </summary>
        public int CurrentNumberSensor { get; set; } = 0;

        /// <summary>
        /// Индекс настроек приемлемого датчика в массиве полученных настроек
        /// </summary>
        private int dIndexParametrSensor = 0;

        /// <summary>
        /// Cписок СОМ портов
        /// </summary>
        private List<string> dComPortsName;

        /// <summary>
        /// Запрос заводских параметров
        /// </summary>
        private GetProductionSettingsJ1939 dGetProductionSettings;

        /// <summary>
        /// Разблокировка контроллера
        /// </summary>
        private AccesOperationJ1939 dAccesOperationJ1939;

        /// <summary>
        /// Запрашивает значения
        /// </summary>
        private GetValueJ1939 dGetValueJ1939;

        /// <summary>
        /// Список настроек датчиков
        /// </summary>
        private List<ProdSettingsJ1939_> dProductionSettingsList;

        public SearchJ1939()
        {
            dGetValueJ1939 = new GetValueJ1939();
            dGetValueJ1939.Completion += DGetValueJ1939_Completion;
            dComPortsName = new List<string>();
            dAccesOperationJ1939 = new AccesOperationJ1939();
            dGetProductionSettings = new GetProductionSettingsJ1939();
            dGetProductionSettings.Name = "Поиск оборудования...";
            dGetProductionSettings.Completion += DGetProductionSettings_Completion;
            // Retries are polled from Link.Tic on the form thread; Start runs on any tick where
            // both sub-operations are idle.
            Link.Tic += Link_Tic;
        }

        private void Link_Tic()//Запуск операции
        {
            if (!EnableSearch) return;

            if (dFlagConnect == false)
            {
                if ((dGetProductionSettings.IsWork == false) && (dGetValueJ1939.IsWork == false))
                {
                    Start(CurrentNumberSensor);
                };
            }
        }

        /// <summary>
        /// Прием значения
        /// </summary>
        /// <param name="valueList"></param>
        private void DGetValueJ1939_Completion(List<ValueJ1939_> valueList)
        {

            // Results arriving after search is disabled are dropped and do not change the
            // connection state.
            if (!EnableSearch) return;
            if (valueList != null)//Значение валидно
            {
                Debug.WriteLine("Объект SearchJ1939 - Датчик на связи");//Сообщение
                if (dFlagConnect == false)//Первый приём
                {
                    dFlagConnect = true;
                    // Completion reports the selected sensor only on the first valid value after a
                    // connect; later values are sent only through Value.
                    Completion?.Invoke(dProductionSettingsList,dIndexParametrSensor);//Сообщение
                }
                // Only the first entry of the list is passed on, so valueList must not be empty.
                Value?.Invoke(valueList[0].Value);//Сообщение
            }
            else//В ответ тишина(окончательный таймаут)
            {
                Debug.WriteLine("Объект SearchJ1939 - Долгое время нет значений с датчика");//Сообщение
                dGetValueJ1939.Stop();
                // Clearing the flag lets the next tick start a new search cycle.
                dFlagConnect = false;
                Completion?.Invoke(null, 0);
            }
        }
        
        /// <summary>
        /// Прием параметров
        /// </summary>
        /// <param name="productionSettingsList"></param>
        private void DGetProductionSettings_Completion(List<ProdSettingsJ1939_> productionSettingsList)
        {
            if (!EnableSearch) return;
            if (productionSettingsList != null)//Получен ответ
            {
                Debug.WriteLine("Объект SearchJ1939 - Получили параметры от " + productionSettingsList.Count.ToString() + " датчика(ов)");
                dGetProductionSettings.Stop();//Стоп запроса заводских настроек
                dProductionSettingsList = productionSettingsList;
                // With exactly one sensor, it is chosen regardless of the requested number.
                if (productionSettingsList.Count == 1)//Единственный датчик на линии, работаем с ним без вопросов...
                {
                    CurrentNumberSensor = productionSettingsList[0].BlockNumber;//Запоминаем текущий датчик
                }
                if ((productionSettingsList.Count > 1) && (CurrentNumberSensor == 0))//Множество датчиков, и текущий номер=0,то...
                {
                    // Invoked without a null check, so a MultipleSensors subscriber is required
                    // when more than one sensor answers and none has been chosen.
                    MultipleSensors.Invoke(dProductionSettingsList);//Сообщаем что несколько датчиков на линии
                }
                else
                {
                    for (int i = 0; i < productionSettingsList.Count; i++)
                    {
                        // If the requested number is not among the responders, nothing is started,
                        // and the next tick begins the search again.
                        if (productionSettingsList[i].BlockNumber == CurrentNumberSensor)//Нужный датчик???
                        {
                            // Unlock is sent with the fixed password 1234 right before polling
                            // starts.
                            dAccesOperationJ1939.Start(1234, (UInt32)CurrentNumberSensor);//Запускаем операцию разблокировки
                            dGetValueJ1939.Start((byte)CurrentNumberSensor, 60);//Запускаем операцию опроса датчика
                            dIndexParametrSensor = i;
                            return;
                        }
                    }
                }
            }
            else{//Таймаут ожидания ответа о параметрах
                Debug.WriteLine("Объект SearchJ1939 - Не получено ни одного параметра");
                // When no settings arrive, the current port is dropped and the next one in the
                // list is tried; once the list is empty, Start reloads all port names.
                if(dComPortsName.Count != 0)
                {
                    dComPortsName.RemoveAt(0);
                    ConnectToCOMPort(dComPortsName, Link.Port);
                }
            }
        }

        /// <summary>
        /// Соединиться с COM-портом
        /// </summary>
        /// <param name="port_name"></param>
        /// <returns></returns>
        public bool ConnectPort(string port_name)
        {
            // Any exception from setting the name or opening the port counts as failure. This path
            // does not close a port that is already open.
            try
            {
                Link.Port.PortName = port_name;
                Link.Port.Open();
                return Link.Port.IsOpen;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Старт нового цикла поиска
        /// </summary>
        /// <param name="numberSensor"></param>
        public void Start(int numberSensor)
        {
            Debug.WriteLine("Объект SearchJ1939 - Старт операции поиска...");
            CurrentNumberSensor = numberSensor;//Запоминаем искомый датчик
            dFlagConnect = false;
            dGetValueJ1939.Stop();//Сброс
            dGetProductionSettings.Stop();//Сброс
            // The port list is reloaded only when empty, so later calls keep working through the
            // remaining candidates.
            if(dComPortsName.Count == 0)
            {
                dComPortsName = Link.GetSerialPortsName();
            }
            if (ConnectToCOMPort(dComPortsName, Link.Port))
            {
                dGetProductionSettings.Start(50, false);
            }
        }


        /// <summary>
        /// Соединиться с первым рабочим СОМ-портом
        /// </summary>
        /// <param name="list"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private bool ConnectToCOMPort(List<string> list, SerialPort port)
        {
            // The list argument is ignored; the method always works on dComPortsName and
            // Link.Port.
            if (Link.Port.IsOpen) Link.Port.Close();
            while (dComPortsName.Count != 0)
            {
                Link.Port.PortName = dComPortsName[0];
                try
                {
                    Link.Port.Open();
                    // On success the port stays first in the list, so a later settings timeout
                    // removes exactly this port.
                    if (Link.Port.IsOpen) break;
                    dComPortsName.RemoveAt(0);
                }
                catch (Exception)
                {
                    dComPortsName.RemoveAt(0);
                }
            }
            if(dComPortsName.Count == 0)
            {
                return false;
            }
            else return true;
        }

        /// <summary>
        /// Перезапуск при подключенном датчике
        /// </summary>
        /// <param name="numberSensor"></param>
        public void ReStart(int numberSensor)
        {
            Start(numberSensor);
            // Completion with null tells subscribers the current sensor is lost before the new
            // search reports anything.
            Completion?.Invoke(null, 0);
        }
    }
}
