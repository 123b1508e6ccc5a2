// Stand-in for OpenNETCF.Desktop.Communication.RAPI, the link to a PDA over ActiveSync, which cannot be had.
// Written from its callers in RegistPDAL: only the members they call. The device is the folder on this
// machine named by the environment variable RAPI_DEVICE_DIR; a device path such as
// \Program Files\TORLAREX\TORLAREX.exe lies below that folder.
using System;
using System.Diagnostics;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
    public class RAPI : IDisposable
    {
        private readonly string m_DeviceDir = Environment.GetEnvironmentVariable("RAPI_DEVICE_DIR");

        /// <summary>Whether the device folder exists.</summary>
        public bool DevicePresent
        {
            get { return !string.IsNullOrEmpty(m_DeviceDir) && Directory.Exists(m_DeviceDir); }
        }

        public bool Connected { get; private set; }

        public void Connect()
        {
            Connected = true;
        }

        public void Disconnect()
        {
            Connected = false;
        }

        public void Dispose()
        {
            Connected = false;
        }

        /// <summary>True for a file or a folder on the device.</summary>
        public bool DeviceFileExists(string devicePath)
        {
            string path = MapPath(devicePath);
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>Starts the file on this machine, with the folder it lies in as its working folder.</summary>
        public void CreateProcess(string devicePath)
        {
            string path = MapPath(devicePath);
            // A file on a device runs without an execute bit, so one copied here is made runnable.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            ProcessStartInfo psi = new ProcessStartInfo(path);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(path);
            Process.Start(psi).Dispose();
        }

        public void CopyFileToDevice(string localPath, string devicePath)
        {
            File.Copy(localPath, MapPath(devicePath), true);
        }

        public void CopyFileFromDevice(string localPath, string devicePath, bool overwrite)
        {
            File.Copy(MapPath(devicePath), localPath, overwrite);
        }

        private string MapPath(string devicePath)
        {
            return Path.Combine(m_DeviceDir, devicePath.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
