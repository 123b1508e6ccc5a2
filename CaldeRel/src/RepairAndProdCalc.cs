/*
 * Runs an endless maintenance loop against the shared database. Each pass first checks a
 * forced-shutdown option, then repairs stock and customer balance figures, then runs the cost
 * calculation step. Progress goes to the main form through Invoke on its message methods, and also
 * to the console log. Pending repairlist rows are marked begun and repaired by key_code. Each is
 * then marked ended, or reset to 0 so a later pass picks it up again. Most repair steps recompute
 * the last base month into Program.G_sLastMon and G_sDateForm before running queries that read
 * those globals.
 */
using System;
using System.Data;
using System.Windows;
using System.Threading;
using System.Windows.Forms;



using MjLib.DB;


namespace CaldeRel
{
    internal partial class RepairAndProdCalc
    {
        /// <summary>
        /// Set to true by TotalRepair_Ver2 when the one-time full check option already reads "1".
        /// </summary>
        private bool mBFirstYn;     // 점검 최초 구동인지여부

        /// <summary>
        /// Target of every Invoke below and of the shutdown in MainStop; it must exist for the
        /// whole life of the loop.
        /// </summary>
        protected MainFrom _MainForm;
        
        protected int      m_iTotalCnt;
        double   m_dPercent_bef;
        protected bool m_isFirstCollect = true;

        DataTable m_dTOutTable_Back = null;         // OutOrderTable 사본
        DataTable m_dTInTable_Back = null;          // InOrderTable 사본
        DataTable m_dTOutBeforeTable_Back = null;   //OutOrderTable Before 사본
        DataTable m_dTMoveTable_Back = null;        //MoveTable 사본
        int m_iMoveSeq;                             // MoveTable을 불러오는 시점의 시퀀스값
        protected DataTable m_dtFirstSale = null;     //최초판매일자 오류 체크용


        /// <summary>
        /// Only stores the form; no database work starts until ProdCalcStart is called.
        /// </summary>
        public RepairAndProdCalc(MainFrom MainForm)
        {
            _MainForm = MainForm;
        }

        /// <summary>
        /// Invoke runs the form's OutPutMsg on the form's thread and waits for it, so the caller
        /// blocks until the message has been handled.
        /// </summary>
        protected void MsgRun(string strMsg)
        {
            this._MainForm.Invoke(new DgMsgEvtSend(this._MainForm.OutPutMsg), strMsg);
        }

        private void NoticeRun(string strMsg)
        {
            this._MainForm.Invoke(new DgMsgEvtSend(this._MainForm.OutPutNotice), strMsg);
        }

        protected void MsgRun_Last(string strMsg)
        {
            this._MainForm.Invoke(new DgMsgEvtSend(this._MainForm.OutPutMsg_List), strMsg);
        }

        /// <summary>
        /// Routes to the form's NotifyIconDispose; MainStop calls it before ending the process so
        /// the form can clean up first.
        /// </summary>
        private void MainDispose(string strMsg)
        {
            this._MainForm.Invoke(new DgMsgEvtSend(this._MainForm.NotifyIconDispose), strMsg);
        }

        ////////////////////////////////////////////////////////////////////////////////////
        // 메인으로 실행
        ////////////////////////////////////////////////////////////////////////////////////
        public void ProdCalcStart()
        {
            // Runs once with true before the loop; every pass afterwards ends with the same call
            // taking false.
            CalcStandReNew(true);

            GVar.logGlobal.WriteLineConsole("실시간 원가계산 시작");

            while (true)
            {
                // The cycle runs every time round; the loop never ends by itself, only MainStop
                // ends it.
                RepairCycle();
                // Repair always runs before calculation within a pass. The sleeps in the two
                // halves add up to at least 5 seconds per pass (1 + 2 in RepairCycle, 1 + 1 in
                // CalcCycle).
                CalcCycle();
            }
        }

        /// <summary>
        /// The repair half of the cycle (DataRepair runs it alone).
        /// </summary>
        protected void RepairCycle()
        {
            // 강제종료
            CompulsionClose();

            // CompulsionClose above runs first, so a forced-close request ends the process before
            // any repair work starts in this pass.
            RepairStart();      // 데이터복구시작
            Thread.Sleep(1000);
            RepairEnd();        // 데이터복구끝
            Thread.Sleep(2000);
        }

