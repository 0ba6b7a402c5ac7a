/*
 * Drives MainForm end to end through its own buttons and private fields, reached by name through
 * Ui, against units set up by Ui.WithUnits from a description string. Read is shared with
 * FileTests: it waits until search enables the read button, clicks it and waits for Controller
 * status 1. The write tests then wait for a second completion and check its status (2 after a
 * checked write, 0 on error) along with what the unit logged. The description's middle field is
 * 30, 28 or 29 to match the device type each test needs.
 */
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using interaction_with_equipment.Equipment.Operation.J1939;
using Xunit;

namespace DPS_CAN_Configurator.Tests
{
    /// <summary>
    /// Чтение и запись всех настроек блока кнопками окна
    /// </summary>
    public class ConfigurationTests
    {
        private readonly Lang lang = Program.LoadLang();

        /// <summary>
        /// Окно находит блок и читает его настройки; в список попадают итоги Controller
        /// </summary>
        internal static List<uint> Read(MainForm form, Lang lang)
        {
            List<uint> completions = new List<uint>();
            // Subscribed before the click so this read's completion is recorded; the form's own
            // handler runs as well.
            Ui.Get<Controller>(form, "dController").Completion += (status, model) => completions.Add(status);
            Button read = Ui.Get<Button>(form, "buttonRead");
            // Read becomes enabled only once search reports a unit.
            Assert.True(Ui.Pump(() => read.Enabled));
            read.PerformClick();
            Assert.True(Ui.Pump(() => completions.Contains(1)));
            return completions;
        }

        private static DataTable Table(MainForm form, int i)
        {
            // Edits to this DataTable reach the model that Write sends, since the grid is bound to
            // the model's own table.
            return (DataTable)Ui.Get<DataGridView[]>(form, "dGrids")[i].DataSource;
        }

        [Fact]
        public void ReadShowsTheUnitsThresholdsAndTables()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                Read(form, lang);
                Assert.Equal(3000, Ui.Get<NumericUpDown>(form, "numericPorogMax").Value);
                Assert.Equal(500, Ui.Get<NumericUpDown>(form, "numericPorogMin").Value);
                // Table 3 (index 2) has five rows; row 4 holds pressure 4000 as ushort and load
                // 3000 as float.
                Assert.Equal(5, Table(form, 2).Rows.Count);
                Assert.Equal((ushort)4000, Table(form, 2).Rows[4][1]);
                Assert.Equal(3000f, Table(form, 2).Rows[4][2]);
                Assert.True(Ui.Get<Button>(form, "buttonWrite").Enabled);
            }, "1:30:1001");
        }

        [Fact]
        public void WriteSendsTheEditedThresholdAndTableRowAndReadsThemBack()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                List<uint> completions = Read(form, lang);
                Ui.Get<NumericUpDown>(form, "numericPorogMax").Value = 3333;
                // The cell is changed through the bound table, as a grid edit would change it.
                Table(form, 0).Rows[1][1] = (ushort)1111;
                Ui.Get<Button>(form, "buttonWrite").PerformClick();
                // Count 2 is the read's completion plus the write's.
                Assert.True(Ui.Pump(() => completions.Count == 2));
                Assert.Equal(2u, completions[1]);
                // The unit must log both block writes and a reboot; the hex is compared exactly as
                // logged.
                Assert.True(unit.Has("write 0x08007800, 11 words: 00000000000000000100ff1800000000000000006400000008000400050df401"));
                Assert.True(unit.Has("write 0x08007C00, 252 words: 00000000000000005704000000007a43"));
                Assert.True(unit.Has("reboot"));
                // After the checked write the edited values are still what the form shows.
                Assert.Equal(3333, Ui.Get<NumericUpDown>(form, "numericPorogMax").Value);
                Assert.Equal((ushort)1111, Table(form, 0).Rows[1][1]);
                Assert.Equal(lang.SuccessSave, Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel").Text);
            }, "1:30:1001");
        }

        [Fact]
        public void TypeTwentyEightTableIsShownInThousandthsAndWrittenScaledBack()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                List<uint> completions = Read(form, lang);
                // For type 28 the shown cell is 1, and the edited 2.5 must reach the unit scaled
                // back.
                Assert.Equal(1f, Table(form, 0).Rows[1][1]);
                Table(form, 0).Rows[1][1] = 2.5f;
                Ui.Get<Button>(form, "buttonWrite").PerformClick();
                Assert.True(Ui.Pump(() => completions.Count == 2));
                Assert.Equal(2u, completions[1]);
                Assert.True(unit.Has("write 0x08007C00, 252 words: 0000000000000000c409000000007a43"));
                Assert.Equal(2.5f, Table(form, 0).Rows[1][1]);
            }, "1:28:1001");
        }

        [Fact]
        public void WriteToAnUnknownDeviceTypeEndsInError()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                List<uint> completions = Read(form, lang);
                Ui.Get<Button>(form, "buttonWrite").PerformClick();
                Assert.True(Ui.Pump(() => completions.Count == 2));
                // Type 29 ends with status 0 and no table write.
                Assert.Equal(0u, completions[1]);
                Assert.False(unit.Has("write 0x08007C00"));
                // Pumped, because the error text arrives through BeginInvoke.
                Assert.True(Ui.Pump(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel").Text == lang.Error));
            }, "1:29:1001");
        }

        [Fact]
        public void ReadStepsStoppedBeforeTheirTimeRunsOutReportNothing()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                // Waiting for Read ensures a unit was found before the bare operations start.
                Assert.True(Ui.Pump(() => Ui.Get<Button>(form, "buttonRead").Enabled));
                List<bool> completions = new List<bool>();
                GetUserSettingsJ1939 user = new GetUserSettingsJ1939();
                GetParametrJ1939 parametr = new GetParametrJ1939();
                GetTableJ1939 table = new GetTableJ1939();
                user.Completion += (b, pr) => completions.Add(b);
                parametr.Completion += (b, pr) => completions.Add(b);
                table.Completion += (b, pr) => completions.Add(b);
                // Each operation must accept the start before being stopped.
                Assert.True(user.Start((byte)7, 10) && parametr.Start((byte)7, 10) && table.Start((byte)7, 10));
                user.Stop();
                parametr.Stop();
                table.Stop();
                // The pump's result is ignored: it is expected to run out with no completion.
                Ui.Pump(() => completions.Count != 0, 1000);
                Assert.Empty(completions);
            }, "1:30:1001");
        }
    }
}
