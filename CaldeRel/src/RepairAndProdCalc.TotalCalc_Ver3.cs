/*
 * Counts, for one month, how many transaction rows each pcode and ocode pair has across sales,
 * purchases, stock moves and stock edits, plus production and makeord_wori_w rows when the
 * matching Program flags are on, and then runs a calculation for each pair. SetTotalCnt_Ver3 runs
 * the counting query on its own and stores twice the number of visible pairs in m_iTotalCnt. The
 * four TotalCalc_Ver3 methods rebuild the same union. Each one keeps either plain products (set_yn
 * 0) or set products (set_yn 1 or 2), drops pairs that already have a calclist_temp row for that
 * month and calctype, and passes each remaining row to CalcBody_Ver3 with calctype 0 or 1. Every
 * date filter runs from the first to the last day of the month, written as quoted MySQL strings or
 * as #-delimited literals depending on Program.G_DBKIND.
 */
using System;
using System.Windows.Forms;

namespace CaldeRel
{
     partial class RepairAndProdCalc
    {
        
        #region 재계산 대상건수 구하기
        /// <summary>
        /// Returns true and sets m_iTotalCnt when at least one pair with a non-hidden product has
        /// activity in the month. Returns false, leaving m_iTotalCnt at 0, when the query gives
        /// null or no rows. _sBaseMonth must be a year-month string that DateTime.Parse accepts
        /// once "-01" is appended. Otherwise Parse throws FormatException before any query runs and
        /// m_iTotalCnt keeps its earlier value.
        /// </summary>
        private bool SetTotalCnt_Ver3(string _sBaseMonth)
        {
            string sBDateInit = string.Empty;
            string sADateInit = string.Empty;
            string sSql = string.Empty;
            System.DateTime dtWork1, dtWork2;

            System.Data.DataTable dt = null;

            // The first day is built by appending day 01 to the caller's text. This string, not a
            // reformatted DateTime, goes into the SQL as the lower bound.
            sBDateInit = _sBaseMonth + "-01";
            sADateInit = sBDateInit;
            
            // The last day is found by moving to the first day of the next month and stepping back
            // one day. For a February in a leap year, day 01 plus one month is March 01, and minus
            // one day gives February 29. So the range covers 02-01 through 02-29, and no month
            // length is hard-coded.
            dtWork1 = System.DateTime.Parse(sBDateInit);
            dtWork2 = dtWork1.AddMonths(1);
            dtWork2 = dtWork2.AddDays(-1);            
            // The upper bound is reformatted as yyyy-MM-dd, so both literal styles below get a
            // full date for the end of the BETWEEN range.
            sADateInit = dtWork2.ToString("yyyy-MM-dd");

            // Cleared before the query, so both false returns below leave the total at zero rather
            // than a count from an earlier call.
            m_iTotalCnt = 0;

            // The query has three levels. Each innermost branch counts rows per pcode and ocode
            // for one source table. The middle level joins product_m and sums those counts per
            // pair. The outer select passes the summed rows through as pcode, ocode and cnt.
            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";
            // 판매
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            // COUNT(*) over this join counts detail rows. A sale header with three detail lines
            // for the same product adds 3 to that pair, not 1.
            sSql += " FROM sale_m AS a";
            sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
            sSql += " WHERE ";

            // MySQL gets dates as quoted strings. Any other G_DBKIND value gets #-delimited
            // literals, the Access/Jet date form. Every branch repeats this choice, so a new
            // source branch needs both forms.
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            // Grouped by the detail's pcode and the header's ocode, since only the header carries
            // ocode in this branch.
            sSql += " GROUP BY b.pcode, a.ocode ";

            // 구매
            sSql += " UNION ALL";
            // UNION ALL keeps identical rows from different sources. If sales and purchases both
            // produced (P1, O1, 2), UNION would keep one copy and the later SUM would give 2
            // instead of 4.
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy_m AS a";
            sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode";

            // 이고
            sSql += " UNION ALL";
            // Stock moves count only under ocode_o. It is aliased to ocode so the column names and
            // order match the other union branches.
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o";

            // 재고조정
            sSql += " UNION ALL";
            // Stock edits are read from one table with no join, so each edit row dated in the
            // month adds one to its pair.
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode";

            // 생산입고 생산출고
            if (Program.G_JEGO3YN == true)
            {
                // Production rows join the union only when both Program.G_JEGO3YN and
                // Program.G_bCalcMake are true. If either is false, both production branches are
                // left out. Production then neither adds to counts nor makes a pair appear that
                // has no other activity.
                if (Program.G_bCalcMake == true)
                {
                    sSql += " UNION ALL";
                    // The first production branch counts header rows under the header's own pcode
                    // and ocode.
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";

                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";
                    // The second production branch counts detail rows under each detail line's own
                    // pcode and ocode. The date filter still uses the header's dealdate, reached
                    // through the midx join. One production header can therefore add to several
                    // pairs.
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";

                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }
            }

            // 위수탁
            if (Program.G_WORIYN == true)
            {
                //수주 통합 갯수 구하기
                sSql += " UNION ALL";
                // With Program.G_WORIYN true, rows of makeord_wori_w are counted under their own
                // pcode and ocode. Only rows whose sale_ord_m header, matched on midx, is dated in
                // the month are included.
                sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                sSql += " FROM";
                sSql += " sale_ord_m AS a";
                sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                sSql += " WHERE ";

                if (Program.G_DBKIND == "MYSQL") { // Mysql
                    sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                }
                else
                {
                    sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                }
                sSql += " GROUP BY b.pcode, b.ocode";
            }

            // This closes the union. The INNER JOIN drops any pcode with no matching
            // product_m.code, and hidden = 0 drops hidden products. Neither kind is counted here
            // or visited by the passes below.
            sSql += " ) AS a";
            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            sSql += " WHERE b.hidden = 0";
            // Summing merges the per-source counts into one row per pair. Two sale lines, one
            // purchase line and one stock edit for the same pair give one row with cnt 4.
            sSql += " GROUP BY a.pcode, a.ocode) AS a";

            // Null and an empty table are both treated as having nothing to recalculate.
            dt = GVar.Db.GetDataTable(sSql, true, true);
            if (dt == null)
            {
                return false;
            }
            if (dt.Rows.Count == 0)
            {
                return false;
            }

            // The total is the number of pairs times two. The passes below process plain and set
            // products once with calctype 0 and once with calctype 1, so a pair with set_yn 0, 1
            // or 2 is taken up by two passes. This count ignores calclist_temp, so pairs that are
            // later skipped as already recorded are still included.
            m_iTotalCnt = dt.Rows.Count;
            m_iTotalCnt = m_iTotalCnt * 2;

            return true;
        }
        #endregion

