using System;
using System.Diagnostics;
using System.IO;
using CaldeRel;

namespace CaldeRel.Tests
{
    /// <summary>
    /// A database of one family made by CaldeRel/db.sh on the MariaDB that test.sh starts, and
    /// Program's globals pointed at it as Main and SetVariableInit set them.
    /// </summary>
    static class TestDb
    {
        static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Projects.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Makes the database anew and opens GVar.Db (and Db3) on it as app code appCode.</summary>
        public static void Open(int appCode, string account, string database)
        {
            Sh("create " + (appCode == 52 || appCode == 53 ? "3" : "2") + " " + account + " " + database);
            typeof(Program).GetField("G_APP_CODE").SetValue(null, appCode);
            Program.G_DBIP = "127.0.0.1";
            Program.G_USERID = account + "_hid";
            Program.G_USERID_REAL = account;
            Program.G_DBNAME = database;
            typeof(Program).GetMethod("SetVariableInit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            GVar.logGlobal = new LogFile();
            GVar.logGlobal2 = new LogFile2();
            GVar.logGlobal3 = new LogFile3();
            if (GVar.Db != null) GVar.Db.CloseDB();
            if (GVar.Db3 != null) GVar.Db3.CloseDB();
            GVar.Db3 = null;
            if (!Program.OpenMainDb())
                throw new InvalidOperationException("cannot open " + database);
        }

        static MainFrom s_form;

        /// <summary>The status window the worker reports to, its handle made on the test thread.</summary>
        public static MainFrom Form()
        {
            if (s_form == null)
            {
                s_form = new MainFrom();
                // Load is the program's start-up (it opens its own connection and starts the
                // worker); the tests do that part themselves.
                var load = typeof(MainFrom).GetMethod("MainFrom_Load", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                s_form.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), s_form, load);
                s_form.CreateControl();
                IntPtr handle = s_form.Handle;
            }
            return s_form;
        }

        /// <summary>Calls a private method (of the worker, the form or Program).</summary>
        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            for (; type != null; type = type.BaseType)
            {
                foreach (var m in type.GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (m.Name == method && m.GetParameters().Length == args.Length)
                    {
                        try { return m.Invoke(target is Type ? null : target, args); }
                        catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; }
                    }
                }
            }
            throw new MissingMethodException(method);
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(target);
        }

        public static void Exec(string sql)
        {
            GVar.Db.ExecuteNonQuery(sql);
        }

        public static string Scalar(string sql)
        {
            return GVar.Db.ExecuteScalar(sql);
        }

        public static void Sh(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("bash", Path.Combine(Root, "CaldeRel", "db.sh") + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (Process p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("db.sh " + args + ": " + err);
            }
        }
    }
}
