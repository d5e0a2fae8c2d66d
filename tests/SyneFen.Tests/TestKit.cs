using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SyneFen.Models;
using SyneFen.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyneFen.Tests
{
    /// <summary>
    /// A temporary folder with Origem, Destino and SyneFen.ini, read as Program.Main reads it.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public readonly string Root;
        public readonly string Source;
        public readonly string Destination;
        public readonly string IniPath;
        public readonly string LogPath;

        public Sandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "synefen-" + Guid.NewGuid().ToString("N"));
            Source = Path.Combine(Root, "Origem");
            Destination = Path.Combine(Root, "Destino");
            IniPath = Path.Combine(Root, "SyneFen.ini");
            LogPath = Path.Combine(Root, "SyneFen.log");
            Directory.CreateDirectory(Source);
            Directory.CreateDirectory(Destination);
        }

        /// <summary>Writes [Geral] and one [Par1] from Source to Destination, with extra lines for each.</summary>
        public void WriteIni(string geral, string pair)
        {
            File.WriteAllText(IniPath, "[Geral]\nIntervaloDebounceMs=50\nAtrasoTentativaMs=100\nIniciarMinimizado=false\n" + geral
                + "\n[Par1]\nNome=Teste\nOrigem=" + Source + "\nDestino=" + Destination + "\n" + pair + "\n");
        }

        public AppConfig Load(string geral, string pair)
        {
            WriteIni(geral, pair);
            return new ConfigStore(IniPath).LoadOrCreate();
        }

        public Logger NewLogger(AppConfig config)
        {
            return new Logger(LogPath, config.WriteLogToFile);
        }

        public string Put(string relative, string text)
        {
            string path = Path.Combine(Source, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public bool Copied(string relative)
        {
            return File.Exists(Path.Combine(Destination, relative));
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }

    internal static class Wait
    {
        /// <summary>Polls until the condition holds or the time-out passes; on the UI thread it keeps pumping messages.</summary>
        public static bool For(Func<bool> condition, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                    Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }
    }

    internal static class Ui
    {
        /// <summary>Runs the body on one STA thread with its own message loop and rethrows what it throws.</summary>
        public static void Run(Action body)
        {
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception(failure.Message, failure);
        }

        /// <summary>
        /// Answers the next modal form whose type name contains typeName: a timer on the UI thread
        /// finds it in Application.OpenForms and hands it to answer once.
        /// </summary>
        public static void Answer(string typeName, Action<Form> answer)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in new List<Form>(OpenForms()))
                {
                    if (form.GetType().Name.Contains(typeName) && form.Visible)
                    {
                        timer.Stop();
                        answer(form);
                        timer.Dispose();
                        return;
                    }
                }
            };
            timer.Start();
        }

        private static IEnumerable<Form> OpenForms()
        {
            foreach (Form form in Application.OpenForms)
                yield return form;
        }

        /// <summary>Finds a control of type T by its Text anywhere under root.</summary>
        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T && child.Text == text)
                    return (T)child;
                T found = Find<T>(child, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static T First<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T)
                    return (T)child;
                T found = First<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>The field that follows its caption label, as the dialogs lay them out.</summary>
        public static Control Field(Form form, string caption)
        {
            Label label = Find<Label>(form, caption);
            return form.Controls[form.Controls.IndexOf(label) + 1];
        }

        public static void Click(Control root, string text)
        {
            Find<Button>(root, text).PerformClick();
        }
    }
}
