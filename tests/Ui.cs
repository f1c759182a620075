/*
 * Test helpers that drive the WinForms message loop by polling and reach members through
 * reflection, so tests can wait for UI state and read or change private fields. Get, Set and Call
 * take either an instance or a Type, and a Type means a static member, so null is passed as the
 * target.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Program.Tests
{
    /// <summary>Drives the forms' message loop and reaches their private members.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Covers private and public, instance and static members, so one lookup serves every
        /// helper below.
        /// </summary>
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Runs pending messages every 10 ms until done returns true, throwing TimeoutException
        /// once more than timeoutMs has passed.
        /// </summary>
        public static void PumpUntil(Func<bool> done, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met in time");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Pumps for a fixed time with no condition and never throws.
        /// </summary>
        public static void Pump(int ms)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>Whether Mono's X11 backend has the window mapped, which Visible does not always tell.</summary>
        public static bool OnScreen(Control control)
        {
            // Hwnd is looked up by name from the assembly that defines Control.
            Type hwnd = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
            object window = hwnd.GetMethod("ObjectFromHandle", Any).Invoke(null, new object[] { control.Handle });
            return (bool)hwnd.GetProperty("Mapped", Any).GetValue(window);
        }

        public static T Get<T>(object target, string name) => (T)Field(target, name).GetValue(target is Type ? null : target);

        public static void Set(object target, string name, object value) => Field(target, name).SetValue(target is Type ? null : target, value);

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, Any).Invoke(target is Type ? null : target, args);
        }

        private static FieldInfo Field(object target, string name) => (target as Type ?? target.GetType()).GetField(name, Any);
    }
}