        #region 일반상품(선입선출)
        /// <summary>
        /// Processes plain products (set_yn 0) for one month with calctype 0. _sDate is the same
        /// year-month text SetTotalCnt_Ver3 takes. It sets the date range and is also matched as
        /// raw text against calclist_temp.basem.
        /// </summary>
        private void TotalCalc_Ver3_General_FiFo(string _sDate)
        {
            // Called before the query is built, so it runs even when no pair turns out to need
            // work.
            MsgRun_Last("실시간 점검중");

            string sBDateInit = string.Empty;
            string sADateInit = string.Empty;
            string sSql = string.Empty;
            System.DateTime dtWork1, dtWork2;

            System.Data.DataTable dt = null;

            sBDateInit = _sDate + "-01";
            sADateInit = sBDateInit;

            // Same month arithmetic as SetTotalCnt_Ver3. dtWork1 and dtWork2 are kept as DateTime
            // values because CalcBody_Ver3 receives them directly for every row.
            dtWork1 = System.DateTime.Parse(sBDateInit);
            dtWork2 = dtWork1.AddMonths(1);
            dtWork2 = dtWork2.AddDays(-1);
            sADateInit = dtWork2.ToString("yyyy-MM-dd");

            dt = null;
            sSql = "";

            // Source for source and flag for flag, this union matches SetTotalCnt_Ver3. If one is
            // changed without the other, m_iTotalCnt stops matching the number of pairs the passes
            // can visit.
            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";
            // 판매
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM sale_m AS a";
            sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            // Counts sale detail lines per detail pcode and header ocode for the month.
            sSql += " GROUP BY b.pcode, a.ocode "; 
            
            // 구매
            sSql += " UNION ALL";
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy_m AS a";
            sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode";

            // 이고
            sSql += " UNION ALL";
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o";

            // 재고조정
            sSql += " UNION ALL";
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode";

            // 생산입고 생산출고
            if (Program.G_JEGO3YN == true)
            {
                // Production branches are included under the same two flags as in the total count.
                if (Program.G_bCalcMake == true)
                {
                    sSql += " UNION ALL";
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";

                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";

                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }
            }

            // 위수탁
            if (Program.G_WORIYN == true)
            {
                //수주 통합 갯수 구하기
                sSql += " UNION ALL";
                sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                sSql += " FROM";
                sSql += " sale_ord_m AS a";
                sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                sSql += " WHERE ";

                if (Program.G_DBKIND == "MYSQL") { // Mysql
                    sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                }
                else
                {
                    sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                }
                // makeord_wori_w lines are counted only when Program.G_WORIYN is true, dated by
                // their sale_ord_m header.
                sSql += " GROUP BY b.pcode, b.ocode";
            }

            sSql += " ) AS a";
            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            // set_yn = 0 keeps only plain products. Pairs whose product has set_yn 1 or 2 are left
            // to the two set passes.
            sSql += " WHERE b.set_yn = 0 and b.hidden = 0";
            sSql += " GROUP BY a.pcode, a.ocode) AS a";
            // The outer wrapper lets this LEFT JOIN work on the summed pairs. With the IS NULL
            // test below, it keeps only pairs that have no calclist_temp row for this basem and
            // calctype 0. Pairs already recorded there are skipped when the same month is run
            // again.
            sSql += " LEFT JOIN calclist_temp AS b ";
            sSql += " ON (a.pcode = b.pcode ";
            sSql += " AND a.ocode = b.ocode ";
            // basem is compared with the raw _sDate text. It must be stored in the same year-month
            // text form, or no row matches and every pair is processed again.
            sSql = sSql + " AND b.basem = '" + _sDate + "'";
            sSql += " AND b.calctype = 0)";
            sSql += " WHERE b.pcode IS NULL";
            // Pairs with the fewest transactions are processed first. pcode and then ocode break
            // ties, so the order repeats from run to run.
            sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

            dt = GVar.Db.GetDataTable(sSql, true, true);
            if (dt == null)
            {
                return;
            }
            // An empty result ends the pass quietly, without calling CalcBody_Ver3.
            if (dt.Rows.Count == 0)
            {
                return;
            }

            foreach (System.Data.DataRow row in dt.Rows)
            {
                // Each row carries pcode, ocode and cnt. Calctype 0 here is the same value used in
                // the exclusion join, and the two must stay paired.
                CalcBody_Ver3(row, dtWork1, dtWork2, _sDate, 0);
            }            
        }
        #endregion

