using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CaldeRel;
using Xunit;

namespace CaldeRel.Tests
{
    /// <summary>
    /// The worker's data repair through RepairStart, as each cycle of ProdCalcStart calls it, and its forced close.
    /// The closing month is two months back (M0); OLD is in M0 and over 30 days ago, NEW two days ago,
    /// BEF before M0 (left out).
    /// </summary>
    public class RepairTests
    {
        // Ver2: products A001, A002; office/storage pairs (1,1), (1,2), (2,1); customers C01 sales, C02 purchases,
        // C03 both, C04 without a base row for M0. C01 has no bef_date; a type-3 request for C03, a minute old.
        const string V2 = @"
INSERT INTO product_m (code) VALUES ('A001'),('A002'),('000000');
INSERT INTO office_store VALUES (1,1),(1,2),(2,1);
INSERT INTO invn_base VALUES (YM,'A001',1,1,10,0,0,'M0'),(YM,'A002',2,1,5,0,0,'M0'),(BYM,'A001',1,1,999,0,0,'BEF');
INSERT INTO buy (dealdate,ccode,pcode,ocode,scode,qnt,total,gatype) VALUES
 ('OLD','C02','A001',1,1,20,2000,0),('BEF','C02','A001',1,1,100,10000,0),('NEW','C02','A001',1,2,7,70,1);
INSERT INTO sale (dealdate,ccode,pcode,ocode,scode,qnt,total,gatype) VALUES
 ('OLD','C01','A001',1,1,8,800,0),('NEW','C03','A001',1,2,3,300,0),('NEW','C01','A001',1,1,2,50,1),('NEW','C01','A002',1,1,0,999,2);
INSERT INTO invn_move (dealdate,pcode,ocode_o,scode_o,ocode_i,scode_i,qnt) VALUES ('NEW','A001',1,1,2,1,4);
INSERT INTO invn_edit (dealdate,pcode,ocode,scode,qnt) VALUES ('NEW','A001',1,1,-1),('OLD','A002',2,1,2);
INSERT INTO makelist_m (code,dealdate,pcode,ocode,scode,maketype,qnt) VALUES (1,'NEW','A002',1,1,3,3);
INSERT INTO makelist_d (code,pcode,scode,qnt) VALUES (1,'A001',1,2);
INSERT INTO invn_real (ocode,scode,pcode,qnt) VALUES (1,1,'A001',99),(1,2,'A002',6);
INSERT INTO customer (code,compname,part,curn_baln_buy,curn_baln_sale,bef_date) VALUES
 ('C01','one',1,0,7,NULL),('C02','two',0,1,0,'NEW'),('C03','three',2,0,0,'NEW'),('C04','four',2,5,5,'NEW');
INSERT INTO cust_base VALUES ('C01',YM,0,1000),('C02',YM,500,0),('C03',YM,200,300),('C04',BYM,1,1),('C01',NYM,0,77777);
INSERT INTO receive (ccode,dealdate,amount,dc) VALUES ('C01','OLD',300,20),('C01','BEF',5000,0);
INSERT INTO payment (ccode,dealdate,amount) VALUES ('C02','NEW',1000),('C03','OLD',50);
INSERT INTO repairlist (key_code,repair_type,data_created) VALUES ('C03',3,NOW() - INTERVAL 1 MINUTE)";

