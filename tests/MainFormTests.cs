using System.Windows.Forms;
using Xunit;
using Operation = interaction_with_equipment.Equipment.Operation.Operation;

namespace DPS_CAN_Configurator.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void WindowOpensWithResourceTextsAndShowsProgress()
        {
            Lang lang = Program.LoadLang();
            foreach (var field in typeof(Lang).GetFields())
                Assert.False(string.IsNullOrEmpty((string)field.GetValue(lang)), field.Name);
            Assert.Equal("Ошибка!", lang.Error);
            using (MainForm form = new MainForm(lang))
            {
                form.Show();
                Operation.InProgress(40, lang.SuccessRead);
                ToolStripStatusLabel status = Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel");
                Assert.True(Ui.Pump(() => status.Text == lang.SuccessRead));
                Assert.Equal(40, Ui.Get<ToolStripProgressBar>(form, "toolStripProgressBar").Value);
            }
        }
    }
}