        #region 일반상품(이동평균)
        /// <summary>
        /// Same as the FIFO pass for plain products, except that calctype 1 is used in both the
        /// calclist_temp exclusion and the CalcBody_Ver3 call. A pair already recorded under
        /// calctype 0 is still picked up here.
        /// </summary>
        private void TotalCalc_Ver3_General_MoveAvg(string _sDate)
        {
            MsgRun_Last("실시간 점검중");

            string sBDateInit = string.Empty;
            string sADateInit = string.Empty;
            string sSql = string.Empty;
            System.DateTime dtWork1, dtWork2;

            System.Data.DataTable dt = null;

            sBDateInit = _sDate + "-01";
            sADateInit = sBDateInit;

            // The range is rebuilt from _sDate, so each pass works on its own and does not depend
            // on state left by another pass.
            dtWork1 = System.DateTime.Parse(sBDateInit);
            dtWork2 = dtWork1.AddMonths(1);
            dtWork2 = dtWork2.AddDays(-1);
            sADateInit = dtWork2.ToString("yyyy-MM-dd");

            dt = null;
            sSql = "";

            // The union below repeats the total-count query, so the pairs found here are the
            // plain-product subset of the pairs counted in m_iTotalCnt.
            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";
            // 판매
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM sale_m AS a";
            sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode ";

            // 구매
            sSql += " UNION ALL";
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy_m AS a";
            sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode";

            // 이고
            sSql += " UNION ALL";
            // Moves are again counted under ocode_o only, as in the other passes.
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o";

            // 재고조정
            sSql += " UNION ALL";
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode";

            // 생산입고 생산출고
            if (Program.G_JEGO3YN == true)
            {
                // Production counts are added only when both flags are true, matching the total
                // count.
                if (Program.G_bCalcMake == true)
                {
                    sSql += " UNION ALL";
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }
            }

            // 위수탁
            if (Program.G_WORIYN == true)
            {
                //수주 통합 갯수 구하기
                sSql += " UNION ALL";
                sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                sSql += " FROM";
                sSql += " sale_ord_m AS a";
                sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                sSql += " WHERE ";

                if (Program.G_DBKIND == "MYSQL") { // Mysql
                    sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                }
                else
                {
                    sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                }
                sSql += " GROUP BY b.pcode, b.ocode";
            }

            sSql += " ) AS a";
            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            // The plain-product filter is the same as the FIFO pass, so both calctypes cover the
            // same set of pairs.
            sSql += " WHERE b.set_yn = 0 and b.hidden = 0";
            sSql += " GROUP BY a.pcode, a.ocode) AS a";
            sSql += " LEFT JOIN calclist_temp AS b ";
            sSql += " ON (a.pcode = b.pcode ";
            sSql += " AND a.ocode = b.ocode ";
            sSql = sSql + " AND b.basem = '" + _sDate + "'";
            // Calctype 1 means a calclist_temp row written for calctype 0 does not exclude the
            // pair from this pass.
            sSql += " AND b.calctype = 1)";
            sSql += " WHERE b.pcode IS NULL";
            // The same ascending-count order as the FIFO pass, so both calctypes visit plain pairs
            // in the same sequence when neither has been recorded yet.
            sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

            dt = GVar.Db.GetDataTable(sSql, true, true);
            if (dt == null)
            {
                return;
            }
            // No rows means every plain pair for the month already has a calctype 1 row, or there
            // was no activity.
            if (dt.Rows.Count == 0)
            {
                return;
            }            

            foreach (System.Data.DataRow row in dt.Rows)
            {
                // Rows are passed on one at a time in query order with calctype 1, matching the
                // exclusion join.
                CalcBody_Ver3(row, dtWork1, dtWork2, _sDate, 1);
            }
        }
        #endregion

