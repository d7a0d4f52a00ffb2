using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The dialogs, the settings file and the current folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORREBEX.Update.Tests
{
    /// <summary>
    /// Drives the library's windows from a second thread, as a user would.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Waits for a shown form that matches, then runs act on the form's own thread.
        /// </summary>
        public static Task<T> OnForm<T>(Func<Form, bool> match, Func<Form, T> act, int seconds = 40)
        {
            return Task.Run(() =>
            {
                var watch = Stopwatch.StartNew();
                while (watch.Elapsed.TotalSeconds < seconds)
                {
                    foreach (Form form in OpenForms())
                    {
                        try
                        {
                            if (form.IsHandleCreated && (bool)form.Invoke(new Func<bool>(() => form.Visible && Shown(form) && match(form))))
                            {
                                return (T)form.Invoke(new Func<T>(() => act(form)));
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                    Thread.Sleep(100);
                }
                throw new TimeoutException("no form");
            });
        }

        /// <summary>
        /// mono runs an Invoke in any message pump, also in one that starts while the form is being
        /// shown, before its Load is done; a form is shown once it has raised Shown.
        /// </summary>
        private static readonly FieldInfo shownRaised = typeof(Form).GetField("shown_raised", BindingFlags.NonPublic | BindingFlags.Instance);

        private static bool Shown(Form form)
        {
            return shownRaised == null || (bool)shownRaised.GetValue(form);
        }

        public static Task<T> OnMessageBox<T>(Func<Form, T> act, int seconds = 40)
        {
            return OnForm(f => f is MessageBoxForm, act, seconds);
        }

        /// <summary>
        /// Answers the next message box with the named button and hands back its caption and text.
        /// </summary>
        public static Task<string> Answer(string button, int seconds = 40)
        {
            return OnMessageBox(f =>
            {
                string shown = f.Text + "|" + Text(f, "lblMessage");
                Get<Button>(f, button).PerformClick();
                return shown;
            }, seconds);
        }

        /// <summary>
        /// Clicks Cancel of the next update dialog.
        /// </summary>
        public static Task<int> CancelUpdate()
        {
            return OnForm(f => f is UpdateForm, f =>
            {
                Get<Button>(f, "btnCancel").PerformClick();
                return 0;
            });
        }

        public static T Get<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static string Text(Control parent, string name)
        {
            return Get<Control>(parent, name).Text;
        }

        /// <summary>
        /// Runs action on a new STA thread and rethrows what it throws.
        /// </summary>
        public static void Sta(Action action)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                throw new AggregateException(error);
            }
        }

        private static Form[] OpenForms()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return new Form[0];
            }
        }
    }

    /// <summary>
    /// Sets appSettings for one test (null removes a key) and puts them back after. Mono reads the
    /// config file once, so its loaded configuration is changed in place.
    /// </summary>
    internal sealed class Settings : IDisposable
    {
        private static readonly KeyValueConfigurationCollection loaded = Loaded();
        private readonly Dictionary<string, string> original = new Dictionary<string, string>();

        public Settings(params string[] keyValues)
        {
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                original[keyValues[i]] = ConfigurationManager.AppSettings[keyValues[i]];
                Set(keyValues[i], keyValues[i + 1]);
            }
        }

        public void Dispose()
        {
            foreach (var pair in original)
            {
                Set(pair.Key, pair.Value);
            }
        }

        private static void Set(string key, string value)
        {
            loaded.Remove(key);
            if (value != null)
            {
                loaded.Add(key, value);
            }
        }

        private static KeyValueConfigurationCollection Loaded()
        {
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            return config.AppSettings.Settings;
        }
    }

    /// <summary>
    /// A fresh folder under the temp folder, removed afterwards.
    /// </summary>
    internal sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TORREBEX.Update.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public string Write(string relative, string text)
        {
            string file = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public string Read(string relative)
        {
            string file = System.IO.Path.Combine(Path, relative);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// python3 -m http.server on 127.0.0.1 and a free port, serving one folder.
    /// </summary>
    internal sealed class HttpServer : IDisposable
    {
        private readonly Process process;

        public HttpServer(string folder)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("python3",
                string.Format("-m http.server --bind 127.0.0.1 {0} --directory {1}", port, folder))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            });
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Runs a program of the test's output folder under mono and hands back its process.
    /// </summary>
    internal static class Mono
    {
        public static Process Start(string exe, string arguments, string folder)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>
        /// Starts folder/App, a copy of sleep, as the running application. Mono names every mono
        /// program mono-sgen and finds no name for a program in a path with a space, so a native
        /// program in a folder without spaces stands for the application that Restart kills.
        /// </summary>
        public static Process StartApp(string folder)
        {
            string app = System.IO.Path.Combine(folder, "App");
            File.Copy("/bin/sleep", app, true);
            return Process.Start(new ProcessStartInfo(app, "60") { UseShellExecute = false });
        }

        /// <summary>
        /// Copies what a client program needs into folder: the library, the stand-ins and Setup.exe,
        /// set to begin at once and to restart without asking.
        /// </summary>
        public static void Install(string folder)
        {
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                string name = System.IO.Path.GetFileName(file);
                if (!name.Contains("Tests") && !name.StartsWith("xunit") && !name.StartsWith("Microsoft.") && !name.StartsWith("testhost"))
                {
                    File.Copy(file, System.IO.Path.Combine(folder, name), true);
                }
            }
            File.WriteAllText(System.IO.Path.Combine(folder, "Setup.exe.config"), "<configuration><appSettings><add key=\"auto_begin\" value=\"true\"/>" +
                "<add key=\"restart_countdown\" value=\"-1\"/></appSettings></configuration>");
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(200);
            }
        }
    }
}
