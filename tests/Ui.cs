/*
 * Test helpers that queue each test body onto one background STA thread and block the caller until
 * it ends, rethrowing any failure. Pump drives that thread's message loop until a condition holds.
 * Reflection helpers reach fields and methods by name, and the rest start python3 and talk HTTP to
 * a local server.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Runs every window test on one long-lived STA thread, as the launcher's own Main does, and reaches
// the launcher's private members by name.
static class Ui
{
    /// <summary>
    /// Filled by Run and drained in order by the thread from the static constructor, so test bodies
    /// never overlap.
    /// </summary>
    static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    static Ui()
    {
        // Nothing calls CompleteAdding, so this loop runs for the life of the process;
        // IsBackground lets the process exit anyway.
        Thread t = new Thread(() => { foreach (Action a in _work.GetConsumingEnumerable()) a(); });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
    }

    public static void Run(Action body)
    {
        Exception err = null;
        using (ManualResetEvent done = new ManualResetEvent(false))
        {
            // done is set in finally, so WaitOne returns even when body throws.
            _work.Add(() => { try { body(); } catch (Exception ex) { err = ex; } finally { done.Set(); } });
            done.WaitOne();
        }
        // The original exception is kept as InnerException.
        if (err != null) throw new Exception(err.Message, err);
    }

    /// <summary>
    /// Call it inside a Run body: DoEvents only handles messages for the calling thread. After the
    /// timeout, a final check of until decides the result.
    /// </summary>
    public static bool Pump(Func<bool> until, int ms = 15000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            if (until()) return true;
            Thread.Sleep(20);
        }
        return until();
    }

    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, Any).GetValue(o);
    }

    public static void Set(object o, string name, object value)
    {
        o.GetType().GetField(name, Any).SetValue(o, value);
    }

    public static object CallAs(Type t, object o, string name, params object[] args)
    {
        // Returns the first method with a matching name and parameter count; argument types are
        // not compared.
        foreach (MethodInfo m in t.GetMethods(Any))
            if (m.Name == name && m.GetParameters().Length == args.Length) return m.Invoke(o, args);
        throw new MissingMethodException(t.Name, name);
    }

    public static object Call(object o, string name, params object[] args) { return CallAs(o.GetType(), o, name, args); }

    // A user's click on an owner-drawn control.
    public static void Click(Control c) { CallAs(typeof(Control), c, "OnClick", EventArgs.Empty); }

    public static string Log(Form f) { return Get<TextBox>(f, "_log").Text; }

    public static Process Python(string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("python3", args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        return Process.Start(psi);
    }

    public static string Post(string url, string body)
    {
        using (WebClient wc = new WebClient())
        {
            wc.Encoding = Encoding.UTF8;
            wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            // An HTTP error returns the response body instead of throwing.
            try { return wc.UploadString(url, body); }
            catch (WebException ex) { return new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(); }
        }
    }

    public static void WaitHttp(string url)
    {
        // Up to 100 tries, 100 ms apart. If all fail, it returns without error.
        for (int i = 0; i < 100; i++)
        {
            try { using (WebClient wc = new WebClient()) wc.DownloadString(url); return; }
            catch (WebException) { Thread.Sleep(100); }
        }
    }
}
