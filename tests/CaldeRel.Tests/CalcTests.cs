using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using CaldeRel;
using Xunit;

namespace CaldeRel.Tests
{
    /// <summary>
    /// The worker's cost half (CalcCycle: CalcStart, CalcEnd, CalcStandReNew) as ProdCalcStart runs
    /// it each round, on data whose costs are worked out by hand below.
    ///
    /// Both families hold the same history at office 1 (store 1 unless said):
    ///   lots of A: L1 01-05 10 @1100 (no VAT 1000), L2 01-10 5 @1320 (1220), L4 02-09 2 @1600 (1500);
    ///   B: 01-06 10 @330 (300); set S = 2 A + 1 B; buyprice A 500, B 300, S 900.
    ///   sales of A: s1 01-07 4, s2 01-12 3, s3 02-03 6, s4 02-05 -2 (return of s3), s5 02-10 5,
    ///   s6 02-08 one S, s7 1 at store 2 (customer 2; Ver3 02-12, Ver2 01-20 with s8, its return the
    ///   same day); move m1 01-11 1 from store 1 to 2; adjustment e1 01-13 -1.
    /// All dates 2024. Then L1 is corrected to 1188 (1088) and a type-4 request for A queued from 01-12.
    /// </summary>
    public class CalcTests
    {
        static RepairAndProdCalc Open(int appCode, string db, params string[] sql)
        {
            TestDb.Open(appCode, "calc", db);
            foreach (string s in sql)
                TestDb.Exec(s);
            // the start-up option readers of MainFrom_Load, from a known state
            Program.G_JEGO3YN = false; Program.G_WORIYN = false; Program.g_bCostBuypriceYn = false; Program.g_bNoMoveAvgYn = true;
            Program.CheckJego3Yn(); Program.CheckMoveAvg(); Program.CheckAddonWori(); Program.CheckCostBuypriceYn();
            return new RepairAndProdCalc(TestDb.Form());
        }