        #region 세트상품(선입선출)
        /// <summary>
        /// Processes set products (set_yn 1 or 2) with calctype 0. The body differs from the plain
        /// FIFO pass only in the set_yn filter.
        /// </summary>
        private void TotalCalc_Ver3_Set_FiFo(string _sDate)
        {
            MsgRun_Last("실시간 점검중");

            string sBDateInit = string.Empty;
            string sADateInit = string.Empty;
            string sSql = string.Empty;
            System.DateTime dtWork1, dtWork2;

            System.Data.DataTable dt = null;

            sBDateInit = _sDate + "-01";
            sADateInit = sBDateInit;

            // The same first-day and last-day calculation, giving CalcBody_Ver3 the same date
            // bounds as the plain passes.
            dtWork1 = System.DateTime.Parse(sBDateInit);
            dtWork2 = dtWork1.AddMonths(1);
            dtWork2 = dtWork2.AddDays(-1);
            sADateInit = dtWork2.ToString("yyyy-MM-dd");

            dt = null;
            sSql = "";

            // The union is unchanged from the other passes, so set and plain pairs are counted by
            // the same rules.
            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";
            // 판매
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM sale_m AS a";
            sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode ";

            // 구매
            sSql += " UNION ALL";
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy_m AS a";
            sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode";

            // 이고
            sSql += " UNION ALL";
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o";

            // 재고조정
            sSql += " UNION ALL";
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode";

            // 생산입고 생산출고
            if (Program.G_JEGO3YN == true)
            {
                // Production rows are included only when both flags are set, the same as in the
                // total count.
                if (Program.G_bCalcMake == true)
                {
                    sSql += " UNION ALL";
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";

                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";

                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }
            }

            // 위수탁
            if (Program.G_WORIYN == true)
            {
                //수주 통합 갯수 구하기
                sSql += " UNION ALL";
                sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                sSql += " FROM";
                sSql += " sale_ord_m AS a";
                sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                sSql += " WHERE ";

                if (Program.G_DBKIND == "MYSQL") { // Mysql
                    sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                }
                else
                {
                    sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                }
                sSql += " GROUP BY b.pcode, b.ocode";
            }

            sSql += " ) AS a";
            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            // Among set_yn values 0 to 2, set_yn in (1,2) is the complement of the plain passes'
            // set_yn = 0. A pair with any of those values is therefore taken up by exactly one
            // product-group pass per calctype.
            sSql += " WHERE b.set_yn in (1,2) and b.hidden = 0";
            sSql += " GROUP BY a.pcode, a.ocode) AS a";
            sSql += " LEFT JOIN calclist_temp AS b ";
            sSql += " ON (a.pcode = b.pcode ";
            sSql += " AND a.ocode = b.ocode ";
            sSql = sSql + " AND b.basem = '" + _sDate + "'";
            // Calctype 0 in the exclusion must match the 0 passed to CalcBody_Ver3 below.
            sSql += " AND b.calctype = 0)";
            sSql += " WHERE b.pcode IS NULL";
            // Set pairs are also ordered by ascending count, then pcode and ocode.
            sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

            dt = GVar.Db.GetDataTable(sSql, true, true);
            if (dt == null)
            {
                return;
            }
            if (dt.Rows.Count == 0)
            {
                // Returns without work when no unrecorded set pair exists for this month and
                // calctype.
                return;
            }
            
            foreach (System.Data.DataRow row in dt.Rows)
            {
                // Each set pair goes to the same CalcBody_Ver3 as plain pairs, with calctype 0.
                // The product group is not passed as an argument.
                CalcBody_Ver3(row, dtWork1, dtWork2, _sDate, 0);
            }
        }
        #endregion

