using interaction_with_equipment.Equipment.Protocol;
using interaction_with_equipment.Equipment.Protocol.J1939;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace interaction_with_equipment.Equipment
{
    /// <summary>
    /// Owns the serial port and the tick, and forwards received bytes and ticks to the form
    /// thread through Sinc, so handlers run one at a time.
    /// </summary>
    static class Link
    {
        public static Form Sinc { get; set; }

        public delegate void FInByte(byte b);
        public delegate void FTic();
        public static event Link.FInByte InByte;
        public static event Link.FTic Tic;

        public static SerialPort Port { get; set; } = new SerialPort(); 

        public static System.Timers.Timer TicTimer { get; } = new System.Timers.Timer();

        private static readonly object dReceiveLock = new object();

        public static bool FlagBusy { get; set; } = false;//Флаг, указывающий занята ли линия(Отправка и приём)
        static Link()
        {
            Port.DataReceived += ReceivedByte;
            TicTimer.Elapsed += TicTimer_Tick;
            // A 1 ms interval is only requested; Windows timer resolution usually makes real ticks
            // about 15.6 ms, and tick-based timeouts are counted for that. Mono gives real 1 ms ticks,
            // so there the period is set to what Windows gives.
            TicTimer.Interval = Type.GetType("Mono.Runtime") == null ? 1 : 15.6;
            TicTimer.AutoReset = true;
            TicTimer.Start();

            //Параметры COM-порта...
            Port.BaudRate = 57600;
            Port.WriteBufferSize = 64;
            Port.ReadBufferSize = 64;
            Port.ReadTimeout = 10;
            Port.WriteTimeout = 10;
        }

        /// <summary>
        /// Передать данные в СОМ порт
        /// </summary>
        /// <param name="data"></param>
        public static bool TransmitData(byte[] data, int len)
        {
            try
            {
                // Any unsent bytes from a previous frame are dropped before writing, so a frame
                // must finish before the next one is sent.
                Link.Port.DiscardOutBuffer();
                Link.Port.Write(data, 0, len);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region SomeTools

        #region CyclicTimer...
        //Метод сработавший при срабатывании таймера
        private static void TicTimer_Tick(object sender, EventArgs e)
        {
            // No ticks are delivered until Sinc is set, so all timeouts stand still until then.
            if (Sinc == null) return;
            // Mono не вызывает DataReceived, поэтому принятое читается здесь, в каждом тике
            if (Port.IsOpen) ReceivedByte(null, null);
            if (Sinc.InvokeRequired)//Нужен вызов из другого потока
            {
                // Tic is passed without a null check; with no subscribers the invoke fails on the
                // form thread.
                Sinc.BeginInvoke(Tic);//Переназначаем вызов на поток формы
            }
            else//Или вызываем напрямую, если не требуется синхронизация.
            {
                Tic();
            }
        }
        #endregion
        #region ReceivedInByte...

        private static void ReceivedByte(object sender, SerialDataReceivedEventArgs e)//Приём в свободном формате
        {
            try
            {
                // Читает один поток за раз (тик или DataReceived), так байты идут по порядку
                lock (dReceiveLock)
                while (Link.Port.BytesToRead != 0)
                {
                    Byte byteTemp = (Byte)Link.Port.ReadByte();
                    // If Sinc is null this throws and the empty catch silently discards the rest
                    // of the read buffer.
                    if (Sinc.InvokeRequired)//Нужен вызов из другого потока
                    {
                        // Each byte is queued separately to the form thread, and BeginInvoke keeps
                        // their order.
                        Sinc.BeginInvoke(InByte, new object[] { byteTemp });//Переназначаем вызов на поток формы
                    }
                    else//Или вызываем напрямую, если не требуется синхронизация.
                    {
                        InByte(byteTemp);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        #endregion
        #region StructureHandler...
        public static T ReadStruct<T>(byte[] buffer)//Из буфера в структуру
        {
            // The buffer must be at least the marshalled size of T; the pin is released right
            // after the copy.
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            T result = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return result;
        }
        public static byte[] RawSerialize(object anything)//Из структуры в массив данных
        {
            int rawsize = Marshal.SizeOf(anything);
            byte[] rawdatas = new byte[rawsize];
            GCHandle handle = GCHandle.Alloc(rawdatas,
                GCHandleType.Pinned);
            IntPtr buffer = handle.AddrOfPinnedObject();
            Marshal.StructureToPtr(anything,
                buffer, false);
            handle.Free();
            return rawdatas;
        }
        #endregion

        #region PortsHandler...
        /// <summary>
        /// Список СОM портов
        /// </summary>
        /// <returns></returns>
        public static List<string> GetSerialPortsName()
        {
            string[] PortsNames = SerialPort.GetPortNames();
            List<string> PortsOk = new List<string>();
            // Removes duplicate names while keeping the first-seen order.
            for (int i = 0; i < PortsNames.Length; i++)//Проверка и фильтрация повторяющихся портов
            {
                if (PortsOk.Count != 0)
                {
                    for (int j = 0; j < PortsOk.Count; j++)
                    {
                        if (PortsNames[i] == PortsOk[j])
                        {
                            break;
                        }
                        else
                        {
                            if (j + 1 == PortsOk.Count) PortsOk.Add(PortsNames[i]);
                        }
                    }
                }
                else PortsOk.Add(PortsNames[i]);
            }
            return PortsOk;
        }
        #endregion
        #endregion
    }
}