        /// <summary>
        /// The cost half of the cycle (ProdCalc runs it alone).
        /// </summary>
        protected void CalcCycle()
        {
            CalcStart();        // 원가 제십조항시작
            Thread.Sleep(1000);
            CalcEnd();          // 원가 제십조항끝

            // Runs after CalcEnd on every pass, with false, unlike the single true call made
            // before the loop starts.
            CalcStandReNew(false);  // 원가 제십조항 최종 실행

            Thread.Sleep(1000);
        }

        private void SetVatYn()
        {
        }

        protected void CompulsionClose()
        {
            // Checks two stop conditions in order: the forced-close option, then the number of
            // connected database users. MainStop exits the process, so nothing after a MainStop
            // call ever runs.
            string sSql = string.Empty;
            DataTable dTable = null;

            sSql = "SELECT optvalue FROM options AS a WHERE a.optname = '실시간점검강제종료'";
            dTable = GVar.Db.GetDataTable(sSql, true, true);
            // A null result returns at once and also skips the user-count check below.
            if (dTable == null)
                return;
            else if (dTable.Rows.Count == 0)
            {
                // On first use the option row is created with '0', and the method returns without
                // checking users this pass.
                GVar.Db.ExecuteNonQuerySilent("INSERT INTO options (optname, optvalue) VALUES('실시간점검강제종료', '0')");
                dTable = null;
                return;
            }
            else
            {
                // Only the exact text "1" forces the stop; any other value falls through to the
                // user-count check.
                if (dTable.Rows[0]["optvalue"].ToString() == "1")
                {
                    dTable = null;
                    GVar.logGlobal.WriteLineConsole("MJ관리자 권한으로 강제 종료됩니다.");
                    MainStop();
                }

                dTable = null;
            }

            // Nosleep Process 제거
            int iUsersCnt = GVar.Db.GetConnectUsersCount(0, false);
            // Example: with 4 connected users, a MySQL database gets its sleeping processes killed
            // and then this program also exits. With 3 or fewer users, nothing happens.
            if (iUsersCnt > 3)
            {
                // GetType() is compared exactly, so only an object whose runtime type is DbMySQL
                // itself takes the kill path; any other database type returns here.
                if (GVar.Db.GetType() != typeof(DbMySQL))
                    return;

                ((DbMySQL)GVar.Db).KillSleepProcess(0, iUsersCnt, false);
                GVar.logGlobal.WriteLineConsole("MJ관리자 권한으로 강제 종료됩니다.");
                MainStop();
            }
        }

        /// <summary>
        /// MainForm 강제 종료
        /// </summary>
        private void MainStop()
        {
            // Disposes on the form's thread first, then ends the message loop and closes the main
            // DB. Environment.Exit(0) then ends the whole process with exit code 0.
            MainDispose("");

            Application.ExitThread();

            Program.CloseMainDb_Total();        // 메인 DB Close

            // 완전 MJData 종료
            System.Environment.Exit(0);
        }

        /// <summary>
        /// 재고 및 잔액 점검 복구 시작
        /// </summary>
        protected void RepairStart()
        {
            // 버전별 재고 점검 시작
            switch (Program.G_APP_CODE)
            {
                // Codes 1, 3, 11, 12, 30 and 31 run the same three _Ver2 steps in the same order:
                // the one-time full check, base balance creation, then pending repair rows. Codes
                // 52 and 53 use the _Ver3 steps, and an unlisted code does no repair at all.
                case 1:          // 비즈서버 버전
                    TotalRepair_Ver2();
                    BfValueSet_Ver2();
                    RepairStart_Ver2();
                    break;
                case 3:       // 폰매니저 버전
                    TotalRepair_Ver2();
                    BfValueSet_Ver2();
                    RepairStart_Ver2();
                    break;
                case 11:       // Mall 버전
                    TotalRepair_Ver2();
                    BfValueSet_Ver2();
                    RepairStart_Ver2();

                    // Only for this one hard-coded real user id, the scheduled stock-only check
                    // runs after the common steps.
                    if (Program.G_USERID_REAL == "brameza4js")
                    {
                        // 재고만 정해진 시각에 점검
                        Brameza_Repair_Jago();
                    }
                    break;
                case 12:            // Pos 버전
                    TotalRepair_Ver2();
                    BfValueSet_Ver2();
                    RepairStart_Ver2();
                    break;
                case 30:         // 비즈윈Lite 버전
                    TotalRepair_Ver2();
                    BfValueSet_Ver2();
                    RepairStart_Ver2();
                    break;
                case 31:             // 비즈윈 버전
                    TotalRepair_Ver2();
                    BfValueSet_Ver2();
                    RepairStart_Ver2();
                    break;
                case 52:          // 프렌차이즈 버전
                    TotalRepair_Ver3();
                    BfValueSet_Ver3();
                    RepairStart_Ver3();
                    break;
                case 53:      // 프렌차이즈Lite 버전
                    TotalRepair_Ver3();
                    BfValueSet_Ver3();
                    RepairStart_Ver3();
                    break;
            }
        }

