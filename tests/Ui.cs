using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Ui {
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Jobs =
        new System.Collections.Concurrent.BlockingCollection<Action>();

    /// <summary>
    /// One STA thread runs the window code of all tests, as the program has one UI thread: Mono's
    /// WinForms posts await continuations to the thread that made its first control.
    /// </summary>
    static Ui() {
        Thread thread = new Thread(delegate() {
            // Mono hands the starting thread's context on, and WinForms installs its own only
            // when there is none.
            SynchronizationContext.SetSynchronizationContext(null);
            foreach (Action job in Jobs.GetConsumingEnumerable()) job();
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs body on the UI thread and rethrows what it threw.
    /// </summary>
    internal static void OnThread(Action body) {
        Exception failure = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim()) {
            Jobs.Add(delegate {
                try { body(); } catch (Exception e) { failure = e; }
                done.Set();
            });
            done.Wait();
        }
        if (failure != null) throw new TargetInvocationException(failure);
    }

    /// <summary>
    /// Runs action while a timer on this thread closes the first message box that opens; returns
    /// the box's text, or null when none opened.
    /// </summary>
    internal static string CloseBox(Action action) {
        string text = null;
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 }) {
            timer.Tick += delegate {
                foreach (Form form in Application.OpenForms) {
                    // Mono's message box form keeps its text in this private field.
                    FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field == null || text != null) continue;
                    text = (string)field.GetValue(form);
                    form.Close();
                    return;
                }
            };
            timer.Start();
            action();
        }
        return text;
    }

    /// <summary>
    /// Pumps window messages until done holds, failing after ten seconds.
    /// </summary>
    internal static void Until(Func<bool> done) {
        DateTime end = DateTime.UtcNow.AddSeconds(10);
        while (!done()) {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
