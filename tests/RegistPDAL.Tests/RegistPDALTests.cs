/*
 * Runs RegistPDAL's entry point inside the test process and checks what it writes to the console
 * and to DeviceID.txt. Each test instance gets its own temporary root with a device folder and a
 * current folder. RunMain points Main at them through RAPI_DEVICE_DIR and the current directory,
 * captures Console.Out, and restores all three afterwards. The tests build the device folder to
 * different depths to reach each outcome, and one routes the download through a local listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace RegistPDAL.Tests
{
    /// <summary>
    /// RegistPDAL's Main run in this process, against a device folder (RAPI_DEVICE_DIR) and a
    /// current folder made for each test.
    /// </summary>
    public class RegistPDALTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the root unique per instance, and xUnit makes a new instance for each
        /// test, so no two tests share folders; Dispose deletes the whole tree.
        /// </summary>
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "RegistPDAL.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string m_Device;
        private readonly string m_Cwd;

        public RegistPDALTests()
        {
            // Only the current folder is created here, so the "no device folder" case gets its
            // missing device folder by leaving it alone.
            m_Device = Path.Combine(m_Root, "device");
            m_Cwd = Path.Combine(m_Root, "cwd");
            Directory.CreateDirectory(m_Cwd);
        }

        public void Dispose()
        {
            Directory.Delete(m_Root, true);
        }

        private string InstallTorlarex()
        {
            string dir = Path.Combine(m_Device, "Flash Disk", "TORLAREX");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "TORLAREX.exe"), "");
            return dir;
        }

        /// <summary>
        /// The environment variable, current directory and Console.Out are process-wide, so the
        /// finally block puts them back even when Main throws.
        /// </summary>
        private string RunMain()
        {
            string oldCwd = Environment.CurrentDirectory;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", m_Device);
            Environment.CurrentDirectory = m_Cwd;
            Console.SetOut(output);
            try
            {
                // The assembly is loaded by name and its entry point is invoked with an empty
                // argument array.
                Assembly.Load("RegistPDAL").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(oldOut);
                Environment.CurrentDirectory = oldCwd;
                Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            }
            return output.ToString();
        }

        [Fact]
        public void WritesDeviceIdWithDeviceFolder()
        {
            string script = Path.Combine(InstallTorlarex(), "CreateDeviceID.exe");
            // The script writes to a temporary name and then renames it, so DeviceID.txt only ever
            // appears complete.
            File.WriteAllText(script, "#!/bin/sh\nprintf DEVICE-0001 > DeviceID.tmp && mv DeviceID.tmp DeviceID.txt\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

            RunMain();

            // The expected file is the script's id, then CRLF, then the TORLAREX folder written as
            // a backslash device path.
            Assert.Equal("DEVICE-0001\r\n\\Flash Disk\\TORLAREX", File.ReadAllText(Path.Combine(m_Cwd, "DeviceID.txt")));
        }

        [Theory]
        [InlineData("no device folder", "ActiveSync 연결 후 다시 시도해주세요.")]
        [InlineData("no TORLAREX", "")]
        [InlineData("no CreateDeviceID.exe, no download server", "CreateDeviceID.exe 프로그램 다운로드를 실패 하였습니다.")]
        public void StopsWithoutDeviceId(string situation, string message)
        {
            // Setups: no device folder at all, an empty device folder, or TORLAREX installed
            // without CreateDeviceID.exe.
            if (situation == "no TORLAREX")
            {
                Directory.CreateDirectory(m_Device);
            }
            else if (situation != "no device folder")
            {
                InstallTorlarex();
            }

            string output = RunMain();

            if (message == "")
            {
                Assert.Equal("", output);
            }
            else
            {
                Assert.Contains(message, output);
            }
            Assert.False(File.Exists(Path.Combine(m_Cwd, "DeviceID.txt")));
        }

        [Fact]
        public void AsksForAMissingCreateDeviceIdOverHttps()
        {
            InstallTorlarex();
            // The download goes through a proxy on this machine that only notes the request line.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Task<string> request = Task.Run(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                {
                    return new StreamReader(client.GetStream()).ReadLine();
                }
            });
            IWebProxy oldProxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port);
            try
            {
                RunMain();
            }
            finally
            {
                WebRequest.DefaultWebProxy = oldProxy;
                proxy.Stop();
            }

            // Result waits for that line; an HTTPS request through a proxy starts with CONNECT to
            // the host on port 443.
            Assert.StartsWith("CONNECT downloads.example:443 ", request.Result);
        }
    }
}