        #region  원복구버전
        /// <summary>
        /// 버전2 전체 점검
        /// </summary>
        private void TotalRepair_Ver2()
        {
            // A full check of every product and customer, gated by the option row. A null read
            // returns. A missing row is created with '0' and the check runs. A value of "1" sets
            // mBFirstYn and returns. At the end the option is set to '1', so later passes skip the
            // full check.
            MsgRun_Last("실시간 점검중");

            string sSql = string.Empty;
            int iTotalCnt = 0, i = 0;
            DataTable dTable = null;

            sSql = "SELECT optvalue FROM options AS a WHERE a.optname = '실시간점검1회성'";
            dTable = GVar.Db.GetDataTable(sSql, true, true);
            if (dTable == null)
                return;
            else if (dTable.Rows.Count == 0)
            {
                GVar.Db.ExecuteNonQuerySilent("INSERT INTO options (optname, optvalue) VALUES('실시간점검1회성', '0')");
                dTable = null;
            }
            else
            {
                if (dTable.Rows[0]["optvalue"].ToString() == "1")
                {
                    mBFirstYn = true;
                    dTable = null;
                    return;
                }
                dTable = null;
            }

            // 직전 기초월을 구한다.
            Program.G_sLastMon = GetLastBeginMonth_Ver2();

            // Builds the start date for later queries. A base month of the form yyyy-MM becomes
            // yyyy-MM-01. With no base month, MDB databases get "0000-01-01" and others get
            // "0000-00-00".
            if (Program.G_sLastMon != "0000-00")
                Program.G_sDateForm = Program.G_sLastMon + "-01";
            else
                if (Program.G_DBKIND == "MDB")
                    Program.G_sDateForm = "0000-01-01";
                else
                    Program.G_sDateForm = "0000-00-00";

            /* 현재재고 ★재고 */
            sSql = "SELECT code FROM product_m WHERE code <> '000000'";
            dTable = null;
            dTable = GVar.Db.GetDataTable(sSql, true, true);
            if (dTable != null)
            {
                // The loop below calls CurrentStockRepair_Ver2 on every product code except
                // '000000'; its return value is ignored here.
                iTotalCnt = dTable.Rows.Count;

                if (iTotalCnt > 0)
                {
                    GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iTotalCnt.ToString() + "건[재고]의 대상 진행]");
                    MsgRun(iTotalCnt.ToString() + "건[재고]의 데이터 점검 진행중...");

                    for (i = 0; i < dTable.Rows.Count; i++)
                    {
                        CurrentStockRepair_Ver2(dTable.Rows[i]["code"].ToString());
                    }

                    MsgRun(iTotalCnt.ToString() + "건[재고]의 데이터 점검 완료");
                }
            }

            /* 보관금액종료 ★거래처잔액 */
            sSql = "SELECT code FROM customer";
            dTable = null;
            dTable = GVar.Db.GetDataTable(sSql, true, true);
            if (dTable != null)
            {
                iTotalCnt = dTable.Rows.Count;

                if (iTotalCnt > 0)
                {
                    GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iTotalCnt.ToString() + "건[잔액]의 대상 진행]");
                    MsgRun(iTotalCnt.ToString() + "건[잔액]의 데이터 점검 진행중...");

                    for (i = 0; i < dTable.Rows.Count; i++)
                    {
                        // Each customer code is repaired by CurrentBalanceRepair_Ver2; failures
                        // are not recorded in this full check.
                        CurrentBalanceRepair_Ver2(dTable.Rows[i]["code"].ToString());
                    }

                    MsgRun(iTotalCnt.ToString() + "건[잔액]의 데이터 점검 완료");
                }
            }


