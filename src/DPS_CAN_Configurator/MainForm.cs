using System;
using System.Collections.Generic;
using System.Windows.Forms;
using interaction_with_equipment.Equipment;
using interaction_with_equipment.Equipment.Operation.J1939;
using Operation = interaction_with_equipment.Equipment.Operation;

namespace DPS_CAN_Configurator
{
    /// <summary>
    /// Главное окно: блок на линии, его значения и настройки, ход операций в строке состояния
    /// </summary>
    partial class MainForm : Form
    {
        private Lang lg;
        private Operation.SearchJ1939 dSearch = new Operation.SearchJ1939();
        /// <summary>
        /// Подключенный блок: адрес и производственные настройки
        /// </summary>
        private ProdSettingsJ1939_ dUnit;

        public MainForm(Lang l)
        {
            InitializeComponent();
            lg = l;
            labelInfoNames.Text = string.Join("\n", lg.DeviceType, lg.SerialNumber, lg.ConfigurationVersion, lg.FirmwareVersion,
                                              lg.ProtocolVersion, lg.HardwareVersion, lg.CalibrationDate);
            labelValueNames.Text = string.Join("\n", lg.CodeADC, lg.Pressure, lg.Load + " 1", lg.Temp + " 1",
                                               lg.Load + " 2", lg.Temp + " 2", lg.Load + " 3", lg.Temp + " 3");
            Operation.Operation.Progress += Operation_Progress;
            dSearch.Completion += DSearch_Completion;
            dSearch.Value += DSearch_Value;
            dSearch.MultipleSensors += DSearch_MultipleSensors;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Окно получает тики и байты линии, когда у него уже есть дескриптор
            Link.Sinc = this;
            Operation.Operation.Sinc = this;
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (Link.GetSerialPortsName().Count == 0) toolStripStatusLabel.Text = lg.ErrorCOMport;
            dSearch.EnableSearch = true;
        }

        /// <summary>
        /// Ход любой операции; может прийти из другого потока
        /// </summary>
        private void Operation_Progress(int percent, string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Operation.Operation.Prgr(Operation_Progress), percent, message);
                return;
            }
            toolStripProgressBar.Value = Math.Max(0, Math.Min(100, percent));
            toolStripStatusLabel.Text = message;
        }

        #region Поиск блока
        /// <summary>
        /// Блок на связи (pr[index]) или потерян (null)
        /// </summary>
        private void DSearch_Completion(List<ProdSettingsJ1939_> pr, int index)
        {
            labelInfo.Text = "";
            labelValue.Text = "";
            if (pr == null)
            {
                if (Link.GetSerialPortsName().Count == 0) toolStripStatusLabel.Text = lg.ErrorCOMport;
                return;
            }
            dUnit = pr[index];
            ProdSettingsJ1939 p = dUnit.pCAN;
            labelInfo.Text = string.Join("\n", p.TypeDevice, p.SerialNumber, p.ConfigVer, p.FirmwareVer, p.ProtocolVer, p.HardwareVer,
                                         string.Format("{0:00}.{1:00}.{2}", p.Date1[0], p.Date1[1], BitConverter.ToUInt16(p.Date1, 2)));
        }

        private void DSearch_Value(ValueJ1939 v)
        {
            labelValue.Text = string.Join("\n", v.SensorVoltage, v.SensorPressure + " " + lg.kPa, v.Load1 + " " + lg.Kg, v.Temp1,
                                          v.Load2 + " " + lg.Kg, v.Temp2, v.Load3 + " " + lg.Kg, v.Temp3);
        }

        /// <summary>
        /// На линии несколько блоков: поиск ждёт, пока пользователь выберет один
        /// </summary>
        private void DSearch_MultipleSensors(List<ProdSettingsJ1939_> pr)
        {
            dSearch.EnableSearch = false;
            comboBoxUnits.Items.Clear();
            foreach (var unit in pr)
                comboBoxUnits.Items.Add(unit.BlockNumber);
            toolStripStatusLabel.Text = lg.Multiple;
        }

        private void comboBoxUnits_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBoxUnits.SelectedIndex < 0) return;
            dSearch.ReStart((int)comboBoxUnits.SelectedItem);
            dSearch.EnableSearch = true;
        }
        #endregion
    }
}
