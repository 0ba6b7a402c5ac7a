/*
 * Tests resetting a unit and writing its firmware from a .cod file, each against a window and a
 * StandIn process, judging the outcome by the status bar and by the lines the process logs. Cod
 * builds the file on disk, Update waits for a button to be usable, arms the file-dialog answer and
 * clicks it, and UpdateWithLineLostAt closes the serial line mid-update to check that the
 * operation reports failure once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using interaction_with_equipment.Equipment;
using interaction_with_equipment.Equipment.Operation.J1939;
using Xunit;

namespace DPS_CAN_Configurator.Tests
{
    /// <summary>
    /// Сброс блока к заводским настройкам и обновление его ПО файлом .cod
    /// </summary>
    public class ResetAndUpdateTests
    {
        private readonly Lang lang = Program.LoadLang();

        /// <summary>
        /// Файл .cod: строки [длина, 4 байта адреса, данные] и 6 байт в конце, третий из них - тип устройства
        /// </summary>
        private static string Cod(byte type, out string[] rows)
        {
            List<byte> file = new List<byte>();
            rows = new string[3];
            for (int i = 0; i < 3; i++)
            {
                byte[] row = new byte[] { (byte)(i == 2 ? 5 : 16), (byte)(i * 16), 0, 0, 8 }
                    .Concat(Enumerable.Range(i * 16, i == 2 ? 5 : 16).Select(b => (byte)b)).ToArray();
                // Each row is also kept as lowercase hex for matching the log, e.g. the third row
                // is "0520000008" followed by "2021222324".
                rows[i] = string.Concat(row.Select(b => b.ToString("x2")));
                file.AddRange(row);
            }
            // The rows take 21 + 21 + 10 = 52 bytes, the total the unit must report; these six
            // trailing bytes are not a row.
            file.AddRange(new byte[] { 0xAA, 0xBB, type, 0, 0, 0 });
            // The name depends only on the type, so two files of the same type overwrite each
            // other.
            string path = Path.Combine(Path.GetTempPath(), "fw" + type + ".cod");
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        private static ToolStripStatusLabel Status(MainForm form)
        {
            return Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel");
        }

        private static void Update(MainForm form, string button, string cod)
        {
            Button update = Ui.Get<Button>(form, button);
            // Clicking a disabled or hidden button would do nothing, so the wait comes first.
            Assert.True(Ui.Pump(() => update.Enabled && update.Visible));
            // The answer is armed before the click because the dialog opens modally inside that
            // click.
            Ui.AnswerFileDialog(cod);
            update.PerformClick();
        }

        [Fact]
        public void ResetThenReadShowsTheDefaults()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                // After the read one completion is recorded, so the write makes two and the second
                // read three.
                List<uint> completions = ConfigurationTests.Read(form, lang);
                NumericUpDown porogMax = Ui.Get<NumericUpDown>(form, "numericPorogMax");
                // 3333 differs from the value expected after the reset, so reading back 3000 shows
                // that the reset took effect rather than the written value surviving.
                porogMax.Value = 3333;
                Ui.Get<Button>(form, "buttonWrite").PerformClick();
                Assert.True(Ui.Pump(() => completions.Count == 2));
                Ui.Get<Button>(form, "buttonReset").PerformClick();
                Assert.True(Ui.Pump(() => unit.Has("unit 1: defaults restored")));
                Assert.StartsWith(lang.Reset, Status(form).Text);
                Ui.Get<Button>(form, "buttonRead").PerformClick();
                Assert.True(Ui.Pump(() => completions.Count == 3));
                Assert.Equal(3000, porogMax.Value);
            }, "1:30:1001");
        }

        [Fact]
        public void UpdateGivesTheUnitExactlyTheRowsOfTheFile()
        {
            string[] rows;
            string cod = Cod(30, out rows);
            Ui.WithUnits(lang, (form, unit) =>
            {
                Update(form, "buttonUpdate", cod);
                Assert.True(Ui.Pump(() => Status(form).Text == lang.Success), Status(form).Text);
                for (int i = 0; i < 3; i++)
                    Assert.True(unit.Has("unit 1: firmware row " + (i + 1) + ": " + rows[i] + ";"), rows[i]);
                // Shows that the whole file except its six-byte tail reached the unit, and the
                // count of 3 that no row was sent twice.
                Assert.True(unit.Has("stored 3 rows, 52 bytes"));
                Assert.Equal(3, unit.Count("firmware row"));
            }, "1:30:1001");
        }

        [Fact]
        public void FileForAnotherDeviceTypeIsRefused()
        {
            string[] rows;
            string cod = Cod(31, out rows);
            Ui.WithUnits(lang, (form, unit) =>
            {
                Update(form, "buttonUpdate", cod);
                Assert.True(Ui.Pump(() => Status(form).Text == lang.Error), Status(form).Text);
                // Without a reboot line, the refused file never started the update.
                Assert.False(unit.Has("reboot"));
            }, "1:30:1001");
        }

        [Fact]
        public void GroupUpdateGivesEveryRowToBothUnits()
        {
            string[] rows;
            string cod = Cod(30, out rows);
            Ui.WithUnits(lang, (form, unit) =>
            {
                ComboBox units = Ui.Get<ComboBox>(form, "comboBoxUnits");
                Assert.True(Ui.Pump(() => units.Items.Count == 2));
                // Unit 1 is selected, yet the group update must still reach unit 2.
                units.SelectedItem = 1;
                Update(form, "buttonUpdateGroup", cod);
                Assert.True(Ui.Pump(() => Status(form).Text == lang.Success), Status(form).Text);
                for (int u = 1; u <= 2; u++)
                {
                    for (int i = 0; i < 3; i++)
                        Assert.True(unit.Has("unit " + u + ": firmware row " + (i + 1) + ": " + rows[i] + ";"), u + ": " + rows[i]);
                    // The total is logged on the same line as the last row of each unit.
                    Assert.True(unit.Has("unit " + u + ": firmware row 3: " + rows[2] + "; stored 3 rows, 52 bytes"));
                }
                Assert.Equal(6, unit.Count("firmware row"));
            }, "1:30:1001", "2:30:2002");
        }

        /// <summary>
        /// Обновление, у которого линия закрывается, когда операция сообщает message: итоги операции в списке
        /// </summary>
        private static List<bool> UpdateWithLineLostAt(MainForm form, string message)
        {
            string[] rows;
            WriteFirmwareJ1939 firmware = Ui.Get<WriteFirmwareJ1939>(form, "dFirmware");
            List<bool> completions = new List<bool>();
            firmware.Completion += completions.Add;
            // The line closes inside the progress handler at the first message ending with the
            // given text, so the failure hits the step that follows it.
            firmware.Progress += (percent, text) => { if (text.EndsWith(message)) Link.Port.Close(); };
            Update(form, "buttonUpdate", Cod(30, out rows));
            Assert.True(Ui.Pump(() => completions.Count != 0));
            // Pumping up to 2 s more lets a second, unwanted completion show up before the list is
            // returned.
            Ui.Pump(() => completions.Count > 1, 2000);
            return completions;
        }

        [Fact]
        public void AFrameThatCannotBeSentEndsTheUpdateOnceWithAnError()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                // Exactly one completion, reporting failure, and no row reached the unit.
                Assert.Equal(new[] { false }, UpdateWithLineLostAt(form, "Выполняю..."));
                Assert.False(unit.Has("firmware row"));
            }, "1:30:1001");
        }

        [Fact]
        public void AResetThatCannotBeSentWhileEnteringTheBootloaderEndsTheUpdateOnce()
        {
            Ui.WithUnits(lang, (form, unit) =>
            {
                Assert.Equal(new[] { false }, UpdateWithLineLostAt(form, "Получаем информацию о загрузчике..."));
                Assert.False(unit.Has("flash erased"));
            }, "1:30:1001");
        }
    }
}
