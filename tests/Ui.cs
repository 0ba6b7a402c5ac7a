using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DPS_CAN_Configurator.Tests
{
    /// <summary>
    /// Крутит очередь сообщений окна, пока условие не выполнится, и достаёт его элементы по имени
    /// </summary>
    static class Ui
    {
        public static bool Pump(Func<bool> done, int ms = 5000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            return done();
        }

        public static T Get<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
