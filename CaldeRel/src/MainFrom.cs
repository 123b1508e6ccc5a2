/*
 * Runs a borderless, initially invisible tray form that checks for a newer build, opens the main
 * database, and then starts one background worker that processes the repairlist table. The form is
 * shown and hidden from the tray icon and its menu. Workers get a reference to the form and report
 * through OutPutMsg, OutPutMsg_List and OutPutNotice. Buttons on the form query or reset pending
 * cost-calculation rows through a second connection, GVar.Db3, which is opened on first use. Every
 * exit path disposes the tray icon, ends the message loop and then calls Environment.Exit.
 */
namespace CaldeRel
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;

    public class MainFrom : Form
    {
        /// <summary>
        /// Worker objects and their threads come in pairs. Only the combined pair is started by the
        /// load path; the other two pairs are started only through start().
        /// </summary>
        private DataRepair _clsDataRepair;
        private Thread _thReceiveData;
        private ProdCalc _clsProdCalc;
        private Thread _thReceiveCalc;
        private RepairAndProdCalc _clsRepairAndProdCalc;
        private Thread _thReceiveRepairAndProdCalc;
        private IContainer components;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem Tsm_View;
        private ToolStripMenuItem Tsm_Close;
        private ListView listView1;
        private Button btn_Close;
        private ColumnHeader columnHeader1;
        private Label labTitle;
        private Button btnRe;
        private Label labwaitcnt;
        private Button btn_Calc;
        private Button btn_ReCalc;
        private Button btn_ViewWait;
        private Label lab_ver;
        /// <summary>
        /// Fills a RECT from a system parameter query; SetFormLocationToTray uses it to place the
        /// form in the screen's bottom-right corner.
        /// </summary>
        [DllImport("user32.dll", EntryPoint="SystemParametersInfo", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern int SystemParametersInfo(int uAction, int uParam, out RECT lpvParam, int fuWinIni);
        /// <summary>
        /// Builds the GDI rounded-rectangle region that the constructor applies as the window
        /// shape.
        /// </summary>
        [DllImport("Gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);
        /// <summary>
        /// The form starts invisible: opacity 0 and no taskbar button. It is shaped with 20-pixel
        /// rounded corners, and Width and Height are read only after InitializeComponent has set
        /// the designer size.
        /// </summary>
        public MainFrom()
        {
            this.InitializeComponent();
            IntPtr hRgn = CreateRoundRectRgn(0, 0, base.Width, base.Height, 20, 20);
            this.Region = Region.FromHrgn(hRgn);
            this.Region.ReleaseHrgn(hRgn);
            this.Opacity = 0.0;
            base.ShowInTaskbar = false;
        }

        /// <summary>
        /// Writes a fixed data_created timestamp to every repairlist row with repair_type 4 and
        /// repair_state 0. The confirmation box appears only when at least one row changed, and the
        /// pending count is refreshed either way. If Db3 cannot be opened, the handler returns
        /// without any message.
        /// </summary>
        private void btn_Calc_Click(object sender, EventArgs e)
        {
            string text = string.Empty;
            try
            {
                if ((GVar.Db3 == null) && !Program.OpenMainDb3())
                {
                    return;
                }
                text = "UPDATE repairlist SET";
                if (Program.G_DBKIND == "MYSQL")
                {
                    text = text + " data_created = '1000-01-01 01:01:01'";
                }
                else
                {
                    text = text + " data_created = '1000-01-01 01:01:01'";
                }
                text = text + " WHERE";
                text = text + " repair_type = 4 AND repair_state = 0";
                if (GVar.Db3.ExecuteNonQuery(text) > 0)
                {
                    MessageBox.Show("처리하였습니다.", "확인");
                }
                this.ViewWaitCount();
            }
            catch (Exception exception)
            {
                GVar.logGlobal.WriteLineExceptionError("[대기건처리오류]", exception.ToString());
                MessageBox.Show(exception.Message, "오류");
            }
        }

        /// <summary>
        /// Hides the form and unchecks the menu item, so the next click on Tsm_View shows the form
        /// again instead of hiding it.
        /// </summary>
        private void btn_Close_Click(object sender, EventArgs e)
        {
            this.Opacity = 0.0;
            this.Visible = false;
            base.ShowInTaskbar = false;
            this.Tsm_View.Checked = false;
        }

        /// <summary>
        /// Resets two option flags to '0' and empties both temp calculation tables. The button
        /// hides itself again after success; it only becomes visible when the form is
        /// right-clicked. If any statement throws, the later statements do not run, and the error
        /// is logged and shown.
        /// </summary>
        private void btn_ReCalc_Click(object sender, EventArgs e)
        {
            string text = string.Empty;
            try
            {
                if ((GVar.Db3 == null) && !Program.OpenMainDb3())
                {
                    return;
                }
                text = "UPDATE `options` SET `optvalue`='0' WHERE  `optname`='실시간점검1회성'";
                GVar.Db3.ExecuteNonQuery(text);
                text = "delete from calcmonthlist_temp";
                GVar.Db3.ExecuteNonQuery(text);
                text = "delete from calclist_temp";
                GVar.Db3.ExecuteNonQuery(text);
                text = "UPDATE `options` SET `optvalue`='0' WHERE  `optname`='실시간이익계산1회성'";
                GVar.Db3.ExecuteNonQuery(text);
                MessageBox.Show("처리하였습니다.", "확인");
                this.btn_ReCalc.Visible = false;
            }
            catch (Exception exception)
            {
                GVar.logGlobal.WriteLineExceptionError("[재계산초기화오류]", exception.ToString());
                MessageBox.Show(exception.Message, "오류");
            }
        }

        private void btn_ViewWait_Click(object sender, EventArgs e)
        {
            this.ViewWaitCount();
        }

        private void btnRe_Click(object sender, EventArgs e)
        {
            this.listView1.Items.Clear();
        }

        /// <summary>
        /// Shows the running version, then compares it with the published one as plain strings, so
        /// any difference counts as an update, even an older number. An empty result from
        /// GetLastVersion (download failure or bad format) skips the update. If HideUpdater.exe is
        /// missing next to the executable, the app keeps running. Otherwise the updater receives
        /// this process id, the download URL, the executable path and Program.G_FirstArg, and this
        /// process exits at once.
        /// </summary>
        private void CheckAndUpdate()
        {
            this.lab_ver.Text = "Ver." + GVar.AppVer;
            string lastVersion = this.GetLastVersion();
            if (lastVersion != "")
            {
                string executablePath;
                string directoryName;
                string fileName;
                string path;
                string url;
                if (GVar.AppVer != lastVersion)
                {
                    executablePath = Application.ExecutablePath;
                    directoryName = System.IO.Path.GetDirectoryName(executablePath);
                    fileName = System.IO.Path.GetFileName(executablePath);
                    path = System.IO.Path.Combine(directoryName, "HideUpdater.exe");
                    url = "http://downloads.example/download/" + fileName;

                    if (!System.IO.File.Exists(path))
                    {
                        return;
                    }
                    System.Diagnostics.Process.Start(path, $"{System.Diagnostics.Process.GetCurrentProcess().Id} \"{url}\" \"{executablePath}\" {Program.G_FirstArg}");
                    notifyIcon.Dispose();
                    Application.ExitThread();
                    Environment.Exit(0);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Downloads the version file and returns the text before the first ';'. For example,
        /// "2.1.5;notes" returns "2.1.5". If the text has no ';' or starts with one, index is -1 or
        /// 0 and the result is empty. A failed download also returns empty. The wait cursor is
        /// reset on both paths.
        /// </summary>
        private string GetLastVersion()
        {
            string versionUrl = "http://downloads.example/download/versions/CaldeRel.ver";
            string versionText = string.Empty;
            base.Cursor = Cursors.WaitCursor;
            System.Net.WebClient client = new System.Net.WebClient();
            try
            {
                versionText = client.DownloadString(versionUrl);
            }
            catch (Exception)
            {
                base.Cursor = Cursors.Arrow;
                return string.Empty;
            }
            finally
            {
                client.Dispose();
            }
            base.Cursor = Cursors.Arrow;
            int index = versionText.IndexOf(';');
            string lastVersion = string.Empty;
            if (index > 0)
            {
                lastVersion = versionText.Substring(0, index);
            }
            return lastVersion;
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainFrom));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.Tsm_View = new System.Windows.Forms.ToolStripMenuItem();
            this.Tsm_Close = new System.Windows.Forms.ToolStripMenuItem();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.btn_Close = new System.Windows.Forms.Button();
            this.labTitle = new System.Windows.Forms.Label();
            this.btnRe = new System.Windows.Forms.Button();
            this.labwaitcnt = new System.Windows.Forms.Label();
            this.btn_Calc = new System.Windows.Forms.Button();
            this.btn_ReCalc = new System.Windows.Forms.Button();
            this.btn_ViewWait = new System.Windows.Forms.Button();
            this.lab_ver = new System.Windows.Forms.Label();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "RALNETIA";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.Tsm_View,
            this.Tsm_Close});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(139, 48);
            // 
            // Tsm_View
            // 
            this.Tsm_View.Name = "Tsm_View";
            this.Tsm_View.Size = new System.Drawing.Size(138, 22);
            this.Tsm_View.Text = "상황판 보기";
            this.Tsm_View.Click += new System.EventHandler(this.Tsm_View_Click);
            // 
            // Tsm_Close
            // 
            this.Tsm_Close.Name = "Tsm_Close";
            this.Tsm_Close.Size = new System.Drawing.Size(138, 22);
            this.Tsm_Close.Text = "종료";
            this.Tsm_Close.Click += new System.EventHandler(this.Tsm_Close_Click);
            // 
            // listView1
            // 
            this.listView1.Alignment = System.Windows.Forms.ListViewAlignment.Left;
            this.listView1.AutoArrange = false;
            this.listView1.BackColor = System.Drawing.SystemColors.Window;
            this.listView1.BackgroundImageTiled = true;
            this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.listView1.ForeColor = System.Drawing.SystemColors.WindowText;
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listView1.HideSelection = false;
            this.listView1.HoverSelection = true;
            this.listView1.Location = new System.Drawing.Point(12, 58);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(354, 86);
            this.listView1.TabIndex = 1;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Width = 1000;
            // 
            // btn_Close
            // 
            this.btn_Close.BackColor = System.Drawing.Color.Transparent;
            this.btn_Close.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btn_Close.BackgroundImage")));
            this.btn_Close.FlatAppearance.BorderSize = 0;
            this.btn_Close.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_Close.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.btn_Close.Location = new System.Drawing.Point(348, 12);
            this.btn_Close.Name = "btn_Close";
            this.btn_Close.Size = new System.Drawing.Size(13, 13);
            this.btn_Close.TabIndex = 2;
            this.btn_Close.UseVisualStyleBackColor = false;
            this.btn_Close.Click += new System.EventHandler(this.btn_Close_Click);
            // 
            // labTitle
            // 
            this.labTitle.AutoSize = true;
            this.labTitle.BackColor = System.Drawing.Color.Transparent;
            this.labTitle.Font = new System.Drawing.Font("굴림", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.labTitle.ForeColor = System.Drawing.Color.White;
            this.labTitle.Location = new System.Drawing.Point(12, 38);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new System.Drawing.Size(111, 13);
            this.labTitle.TabIndex = 3;
            this.labTitle.Text = "실시간 점검중...";
            // 
            // btnRe
            // 
            this.btnRe.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.btnRe.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.btnRe.FlatAppearance.BorderSize = 0;
            this.btnRe.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRe.Font = new System.Drawing.Font("굴림", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.btnRe.ForeColor = System.Drawing.Color.Black;
            this.btnRe.Location = new System.Drawing.Point(347, 35);
            this.btnRe.Name = "btnRe";
            this.btnRe.Size = new System.Drawing.Size(17, 19);
            this.btnRe.TabIndex = 4;
            this.btnRe.Text = "R";
            this.btnRe.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnRe.UseVisualStyleBackColor = false;
            this.btnRe.Visible = false;
            this.btnRe.Click += new System.EventHandler(this.btnRe_Click);
            // 
            // labwaitcnt
            // 
            this.labwaitcnt.AutoSize = true;
            this.labwaitcnt.BackColor = System.Drawing.Color.Transparent;
            this.labwaitcnt.Font = new System.Drawing.Font("굴림", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.labwaitcnt.ForeColor = System.Drawing.Color.Black;
            this.labwaitcnt.Location = new System.Drawing.Point(150, 185);
            this.labwaitcnt.Name = "labwaitcnt";
            this.labwaitcnt.Size = new System.Drawing.Size(130, 13);
            this.labwaitcnt.TabIndex = 5;
            this.labwaitcnt.Text = "원가 대기건 건수 : ";
            this.labwaitcnt.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btn_Calc
            // 
            this.btn_Calc.BackColor = System.Drawing.Color.Transparent;
            this.btn_Calc.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.btn_Calc.FlatAppearance.BorderSize = 0;
            this.btn_Calc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btn_Calc.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.btn_Calc.ForeColor = System.Drawing.Color.White;
            this.btn_Calc.Location = new System.Drawing.Point(15, 150);
            this.btn_Calc.Name = "btn_Calc";
            this.btn_Calc.Size = new System.Drawing.Size(143, 24);
            this.btn_Calc.TabIndex = 6;
            this.btn_Calc.Text = "원가 대기건 즉시실행";
            this.btn_Calc.UseVisualStyleBackColor = false;
            this.btn_Calc.Click += new System.EventHandler(this.btn_Calc_Click);
            // 
            // btn_ReCalc
            // 
            this.btn_ReCalc.BackColor = System.Drawing.Color.Transparent;
            this.btn_ReCalc.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.btn_ReCalc.FlatAppearance.BorderSize = 0;
            this.btn_ReCalc.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btn_ReCalc.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.btn_ReCalc.ForeColor = System.Drawing.Color.White;
            this.btn_ReCalc.Location = new System.Drawing.Point(252, 150);
            this.btn_ReCalc.Name = "btn_ReCalc";
            this.btn_ReCalc.Size = new System.Drawing.Size(109, 24);
            this.btn_ReCalc.TabIndex = 7;
            this.btn_ReCalc.Text = "원가 재계산 실행";
            this.btn_ReCalc.UseVisualStyleBackColor = false;
            this.btn_ReCalc.Visible = false;
            this.btn_ReCalc.Click += new System.EventHandler(this.btn_ReCalc_Click);
            // 
            // btn_ViewWait
            // 
            this.btn_ViewWait.BackColor = System.Drawing.Color.Transparent;
            this.btn_ViewWait.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.btn_ViewWait.FlatAppearance.BorderSize = 0;
            this.btn_ViewWait.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btn_ViewWait.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.btn_ViewWait.ForeColor = System.Drawing.Color.White;
            this.btn_ViewWait.Location = new System.Drawing.Point(15, 179);
            this.btn_ViewWait.Name = "btn_ViewWait";
            this.btn_ViewWait.Size = new System.Drawing.Size(345, 22);
            this.btn_ViewWait.TabIndex = 8;
            this.btn_ViewWait.Text = "대기건수 보기";
            this.btn_ViewWait.UseVisualStyleBackColor = false;
            this.btn_ViewWait.Click += new System.EventHandler(this.btn_ViewWait_Click);
            // 
            // lab_ver
            // 
            this.lab_ver.AutoSize = true;
            this.lab_ver.BackColor = System.Drawing.Color.Transparent;
            this.lab_ver.Font = new System.Drawing.Font("굴림", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.lab_ver.ForeColor = System.Drawing.Color.White;
            this.lab_ver.Location = new System.Drawing.Point(12, 208);
            this.lab_ver.Name = "lab_ver";
            this.lab_ver.Size = new System.Drawing.Size(54, 13);
            this.lab_ver.TabIndex = 9;
            this.lab_ver.Text = "실시간 ";
            // 
            // MainFrom
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(376, 226);
            this.Controls.Add(this.lab_ver);
            this.Controls.Add(this.btn_ViewWait);
            this.Controls.Add(this.btn_ReCalc);
            this.Controls.Add(this.btn_Calc);
            this.Controls.Add(this.labwaitcnt);
            this.Controls.Add(this.btnRe);
            this.Controls.Add(this.labTitle);
            this.Controls.Add(this.btn_Close);
            this.Controls.Add(this.listView1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainFrom";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MJ 실시간 점검";
            this.Load += new System.EventHandler(this.MainFrom_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.MainFrom_Paint);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MainFrom_MouseDown);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Startup order matters. Update check first, then the log objects, which must exist before
        /// any GVar.logGlobal use below. Then the main database opens and the app quits if that
        /// fails. Under MySQL it also quits when GetConnectUsersCount reports more than one user.
        /// It quits again if RepairListBeingYn fails. Next come the Check* calls, hiding and
        /// positioning, per-product artwork, and finally the worker. The sleeps block the UI thread
        /// for about 8 seconds in total.
        /// </summary>
        private void MainFrom_Load(object sender, EventArgs e)
        {
            this.CheckAndUpdate();
            GVar.logGlobal = new LogFile();
            GVar.logGlobal2 = new LogFile2();
            GVar.logGlobal3 = new LogFile3();
            Thread.Sleep(2000);
            if (!Program.OpenMainDb())
            {
                this.notifyIcon.Dispose();
                Application.ExitThread();
                Program.CloseMainDb_Total();
                Environment.Exit(0);
            }
            if ((Program.G_DBKIND == "MYSQL") && (GVar.Db.GetConnectUsersCount(0, false) > 1))
            {
                GVar.logGlobal.WriteLineConsole("[이미 다른사용자가 사용하기 때문에 프로그램 종료]");
                this.notifyIcon.Dispose();
                Application.ExitThread();
                Program.CloseMainDb_Total();
                Environment.Exit(0);
            }
            Thread.Sleep(3000);
            if (!Program.RepairListBeingYn())
            {
                this.notifyIcon.Dispose();
                Application.ExitThread();
                Program.CloseMainDb_Total();
                Environment.Exit(0);
            }
            Thread.Sleep(3000);
            Program.CheckJego3Yn();
            Program.CheckMoveAvg();
            Program.CheckAddonWori();
            Program.CheckCostBuypriceYn();
            this.Visible = false;
            base.ShowInTaskbar = false;
            base.TopMost = true;
            this.SetFormLocationToTray(this);
            try
            {
                // Chooses background and tray icon by application code. Any code not listed keeps
                // the designer icon and has no background image. A missing resource is logged and
                // startup continues.
                switch (Program.G_APP_CODE)
                {
                    case 1:
                        this.BackgroundImage = Properties.Resources.popup_천년경영2;
                        this.notifyIcon.Icon = Properties.Resources.천년경영2;
                        this.notifyIcon.Text = "천년경영2";
                        break;

                    case 3:
                        this.BackgroundImage = Properties.Resources.popup_제조경영;
                        this.notifyIcon.Icon = Properties.Resources.제조경영;
                        this.notifyIcon.Text = "제조경영";
                        break;

                    case 11:
                        this.BackgroundImage = Properties.Resources.popup_천년경영CS;
                        this.notifyIcon.Icon = Properties.Resources.천년경영cs;
                        this.notifyIcon.Text = "천년경영CS";
                        break;

                    case 12:
                        this.BackgroundImage = Properties.Resources.popup_제조경영CS;
                        this.notifyIcon.Icon = Properties.Resources.제조경영cs;
                        this.notifyIcon.Text = "제조경영CS";
                        break;

                    case 30:
                        this.BackgroundImage = Properties.Resources.popup_제조경영pro;
                        this.notifyIcon.Icon = Properties.Resources.제조경영pro;
                        this.notifyIcon.Text = "제조경영Pro";
                        break;

                    case 31:
                        this.BackgroundImage = Properties.Resources.popup_제조경영proCS;
                        this.notifyIcon.Icon = Properties.Resources.제조경영procs;
                        this.notifyIcon.Text = "제조경영ProCS";
                        break;

                    case 52:
                        this.BackgroundImage = Properties.Resources.popup_천년경영3;
                        this.notifyIcon.Icon = Properties.Resources.천년경영3;
                        this.notifyIcon.Text = "천년경영3";
                        break;

                    case 53:
                        this.BackgroundImage = Properties.Resources.popup_천년경영3CS;
                        this.notifyIcon.Icon = Properties.Resources.천년경영3cs;
                        this.notifyIcon.Text = "천년경영3CS";
                        break;
                }
            }
            catch (Exception exception)
            {
                GVar.logGlobal.WriteLineExceptionError(exception.ToString(), exception.ToString());
            }
            this.startBoth();
        }

        /// <summary>
        /// A right-click anywhere on the form reveals the hidden recalculation reset button.
        /// </summary>
        private void MainFrom_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                this.btn_ReCalc.Visible = true;
            }
        }

        private void MainFrom_Paint(object sender, PaintEventArgs e)
        {
            ControlPaint.DrawBorder(e.Graphics, base.ClientRectangle, Color.Transparent, 1, ButtonBorderStyle.Solid, Color.Transparent, 1, ButtonBorderStyle.Solid, Color.Transparent, 1, ButtonBorderStyle.Solid, Color.Transparent, 1, ButtonBorderStyle.Solid);
        }

        /// <summary>
        /// Shows the form at the tray corner and checks the menu item so the menu toggle stays in
        /// sync.
        /// </summary>
        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Opacity = 100.0;
            this.Visible = true;
            this.Tsm_View.Checked = true;
            this.SetFormLocationToTray(this);
        }

        public void NotifyIconDispose(string strMsg)
        {
            this.notifyIcon.Dispose();
        }

        /// <summary>
        /// Clears the list once it holds more than 50 entries, before adding, so it never holds
        /// more than 51. For example, at 51 entries the next call clears it, and the new message
        /// becomes entry 1.
        /// </summary>
        public void OutPutMsg(string strMsg)
        {
            if (this.listView1.Items.Count > 50)
            {
                this.listView1.Items.Clear();
            }
            this.listView1.Items.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strMsg);
        }

        /// <summary>
        /// Appends a growing row of dots as a progress cue using the shared Program.G_Count. The
        /// count goes 1, 2, … 14 and then resets to 0, so a call seeing 13 adds 14 dots and the
        /// next call adds none.
        /// </summary>
        public void OutPutMsg_List(string strMsg)
        {
            if (Program.G_Count > 13)
            {
                Program.G_Count = 0;
            }
            else
            {
                Program.G_Count++;
            }

            for (int i = 0; i < Program.G_Count; i++)
            {
                strMsg += ".";
            }

            this.labTitle.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strMsg;
        }

        /// <summary>
        /// Shows a tray balloon with the message, requesting a 1000 ms timeout.
        /// </summary>
        public void OutPutNotice(string strMsg)
        {
            this.notifyIcon.ShowBalloonTip(1000, "RALNETIA 실시간 점검", strMsg, ToolTipIcon.Info);
        }

        /// <summary>
        /// Reads the desktop work area (0x30 is the Win32 work-area query) and puts the form's
        /// bottom-right corner at that area's bottom-right.
        /// </summary>
        private void SetFormLocationToTray(Form form)
        {
            int uAction = 0x30;
            RECT lpvParam;
            SystemParametersInfo(uAction, 0, out lpvParam, 0);
            Size size = form.Size;
            form.Location = new Point(lpvParam.right - size.Width, lpvParam.bottom - size.Height);
        }

        /// <summary>
        /// Starts the repair and production workers on separate threads, and only if the repairlist
        /// table exists.
        /// </summary>
        private void start()
        {
            if (GVar.Db.IsExistTable("repairlist"))
            {
                this.Start_DataRepair();
                this.Start_ProdCalc();
            }
        }

        /// <summary>
        /// Load-time entry point: starts the single combined worker, and only if repairlist exists;
        /// otherwise the app stays in the tray with no worker.
        /// </summary>
        private void startBoth()
        {
            if (GVar.Db.IsExistTable("repairlist"))
            {
                this.Start_RepairAndProdCalc();
            }
        }

        /// <summary>
        /// Each Start_ method passes this form to the worker so it can report back, and stores both
        /// the worker and its thread in the paired fields.
        /// </summary>
        private void Start_DataRepair()
        {
            this._clsDataRepair = new DataRepair(this);
            this._thReceiveData = new Thread(new ThreadStart(this._clsDataRepair.RepairMainStart));
            this._thReceiveData.Start();
        }

        private void Start_ProdCalc()
        {
            this._clsProdCalc = new ProdCalc(this);
            this._thReceiveCalc = new Thread(new ThreadStart(this._clsProdCalc.ProdCalcStart));
            this._thReceiveCalc.Start();
        }
        private void Start_RepairAndProdCalc()
        {
            this._clsRepairAndProdCalc = new RepairAndProdCalc(this);
            this._thReceiveRepairAndProdCalc = new Thread(new ThreadStart(this._clsRepairAndProdCalc.ProdCalcStart));
            this._thReceiveRepairAndProdCalc.Start();
        }

        /// <summary>
        /// Disposes the tray icon before exiting so the icon does not stay in the notification area
        /// after the process ends. The database connections are closed before Environment.Exit.
        /// </summary>
        private void Tsm_Close_Click(object sender, EventArgs e)
        {
            this.notifyIcon.Dispose();
            Application.ExitThread();
            Program.CloseMainDb_Total();
            Environment.Exit(0);
        }

        /// <summary>
        /// Toggles visibility based on the menu item's checked state, which the other show and hide
        /// handlers also keep updated.
        /// </summary>
        private void Tsm_View_Click(object sender, EventArgs e)
        {
            if (!this.Tsm_View.Checked)
            {
                this.Opacity = 100.0;
                this.Visible = true;
                this.Tsm_View.Checked = true;
                this.SetFormLocationToTray(this);
            }
            else
            {
                this.Opacity = 0.0;
                this.Visible = false;
                this.Tsm_View.Checked = false;
            }
        }

        /// <summary>
        /// Counts repairlist rows with repair_type 4 in state 0 or 1. That includes state 1 rows,
        /// which btn_Calc_Click does not touch. Failure to open Db3 is reported on the button. A
        /// query error or a scalar that long.Parse rejects shows a retry prompt instead.
        /// </summary>
        private void ViewWaitCount()
        {
            string sql = string.Empty;
            sql = "SELECT COUNT(*) AS cnt";
            sql = sql + " FROM repairlist AS a WHERE";
            sql = sql + " a.repair_type = 4";
            sql = sql + " AND a.repair_state IN (0,1)";
            try
            {
                if ((GVar.Db3 == null) && !Program.OpenMainDb3())
                {
                    this.btn_ViewWait.Text = "가져오기가 실패하였습니다.";
                }
                else
                {
                    long num = long.Parse(GVar.Db3.ExecuteScalar(sql, true));
                    this.labwaitcnt.Text = "실시간 원가계산 대기 건수 : " + num.ToString() + "건";
                    this.btn_ViewWait.Text = "실시간 원가계산 대기 건수 : " + num.ToString() + "건";
                }
            }
            catch (Exception)
            {
                this.btn_ViewWait.Text = "버튼을 다시 클릭하여 주십시오!";
            }
        }
    }
}
