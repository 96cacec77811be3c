using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilleExtractor.Tests
{
    /// <summary>The host database of the stand-in (env MILLE_DB, schema loaded by .ci/run).</summary>
    public static class HostDb
    {
        public static object Scalar(string sql, params object[] args)
        {
            using (var cn = new NpgsqlConnection(Utility.GenericUtils.MilleDbCnnString()))
            using (var cmd = new NpgsqlCommand(sql, cn))
            {
                cn.Open();
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }

        public static void Exec(string sql, params object[] args)
        {
            Scalar(sql, args);
        }

        public static string NewUser(string cognome = "Rossi", string codiceFiscale = "RSSMRA60A01H501U")
        {
            return Scalar("insert into utenti (username, password, nome, cognome, codice_fiscale, codice_asl, codice_regionale) " +
                          "values ('medico', 'pwd', 'Mario', @p0, @p1, '201', '160') returning id", cognome, codiceFiscale).ToString();
        }

        public static string NewPatient(string cognome, string nome, string codiceFiscale, string idMedico = null, string sesso = "M")
        {
            return Scalar("insert into pazienti (cognome, nome, codice_fiscale, sesso, data_nascita, cellulare, email, id_medico) " +
                          "values (@p0, @p1, @p2, @p3, '1950-03-04', '3331234567', 'paz@example.org', @p4::int) returning id",
                cognome, nome, codiceFiscale, sesso, idMedico).ToString();
        }
    }

    /// <summary>
    /// Runs a window on its own STA thread with a message loop; message boxes shown meanwhile are
    /// recorded in <see cref="Messages"/> and closed, other dialogs are handed to onDialog.
    /// </summary>
    public static class Ui
    {
        public static readonly List<string> Messages = new List<string>();

        public static void Run(Func<Form> create, Action<Form> act, Action<Form> onDialog = null)
        {
            Exception error = null;
            Messages.Clear();
            var thread = new Thread(() =>
            {
                Form form = null;
                var seen = new HashSet<Form>();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form open in new List<Form>(Application.OpenForms.Cast()))
                    {
                        if (open == form || !open.Visible || !seen.Add(open))
                            continue;
                        if (open.GetType().Name == "MessageBoxForm")
                        {
                            Messages.Add((string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open));
                            open.Close();
                        }
                        else if (onDialog != null)
                        {
                            Form dialog = open;
                            dialog.BeginInvoke((MethodInvoker)delegate
                            {
                                try { onDialog(dialog); }
                                catch (Exception ex) { error = error ?? ex; dialog.Close(); }
                            });
                        }
                    }
                };
                timer.Start();
                try
                {
                    form = create();
                    form.Show();
                    Pump();
                    act(form);
                    Pump();
                }
                catch (Exception ex)
                {
                    error = error ?? ex;
                }
                finally
                {
                    if (form != null)
                    {
                        form.Close();
                        form.Dispose();
                    }
                    timer.Stop();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(TimeSpan.FromMinutes(3)))
                throw new TimeoutException("the window did not finish");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Pump()
        {
            for (int i = 0; i < 5; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static IEnumerable<Form> Cast(this FormCollection forms)
        {
            foreach (Form f in forms)
                yield return f;
        }
    }
}
