/*
 * Writes timestamped log lines for the calculation side into a general, a success and an exception
 * file. The files carry a _Calc tag and sit in the HIDELOGS folder next to the running assembly,
 * unless the caller supplies a path. Paths are fixed at construction, and every write appends to
 * and closes its file within its own call, discarding any I/O failure instead of throwing.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace CaldeRel
{
    class LogFile2
    {
        private string filepath;
        private string succpath;
        private string exceptionfilepath;

        public LogFile2()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            //폴더 생성
            if (!Directory.Exists(Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS");
            }
            // With assembly name App, the files are App_Calc_ followed by the yyyyMMdd
            // construction date, plus .log or _Succ.log. The exception file App_Calc_Exception.log
            // is shared by all days.
            filepath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + "_Calc" + DateTime.Now.ToString("_yyyyMMdd") + ".log";
            exceptionfilepath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + "_Calc_Exception.log";
            succpath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + "_Calc" + DateTime.Now.ToString("_yyyyMMdd") + "_Succ.log";
        }

        // 폴더, 파일 지정
        public LogFile2(string filepath)
        {
            this.filepath = filepath;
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

            Console.WriteLine(string.Format(format, args));
        }

        public void WriteLineExceptionError(string msg, string exMessage)
        {
            try
            {
                // The message line carries the timestamp; exMessage follows on its own line
                // without one.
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
                // The banner lines pass through WriteLine, so even the empty ones get a timestamp.
                // The first of them creates the file, so the banner appears once per file.
                this.WriteLine("");
                this.WriteLine("[NOMOAL MONITORING]");
                this.WriteLine("");
            }
        }
    }
}
