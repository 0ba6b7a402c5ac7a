/*
 * Checks SaveModel and LoadModel, called by name through Ui, against what the form shows. One test
 * reads a unit, saves with one threshold, changes it and loads the file back; the other loads
 * plain text into a form that has read nothing.
 */
using System.Data;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DPS_CAN_Configurator.Tests
{
    /// <summary>
    /// Настройки на экране в файл и обратно
    /// </summary>
    public class FileTests
    {
        private readonly Lang lang = Program.LoadLang();

        [Fact]
        public void SavedModelLoadsBackWithTheSameSettingsAndTheTablesOnScreen()
        {
            // Fixed name in the temp folder; an earlier run's file is overwritten by File.Create.
            string path = Path.Combine(Path.GetTempPath(), "model.xml");
            Ui.WithUnits(lang, (form, unit) =>
            {
                ConfigurationTests.Read(form, lang);
                NumericUpDown porogMax = Ui.Get<NumericUpDown>(form, "numericPorogMax");
                porogMax.Value = 3100;
                Ui.Call(form, "SaveModel", path);
                porogMax.Value = 4444;
                DataGridView grid = Ui.Get<DataGridView[]>(form, "dGrids")[0];
                DataTable table = (DataTable)grid.DataSource;
                Ui.Call(form, "LoadModel", path);
                Assert.Equal(3100, porogMax.Value);
                Assert.Equal(500, Ui.Get<NumericUpDown>(form, "numericPorogMin").Value);
                // The serial number comes back from the file, not from the screen.
                Assert.Equal(1001u, Ui.Get<Model>(form, "dModel").ProdSettings.SerialNumber);
                // Tables are not in the file, so the grid must still hold the very same DataTable
                // object.
                Assert.Same(table, grid.DataSource);
                Assert.True(Ui.Get<Button>(form, "buttonWrite").Enabled);
            }, "1:30:1001");
        }

        [Fact]
        public void FileThatIsNoSavedModelLeavesTheScreenAndSaysErrorFormat()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "просто текст");
            MainForm form = Ui.Open(lang);
            try
            {
                Ui.Call(form, "LoadModel", path);
                Assert.Equal(lang.ErrorFormat, Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel").Text);
                // Nothing was read and the load failed, so dModel stays null and Write disabled.
                Assert.Null(Ui.Get<Model>(form, "dModel"));
                Assert.False(Ui.Get<Button>(form, "buttonWrite").Enabled);
            }
            finally
            {
                Ui.Close(form);
                File.Delete(path);
            }
        }
    }
}
