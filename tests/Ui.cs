using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Sylerix.Tests
{
    /// <summary>
    /// Runs the program's windows as Program.Main does, on an STA thread with the Windows Forms
    /// context, and reaches the main window's parts the way a click would.
    /// </summary>
    internal static class Ui
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// One thread for the whole run, as the program has: Mono binds the Windows Forms context
        /// to the first thread that makes it.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var action in work.GetConsumingEnumerable()) action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static void Run(Action body)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try
                    {
                        body();
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Pumps messages until the condition holds; false when time runs out.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Pump(int milliseconds)
        {
            WaitFor(() => false, milliseconds);
        }

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nogicook-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Starts the main window as Program does, on a data folder of the test's own, and closes
        /// it afterwards the way the user does, so its settings are saved there.
        /// </summary>
        public static void WithMain(string folder, Action<MainForm> body, string dataUrl = null)
        {
            var form = new MainForm(new DataService(folder, dataUrl));
            try
            {
                form.Show();
                Pump(200);
                body(form);
            }
            finally
            {
                form.Close();
                form.Dispose();
            }
        }

        /// <summary>
        /// Answers the next dialog of this kind once it is open, since ShowDialog holds the
        /// thread until the dialog closes.
        /// </summary>
        public static void Answer<T>(Action<T> answer) where T : Form
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible);
                if (dialog == null) return;
                timer.Dispose();
                answer(dialog);
            };
            timer.Start();
        }

        public static string Text(object owner, string labelField)
        {
            return Field<Control>(owner, labelField).Text;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, Private).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] arguments)
        {
            return owner.GetType().GetMethod(name, Private).Invoke(owner, arguments);
        }

        /// <summary>
        /// Types into the search box and presses Enter, as the user does.
        /// </summary>
        public static void Search(MainForm form, string text)
        {
            var box = Field<TextBox>(form, "_searchBox");
            box.Text = text;
            Call(form, "SubmitSearch");
            Pump(50);
        }

        /// <summary>
        /// Clicks the button that shows this text among the control's children.
        /// </summary>
        public static void Press(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                var button = control as Button;
                if (button != null && button.Text == text)
                {
                    // A click reaches only a button the user can see.
                    Assert.True(button.CanSelect, text + " cannot be clicked");
                    button.PerformClick();
                    Pump(50);
                    return;
                }
            }
            throw new InvalidOperationException("no button " + text);
        }

        public static RecipeCard Card(MainForm form, string name)
        {
            foreach (Control control in Field<FlowLayoutPanel>(form, "_results").Controls)
            {
                var card = control as RecipeCard;
                if (card != null && card.Recipe.itemName == name) return card;
            }
            return null;
        }
    }
}