        #region 세트상품(이동평균)
        /// <summary>
        /// Processes set products with calctype 1, the fourth combination of product group and
        /// calctype. Together with the other three passes, each visible pair with set_yn 0, 1 or 2
        /// gets one call per calctype unless calclist_temp already records it.
        /// </summary>
        private void TotalCalc_Ver3_Set_MoveAvg(string _sDate)
        {
            MsgRun_Last("실시간 점검중");

            string sBDateInit = string.Empty;
            string sADateInit = string.Empty;
            string sSql = string.Empty;
            System.DateTime dtWork1, dtWork2;

            System.Data.DataTable dt = null;

            sBDateInit = _sDate + "-01";
            sADateInit = sBDateInit;

            // The month range is rebuilt locally, the same as in the other passes.
            dtWork1 = System.DateTime.Parse(sBDateInit);
            dtWork2 = dtWork1.AddMonths(1);
            dtWork2 = dtWork2.AddDays(-1);
            sADateInit = dtWork2.ToString("yyyy-MM-dd");

            dt = null;
            sSql = "";

            // The same counting union as the other passes. Source branches, flags and date
            // literals must stay in step across all five queries.
            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";
            // 판매
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM sale_m AS a";
            sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode ";

            // 구매
            sSql += " UNION ALL";
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy_m AS a";
            sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
            sSql += " WHERE ";

            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode";

            // 이고
            sSql += " UNION ALL";
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o";

            // 재고조정
            sSql += " UNION ALL";
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") { // Mysql
                sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
            }
            else
            {
                sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode";

            // 생산입고 생산출고
            if (Program.G_JEGO3YN == true)
            {
                // The production branches are kept under the same two flags.
                if (Program.G_bCalcMake == true)
                {
                    sSql += " UNION ALL";
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL") { // Mysql
                        sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                    }
                    else
                    {
                        sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }
            }

            // 위수탁
            if (Program.G_WORIYN == true)
            {
                //수주 통합 갯수 구하기
                sSql += " UNION ALL";
                sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                sSql += " FROM";
                sSql += " sale_ord_m AS a";
                sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                sSql += " WHERE ";

                if (Program.G_DBKIND == "MYSQL") { // Mysql
                    sSql = sSql + " a.dealdate between '" + sBDateInit + "' and '" + sADateInit + "'";
                }
                else
                {
                    sSql = sSql + " a.dealdate between #" + sBDateInit + "# and #" + sADateInit + "#";
                }
                sSql += " GROUP BY b.pcode, b.ocode";
            }

            sSql += " ) AS a";
            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            // The set-product filter is the same as the set FIFO pass, so both calctypes cover the
            // same set pairs.
            sSql += " WHERE b.set_yn in (1,2) and b.hidden = 0";
            sSql += " GROUP BY a.pcode, a.ocode) AS a";
            sSql += " LEFT JOIN calclist_temp AS b ";
            sSql += " ON (a.pcode = b.pcode ";
            sSql += " AND a.ocode = b.ocode ";
            sSql = sSql + " AND b.basem = '" + _sDate + "'";
            // Calctype 1 here skips only set pairs that already have a calctype 1 row for this
            // month.
            sSql += " AND b.calctype = 1)";
            sSql += " WHERE b.pcode IS NULL";
            // Ascending count order, as in the other three passes.
            sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

            dt = GVar.Db.GetDataTable(sSql, true, true);
            if (dt == null)
            {
                return;
            }
            if (dt.Rows.Count == 0)
            {
                return;
            }         
                        
            foreach (System.Data.DataRow row in dt.Rows)
            {
                // Called with calctype 1 for each remaining set pair, matching the exclusion join
                // above.
                CalcBody_Ver3(row, dtWork1, dtWork2, _sDate, 1);
            }
        }
        #endregion
    }
}