            // This runs even when one or both reads above returned null, so the full check is
            // still marked done in that case.
            GVar.Db.ExecuteNonQuerySilent("UPDATE options SET optvalue = '1' WHERE optname = '실시간점검1회성'");
            dTable = null;
        }

        /// <summary>
        /// 특정 사용자의 경우 재고만 06시, 20시에 점검한다.
        /// </summary>
        private void Brameza_Repair_Jago()
        {
            // G_BRAMEZA4JS_CON alternates between the two windows, so each window runs the stock
            // check at most once. Example: at 06:10 with flag 0 the check runs and sets 1; at
            // 06:40 it is skipped; at 20:05 with flag 1 it runs and sets 0. Outside hours 6 and 20
            // nothing runs.
            bool bChkFlag = false;
            int iHour = DateTime.Now.Hour;

            if (iHour >= 6 && iHour < 7)
            {
                if (Program.G_BRAMEZA4JS_CON == 0)
                {
                    Program.G_BRAMEZA4JS_CON = 1;
                    bChkFlag = true;
                }
            }
            else if(iHour >= 20 && iHour < 21)
            {
                if (Program.G_BRAMEZA4JS_CON == 1)
                {
                    Program.G_BRAMEZA4JS_CON = 0;
                    bChkFlag = true;
                }
            }

            if (!bChkFlag)
                return;

            MsgRun_Last("실시간 점검중");

            // 직전 기초월을 구한다: the stock check reads it, and no earlier step of this cycle need have set it.
            Program.G_sLastMon = GetLastBeginMonth_Ver2();
            // Unlike the other callers, this uses "0000-00-00" for every database kind when there
            // is no base month.
            Program.G_sDateForm = Program.G_sLastMon != "0000-00" ? Program.G_sLastMon + "-01" : "0000-00-00";

            DataTable dTable = null;
            string sSql = string.Empty;
            int iTotalCnt = 0, i = 0;
            
            /* 현재재고 ★재고 */
            sSql = "SELECT code FROM product_m WHERE code <> '000000'";
            dTable = null;
            dTable = GVar.Db.GetDataTable(sSql, true, true);
            if (dTable != null)
            {
                iTotalCnt = dTable.Rows.Count;

                if (iTotalCnt > 0)
                {
                    GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iTotalCnt.ToString() + "건[재고]의 대상 진행]");
                    MsgRun(iTotalCnt.ToString() + "건[재고]의 데이터 점검 진행중...");

                    for (i = 0; i < dTable.Rows.Count; i++)
                    {
                        CurrentStockRepair_Ver2(dTable.Rows[i]["code"].ToString());
                    }

                    MsgRun(iTotalCnt.ToString() + "건[재고]의 데이터 점검 완료");
                }
            }

            dTable = null;
        }

        /// <summary>
        /// 버전2 기준잔액 바로 생성
        /// </summary>
        private void BfValueSet_Ver2()
        {
            // 기준일자가 없는 거래처
            BfValueSet_Today_Ver2();

            // 기준잔액 갱신 요청 데이터
            BfValueSet_Emergency_Ver2();
        }

        /// <summary>
        /// 버전2 기준잔액 바로 생성 - 오늘
        /// </summary>
        private void BfValueSet_Today_Ver2()
        {
            // Creates base balances for customers whose bef_date is still NULL, in code order. The
            // base month is only looked up when at least one such customer exists.
            MsgRun_Last("실시간 점검중");

            string sSql = string.Empty;
            DataTable dTable = null;
            int i = 0;

            sSql = "";
            sSql += " SELECT a.code ";
            sSql += " FROM customer AS a ";                
            sSql += " WHERE ";
            sSql += " a.bef_date IS NULL";
            sSql += " order by a.code ";

            dTable = GVar.Db.GetDataTable(sSql, true, true);

            if (dTable == null)
                return;

            if (dTable.Rows.Count == 0) 
                return;

            // 직전 기초월을 구한다.
            Program.G_sLastMon = GetLastBeginMonth_Ver2();

            if (Program.G_sLastMon != "0000-00")
                Program.G_sDateForm = Program.G_sLastMon + "-01";
            else
                if (Program.G_DBKIND == "MDB")
                    Program.G_sDateForm = "0000-01-01";
                else
                    Program.G_sDateForm = "0000-00-00";

            GVar.logGlobal.WriteLineConsole("[" + dTable.Rows.Count.ToString() + "건 기준잔액 데이터 생성중]");
            MsgRun("[" + dTable.Rows.Count.ToString() + "건 기준잔액 데이터 생성중]");


            for (i = 0; i < dTable.Rows.Count; i++)
            {
                DataRow dr = dTable.Rows[i];
                // The boolean result is ignored, so a failed customer keeps bef_date NULL and is
                // picked up again on a later pass.
                BfValueCreate_Ver2(dr["code"].ToString());
            }

            GVar.logGlobal.WriteLineConsole("[" + dTable.Rows.Count.ToString() + "건 기준잔액 데이터 생성완료]");
            MsgRun("[" + dTable.Rows.Count.ToString() + "건 기준잔액 데이터 생성완료]");
        }

        /// <summary>
        /// 버전2 기준잔액 바로 생성 - 데이터조작
        /// </summary>
        private void BfValueSet_Emergency_Ver2()
        {
            // Handles repairlist rows of type 3 still pending (state 0) and at least 30 seconds
            // old. Each has its key_code passed to BfValueCreate_Ver2 as a customer code.
            MsgRun_Last("실시간 점검중");

            string sSql = string.Empty;
            DataTable dTable = null;
            int i = 0;

            sSql = "";
            sSql += " SELECT * FROM repairlist AS a ";
            sSql += " WHERE a.repair_state = 0 ";
            sSql += " and a.repair_type = 3";

            // MySQL uses ADDTIME; every other database kind uses DATEADD with an 'S' interval for
            // the same 30-second age test.
            if (Program.G_DBKIND == "MYSQL")
                sSql += " AND ADDTIME(a.data_created, '00:00:30') < NOW()";
            else
                sSql += " AND DATEADD('S', 30, a.data_created) < NOW()";

            dTable = GVar.Db.GetDataTable(sSql, true, true);

            if (dTable == null)
                return;

            if (dTable.Rows.Count == 0)
                return;

            // 직전 기초월을 구한다.
            Program.G_sLastMon = GetLastBeginMonth_Ver2();

            if (Program.G_sLastMon != "0000-00")
                Program.G_sDateForm = Program.G_sLastMon + "-01";
            else
                if (Program.G_DBKIND == "MDB")
                    Program.G_sDateForm = "0000-01-01";
                else
                    Program.G_sDateForm = "0000-00-00";

            // First pass: marks each row begun in the database. Only when that succeeds is the
            // local copy updated; AcceptChanges leaves the local row unchanged-state, so it stays
            // a purely in-memory mark.
            for (i = 0; i < dTable.Rows.Count; i++)
            {
                if (SetRepairState(int.Parse(dTable.Rows[i]["code"].ToString()), (int)RepairState.begin)) {
                    dTable.Rows[i]["repair_state"] = (int)RepairState.begin;
                    dTable.Rows[i].AcceptChanges();
                }
            }

            GVar.logGlobal.WriteLineConsole("[" + dTable.Rows.Count.ToString() + "건 기준잔액 데이터 갱신중]");
            MsgRun("[" + dTable.Rows.Count.ToString() + "건 기준잔액 데이터 갱신중]");


            for (i = 0; i < dTable.Rows.Count; i++)
            {
                DataRow dr = dTable.Rows[i];

                // Rows whose begin mark failed keep state 0 locally and are skipped. Success sets
                // the end state, and failure resets the row to 0 so a later pass retries it.
                if (int.Parse(dr["repair_state"].ToString()) == (int)RepairState.begin) 
                {
                    if (BfValueCreate_Ver2(dr["key_code"].ToString()))
                        SetRepairState(int.Parse(dr["code"].ToString()), (int)RepairState.end);
                    else
                        SetRepairState(int.Parse(dr["code"].ToString()), 0);
                }
            }

            // The logged count is all fetched rows, including any that were skipped because their
            // begin mark failed.
            GVar.logGlobal.WriteLineConsole("[" + dTable.Rows.Count.ToString() + "건 기준잔액 데이터 갱신완료]");
            MsgRun("[" + dTable.Rows.Count.ToString() + "건 기준잔액 데이터 갱신완료]");
        }

        /// <summary>
        /// 버전2 기준잔액 생성
        /// </summary>
        private bool BfValueCreate_Ver2(string _sCcode)
        {
            // Recomputes one customer's base balances. The first pass uses buy/payment and the
            // second sale/receive. Each value is the cust_base balance of the last base month plus
            // the master totals, minus the detail amounts dated up to 30 days ago. Returns false
            // on a failed update or an exception.
            string sMasterTable = string.Empty, sDetailTable = string.Empty;
            string sSql = string.Empty;
            string sCol = string.Empty, sBefCol = string.Empty;
            // Single quotes are doubled so the code can sit inside a SQL string literal; a null
            // code becomes an empty string.
            string sCcodeSql = (_sCcode ?? string.Empty).Replace("'", "''");

            decimal dBefAmount = 0m, dBalAmount = 0m;
            
            try
            {
                for (int q = 0; q < 2; q++)
                {
                    if (q == 0)
                    {
                        sMasterTable = "buy";
                        sDetailTable = "payment";
                        sCol = "baln_buy";
                        sBefCol = "bef_baln_buy";
                    }
                    else
                    {
                        sMasterTable = "sale";
                        sDetailTable = "receive";
                        sCol = "baln_sale";
                        sBefCol = "bef_baln_sale";
                    }
                    
                    sSql = "SELECT c.code, c.compname, b." + sCol + ", c." + sBefCol;
                    sSql += " FROM customer AS c";
                    // The hyphen is removed to match the yyyymm key. Customers with no cust_base
                    // row for that month return no rows, so that side is skipped.
                    sSql += " INNER JOIN cust_base b ON (c.code = b.ccode AND b.yyyymm = '" + Program.G_sLastMon.Replace("-", "") + "')";
                    // part 2 matches both passes, part 0 only the buy pass, part 1 only the sale
                    // pass.
                    sSql += " WHERE (c.part = 2 OR c.part = " + q.ToString() + ")";
                    sSql += " AND c.code = '" + sCcodeSql + "'";
                    sSql += " ORDER BY c.code";

                    DataTable dCustTableOrigin = GVar.Db.GetDataTable(sSql, true, false);

                    // No matching customer or base row skips this side without updating it; the
                    // method can still return true.
                    if (dCustTableOrigin.Rows.Count == 0)
                        continue;

                    sSql = "SELECT m.ccode, SUM(m.total) AS sumval FROM " + sMasterTable + " AS m";
                    sSql += " WHERE m.total <> 0";

                    if (Program.G_DBKIND == "MYSQL")
                    {
                        // G_sDateForm is already a string in yyyy-MM-dd form, so the format
                        // specifier has no effect and the text is inserted as built. Without a
                        // base month, no lower date bound is added.
                        if (Program.G_sLastMon != "0000-00")
                            sSql += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                    else
                    {
                        // Non-MySQL databases get the date as a #...# literal.
                        if (Program.G_sLastMon != "0000-00")
                            sSql += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                    if (Program.G_DBKIND == "MYSQL")
                        sSql += " AND m.dealdate <= ADDDATE(CURDATE(),-30) ";
                    else
                        sSql += " AND m.dealdate <=  DATEADD('D', -30, now()) ";

                    sSql += " AND m.ccode = '" + sCcodeSql + "'";
                    // Master rows with gatype 2 are left out of the sum; the detail query below
                    // has no gatype filter.
                    sSql += " AND m.gatype <> 2";
                    sSql += " GROUP BY m.ccode";

                    sSql += " UNION ALL";

                    // Detail amounts (amount + dc + usepoint) are negated, so payments or receipts
                    // reduce the balance.
                    sSql += " SELECT ccode, SUM(amount+dc+usepoint)*-1 AS sumval FROM " + sDetailTable;
                    sSql += " WHERE amount+dc+usepoint <> 0";

                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                            sSql += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                            sSql += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }

                    if (Program.G_DBKIND == "MYSQL")
                        sSql += " AND dealdate <= ADDDATE(CURDATE(),-30) ";
                    else
                        sSql += " AND dealdate <= DATEADD('D', -30, now()) ";
                    
                    sSql += " AND ccode = '" + sCcodeSql + "'";
                    sSql += " GROUP BY ccode";
                    
                    DataTable dFindTable = GVar.Db.GetDataTable(sSql, true, false);

                    foreach (DataRow dr in dCustTableOrigin.Rows)
                    {
                        // Goes through double and rounds to 5 places before converting to decimal.
                        dBefAmount = Convert.ToDecimal(Math.Round(Convert.ToDouble(dr[sCol].ToString()), 5));

                        if (dFindTable.Rows.Count > 0)
                        {
                            // Both UNION ALL rows for the code are added. Example: base 1000,
                            // sales sum 500, receipts with amount 200 and dc 50 give −250, so bef
                            // is 1000 + 500 − 250 = 1250.
                            foreach (DataRow drArr in dFindTable.Select(" ccode = '" + dr["code"].ToString().Replace("'", "''") + "'"))
                            {
                                dBalAmount = Convert.ToDecimal(Math.Round(Convert.ToDouble(drArr["sumval"].ToString()), 5));
                                dBefAmount += dBalAmount;
                            }
                        }

                        sSql = "UPDATE customer";
                        sSql += " SET " + sBefCol + " = " + dBefAmount.ToString();

                        // bef_date is set to 30 days before today, matching the upper date bound
                        // used in both sums.
                        if (Program.G_DBKIND == "MYSQL")
                            sSql += ", bef_date = ADDDATE(CURDATE(),-30)";
                        else
                            sSql += ", bef_date = DATEADD('D', -30, now())";

                        sSql += " WHERE code = '" + dr["code"].ToString().Replace("'", "''") + "'";

                        // A negative result stops at once, so a failed buy-side update also skips
                        // the sale side.
                        if (GVar.Db.ExecuteNonQuerySilent(sSql) < 0)
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                GVar.logGlobal.WriteLineExceptionError("[잔액점검복구오류]", ex.ToString());
                return false;
            }

            return true;

        }

        /// <summary>
        /// 버전2 재고 및 잔액 점검 복구 시작
        /// </summary>
        private void RepairStart_Ver2()
        {
            // Processes stock (type 1) and balance (type 2) repairlist rows left pending for over
            // 4 hours. The rows are sorted descending by the third selected column and handed to
            // RepairBody_Ver2.
            MsgRun_Last("실시간 점검중");

            string sSql = string.Empty;
            int iComBaln = 0, iCurJago = 0;
            int i = 0;
            DataTable dTable = null;
            
            // 미처리 상태로 4시간이 지난 잔액/재고 데이터
            sSql = "";
            sSql += " SELECT * FROM repairlist AS a ";
            sSql += " WHERE a.repair_state = 0 ";
            sSql += " and a.repair_type = 2";
            
            if (Program.G_DBKIND == "MYSQL")
                sSql += " AND ADDTIME(a.data_created, '04:00:00') < NOW()";
            else
                sSql += " AND DATEADD('H', 4, a.data_created) < NOW()";
            
            sSql += " union all";
            sSql += " SELECT * ";
            sSql += " FROM repairlist AS a";
            sSql += " WHERE";
            sSql += " a.repair_state = 0 ";
            sSql += " and a.repair_type = 1";

            if (Program.G_DBKIND == "MYSQL")
                sSql += " AND ADDTIME(a.data_created, '04:00:00') < NOW()";
            else
                sSql += " AND DATEADD('H', 4, a.data_created) < NOW()";

            sSql += " ORDER BY 3 desc";

            dTable = GVar.Db.GetDataTable(sSql, true, true);

            if (dTable == null)
                return;

            if (dTable.Rows.Count == 0)
                return;

            // Every row that is not type 2 is counted as stock. Example: 5 rows with 2 of type 2
            // give 2 balance and 3 stock.
            iComBaln = dTable.Select("repair_type = 2").Length;
            iCurJago = dTable.Rows.Count - iComBaln;

            if (iComBaln > 0)
            {
                GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iComBaln.ToString() + "건[잔액]의 대상 진행]");
                MsgRun(iComBaln.ToString() + "건[잔액]의 데이터 점검 진행중...");
            }
            if (iCurJago > 0)
            {
                GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iCurJago.ToString() + "건[재고]의 대상 진행]");
                MsgRun(iCurJago.ToString() + "건[재고]의 데이터 점검 진행중...");
            }

            for (i = 0; i < dTable.Rows.Count; i++)
            {
                // Same begin-marking as the emergency path; RepairBody_Ver2 only acts on rows
                // whose mark succeeded locally.
                if (SetRepairState(int.Parse(dTable.Rows[i]["code"].ToString()), (int)RepairState.begin))
                {
                    dTable.Rows[i]["repair_state"] = (int)RepairState.begin;
                    dTable.Rows[i].AcceptChanges();
                }
            }

            // 직전 기초월을 구한다.
            Program.G_sLastMon = GetLastBeginMonth_Ver2();

            if (Program.G_sLastMon != "0000-00")
                Program.G_sDateForm = Program.G_sLastMon + "-01";
            else
                if (Program.G_DBKIND == "MDB")
                    Program.G_sDateForm = "0000-01-01";
                else
                    Program.G_sDateForm = "0000-00-00";

            RepairBody_Ver2(dTable);

            if (iComBaln > 0)
            {
                MsgRun(iComBaln.ToString() + "건[잔액]의 데이터 점검 완료...");
                GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iComBaln.ToString() + "건[잔액]의 점검 완료]");
            }
            if (iCurJago > 0)
            {
                MsgRun(iCurJago.ToString() + "건[재고]의 데이터 점검 완료...");
                GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iCurJago.ToString() + "건[재고]의 점검 완료]");
            }

            GVar.logGlobal.WriteLineConsole("실시간 점검 시작");
        }

        /// <summary>
        /// 버전2 직전 기초월을 구한다.
        /// </summary>
        private string GetLastBeginMonth_Ver2()
        {
            // Returns the latest cust_base yyyymm not after the current month, with a hyphen after
            // the fourth character. An empty result or "0" gives "0000-00", which callers treat as
            // no base month.
            string sLastMon = string.Empty;
            int iToday;
            DateTime dtTemp = DateTime.Today;

            iToday = int.Parse(dtTemp.ToString("yyyyMM"));
                
            // Today is compared as a yyyyMM integer, so base rows for later months are never
            // chosen.
            sLastMon = GVar.Db.ExecuteScalar(string.Format("SELECT MAX(yyyymm) FROM cust_base WHERE yyyymm <= {0}", iToday), true);

            if (sLastMon == string.Empty || sLastMon == "0")
                sLastMon = "0000-00";
            else
                sLastMon = sLastMon.Insert(4, "-");

            return sLastMon;
        }

        /// <summary>
        /// 버전2 실제 점검 Function
        /// </summary>
        /// <param name="_dtTable">점검할 대상 원장정보</param>
        private void RepairBody_Ver2(DataTable _dtTable)
        {
            // Only rows marked begun are handled. Type 1 repairs stock and type 2 repairs balance,
            // both by key_code. Success sets the end state; failure resets to 0 so the next
            // RepairStart_Ver2 query picks the row up again.
            for (int i = 0; i < _dtTable.Rows.Count; i++)
            {
                DataRow dr = _dtTable.Rows[i];
                if (int.Parse(dr["repair_state"].ToString()) == (int)RepairState.begin) 
                {

                    switch (int.Parse(dr["repair_type"].ToString()))
                    {
                        case 1:
                            if (CurrentStockRepair_Ver2(dr["key_code"].ToString()))
                                SetRepairState(int.Parse(dr["code"].ToString()), (int)RepairState.end);
                            else
                                SetRepairState(int.Parse(dr["code"].ToString()), 0);
                            break;
                        case 2:
                            if (CurrentBalanceRepair_Ver2(dr["key_code"].ToString()))
                                SetRepairState(int.Parse(dr["code"].ToString()), (int)RepairState.end);
                            else
                                SetRepairState(int.Parse(dr["code"].ToString()), 0);
                            break;
                    }
                }
            }
        }
        #endregion
    }
}
