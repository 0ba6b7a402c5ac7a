using System;
using System.Windows.Forms;
using interaction_with_equipment.Equipment;
using Operation = interaction_with_equipment.Equipment.Operation;

namespace DPS_CAN_Configurator
{
    /// <summary>
    /// Главное окно: блок на линии, его значения и настройки, ход операций в строке состояния
    /// </summary>
    partial class MainForm : Form
    {
        private Lang lg;

        public MainForm(Lang l)
        {
            InitializeComponent();
            lg = l;
            Operation.Operation.Progress += Operation_Progress;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Окно получает тики и байты линии, когда у него уже есть дескриптор
            Link.Sinc = this;
            Operation.Operation.Sinc = this;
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
    }
}
