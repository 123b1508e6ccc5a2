/*
 * Logs timestamped lines for the function side into general, success and exception files tagged
 * _Function. The files are placed in HIDELOGS beside the running assembly or derived from a path
 * the caller gives. Each method appends to and closes its file per call and ignores write
 * failures. The console helpers add a dash before non-empty text.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace CaldeRel
{
    class LogFile3
    {
        private string filepath;
        private string succpath;
        private string exceptionfilepath;

        public LogFile3()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            //폴더 생성
            if (!Directory.Exists(Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS");
            }
            // The yyyyMMdd part is fixed when the object is built, so a running instance does not
            // roll over to a new file at midnight.
            filepath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + "_Function" + DateTime.Now.ToString("_yyyyMMdd") + ".log";
            exceptionfilepath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + "_Function_Exception.log";
            succpath = Path.GetDirectoryName(assembly.Location) + "\\HIDELOGS\\" + assembly.GetName().Name + "_Function" + DateTime.Now.ToString("_yyyyMMdd") + "_Succ.log";
        }

        // 폴더, 파일 지정
        public LogFile3(string filepath)
        {
            this.filepath = filepath;
            exceptionfilepath = Path.ChangeExtension(filepath, null) + "_Exception" + Path.GetExtension(filepath);
            // Path.ChangeExtension(filepath, null) drops the extension, so a path without one
            // simply gets _Exception or _Succ appended at its end.
            succpath = Path.ChangeExtension(filepath, null) + "_Succ" + Path.GetExtension(filepath);
        }

        public void WriteLine(string msg)
        {
            try
            {
                // AppendAllText creates a missing file. If the folder is absent or the file is
                // locked, the catch below drops the line.
                System.IO.File.AppendAllText(filepath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + System.Environment.NewLine);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void WriteLineConsole(string msg)
        {
            // Empty text skips the dash; null text throws on Length.
            if (msg.Length > 0)
            {
                msg = "- " + msg;
            }

            Console.WriteLine(msg);
            this.WriteLine(msg);
        }

        public void WriteLineConsole(string format, params object[] args)
        {
            // Only the console receives this formatted text. The dash is joined to the format
            // string itself, so {0}-style placeholders keep their indexes.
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
