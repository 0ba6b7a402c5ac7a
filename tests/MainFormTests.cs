/*
 * Drives the main window through its controls and checks what it shows: texts loaded from the
 * language resources, the status bar after a static progress report, and the unit list and labels
 * as the process started by StandIn appears, disappears and reappears. Controls are reached by
 * field name through Ui.Get, and every wait goes through Ui.Pump so the window's message queue
 * keeps running.
 */
using System.Windows.Forms;
using Xunit;
using Operation = interaction_with_equipment.Equipment.Operation.Operation;

namespace DPS_CAN_Configurator.Tests
{
    public class MainFormTests
    {
        private readonly Lang lang = Program.LoadLang();

        [Fact]
        public void WindowOpensWithResourceTextsAndShowsProgress()
        {
            // Every public field of Lang is read as a string, so an empty text fails here with the
            // field's name as the message.
            foreach (var field in typeof(Lang).GetFields())
                Assert.False(string.IsNullOrEmpty((string)field.GetValue(lang)), field.Name);
            MainForm form = Ui.Open(lang);
            try
            {
                Assert.StartsWith("Тип устройства\nСерийный номер", Ui.Get<Label>(form, "labelInfoNames").Text);
                // The report goes through the static Operation event, so the form sees it only
                // because it subscribed when it was created.
                Operation.InProgress(40, lang.SuccessRead);
                ToolStripStatusLabel status = Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel");
                Assert.True(Ui.Pump(() => status.Text == lang.SuccessRead));
                Assert.Equal(40, Ui.Get<ToolStripProgressBar>(form, "toolStripProgressBar").Value);
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void FindsTheUnitShowsItsValuesAndFindsItAgainAfterItWasLost()
        {
            MainForm form = Ui.Open(lang);
            try
            {
                Label info = Ui.Get<Label>(form, "labelInfo"), value = Ui.Get<Label>(form, "labelValue");
                using (new StandIn("1:30:1001"))
                {
                    // In "1:30:1001" the 30 comes out as the device type and 1001 as the serial
                    // number, the first two lines of the info label.
                    Assert.True(Ui.Pump(() => info.Text == "30\n1001\n1\n2\n1\n3\n13.12.2026"), info.Text);
                    Assert.True(Ui.Pump(() => value.Text.Contains(lang.kPa)));
                    string first = value.Text;
                    // A second, different value shows that the readings keep refreshing rather
                    // than being shown once.
                    Assert.True(Ui.Pump(() => value.Text != first && value.Text != ""));
                }
                Assert.True(Ui.Pump(() => info.Text == "" && value.Text == ""));
                using (new StandIn("1:30:1001"))
                    Assert.True(Ui.Pump(() => info.Text.StartsWith("30\n1001\n")));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void WithSeveralUnitsTheUserChoosesOne()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                ComboBox units = Ui.Get<ComboBox>(form, "comboBoxUnits");
                Assert.True(Ui.Pump(() => units.Items.Count == 2));
                Assert.Equal(lang.Multiple, Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel").Text);
                // Assigning the boxed number 2 selects the item equal to it, the unit given as
                // "2:31:2002".
                units.SelectedItem = 2;
                Label info = Ui.Get<Label>(form, "labelInfo");
                Assert.True(Ui.Pump(() => info.Text.StartsWith("31\n2002\n")), info.Text);
            }, "1:30:1001", "2:31:2002");
        }
    }
}