        /// <summary>The rows of sql, values rounded to 2 places, "a b; c d".</summary>
        static string Rows(string sql)
        {
            DataTable dt = GVar.Db.GetDataTable(sql);
            return string.Join("; ", dt.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray.Select(v =>
                v is double || v is decimal ? Math.Round(Convert.ToDouble(v), 2).ToString(CultureInfo.InvariantCulture) : v.ToString()))));
        }

        /// <summary>A request queued 20 minutes ago (GetCalcObject takes those older than 10).</summary>
        static string Request(string key, string from)
        {
            return "INSERT INTO repairlist (key_code, repair_type, repair_state, cale_date, data_created) VALUES ('"
                + key + "', 4, 0, '" + from + "', NOW() - INTERVAL 20 MINUTE)";
        }

        [Fact]
        public void Ver2_MonthlyTotalsThenQueuedRequest()
        {
            var w = Open(12, "calc_v2",
                "INSERT INTO office VALUES (1)",
                "INSERT INTO product_m (code, bmanage) VALUES ('A', 1), ('B', 1), ('S', 2)",
                "INSERT INTO product_d VALUES ('A', 1, 500), ('B', 1, 300), ('S', 1, 900)",
                "INSERT INTO prodset VALUES ('S', 'A', 2), ('S', 'B', 1)",
                "INSERT INTO buy (dealdate, pcode, ocode, scode, qnt, total, tax) VALUES ('2024-01-05', 'A', 1, 1, 10, 11000, 1000),"
                    + " ('2024-01-10', 'A', 1, 1, 5, 6600, 500), ('2024-02-09', 'A', 1, 1, 2, 3200, 200), ('2024-01-06', 'B', 1, 1, 10, 3300, 300)",
                "INSERT INTO sale (code, dealdate, ccode, pcode, ocode, scode, qnt) VALUES (1, '2024-01-07', 'C1', 'A', 1, 1, 4),"
                    + " (2, '2024-01-12', 'C1', 'A', 1, 1, 3), (3, '2024-02-03', 'C1', 'A', 1, 1, 6), (4, '2024-02-05', 'C1', 'A', 1, 1, -2),"
                    + " (5, '2024-02-10', 'C1', 'A', 1, 1, 5), (6, '2024-02-08', 'C1', 'S', 1, 1, 1), (7, '2024-01-20', 'C2', 'A', 1, 2, 1),"
                    + " (8, '2024-01-20', 'C2', 'A', 1, 2, -1)",
                "INSERT INTO invn_move (dealdate, pcode, ocode_o, scode_o, ocode_i, scode_i, qnt) VALUES ('2024-01-11', 'A', 1, 1, 1, 2, 1)",
                "INSERT INTO invn_edit (dealdate, pcode, ocode, scode, qnt) VALUES ('2024-01-13', 'A', 1, 1, -1)");

            // Monthly totals: January, then February (whose earlier outflows use up all of L1 but one).
            TestDb.Call(w, "CalcCycle");
            Assert.Equal("2024-01 1; 2024-02 1", Rows("SELECT basem, calcyn FROM calcmonthlist_temp ORDER BY basem"));
            Assert.Equal("A 1 2024-01; A 1 2024-02; B 1 2024-01; S 1 2024-02", Rows("SELECT pcode, ocode, basem FROM calclist_temp ORDER BY pcode, basem"));
            Assert.Equal("1", TestDb.Scalar("SELECT optvalue FROM options WHERE optname = '실시간이익계산1회성'"));
            Assert.Equal(
                "4400 4000; 3300 3000; "        // s1, s2: L1 in order
                + "7700 7100; "                  // s3 across lots: L1 1100 + L2 5 x 1320 (no VAT 1000 + 5 x 1220)
                + "-2566.66 -2366.66; "          // s4 returns 2 of s3 at its unit cost 7700 / 6 = 1283.33 (7100 / 6 = 1183.33)
                + "7366.66 6866.66; "            // s5: the return 2 x 1283.33, L4 2 x 1600, 1 beyond the last lot at 1600 (1500)
                + "2750 2520; "                  // S: A 1 x 1100 + 1 x 1320, B 330 (1000 + 1220 + 300)
                + "1100 1000; -1100 -1000",      // s7 at store 2 draws the moved unit (1100); s8, a same-day return, takes s7's cost
                Rows("SELECT cost_back, cost_back_novat FROM sale ORDER BY code"));
            Assert.Equal("1100 1000", Rows("SELECT price_back, price_back_novat FROM invn_move"));
            Assert.Equal("1100 1000", Rows("SELECT price_back, price_back_novat FROM invn_edit"));

            // L1 corrected to 1188 (1088), then a request for A from 01-12: before that date A keeps
            // its figures (s1, m1), from it on it is recosted (s2 to s8, e1); then S, the set that holds A.
            TestDb.Exec("UPDATE buy SET total = 11880 WHERE pcode = 'A' AND qnt = 10");
            TestDb.Exec(Request("A", "2024-01-12"));
            TestDb.Call(w, "CalcCycle");
            Assert.Equal("2", TestDb.Scalar("SELECT repair_state FROM repairlist"));
            Assert.Equal(
                "4400 4000; 3564 3264; "        // s2: 3 x 1188
                + "7788 7188; "                  // s3: 1188 + 5 x 1320 (1088 + 5 x 1220)
                + "-2596 -2396; "                // s4: 2 x 7788 / 6 = 2 x 1298 (2 x 1198)
                + "7396 6896; "                  // s5: 2 x 1298 + 2 x 1600 + 1600
                + "2706 2476; "                  // S: its parts' outflows before 01-12 (s1, m1) leave L1 5: A 2 x 1188 + B 330
                + "1100 1000; -1100 -1000",      // the moved unit keeps m1's cost
                Rows("SELECT cost_back, cost_back_novat FROM sale ORDER BY code"));
            Assert.Equal("1100 1000", Rows("SELECT price_back, price_back_novat FROM invn_move"));
            Assert.Equal("1188 1088", Rows("SELECT price_back, price_back_novat FROM invn_edit"));
            Assert.Equal(4, GVar.Db.GetDataTable("SELECT * FROM calclist_temp").Rows.Count);
        }

        [Fact]
        public void Ver3_MonthlyTotalsThenQueuedRequests_MovingAverageOnAndOff()
        {
            var w = Open(53, "calc_v3",
                "INSERT INTO offices VALUES (1)",
                "INSERT INTO product_m (code, set_yn) VALUES (101, 0), (102, 0), (200, 1)",
                "INSERT INTO product_d VALUES ('101', 1, 500), ('102', 1, 300), ('200', 1, 900)",
                "INSERT INTO product_set VALUES (200, 101), (200, 102)",
                "INSERT INTO buy_m (midx, dealdate, ccode, ocode) VALUES (1, '2024-01-05', 9, 1), (2, '2024-01-10', 9, 1), (3, '2024-02-09', 9, 1), (4, '2024-01-06', 9, 1)",
                "INSERT INTO buy_d (midx, seq, pcode, scode, qty, tot_amt, vat) VALUES (1, 1, 101, 1, 10, 11000, 1000), (2, 1, 101, 1, 5, 6600, 500),"
                    + " (3, 1, 101, 1, 2, 3200, 200), (4, 1, 102, 1, 10, 3300, 300)",
                "INSERT INTO sale_m (midx, dealdate, ccode, ocode) VALUES (1, '2024-01-07', 7, 1), (2, '2024-01-12', 7, 1), (3, '2024-02-03', 7, 1),"
                    + " (4, '2024-02-05', 7, 1), (5, '2024-02-10', 7, 1), (6, '2024-02-08', 7, 1), (7, '2024-02-12', 8, 1),"
                    + " (8, '2024-01-15', 8, 1)",
                "INSERT INTO sale_d (midx, seq, pcode, scode, qty, origin_midx, origin_seq) VALUES (1, 1, 101, 1, 4, 0, 0), (2, 1, 101, 1, 3, 0, 0),"
                    + " (3, 1, 101, 1, 6, 0, 0), (4, 1, 101, 1, -2, 3, 1), (5, 1, 101, 1, 5, 0, 0), (6, 1, 200, 1, 1, 0, 0), (7, 1, 101, 2, 1, 0, 0),"
                    + " (8, 1, 102, 2, 1, 0, 0)",
                "INSERT INTO sale_d_set (midx, seq, pcode, qty) VALUES (6, 1, 101, 2), (6, 1, 102, 1)",
                "INSERT INTO stock_move (dealdate, pcode, ocode_o, scode_o, ocode_i, scode_i, qty) VALUES ('2024-01-11', 101, 1, 1, 1, 2, 1), ('2024-01-12', 102, 1, 1, 1, 2, 1)",
                "INSERT INTO stock_edit (dealdate, pcode, ocode, scode, qty) VALUES ('2024-01-13', 101, 1, 1, -1)");
            const string costs = "SELECT cost_amt_backf, cost_amt_backf_novat, cost_amt_backa, cost_amt_backa_novat FROM sale_d ORDER BY midx";

            // Monthly totals (first-in-first-out, then moving average). The moving-average ledger
            // of store 1: 01-07 10 @1100, s1 leaves 6; 01-11 L2 comes in: 11 at 13200 (12100), i.e.
            // 1200 (1100) a unit, which m1, s2, e1 and s3 take, leaving nothing until L4 on 02-09.
            TestDb.Call(w, "CalcCycle");
            Assert.Equal("2024-01 1; 2024-02 1", Rows("SELECT basem, calcyn FROM calcmonthlist_temp ORDER BY basem"));
            Assert.Equal("101 2024-01 0; 101 2024-01 1; 101 2024-02 0; 101 2024-02 1; 102 2024-01 0; 102 2024-01 1; 200 2024-02 0; 200 2024-02 1",
                Rows("SELECT pcode, basem, calctype FROM calclist_temp ORDER BY pcode, basem, calctype"));
            Assert.Equal("1", TestDb.Scalar("SELECT optvalue FROM options WHERE optname = '실시간이익계산1회성'"));
            Assert.Equal(
                "4400 4000 4400 4000; 3300 3000 3600 3300; "
                + "7700 7100 7200 6600; "                // across lots / 6 at the average
                + "-2566.66 -2366.66 0 0; "              // the return takes s3's unit cost; no stock for an average
                + "8000 7500 3200 3000; "                // s5 after the set took the return: L4 2 x 1600 + 3 beyond at 1600;
                                                         // moving average: only the 2 on hand (L4)
                + "2896.66 2666.66 330 300; "            // the set: its 2 A drew the returned units (2 x 1283.33), B 330
                + "1100 1000 1200 1100; "                // s7 at store 2: the moved unit
                + "330 300 330 300",                     // s8: B moved to store 2 on 01-12, sold there in the same month
                Rows(costs));
            Assert.Equal("2566.66 2366.66 0 0; 330 300 330 300",
                Rows("SELECT cost_amt_backf, cost_amt_backf_novat, cost_amt_backa, cost_amt_backa_novat FROM sale_d_set ORDER BY pcode"));
            Assert.Equal("1100 1000 1200 1100; 330 300 330 300", Rows("SELECT price_backf, price_backf_novat, price_backa, price_backa_novat FROM stock_move ORDER BY pcode"));

            // L1 corrected to 1188 (1088); request for 101 from 01-12: 101 alone, then the set 200
            // with all its parts. Moving average: 6 left after s1 at 7128 (6528), with L2 on 01-11
            // 11 at 13728 (12628) = 1248 (1148) a unit; m1 (before 01-12) takes one, s2, e1, s3 the rest.
            TestDb.Exec("UPDATE buy_d SET tot_amt = 11880 WHERE midx = 1");
            TestDb.Exec(Request("101", "2024-01-12"));
            TestDb.Call(w, "CalcCycle");
            Assert.Equal("2", TestDb.Scalar("SELECT repair_state FROM repairlist"));
            Assert.Equal(
                "4400 4000 4400 4000; 3564 3264 3744 3444; "
                + "7788 7188 7488 6888; "                // 1188 + 5 x 1320 / 6 x 1248
                + "-2596 -2396 0 0; "                    // 2 x 7788 / 6
                + "8000 7500 3200 3000; "
                + "2926 2696 330 300; "                  // 2 x 1298 + 330
                + "1100 1000 1200 1100; "                // the moved unit keeps m1's cost
                + "330 300 330 300",                     // s8: B's move is recosted with the set
                Rows(costs));
            Assert.Equal("1100 1000 1200 1100; 330 300 330 300", Rows("SELECT price_backf, price_backf_novat, price_backa, price_backa_novat FROM stock_move ORDER BY pcode"));
            Assert.Equal("1188 1088 1248 1148", Rows("SELECT price_backf, price_backf_novat, price_backa, price_backa_novat FROM stock_edit"));

            // With 자동원가계산_이동평균사용 at 0 a request recosts first-in-first-out only.
            TestDb.Exec("INSERT INTO options VALUES ('자동원가계산_이동평균사용', '0')");
            Program.CheckMoveAvg();
            TestDb.Exec("UPDATE buy_d SET tot_amt = 11000 WHERE midx = 1");
            TestDb.Exec(Request("101", "2024-01-12"));
            TestDb.Call(w, "CalcCycle");
            Assert.Equal("7700 7100 7488 6888", Rows(costs.Replace("ORDER BY midx", "WHERE midx = 3")));
        }

        /// <summary>
        /// Ver2 cost calculation with sets: a set's cost is written once per pass, however many passes the worker
        /// needs; a set's return with no earlier sale at all is priced at the set's buyprice.
        /// </summary>
        [Fact]
        public void Ver2_SetCostOncePerPass_SetReturnWithoutOrigin()
        {
            var w = Open(12, "calc_v2",
                "INSERT INTO office VALUES (1)",
                "INSERT INTO product_m (code, bmanage) VALUES ('A', 1), ('S', 2), ('B', 1), ('T', 2)",
                "INSERT INTO product_d VALUES ('A', 1, 500), ('S', 1, 900), ('B', 1, 500), ('T', 1, 900)",
                "INSERT INTO prodset VALUES ('S', 'A', 2), ('T', 'B', 2)",
                "INSERT INTO buy (dealdate, pcode, ocode, scode, qnt, total, tax) VALUES ('2024-01-05', 'A', 1, 1, 2, 2200, 200), ('2024-01-05', 'B', 1, 1, 2, 2200, 200)",
                "INSERT INTO sale (code, dealdate, ccode, pcode, ocode, scode, qnt) VALUES (1, '2024-01-07', 'C1', 'S', 1, 1, 2),"
                    + " (2, '2024-01-10', 'C1', 'S', 1, 1, -1), (3, '2024-01-10', 'C1', 'T', 1, 1, -1)",
                "INSERT INTO makelist_m (code, dealdate, pcode, bigo) VALUES (1, '2024-01-02', 'M', '')",
                "INSERT INTO makelist_d (code, pcode, qnt, price) VALUES (1, 'B', 4, 2000)");

            TestDb.Call(w, "CalcCycle");
            Assert.Equal(
                "4000 3800; "       // S: 4 A, the 2 bought (1100, no VAT 1000) and the 2 its return brings back at S's 900
                + "-1800 -1800; "   // the return of S: from its sale 1, which has no production record: 2 x 900
                + "-1800 -1800",    // T has no sale before its return, so no production record is its origin either
                Rows("SELECT cost_back, cost_back_novat FROM sale ORDER BY code"));
        }

        /// <summary>
        /// Ver2 cost calculation for the account customer0001, whose passes read set sales through their parts:
        /// set S = 2 C; C bought 01-05 10 @100 and 01-06 10 @200; S 3 sold 01-07, C 2 on 01-08, C 7 on 02-03.
        /// </summary>
        [Fact]
        public void Ver2_SetSalesThroughTheirParts_Customer0001()
        {
            var w = Open(12, "calc_v2c",
                "INSERT INTO office VALUES (1)",
                "INSERT INTO product_m (code, bmanage) VALUES ('C', 1), ('S', 2)",
                "INSERT INTO product_d VALUES ('C', 1, 500), ('S', 1, 900)",
                "INSERT INTO prodset VALUES ('S', 'C', 2)",
                "INSERT INTO buy (dealdate, pcode, ocode, scode, qnt, total, tax) VALUES ('2024-01-05', 'C', 1, 1, 10, 1000, 0), ('2024-01-06', 'C', 1, 1, 10, 2000, 0)",
                "INSERT INTO sale (code, dealdate, ccode, pcode, ocode, scode, qnt) VALUES (1, '2024-01-07', 'C1', 'S', 1, 1, 3),"
                    + " (2, '2024-01-08', 'C1', 'C', 1, 1, 2), (3, '2024-02-03', 'C1', 'C', 1, 1, 7)");
            Program.G_USERID_REAL = "customer0001";     // the account the program was started for

            // S takes 6 @100 in its own pass; C's passes count C's own sales once: 2 and 7 @100.
            TestDb.Call(w, "CalcCycle");
            Assert.Equal("600; 200; 700", Rows("SELECT cost_back FROM sale ORDER BY code"));

            TestDb.Exec(Request("C", "2024-01-08"));
            TestDb.Call(w, "CalcCycle");
            Assert.Equal("2", TestDb.Scalar("SELECT repair_state FROM repairlist"));
            Assert.Equal("600; 200; 700", Rows("SELECT cost_back FROM sale ORDER BY code"));
        }

        /// <summary>
        /// Ver3 cost calculation with the production and order add-ons on: rows that reach the cost pass by two ways
        /// are counted once, and rows from different sources are all counted. Each product below
        /// stands alone; buys are 01-05 and 01-06 at 1100 (1000) and 1320 (1200) unless said.
        /// </summary>
        [Fact]
        public void Ver3_ProductionOrdersAndSetsCountedOnce()
        {
            var w = Open(53, "calc_v3",
                "INSERT INTO offices VALUES (1), (2)",
                "INSERT INTO options VALUES ('addon_제조관리옵션', '200611'), ('addon_belrodor(주문개발)', '223009')",
                "INSERT INTO product_m (code, set_yn) VALUES (101, 0), (200, 1), (111, 0), (210, 1), (300, 0), (121, 0), (131, 0), (132, 0), (400, 2), (141, 0), (230, 1)",
                "INSERT INTO product_d VALUES ('101', 1, 500), ('200', 1, 900), ('111', 1, 500), ('111', 2, 500), ('210', 1, 900), ('300', 1, 700),"
                    + " ('300', 2, 700), ('121', 1, 500), ('131', 1, 500), ('132', 1, 300), ('141', 1, 50), ('230', 1, 0)",
                "INSERT INTO product_set VALUES (200, 101), (210, 111), (400, 131), (400, 132), (230, 141)",
                "INSERT INTO buy_m (midx, dealdate, ccode, ocode) VALUES (1, '2024-01-05', 9, 1), (2, '2024-01-06', 9, 1), (3, '2024-01-07', 9, 1), (4, '2024-01-15', 9, 1)",
                "INSERT INTO buy_d (midx, seq, pcode, scode, qty, tot_amt, vat) VALUES (1, 1, 101, 1, 4, 4400, 400), (2, 1, 101, 1, 10, 13200, 1200),"
                    + " (1, 2, 111, 1, 10, 11000, 1000), (2, 2, 111, 1, 10, 13200, 1200), (1, 3, 121, 1, 10, 11000, 1000),"
                    + " (1, 4, 131, 1, 2, 2200, 200), (2, 3, 131, 1, 10, 13200, 1200), (1, 5, 132, 1, 5, 1650, 150), (3, 1, 400, 1, -1, -2530, -230),"
                    + " (1, 6, 141, 1, 5, 500, 0), (4, 1, 141, 1, 10, 2000, 0)",
                "INSERT INTO buy_d_set (midx, seq, pcode, qty) VALUES (3, 1, 131, -2), (3, 1, 132, -1)",
                "INSERT INTO makelist_m (midx, dealdate, pcode, ocode, scode, makemode, qty, badqty) VALUES (1, '2024-01-10', 300, 2, 1, 0, 1, 0),"
                    + " (2, '2024-01-10', 141, 1, 1, 1, 3, 0)",
                "INSERT INTO makelist_d (midx, seq, pcode, ocode, scode, qty) VALUES (1, 1, 111, 1, 1, 5)",
                "INSERT INTO sale_ord_m (midx, dealdate) VALUES (1, '2024-01-08')",
                "INSERT INTO makeord_wori_w (midx, seq, wseq, pcode, ocode, scode, qty) VALUES (1, 1, 1, 121, 1, 1, 2)",
                "INSERT INTO sale_m (midx, dealdate, ccode, ocode) VALUES (1, '2024-01-10', 7, 1), (2, '2024-01-11', 7, 1), (3, '2024-02-05', 7, 1),"
                    + " (4, '2024-01-12', 7, 1), (5, '2024-01-15', 7, 1), (6, '2024-01-07', 7, 1), (7, '2024-01-10', 7, 1), (8, '2024-01-20', 7, 1), (9, '2024-01-25', 7, 1)",
                "INSERT INTO sale_d (midx, seq, pcode, scode, qty) VALUES (1, 1, 101, 1, 3), (2, 1, 200, 1, 1), (3, 1, 101, 1, 1), (4, 1, 111, 1, 5),"
                    + " (5, 1, 210, 1, 1), (6, 1, 121, 1, 4), (7, 1, 131, 1, 2), (8, 1, 141, 1, 10), (9, 1, 230, 1, 1)",
                "INSERT INTO sale_d_set (midx, seq, pcode, qty) VALUES (2, 1, 101, 3), (5, 1, 111, 1), (9, 1, 141, 1)");
            const string costs = "SELECT midx, cost_amt_backf, cost_amt_backf_novat FROM sale_d WHERE midx IN (3, 4, 6, 7, 8) ORDER BY midx";

            TestDb.Call(w, "CalcCycle");
            Assert.Equal(
                "3 1320 1200; "     // 101 sold 3 alone and 3 in set 200 in January: both take L1 (4), so February's 1 is from L2
                + "4 5500 5000; "   // 111: 5 go into 300 made at office 2 from office 1's stock, then the sale of 5 takes the rest of L1
                + "6 4400 4000; "   // 121: the order work line (2) is counted too; the sale of 4 is from L1
                + "7 2640 2400; "   // 131: set 400's buy return takes 2 of L1, so the sale of 2 is from L2
                + "8 1200 1200",    // 141 (no VAT): 5 @100, 3 made on 01-10, then 2 of 01-15's @200 (set 230 takes one more on 01-25)
                Rows(costs));
            Assert.Equal("1100 1000", Rows("SELECT price_backf, price_backf_novat FROM makeord_wori_w"));

            // Requests recost 141, then set 230 with 141, whose made row comes through both filters,
            // and set 400 with its buy return.
            TestDb.Exec(Request("141", "2024-01-01"));
            TestDb.Exec(Request("400", "2024-01-01"));
            TestDb.Call(w, "CalcCycle");
            Assert.Equal("2", Rows("SELECT DISTINCT repair_state FROM repairlist"));
            Assert.Equal("7 2640 2400; 8 1200 1200", Rows(costs.Replace("IN (3, 4, 6, 7, 8)", "IN (7, 8)")));
        }

        [Fact]
        public void FinishedRequestsDeleted_StuckOnesRequeued_RestartOption()
        {
            var w = Open(12, "calc_v2",
                "INSERT INTO office VALUES (1)",
                "INSERT INTO product_m (code, bmanage) VALUES ('A', 1)",
                "INSERT INTO product_d VALUES ('A', 1, 500)",
                "INSERT INTO buy (dealdate, pcode, ocode, scode, qnt, total) VALUES ('2024-01-05', 'A', 1, 1, 10, 11000)",
                "INSERT INTO sale (dealdate, pcode, ocode, scode, qnt) VALUES ('2024-01-07', 'A', 1, 1, 4)",
                "INSERT INTO options VALUES ('실시간이익계산1회성', '1')",
                "INSERT INTO repairlist (key_code, repair_type, repair_state, cale_date, data_created) VALUES"
                    + " ('A', 4, 2, '2024-01-01', NOW() - INTERVAL 2 HOUR), ('A', 4, 2, '2024-01-01', NOW() - INTERVAL 50 MINUTE),"
                    + " ('A', 4, 1, '2024-01-01', NOW() - INTERVAL 11 HOUR), ('A', 4, 1, '2024-01-01', NOW() - INTERVAL 9 HOUR)");
            const string states = "SELECT code, repair_state FROM repairlist ORDER BY code";

            TestDb.Call(w, "CalcCycle");     // nothing waiting: finished > 1 h deleted, claimed > 10 h requeued
            Assert.Equal("2 2; 3 0; 4 1", Rows(states));
            TestDb.Call(w, "CalcStandReNew", true);     // at start: every claimed request
            Assert.Equal("2 2; 3 0; 4 0", Rows(states));

            // 실시간원가계산다시계산: the claimed requests (seen in state 1) go back to 0 uncosted,
            // the option to 0; the next round costs them, and, queued more than 1 h ago, deletes them.
            TestDb.Exec("INSERT INTO options VALUES ('실시간원가계산다시계산', '1')");
            string seen = "";
            bool stop = false;
            var poll = new Thread(() => { while (!Volatile.Read(ref stop)) { seen += TestDb.Scalar("SELECT repair_state FROM repairlist WHERE code = 3"); Thread.Sleep(50); } });
            poll.Start();
            TestDb.Call(w, "CalcCycle");
            Volatile.Write(ref stop, true);
            poll.Join();
            Assert.Contains("1", seen);
            Assert.Equal("2 2; 3 0; 4 0", Rows(states));
            Assert.Equal("0", TestDb.Scalar("SELECT optvalue FROM options WHERE optname = '실시간원가계산다시계산'"));
            Assert.Equal("0", TestDb.Scalar("SELECT cost_back FROM sale"));

            TestDb.Call(w, "CalcCycle");
            Assert.Equal("2 2", Rows(states));
            Assert.Equal("4400", TestDb.Scalar("SELECT cost_back FROM sale"));
        }
    }
}