        // Ver3: products 101, 102, set 103 (101 x2 + 102 on purchase, 101 + 102 x2 on sale); offices 1, 2;
        // customers 11 purchases, 12 sales (no bef_date), 13 both, 14 without a base row for M0; both add-ons on.
        const string V3 = @"
INSERT INTO options VALUES ('최종기초년월','YM'),('addon_사업장별거래처잔액관리','250305'),('addon_포인트관리','931745');
INSERT INTO product_m (code,set_yn) VALUES (1,0),(101,0),(102,0),(103,1);
INSERT INTO offices VALUES (1),(2);
INSERT INTO stock_begin (yyyymm,pcode,ocode,scode,qty) VALUES (YM,101,1,1,10),(YM,102,2,1,5),(BYM,101,1,1,999);
INSERT INTO buy_m (midx,dealdate,ccode,ocode) VALUES (1,'OLD',11,1),(2,'BEF',11,1);
INSERT INTO buy_d (midx,seq,pcode,scode,qty,tot_amt) VALUES (1,1,101,1,20,2000),(1,2,103,1,1,500),(2,1,101,1,100,10000);
INSERT INTO buy_d_set VALUES (1,2,101,2),(1,2,102,1);
INSERT INTO sale_m (midx,dealdate,ccode,ocode) VALUES (1,'OLD',12,1),(2,'NEW',13,2);
INSERT INTO sale_d (midx,seq,pcode,scode,slip_type,qty,tot_amt,`savepoint`) VALUES (1,1,101,1,0,8,800,8),(1,2,101,2,11,3,300,3),(2,1,103,1,0,1,600,6);
INSERT INTO sale_d_set (midx,seq,pcode,qty) VALUES (2,1,101,1),(2,1,102,2);
INSERT INTO stock_move (dealdate,pcode,ocode_o,scode_o,ocode_i,scode_i,qty) VALUES ('NEW',101,1,1,2,1,4);
INSERT INTO stock_edit (dealdate,pcode,ocode,scode,qty) VALUES ('NEW',101,1,1,-1),('OLD',102,2,1,2);
INSERT INTO stock_current (pcode,ocode,scode,qty) VALUES (101,1,1,99),(102,1,2,6);
INSERT INTO customers (code,code1,comp_name,biztype,cur_arrear,cur_recvbl,cur_pt,bef_date) VALUES
 (11,'c11','buyer',0,1,0,0,'NEW'),(12,'c12','seller',1,0,7,0,NULL),(13,'c13','both',2,0,0,0,'NEW'),(14,'c14','none',2,5,5,5,'NEW');
INSERT INTO customer_begin_balance VALUES (11,YM,500,0,0),(12,YM,0,1000,0),(13,YM,200,300,0),(12,0,0,0,100),(13,0,0,0,10),(14,BYM,1,1,0);
INSERT INTO receive (ccode,ocode,dealdate,amount,dc,usepoint) VALUES (12,1,'OLD',300,20,10),(12,2,'NEW',100,0,0);
INSERT INTO payment (ccode,ocode,dealdate,amount) VALUES (11,1,'NEW',1000),(13,2,'OLD',50);
INSERT INTO point_edit VALUES (12,1,5);
INSERT INTO office_x_customer_begin_balance VALUES (12,1,YM,0,600,0),(12,2,YM,0,400,0),(13,2,YM,0,100,0),(12,1,0,0,0,50),(12,2,0,0,0,50);
INSERT INTO office_x_customer_current_balance (ccode,ocode,cur_recvbl,cur_pt) VALUES (12,1,1,1),(12,2,1,1),(13,2,1,1);
INSERT INTO office_x_customer_move_balance VALUES (12,1,2,'NEW',0,200,20);
INSERT INTO repairlist (key_code,repair_type,data_created) VALUES ('13',3,NOW() - INTERVAL 1 MINUTE)";

        static readonly DateTime M0 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);

        static string Ym(DateTime d) { return d.ToString("yyyyMM", CultureInfo.InvariantCulture); }

        /// <summary>Makes the database of the app code's family and fills it.</summary>
        static RepairAndProdCalc Load(int appCode, string account, string db, string data)
        {
            TestDb.Open(appCode, account, db);
            Func<DateTime, string> day = d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            TestDb.Exec(data.Replace("'M0'", "'" + day(M0) + "'").Replace("'OLD'", "'" + day(M0.AddDays(4)) + "'")
                .Replace("'NEW'", "'" + day(DateTime.Today.AddDays(-2)) + "'").Replace("'BEF'", "'" + day(M0.AddDays(-10)) + "'")
                .Replace("BYM", Ym(M0.AddMonths(-1))).Replace("NYM", Ym(DateTime.Today.AddMonths(1))).Replace("YM", Ym(M0)));
            return new RepairAndProdCalc(TestDb.Form());
        }

