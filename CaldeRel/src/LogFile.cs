/*
 * Appends timestamped lines to three log files (general, success and exception), kept in a
 * HIDELOGS folder beside the running assembly or at a path the caller gives. The constructors fix
 * every path once. Each write opens, appends to and closes its file, and swallows any I/O error,
 * so logging never throws but may drop lines.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace CaldeRel
{
    class LogFile
    {
        private string filepath;
        private string succpath;
        private string exceptionfilepath;

        public LogFile()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            //폴더 생성
            if (!Directory.Exists(Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS");
            }
            // The date is taken at construction, so an instance that lives past midnight keeps
            // writing to that day's files. The exception file has no date and gathers entries from
            // every day.
            filepath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + DateTime.Now.ToString("_yyyyMMdd") + ".log";
            exceptionfilepath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + "_Exception.log";
            succpath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + DateTime.Now.ToString("_yyyyMMdd") + "_Succ.log";
        }

        // 폴더, 파일 지정
        public LogFile(string filepath)
        {
            this.filepath = filepath;
            // ChangeExtension with null strips the extension: C:\logs\run.log gives
            // C:\logs\run_Exception.log and C:\logs\run_Succ.log. This constructor creates no
            // folder.
            exceptionfilepath = Path.ChangeExtension(filepath, null) + "_Exception" + Path.GetExtension(filepath);
            succpath = Path.ChangeExtension(filepath, null) + "_Succ" + Path.GetExtension(filepath);
        }

        public void WriteLine(string msg)
        {
            try
            {
                System.IO.File.AppendAllText(filepath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + System.Environment.NewLine);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void WriteLineConsole(string msg)
        {
            // A null msg throws here. An empty one is printed and logged without the dash, so
            // blank lines stay blank.
            if (msg.Length > 0)
            {
                msg = "- " + msg;
            }

            Console.WriteLine(msg);
            this.WriteLine(msg);
        }

        public void WriteLineConsole(string format, params object[] args)
        {
            if (format.Length > 0)
            {
                format = "- " + format;
            }

            // This overload writes only to the console, not to the log file.
            Console.WriteLine(string.Format(format, args));
        }

        public void WriteLineExceptionError(string msg, string exMessage)
        {
            try
            {
                System.IO.File.AppendAllText(exceptionfilepath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + System.Environment.NewLine + exMessage + System.Environment.NewLine);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void WriteLineSucc(string msg)
        {
            try
            {
                System.IO.File.AppendAllText(succpath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + System.Environment.NewLine);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void LogFileExists()
        {
            //파일 존재하는지? 체크하기
            if (!File.Exists(filepath))
            {
                this.WriteLine("");
                this.WriteLine("[NOMOAL MONITORING]");
                this.WriteLine("");
            }
        }
    }
}
