/*
 * Runs the main window: the link and operation layers get the window as their sink, SearchJ1939
 * finds units on the line, and the found unit's identity and live values are shown. Reading goes
 * through Controller into a Model whose thresholds go into the numeric fields and whose three
 * DataTables are bound straight to the three grids, so grid edits change the model itself.
 * Writing, saving and loading all start from that same model. Search is switched off before each
 * read, write and firmware update and back on when their completion arrives. Progress of any
 * operation goes to the status strip.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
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
        /// <summary>
        /// Source of every label, button and status text; the same object is handed to Controller.
        /// </summary>
        private Lang lg;
        /// <summary>
        /// Subscribed in the constructor; its EnableSearch flag is the switch the window turns off
        /// and on around other operations.
        /// </summary>
        private Operation.SearchJ1939 dSearch = new Operation.SearchJ1939();
        /// <summary>
        /// Подключенный блок: адрес и производственные настройки
        /// </summary>
        private ProdSettingsJ1939_ dUnit;
        /// <summary>
        /// Все блоки, ответившие при поиске
        /// </summary>
        private List<ProdSettingsJ1939_> dUnits;
        /// <summary>
        /// Reads and writes a unit's whole Model; built in the constructor with the same Lang.
        /// </summary>
        private Controller dController;
        /// <summary>
        /// Настройки блока на экране
        /// </summary>
        private Model dModel;
        /// <summary>
        /// One grid per tab; grid i shows table i of the model, so its DataSource is the model's
        /// own DataTable.
        /// </summary>
        private DataGridView[] dGrids = new DataGridView[3];
        /// <summary>
        /// Its Name is set from Lang in the constructor, together with the Reset button text.
        /// </summary>
        private DefaultJ1939 dDefault = new DefaultJ1939();
        /// <summary>
        /// Its Name is set together with the Update button text; its Completion ends both single
        /// and group updates.
        /// </summary>
        private WriteFirmwareJ1939 dFirmware = new WriteFirmwareJ1939();

        public MainForm(Lang l)
        {
            InitializeComponent();
            lg = l;
            // Seven lines, one per row that DSearch_Completion writes into labelInfo in the same
            // order.
            labelInfoNames.Text = string.Join("\n", lg.DeviceType, lg.SerialNumber, lg.ConfigurationVersion, lg.FirmwareVersion,
                                              lg.ProtocolVersion, lg.HardwareVersion, lg.CalibrationDate);
            // Eight lines matching the eight values DSearch_Value writes, e.g. line three is Load
            // 1 and line four Temp 1.
            labelValueNames.Text = string.Join("\n", lg.CodeADC, lg.Pressure, lg.Load + " 1", lg.Temp + " 1",
                                               lg.Load + " 2", lg.Temp + " 2", lg.Load + " 3", lg.Temp + " 3");
            labelPorogMax.Text = lg.UpThrDPS;
            labelPorogMin.Text = lg.LowThrDPS;
            buttonRead.Text = lg.ReadParam;
            buttonWrite.Text = lg.WriteParam;
            buttonSave.Text = lg.SaveFile;
            buttonLoad.Text = lg.ReadFile;
            // Chained assignment gives the button and the operation the same text.
            buttonReset.Text = dDefault.Name = lg.Reset;
            buttonUpdate.Text = dFirmware.Name = lg.Update;
            dFirmware.Completion += DFirmware_Completion;
            for (int i = 0; i < 3; i++)
            {
                DataGridView grid = dGrids[i] = new DataGridView { Dock = DockStyle.Fill };
                // Each lambda captures its own grid, declared inside the loop.
                grid.DataBindingComplete += (s, e) =>
                {
                    // Only a three-column table gets the pressure and load headers; column 0 keeps
                    // its bound header, and any other shape is left as bound.
                    if (grid.Columns.Count != 3) return;
                    grid.Columns[1].HeaderText = lg.Pressure;
                    grid.Columns[2].HeaderText = lg.Load;
                };
                TabPage page = new TabPage(lg.Table + " " + (i + 1));
                page.Controls.Add(grid);
                tabControlTables.TabPages.Add(page);
            }
            // Static event: progress of every Operation arrives here, not only of those this
            // window starts.
            Operation.Operation.Progress += Operation_Progress;
            dController = new Controller(lg);
            dController.Completion += DController_Completion;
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
            // With no serial port the user is told at once; search is switched on anyway.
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
            // ToolStripProgressBar.Value throws outside 0–100, so e.g. 130 shows as 100 and -5 as
            // 0.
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
            // Read, Reset and Update need a unit; Write and Save keep whatever ShowModel last set.
            buttonRead.Enabled = buttonReset.Enabled = buttonUpdate.Enabled = pr != null;
            // The group button appears only when more than one unit answered.
            buttonUpdateGroup.Visible = pr != null && pr.Count > 1;
            if (pr == null)
            {
                // A lost unit may mean the port is gone, so the port check is repeated.
                if (Link.GetSerialPortsName().Count == 0) toolStripStatusLabel.Text = lg.ErrorCOMport;
                return;
            }
            dUnits = pr;
            // dUnits keeps the whole list for a group update; dUnit is the one the search settled
            // on.
            dUnit = pr[index];
            // E.g. units 3 and 5 give the update text followed by " (3, 5)".
            buttonUpdateGroup.Text = lg.Update + " (" + string.Join(", ", pr.Select(u => u.BlockNumber)) + ")";
            ProdSettingsJ1939 p = dUnit.pCAN;
            // Date1 holds two single-byte fields and then a two-byte number read with
            // BitConverter, so bytes {1, 2, 10, 0} on a little-endian machine show as 01.02.10.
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
            // Search stays off until a unit is picked in comboBoxUnits.
            dSearch.EnableSearch = false;
            comboBoxUnits.Items.Clear();
            foreach (var unit in pr)
                comboBoxUnits.Items.Add(unit.BlockNumber);
            toolStripStatusLabel.Text = lg.Multiple;
        }

        private void comboBoxUnits_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Items.Clear can leave the index at -1; with nothing selected nothing restarts.
            if (comboBoxUnits.SelectedIndex < 0) return;
            // Search restarts on the chosen block number.
            dSearch.ReStart((int)comboBoxUnits.SelectedItem);
            dSearch.EnableSearch = true;
        }
        #endregion

        #region Чтение и запись настроек
        /// <summary>
        /// Пороги и таблицы модели на экран; таблицы ЦДД (тип 28) в пересчитанном виде, как их пишет Controller
        /// </summary>
        private void ShowModel(Model model)
        {
            dModel = model;
            // Type 28 switches both the threshold labels and which table set is bound.
            bool dds = model.ProdSettings.TypeDevice == 28;
            labelPorogMax.Text = dds ? lg.UpThrDDS : lg.UpThrDPS;
            labelPorogMin.Text = dds ? lg.LowThrDDS : lg.LowThrDPS;
            numericPorogMax.Value = model.UserSettings.PorogMax;
            numericPorogMin.Value = model.UserSettings.PorogMin;
            // Either set may be null; then tables?[i] unbinds every grid and Write stays off,
            // while Save is still allowed.
            DataTable[] tables = dds ? model.Table_ : model.Table;
            for (int i = 0; i < 3; i++)
                dGrids[i].DataSource = tables?[i];
            buttonWrite.Enabled = tables != null;
            buttonSave.Enabled = true;
        }

        /// <summary>
        /// Модель на экране с порогами из полей ввода; таблицы в ней уже правятся в сетках
        /// </summary>
        private Model ScreenModel()
        {
            // Overwrites the shown model in place; both fields top out at 65535, so the cast stays
            // in range. dModel is set, since Write and Save are enabled only by ShowModel.
            dModel.UserSettings.PorogMax = (ushort)numericPorogMax.Value;
            dModel.UserSettings.PorogMin = (ushort)numericPorogMin.Value;
            return dModel;
        }

        private void buttonRead_Click(object sender, EventArgs e)
        {
            // Whatever the status, DController_Completion switches search back on.
            dSearch.EnableSearch = false;
            dController.GetModel(1234, (uint)dUnit.BlockNumber);
        }

        /// <summary>
        /// SetModel ждёт ответов блока, поэтому идёт не в потоке окна
        /// </summary>
        private void buttonWrite_Click(object sender, EventArgs e)
        {
            // The fields are read here, on the window's thread; the task gets only the model and
            // the unit number.
            Model model = ScreenModel();
            uint unit = (uint)dUnit.BlockNumber;
            dSearch.EnableSearch = false;
            Task.Run(() => dController.SetModel(model, 1234, unit));
        }

        /// <summary>
        /// Конец чтения (1), записи с проверкой (2) или ошибка (0); может прийти из другого потока
        /// </summary>
        private void DController_Completion(uint status, Model model)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Controller.FinishExec(DController_Completion), status, model);
                return;
            }
            // A null model leaves the screen as it was.
            if (model != null) ShowModel(model);
            dSearch.EnableSearch = true;
        }
        #endregion

        #region Файл настроек
        private void buttonSave_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog { Filter = "XML (*.xml)|*.xml" };
            if (dialog.ShowDialog() == DialogResult.OK) SaveModel(dialog.FileName);
        }

        private void buttonLoad_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "XML (*.xml)|*.xml" };
            if (dialog.ShowDialog() == DialogResult.OK) LoadModel(dialog.FileName);
        }

        private void SaveModel(string path)
        {
            // File.Create truncates an existing file; the thresholds saved are those now in the
            // fields, not the last ones read.
            using (FileStream file = File.Create(path))
                new DataContractSerializer(typeof(Model)).WriteObject(file, ScreenModel());
        }

        /// <summary>
        /// Таблицы в файле не хранятся: загруженная модель берёт те, что на экране
        /// </summary>
        private void LoadModel(string path)
        {
            Model model;
            try
            {
                // A missing file, unreadable XML or another root type all land in the catch,
                // leaving dModel and the screen untouched.
                using (FileStream file = File.OpenRead(path))
                    model = (Model)new DataContractSerializer(typeof(Model)).ReadObject(file);
            }
            catch (Exception)
            {
                toolStripStatusLabel.Text = lg.ErrorFormat;
                return;
            }
            // With nothing read yet both are null, so the grids empty and Write stays disabled.
            model.Table = dModel?.Table;
            model.Table_ = dModel?.Table_;
            ShowModel(model);
        }
        #endregion

        #region Сброс и обновление ПО
        private void buttonReset_Click(object sender, EventArgs e)
        {
            // Unlike read, write and update, reset leaves search running.
            dDefault.Start(dUnit.BlockNumber);
        }

        /// <summary>
        /// Обновление подключенного блока или, групповой кнопкой, всех блоков на линии; файл .cod спрашивает сама операция
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            // The connected unit's type is also used for every unit in a group update.
            byte type = (byte)dUnit.pCAN.TypeDevice;
            dSearch.EnableSearch = false;
            // Both buttons share this handler; sender picks one unit or every unit from the last
            // search.
            bool started = sender == buttonUpdateGroup
                ? dFirmware.Start(dUnits.Select(u => (byte)u.BlockNumber).ToArray(), type, false)
                : dFirmware.Start((byte)dUnit.BlockNumber, type, false);
            // A refused start still needs search back on and an error in the status, so the
            // completion handler is called directly.
            if (!started) DFirmware_Completion(false);
        }

        /// <summary>
        /// Итог обновления встаёт в строку состояния после последнего сообщения самой операции
        /// </summary>
        private void DFirmware_Completion(bool b)
        {
            // BeginInvoke queues the final 100% message behind any progress already queued, even
            // when called on the window's thread.
            BeginInvoke(new Operation.Operation.Prgr(Operation.Operation.InProgress), 100, b ? lg.Success : lg.Error);
            dSearch.EnableSearch = true;
        }
        #endregion
    }
}