        /// <summary>The rows of a query, fields joined by spaces, rows by "|".</summary>
        static string Rows(string sql)
        {
            DataTable dt = GVar.Db.GetDataTable(sql);
            return string.Join("|", dt.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
        }

        static void Cycle(RepairAndProdCalc w) { TestDb.Call(w, "RepairStart"); }

        // Requests (key, type, state, age) with the age as an SQL interval.
        static void Queue(params string[] reqs)
        {
            foreach (string r in reqs)
            {
                string[] f = r.Split(',');
                TestDb.Exec(string.Format("INSERT INTO repairlist (key_code, repair_type, repair_state, data_created) VALUES ('{0}', {1}, {2}, NOW() - INTERVAL {3})", f[0], f[1], f[2], f[3]));
            }
        }

        static string States() { return Rows("SELECT key_code, repair_type, repair_state FROM repairlist ORDER BY code"); }

        const string V2Stock = "SELECT pcode, ocode, scode, qnt FROM invn_real ORDER BY 1, 2, 3";
        const string V2Cust = "SELECT code, bef_baln_buy, bef_baln_sale, curn_baln_buy, curn_baln_sale, DATEDIFF(CURDATE(), bef_date) FROM customer ORDER BY code";
        const string V3Stock = "SELECT pcode, ocode, scode, qty FROM stock_current ORDER BY 1, 2, 3";

        [Fact]
        public void Ver2_FullPassOnce_BaseBalances_QueuedRequests()
        {
            var w = Load(12, "rep", "rep_v2", V2);
            Cycle(w);
            // A001 (1,1): base 10 + buy 20 - sale 8 - move 4 - adjust 1 - material 2 (the gatype-1 sale and buy, BEF rows left out)
            Assert.Equal("A001 1 1 15|A001 1 2 -3|A001 2 1 4|A002 1 1 3|A002 1 2 0|A002 2 1 7", Rows(V2Stock));
            // C01 sales 1000 + 800 + 50 - 320 (the gatype-2 sale left out); before 30 days: 1000 + 800 - 320.
            // C02 500 + 2000 + 70 - 1000; C03 buy 200 - 50, sale 300 + 300, base (type 3) 150 and 300; C04 no base row.
            Assert.Equal("C01 0 1480 0 1530 30|C02 0 0 1570 0 2|C03 150 300 150 600 30|C04 0 0 5 5 2", Rows(V2Cust));
            Assert.Equal("C03 3 2", States());
            Assert.Equal("1", TestDb.Scalar("SELECT optvalue FROM options WHERE optname = '실시간점검1회성'"));

            // The next cycle: no full pass (C02 stays wrong); requests older than 4 h repaired, the newer one waits.
            TestDb.Exec("UPDATE invn_real SET qnt = 50 WHERE pcode IN ('A001', 'A002') AND ocode = 1 AND scode = 1; UPDATE customer SET curn_baln_sale = 0 WHERE code = 'C01'; UPDATE customer SET curn_baln_buy = 9 WHERE code = 'C02'; DELETE FROM repairlist");
            Queue("A001,1,0,5 HOUR", "C01,2,0,5 HOUR", "A002,1,0,3 HOUR");
            Cycle(w);
            Assert.Equal("A001 1 1 15|A001 1 2 -3|A001 2 1 4|A002 1 1 50|A002 1 2 0|A002 2 1 7", Rows(V2Stock));
            Assert.Equal("C01 0 1480 0 1530 30|C02 0 0 9 0 2|C03 150 300 150 600 30|C04 0 0 5 5 2", Rows(V2Cust));
            Assert.Equal("A001 1 2|C01 2 2|A002 1 0", States());
        }

        [Fact]
        public void Brameza4js_StockCheckAtSixAndTwenty()
        {
            var w = Load(11, "brameza4js", "rep_bz", V2 + "; INSERT INTO options VALUES ('실시간점검1회성', '1'); UPDATE customer SET bef_date = CURDATE(); DELETE FROM repairlist");
            Program.G_sLastMon = Program.G_sDateForm = string.Empty;      // as at start-up: no begin month worked out yet
            Program.G_BRAMEZA4JS_CON = 0;
            string tz = Environment.GetEnvironmentVariable("TZ");
            const string Fixed = "A001 1 1 15|A001 1 2 -3|A001 2 1 4|A002 1 1 3|A002 1 2 0|A002 2 1 7";
            try
            {
                At(12);
                Cycle(w);
                Assert.Equal("A001 1 1 99|A002 1 2 6", Rows(V2Stock));
                At(6);
                Cycle(w);
                Assert.Equal(Fixed, Rows(V2Stock));
                TestDb.Exec("UPDATE invn_real SET qnt = 50 WHERE pcode = 'A001' AND ocode = 1 AND scode = 1");
                Cycle(w);    // once a window
                Assert.Equal("50", TestDb.Scalar("SELECT qnt FROM invn_real WHERE pcode = 'A001' AND ocode = 1 AND scode = 1"));
                At(20);
                Cycle(w);
                Assert.Equal(Fixed, Rows(V2Stock));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        /// <summary>Makes DateTime.Now fall in the given hour, by the time zone.</summary>
        static void At(int hour)
        {
            int off = ((hour - DateTime.UtcNow.Hour) % 24 + 24) % 24;
            if (off > 14) off -= 24;
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (off > 0 ? "-" : "+") + Math.Abs(off));
            TimeZoneInfo.ClearCachedData();
            Assert.Equal(hour, DateTime.Now.Hour);
        }

        [Fact]
        public void Ver3_FullPassWithOfficeBalancesAndPoints()
        {
            var w = Load(53, "rep", "rep_v3", V3);
            Cycle(w);
            // 101 (1,1): 10 + 20 + 2 (set bought) - 8 - 4 - 1; (2,1): 4 - 1 (set sold); (1,2): the slip-11 sale only, no row.
            // 102 (1,1): 1 (set bought); (1,2): no moves; (2,1): 5 + 2 - 2 (set sold). The set 103 itself is left out.
            Assert.Equal("101 1 1 19|101 2 1 3|102 1 1 1|102 1 2 0|102 2 1 5", Rows(V3Stock));
            // 11: 500 + 2500 - 1000; 12: 1000 + 1100 - 330 - 100, before 30 days 1000 + 1100 - 330; 13 (type 3):
            // 200 - 50, 300 + 600, before 30 days 150 and 300. Points: 12: 100 + 11 - 10 + 5; 13: 10 + 6.
            Assert.Equal("11 0 0 2000 0 0 2|12 0 1770 0 1670 106 30|13 150 300 150 900 16 30|14 0 0 5 5 5 2",
                Rows("SELECT code, bef_arrear, bef_recvbl, cur_arrear, cur_recvbl, cur_pt, DATEDIFF(CURDATE(), bef_date) FROM customers ORDER BY code"));
            // Office 1 of 12: 600 + 1100 - 330 - 200 moved; office 2: 400 - 100 + 200; points 50 + 11 - 10 + 5 - 20 and 50 + 20.
            // 13 at office 2: 0 - 50 and 100 + 600, 6 points; before 30 days 1370, 400, -50 and 100.
            Assert.Equal("12 1 0 1170 36 0 1370 30|12 2 0 500 70 0 400 30|13 2 -50 700 6 -50 100 30",
                Rows("SELECT ccode, ocode, cur_arrear, cur_recvbl, cur_pt, bef_arrear, bef_recvbl, DATEDIFF(CURDATE(), bef_date) FROM office_x_customer_current_balance ORDER BY 1, 2"));
            Assert.Equal("13 3 2", States());
            Assert.Equal("1", TestDb.Scalar("SELECT optvalue FROM options WHERE optname = '실시간점검1회성'"));
            TestDb.Exec("UPDATE customers SET cur_arrear = 9 WHERE code = 11");
            Cycle(w);
            Assert.Equal("9", TestDb.Scalar("SELECT cur_arrear FROM customers WHERE code = 11"));
        }

        [Fact]
        public void ForcedCloseOptionEndsTheProgram()
        {
            TestDb.Sh("create 3 repj6 rep_j6");     // the program's account; the test reads as another
            TestDb.Open(53, "rep", "rep_j6");
            var psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CaldeRel.exe") + " 53 127.0.0.1 repj6 rep_j6") { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                try
                {
                    // The first cycle creates the option as 0 and does the full pass; the program goes on.
                    for (int i = 0; i < 60 && TestDb.Scalar("SELECT optvalue FROM options WHERE optname = '실시간점검1회성'") != "1"; i++)
                        Thread.Sleep(500);
                    Assert.Equal("0", TestDb.Scalar("SELECT optvalue FROM options WHERE optname = '실시간점검강제종료'"));
                    Assert.False(p.HasExited);
                    TestDb.Exec("UPDATE options SET optvalue = '1' WHERE optname = '실시간점검강제종료'");
                    Assert.True(p.WaitForExit(15000));
                    Assert.Equal(0, p.ExitCode);
                }
                finally
                {
                    if (!p.HasExited) p.Kill();
                }
            }
        }

        [Fact]
        public void BeginMonth_IsTheClosingMonth()
        {
            var w = Load(12, "rep", "rep_v2", V2);
            // Ver2: the latest customer base month up to this month (C01's for next month is left out).
            Assert.Equal(M0.ToString("yyyy-MM"), TestDb.Call(w, "GetLastBeginMonth_Ver2"));
            TestDb.Exec("DELETE FROM cust_base");
            Assert.Equal("0000-00", TestDb.Call(w, "GetLastBeginMonth_Ver2"));

            w = Load(53, "rep", "rep_v3", V3);
            // Ver3: option 최종기초년월 when before this month, else the latest begin-balance month up to this month.
            Assert.Equal(M0.ToString("yyyy-MM"), TestDb.Call(w, "GetLastBeginMonth_Ver3"));
            TestDb.Exec("UPDATE options SET optvalue = '" + Ym(DateTime.Today.AddMonths(1)) + "' WHERE optname = '최종기초년월'; DELETE FROM customer_begin_balance WHERE yyyymm = " + Ym(M0));
            Assert.Equal(M0.AddMonths(-1).ToString("yyyy-MM"), TestDb.Call(w, "GetLastBeginMonth_Ver3"));
            TestDb.Exec("DELETE FROM options WHERE optname = '최종기초년월'");
            Assert.Equal("0000-00", TestDb.Call(w, "GetLastBeginMonth_Ver3"));
        }

        [Fact]
        public void Requests_ClaimedThenDone_BackToZeroOnFailure_ClaimedOnesLeftAlone()
        {
            var w = Load(53, "rep", "rep_v3", V3 + "; INSERT INTO options VALUES ('실시간점검1회성', '1'); UPDATE customers SET bef_date = CURDATE(); DELETE FROM repairlist");
            Queue("101,1,0,5 HOUR", "x,1,0,5 HOUR", "12,2,0,5 HOUR", "y,2,0,5 HOUR", "102,1,1,5 HOUR", "13,3,0,5 HOUR", "z,3,0,5 HOUR");
            Cycle(w);
            Assert.Equal("101 1 2|x 1 0|12 2 2|y 2 0|102 1 1|13 3 2|z 3 0", States());
            Assert.Equal("101 1 1 19|101 2 1 3|102 1 2 6", Rows(V3Stock));
            Assert.Equal("12 0 0 1670 106|13 150 300 0 0", Rows("SELECT code, bef_arrear, bef_recvbl, cur_recvbl, cur_pt FROM customers WHERE code IN (12, 13) ORDER BY code"));
        }

        [Fact]
        public void Windows_FourHoursForStockAndBalance_ThirtySecondsForBaseBalance()
        {
            var w = Load(12, "rep", "rep_v2", V2 + "; INSERT INTO options VALUES ('실시간점검1회성', '1'); UPDATE customer SET bef_date = CURDATE(); DELETE FROM repairlist");
            Queue("A001,1,0,239 MINUTE", "A002,1,0,241 MINUTE", "C01,2,0,239 MINUTE", "C02,2,0,241 MINUTE", "C03,3,0,20 SECOND", "C01,3,0,40 SECOND");
            Cycle(w);
            Assert.Equal("A001 1 0|A002 1 2|C01 2 0|C02 2 2|C03 3 0|C01 3 2", States());
            Assert.Equal("A001 1 1 99|A002 1 1 3|A002 1 2 0|A002 2 1 7", Rows(V2Stock));
            Assert.Equal("C01 0 1480 0 7 30|C02 0 0 1570 0 0|C03 0 0 0 0 0|C04 0 0 5 5 0", Rows(V2Cust));
        }

        [Fact]
        public void CurrentStockRow_InsertedWhenMissing_UpdatedWhenWrong_UntouchedWhenRight()
        {
            // Ver3: a missing key with stock is inserted, one that nets to 0 is not; a stored key without moves becomes 0.
            var w = Load(53, "rep", "rep_v3", V3 + "; INSERT INTO options VALUES ('실시간점검1회성', '1'); UPDATE customers SET bef_date = CURDATE(); DELETE FROM repairlist;"
                + " UPDATE stock_current SET qty = 19; INSERT INTO stock_current (pcode, ocode, scode, qty) VALUES (101, 2, 2, 5); UPDATE stock_current SET data_updated = '2020-01-01'");
            Queue("101,1,0,5 HOUR");
            Cycle(w);
            Assert.Equal("101 1 1 19 1|101 2 1 3 0|101 2 2 0 0|102 1 2 19 1",
                Rows("SELECT pcode, ocode, scode, qty, data_updated = '2020-01-01' FROM stock_current ORDER BY 1, 2, 3"));

            // Ver2: a row at 0 for every office/storage pair first, then only the wrong ones rewritten; stock at a pair
            // outside office_store gets no row.
            w = Load(12, "rep", "rep_v2", V2 + "; INSERT INTO options VALUES ('실시간점검1회성', '1'); UPDATE customer SET bef_date = CURDATE(); DELETE FROM repairlist;"
                + " INSERT INTO buy (dealdate, pcode, ocode, scode, qnt) VALUES (CURDATE(), 'A002', 3, 1, 9); UPDATE invn_real SET qnt = 0, lastmodify = '2020-01-01'");
            Queue("A002,1,0,5 HOUR");
            Cycle(w);
            Assert.Equal("A001 1 1 0 1|A002 1 1 3 0|A002 1 2 0 1|A002 2 1 7 0",
                Rows("SELECT pcode, ocode, scode, qnt, lastmodify = '2020-01-01' FROM invn_real ORDER BY 1, 2, 3"));
        }
    }
}
