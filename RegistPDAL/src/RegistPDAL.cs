/*
 * Gathers a connected handheld's device information through the desktop sync link and saves it on
 * the PC. Main calls Init, then DeviceConnect, then DeviceInfoToFile, then copies the result back.
 * DeviceConnect sets m_DevicePath, the device's program folder, and every later step builds its
 * device paths from it. The helper program is downloaded and copied to the device only when it is
 * not already there. The finally block disconnects and disposes the shared RAPI object whatever
 * the outcome.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using OpenNETCF.Desktop.Communication;

namespace RegistPDAL
{
    class RegistPDAL
    {
        private RAPI m_Rapi;

        /// <summary>
        /// RAPI를 초기화 한다.
        /// </summary>
        /// <returns>초기화 성공여부</returns>
        private bool Init()
        {
            try
            {
                // If this throws, m_Rapi stays null and Main returns before any other step runs.
                m_Rapi = new RAPI();
            }
            catch (Exception err)
            {
                Console.WriteLine("PDA모듈 초기화 실패!\n내컴퓨터에 Active Sync가 설치되어 있는지 확인바랍니다.\n\n오류내용:" + err.Message + "\n");
                return false;
            }

            return true;
        }

        /// <summary>
        /// PDA단말기와 액티브싱크(ActiveSync)에 연결한다
        /// </summary>
        /// <returns>PDA단말기와 액티브싱크(ActiveSync)에 연결여부</returns>
        private bool DeviceConnect()
        {
            // A device must be present before Connect is tried; otherwise the method reports it
            // and returns false.
            if (m_Rapi.DevicePresent == false)
            {
                Console.WriteLine("PDA가 액티브싱크(ActiveSync)에 연결되어 있지 않습니다.\n\nActiveSync 연결 후 다시 시도해주세요.\n");
                return false;
            }

            try
            {
                if (m_Rapi.Connected == false)
                {// ActiveSync 연결되지 않았다면
                    m_Rapi.Connect();       // ActiveSync 에 연결

                    // The folder is looked up once per connection. m_DevicePath starts as "", so
                    // this comparison matches on the first connect.
                    if (m_DevicePath == string.Empty)
                    {
                        string strPath = GetDevicePath();

                        // An empty result means none of the known locations matched, so the
                        // connect is treated as failed.
                        if (strPath == string.Empty)
                        {
                            return false;
                        }

                        // 프로그램 경로가 존재하는지 확인
                        if (m_Rapi.DeviceFileExists(strPath))
                        {
                            m_DevicePath = strPath;
                        }
                        else
                        {
                            Console.WriteLine("PDA에 프로그램이 설치되어 있지 않습니다.\n\n먼저 프로그램을 설치해 주십시오.\n");
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }

            // The result is the live connection state, not whether a program folder was found.
            return m_Rapi.Connected;
        }

        /// <summary>
        /// TORLAREX 프로그램의 실행 경로를 반환한다.
        /// </summary>
        /// <returns>TORLAREX 프로그램의 실행 경로</returns>
        private string GetDevicePath()
        {
            // The method returns this empty value if nothing matches or the device query throws.
            string strPath = string.Empty;

            // 파일 경로 배열
            string[] strDevicePath = new string[] {
                @"\Program Files\TORLAREX\TORLAREX.exe"
                , @"\프로그램 파일\TORLAREX\TORLAREX.exe"
                , @"\My Storage\Program Files\TORLAREX\TORLAREX.exe"
                , @"\Flash Disk\TORLAREX\TORLAREX.exe"
                , @"\FileBox\TORLAREX\TORLAREX.exe"
                , @"\PocketStore\TORLAREX\TORLAREX.exe"
                , @"\PocketStore\VelmeTor TORLAREX\TORLAREX.exe"
            };

            try
            {
                // Candidates are tried in array order, and the first existing file wins.
                for (int i = 0; i < strDevicePath.Length; i++)
                {
                    if (m_Rapi.DeviceFileExists(strDevicePath[i]) == true)
                    {
                        // Strips the executable name to leave its folder. For example, @"\Flash
                        // Disk\TORLAREX\TORLAREX.exe" becomes @"\Flash Disk\TORLAREX".
                        strPath = strDevicePath[i].Replace(@"\TORLAREX.exe", "");

                        break;
                    }
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message + " GetDevicePath() 오류\n");
            }

            return strPath;
        }

        /// <summary>
        /// 해당 PDA 단말기의 장치정보를 DeviceID.txt 파일로 생성한다.
        /// </summary>
        private bool DeviceInfoToFile()
        {
            bool isSuccess = false;

            // PDA에 CreateDeviceID.exe 프로그램이 없을경우 
            if (!m_Rapi.DeviceFileExists(m_DevicePath + "\\CreateDeviceID.exe"))
            {// 인터넷에서 다운로드 한다.
                if (!DownloadCreateDeviceID())
                {
                    Console.WriteLine("CreateDeviceID.exe 프로그램 다운로드를 실패 하였습니다.\n");
                    return isSuccess;
                }
            }

            // pc에서 장치 정보를 텍스트 파일로 생성 요청
            // PDA의 프로그램 폴더에 CreateDeviceID.exe 파일을 찾아 실행 명령
            m_Rapi.CreateProcess(m_DevicePath + "\\CreateDeviceID.exe");

            // 10초간 파일 생성여부 확인
            int t = 0;
            // The loop sleeps before each check, and t counts checks from 0 to 10. It makes at
            // most 11 checks, about 11 seconds in all, before giving up.
            while (true)
            {
                // The device program runs on its own, so the PC polls for its output file instead
                // of waiting on the process.
                Thread.Sleep(1000);

                if (m_Rapi.DeviceFileExists(m_DevicePath + "\\DeviceID.txt") == true)
                {// 장치정보가 생성 되었다면
                    isSuccess = true;
                    break;
                }

                // 10초 경과 되었다면 루프 벗어남
                if (t >= 10)
                {
                    Console.WriteLine("장치 정보를 구해올 수 없습니다. (TimeOut)\n");
                    break;
                }

                // 경과시간 증가
                t++;
            }

            return isSuccess;
        }

        /// <summary>
        /// CreateDeviceID 프로그램을 다운로드 한다.
        /// </summary>
        private bool DownloadCreateDeviceID()
        {
            bool isSuccess = false;

            try
            {
                // 인터넷에서 장치정보 생성 프로그램 다운로드
                // Over HTTPS only: no published hash exists to check the program against.
                using (WebClient client = new WebClient())
                {
                    // The relative target name saves into the working directory. The copy below
                    // reads it back through Environment.CurrentDirectory.
                    client.DownloadFile(new Uri("https://downloads.example/download/pda/CreateDeviceID.exe"), "CreateDeviceID.exe");
                }

                // PDA 에 장치정보 생성 프로그램 복사
                m_Rapi.CopyFileToDevice(Environment.CurrentDirectory + "\\CreateDeviceID.exe",
                                        m_DevicePath + "\\CreateDeviceID.exe");

                // This is reached only if both the download and the copy to the device succeed.
                // Any exception leaves the result false.
                isSuccess = true;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }

            return isSuccess;
        }

        static void Main(string[] args)
        {
            RegistPDAL regPdal = new RegistPDAL();

            if (!regPdal.Init())
            {
                return;
            }

            try
            {
                if (!regPdal.DeviceConnect())
                {
                    return;
                }

                if (!regPdal.DeviceInfoToFile())
                {
                    return;
                }

                // The arguments are the local destination, then the device source. The true flag
                // overwrites an existing local DeviceID.txt.
                regPdal.m_Rapi.CopyFileFromDevice(Environment.CurrentDirectory + "\\DeviceID.txt", regPdal.m_DevicePath + "\\DeviceID.txt", true);

                // Appends a CRLF and the device program folder, so the folder becomes the last
                // line of the saved file.
                File.AppendAllText(Environment.CurrentDirectory + "\\DeviceID.txt", "\r\n" + regPdal.m_DevicePath);
            }
            finally
            {
                // This guard matters only if the object was never created. Main already returns
                // before this try when Init fails.
                if (regPdal.m_Rapi != null)
                {
                    if (regPdal.m_Rapi.Connected == true)
                    {
                        regPdal.m_Rapi.Disconnect();
                    }
                    regPdal.m_Rapi.Dispose();
                }
            }
        }

        /// <summary>
        /// This must start as "" rather than null, because DeviceConnect compares it with
        /// string.Empty.
        /// </summary>
        private string m_DevicePath = "";
    }
}
