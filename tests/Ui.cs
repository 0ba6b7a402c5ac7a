/*
 * Runs the main window inside tests: Pump keeps its message queue moving until a condition holds,
 * Get and Call reach private fields and methods by reflection, and AnswerFileDialog fills in a
 * file dialog from a timer. StandIn starts the Python script on a fixed serial path and collects
 * its stdout for tests to query; WithUnits starts it before opening the window and ends it after
 * closing. Tests run one at a time, since they share that port, static operation events and Link's
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using interaction_with_equipment.Equipment;
using Xunit;
using Operation = interaction_with_equipment.Equipment.Operation;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DPS_CAN_Configurator.Tests
{
    /// <summary>
    /// Окно программы в тесте: крутит его очередь сообщений, пока условие не выполнится, и достаёт элементы по имени
    /// </summary>
    static class Ui
    {
        public static bool Pump(Func<bool> done, int ms = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // DoEvents handles timers, clicks and cross-thread updates on this thread; the 1 ms
            // sleep keeps the loop from spinning.
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            // Checked once more, so a condition met just at the deadline still counts.
            return done();
        }

        public static T Get<T>(object form, string name)
        {
            // GetField returns null for an unknown name, so a mistyped control name fails with a
            // NullReferenceException.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static void Call(object form, string name, params object[] args)
        {
            form.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        /// <summary>
        /// Отвечает на диалог выбора файла, как пользователь: вписывает имя и нажимает «Open»
        /// </summary>
        public static void AnswerFileDialog(string path)
        {
            // A Forms timer ticks on the UI thread, so it runs inside the modal loop of the dialog
            // opened by the following click.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms)
                {
                    // The file name box is the one combo box the user can type into.
                    ComboBox name = dialog.Controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle != ComboBoxStyle.DropDownList);
                    Button open = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Open");
                    if (name == null || open == null) continue;
                    // Disposed before clicking, so no later tick touches another dialog.
                    timer.Dispose();
                    name.Text = path;
                    open.PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        public static MainForm Open(Lang lang)
        {
            MainForm form = new MainForm(lang);
            form.Show();
            return form;
        }

        /// <summary>
        /// Тест с окном программы и заглушкой блоков units
        /// </summary>
        public static void WithUnits(Lang lang, Action<MainForm, StandIn> test, params string[] units)
        {
            using (StandIn unit = new StandIn(units))
            {
                MainForm form = Open(lang);
                try
                {
                    test(form, unit);
                }
                finally
                {
                    Close(form);
                }
            }
        }

        /// <summary>
        /// Окно закрывается, а его поиск и подписка на ход операций больше не мешают следующему тесту
        /// </summary>
        public static void Close(MainForm form)
        {
            Get<Operation.SearchJ1939>(form, "dSearch").EnableSearch = false;
            // CreateDelegate rebuilds a delegate with the same target and method, which counts as
            // equal, so this removes the form's handler; otherwise the static event would keep
            // calling a disposed form.
            Operation.Operation.Progress -= (Operation.Operation.Prgr)Delegate.CreateDelegate(typeof(Operation.Operation.Prgr), form, "Operation_Progress");
            Link.Sinc = null;
            form.Dispose();
        }
    }

    /// <summary>
    /// Заглушка блоков (stubs/dps_unit.py) на порту /dev/ttyUSB9, с её журналом
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public const string PortPath = "/dev/ttyUSB9";
        private readonly Process dProcess;
        private readonly List<string> dLog = new List<string>();

        public StandIn(params string[] units)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent directories from the test binaries until the script is found.
            while (!File.Exists(Path.Combine(root, "stubs/dps_unit.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string args = string.Concat(units.Select(u => " --unit " + u));
            // -u makes Python unbuffered, so each line arrives as soon as it is printed.
            dProcess = Process.Start(new ProcessStartInfo("python3", "-u " + root + "/stubs/dps_unit.py --link " + PortPath + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Lines arrive on another thread, so every access to dLog is locked.
            dProcess.OutputDataReceived += (s, e) => { if (e.Data != null) lock (dLog) dLog.Add(e.Data); };
            dProcess.BeginOutputReadLine();
            // The constructor returns only after the script logs that it is on the port.
            Assert.True(Ui.Pump(() => Has(" on " + PortPath)));
        }

        public bool Has(string text)
        {
            lock (dLog) return dLog.Any(line => line.Contains(text));
        }

        public int Count(string text)
        {
            lock (dLog) return dLog.Count(line => line.Contains(text));
        }

        public void Dispose()
        {
            // Sends SIGTERM through kill, then waits up to 5 s for the process to exit.
            Process.Start("kill", "-TERM " + dProcess.Id).WaitForExit();
            dProcess.WaitForExit(5000);
        }
    }
}
