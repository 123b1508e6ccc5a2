/*
 * Counts, and then walks one at a time, the pcode/ocode pairs that have rows dated inside a given
 * base month. The rows come from sale_m/sale_d, buy_m/buy_d, stock_move and stock_edit, plus the
 * makelist and makeord_wori_w tables when their global flags are on. SetTotalCnt_Ver3 stores twice
 * the number of such pairs whose product_m row has hidden = 0 in m_iTotalCnt, and returns false
 * when there are none. The four TotalCalc_Ver3 loop methods rebuild the same union query, narrow
 * it by product_m.set_yn (0, or 1 and 2) and by calctype (0 or 1), and each time fetch the single
 * least-active pair that has no calclist_temp entry for that month and calctype. Each fetched row
 * goes to CalcBody_Ver3 with the month's first and last day, and a loop stops only when its query
 * returns nothing.
 */
using System;
using System.Windows.Forms;
using System.Data;

using System.Data.OleDb;



using System.Data.SqlClient;


namespace CaldeRel
{
    internal partial class ProdCalc
    {
        /// <summary>
        /// Returns true after setting m_iTotalCnt, or false with m_iTotalCnt left at 0 when the
        /// query fails or finds no pair. _sBaseMonth must be year-month text that DateTime.Parse
        /// accepts once "-01" is appended; otherwise Parse throws before any query runs. The
        /// closing filter here checks only product_m.hidden and ignores set_yn and calclist_temp,
        /// unlike the four loops. The count therefore covers every visible pair with activity in
        /// the month, including pairs already present in calclist_temp.
        /// </summary>
        private bool SetTotalCnt_Ver3(string _sBaseMonth)
        {
            DateTime tStartDt;
            DateTime tEndDt;

            string sChkDtFrom = string.Empty;
            string sChkDtTo = string.Empty;

            string sSql = string.Empty;

            DataTable dt = null;

            // Builds the inclusive date range of the whole month: the first day as text here, and
            // the last day just below. For a February base month in a leap year, tStartDt is the
            // 1st, AddMonths(1) gives March 1st and AddDays(-1) steps back to February 29th, so
            // sChkDtTo ends in -02-29.
            sChkDtFrom = _sBaseMonth + "-01";
            sChkDtTo = sChkDtFrom;

            tStartDt = DateTime.Parse(sChkDtFrom);
            tEndDt = tStartDt.AddMonths(1);
            tEndDt = tEndDt.AddDays(-1);

            // The last day is formatted back to yyyy-MM-dd so that it has the same shape as
            // sChkDtFrom when both are spliced into the BETWEEN clauses below.
            sChkDtTo = tEndDt.ToString("yyyy-MM-dd");

            // Reset before querying so that an early false return reports zero rather than a count
            // left over from an earlier month.
            m_iTotalCnt = 0;

            // The outermost SELECT only wraps the grouped result. This method uses only the number
            // of rows it returns, one per distinct pcode/ocode pair, and never reads the cnt
            // column.
            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";

            // Each source below yields one row per pair with its own COUNT(*), and this level adds
            // those counts so that a pair present in several sources becomes a single row. For
            // example, 3 sale_d lines and 2 stock_edit rows for the same pair give rows of 3 and
            // 2, which are summed to 5.
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";

            // 판매
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            // sale_d lines are counted through their sale_m header: the date filter and ocode come
            // from the header, and pcode comes from the line.
            sSql += " FROM sale_m AS a";
            sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
            sSql += " WHERE ";
            // When G_DBKIND is MYSQL the dates are single-quoted literals. Any other value takes
            // the branch with # delimiters, which is the Access SQL date literal form. Every
            // source in every query repeats this same switch, so a change to the date syntax must
            // be made in each copy.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode ";

            // UNION ALL keeps rows that happen to be identical across sources. With plain UNION, a
            // pair with the same count in two sources would collapse to one row, and the outer SUM
            // would lose one of them.
            sSql += " UNION ALL";

            // 구매
            sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy_m AS a";
            sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
            }
            sSql += " GROUP BY b.pcode, a.ocode";

            sSql += " UNION ALL";

            // 재고이동
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            // stock_move is grouped on its ocode_o column, renamed to ocode so the row lines up
            // with the other sources; only that column of a move is counted.
            sSql += " FROM stock_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o";

            sSql += " UNION ALL";

            // 수불조정
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM stock_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode";

            // The two makelist sources join the union only when both G_JEGO3YN and G_bCalcMake are
            // true. Each optional block begins with its own UNION ALL, so the statement stays
            // well-formed whichever flags are off.
            if (Program.G_JEGO3YN && Program.G_bCalcMake)
            {
                sSql += " UNION ALL";

                // 생산발주
                sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM";
                // makelist_m rows are counted on their own header pcode/ocode. The next block
                // counts makelist_d lines under the same header date filter, so one makelist_m
                // record can add to two different pairs.
                sSql += " makelist_m AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode";

                sSql += " UNION ALL";

                // 생산발주 구성품
                sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                sSql += " FROM";
                sSql += " makelist_m AS a";
                // The detail rows take their pcode and ocode from makelist_d, while the dealdate
                // tested still belongs to the makelist_m header.
                sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, b.ocode";
            }

            // Added only when G_WORIYN is true, independently of the two makelist flags.
            if (Program.G_WORIYN)
            {
                sSql += " UNION ALL";

                // 생산발주 원부자재
                sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                sSql += " FROM";
                sSql += " sale_ord_m AS a";
                // The date filter uses the sale_ord_m header's dealdate, while pcode and ocode
                // come from the joined makeord_wori_w rows.
                sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, b.ocode";
            }

            // Closes the union. The alias a is reused at each nesting level, so a.pcode in the
            // next lines refers to the union's rows.
            sSql += " ) AS a";

            // The inner join drops any pcode with no matching product_m.code, so such pairs are
            // never counted. Hidden products are then excluded.
            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            sSql += " WHERE b.hidden = 0";
            // Grouping after the join gives exactly one row per pcode/ocode pair, which is why the
            // row count below equals the number of pairs.
            sSql += " GROUP BY a.pcode, a.ocode) AS a";

            // A null result is treated like an empty one: both lead to a false return with
            // m_iTotalCnt still 0.
            dt = GVar.Db2.GetDataTable(sSql, true, true);

            if (dt == null)
            {
                return false;
            }

            if (dt.Rows.Count == 0)
            {
                return false;
            }

            // The number of rows equals the number of distinct visible pairs with activity in the
            // month.
            m_iTotalCnt = dt.Rows.Count;

            // The stored total is the pair count doubled, so 150 pairs give 300. A pair whose
            // product has set_yn 0, 1 or 2 is offered once by a calctype 0 loop and once by a
            // calctype 1 loop, which makes two passes per pair.
            m_iTotalCnt = m_iTotalCnt * 2;

            return true;
        }

        /// <summary>
        /// Processes, one pair per round trip, every pair with activity in _sDate whose product has
        /// set_yn = 0 and hidden = 0 and which has no calclist_temp row for _sDate with calctype 0.
        /// _sDate is the same year-month text that SetTotalCnt_Ver3 takes, and the month range is
        /// derived the same way. Each row found is passed to CalcBody_Ver3 with calctype 0.
        /// </summary>
        private void TotalCalc_Ver3_General_FiFo(string _sDate)
        {
            // Called once before the loop starts, not once per pair.
            MsgRun_Last("실시간 점검중");

            DateTime tStartDt;
            DateTime tEndDt;

            string sChkDtFrom = string.Empty;
            string sChkDtTo = string.Empty;

            string sSql = string.Empty;

            DataTable dt = null;

            sChkDtFrom = _sDate + "-01";
            sChkDtTo = sChkDtFrom;

            // tStartDt and tEndDt are kept as DateTime values because CalcBody_Ver3 receives them
            // directly. The text forms are used only inside the SQL.
            tStartDt = DateTime.Parse(sChkDtFrom);
            tEndDt = tStartDt.AddMonths(1);
            tEndDt = tEndDt.AddDays(-1);

            sChkDtTo = tEndDt.ToString("yyyy-MM-dd");

            // The query is rebuilt on every pass and is the same text each time; only the contents
            // of calclist_temp change between passes. The loop ends only when no row comes back,
            // so it depends on CalcBody_Ver3 leaving a calclist_temp row for the pair with basem =
            // _sDate and calctype 0. Otherwise the same pair would be returned again.
            while(true)
            {
                // Cleared at the top of each pass so the pass never works with the previous pass's
                // table or query text.
                dt = null;

                sSql = "";

                // Only one pair is wanted per pass. For MYSQL, LIMIT 1 is appended after ORDER BY;
                // other databases get TOP 1 in this SELECT instead.
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql = "SELECT a.pcode, a.ocode, a.cnt";
                }
                else
                {
                    sSql = "SELECT TOP 1 a.pcode, a.ocode, a.cnt";
                }

                sSql += " FROM (";

                // This inner union and sum are the same as in SetTotalCnt_Ver3, so the count and
                // the loops look at the same sources. A change to one copy must be repeated in all
                // five methods.
                sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
                sSql += " FROM (";

                // 판매
                sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM sale_m AS a";
                sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, a.ocode ";

                sSql += " UNION ALL";

                // 구매
                sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM buy_m AS a";
                sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, a.ocode";

                sSql += " UNION ALL";

                // 재고이동
                sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
                sSql += " FROM stock_move AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode_o";

                sSql += " UNION ALL";

                // 수불조정
                sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM stock_edit AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode";

                // These are the same flag tests as in SetTotalCnt_Ver3. If the flags changed
                // between the count and this loop, the two would cover different sources.
                if (Program.G_JEGO3YN && Program.G_bCalcMake)
                {
                    sSql += " UNION ALL";

                    // 생산발주
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";

                    // 생산발주 구성품
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }

                if (Program.G_WORIYN)
                {
                    sSql += " UNION ALL";

                    // 생산발주 원부자재
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " sale_ord_m AS a";
                    sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }

                sSql += " ) AS a";

                sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
                // General pass: only products with set_yn = 0 are taken, and hidden products are
                // still excluded.
                sSql += " WHERE b.set_yn = 0 and b.hidden = 0";
                sSql += " GROUP BY a.pcode, a.ocode) AS a";

                // Anti-join against calclist_temp: the LEFT JOIN keeps every pair, and the IS NULL
                // test below keeps only pairs with no matching entry. The basem and calctype tests
                // must stay in the ON clause. In the WHERE clause they would reject the
                // null-extended rows, and the loop would find nothing.
                sSql += " LEFT JOIN calclist_temp AS b ";
                sSql += " ON (a.pcode = b.pcode ";
                sSql += " AND a.ocode = b.ocode ";
                // basem is compared with the raw year-month text _sDate as a quoted string, so
                // calclist_temp entries match only when they hold the month in that same form.
                sSql += " AND b.basem = '" + _sDate + "'";
                sSql += " AND b.calctype = 0)";
                sSql += " WHERE b.pcode IS NULL";

                // Pairs with the fewest rows come first. pcode and then ocode break ties, so the
                // order in which pairs are picked is stable from pass to pass.
                sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " LIMIT 1";
                }

                // GetDataTable is called with the same arguments as in SetTotalCnt_Ver3.
                dt = GVar.Db2.GetDataTable(sSql, true, true);

                // A null return ends the loop just as an empty table does, so a query that fails
                // stops processing without any message from this method.
                if (dt == null || dt.Rows.Count == 0)
                {
                    break;
                }

                // The query returns at most one row, carrying pcode, ocode and cnt, together with
                // the month range, the base-month text and calctype 0.
                CalcBody_Ver3(dt, tStartDt, tEndDt, _sDate, 0);
            }
        }

        /// <summary>
        /// Follows the same walk as TotalCalc_Ver3_General_FiFo over set_yn = 0 products, but skips
        /// pairs already in calclist_temp with calctype 1 and passes calctype 1 to CalcBody_Ver3.
        /// Completion is therefore tracked separately for the two calctypes: a pair already done
        /// for calctype 0 can still be picked here.
        /// </summary>
        private void TotalCalc_Ver3_General_MoveAvg(string _sDate)
        {
            MsgRun_Last("실시간 점검중");

            DateTime tStartDt;
            DateTime tEndDt;

            string sChkDtFrom = string.Empty;
            string sChkDtTo = string.Empty;

            string sSql = string.Empty;

            DataTable dt = null;

            sChkDtFrom = _sDate + "-01";
            sChkDtTo = sChkDtFrom;

            tStartDt = DateTime.Parse(sChkDtFrom);
            tEndDt = tStartDt.AddMonths(1);
            tEndDt = tEndDt.AddDays(-1);

            sChkDtTo = tEndDt.ToString("yyyy-MM-dd");

            while (true)
            {
                dt = null;

                sSql = "";

                // This is the same one-row selection as in the other loops: TOP 1 here for
                // non-MYSQL databases, and LIMIT 1 appended at the end for MYSQL.
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql = "SELECT a.pcode, a.ocode, a.cnt";
                }
                else
                {
                    sSql = "SELECT TOP 1 a.pcode, a.ocode, a.cnt";
                }

                sSql += " FROM (";

                sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
                sSql += " FROM (";

                // 판매
                sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM sale_m AS a";
                sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, a.ocode ";

                sSql += " UNION ALL";

                // 구매
                sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM buy_m AS a";
                sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, a.ocode";

                sSql += " UNION ALL";

                // 재고이동
                sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
                sSql += " FROM stock_move AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode_o";

                sSql += " UNION ALL";

                // 수불조정
                sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM stock_edit AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode";

                if (Program.G_JEGO3YN && Program.G_bCalcMake)
                {
                    sSql += " UNION ALL";

                    // 생산발주
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";

                    // 생산발주 구성품
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }

                if (Program.G_WORIYN)
                {
                    sSql += " UNION ALL";

                    // 생산발주 원부자재
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " sale_ord_m AS a";
                    sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }

                sSql += " ) AS a";

                sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
                // Same set_yn = 0 and hidden = 0 filter as the calctype 0 general loop.
                sSql += " WHERE b.set_yn = 0 and b.hidden = 0";
                sSql += " GROUP BY a.pcode, a.ocode) AS a";

                sSql += " LEFT JOIN calclist_temp AS b ";
                sSql += " ON (a.pcode = b.pcode ";
                sSql += " AND a.ocode = b.ocode ";
                sSql += " AND b.basem = '" + _sDate + "'";
                // This calctype is the same value passed to CalcBody_Ver3 below; in every loop the
                // filter value and the passed value are kept equal.
                sSql += " AND b.calctype = 1)";
                sSql += " WHERE b.pcode IS NULL";

                sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " LIMIT 1";
                }

                dt = GVar.Db2.GetDataTable(sSql, true, true);

                // An empty or null result means every qualifying pair already has a calctype 1
                // entry for the month, or the query failed.
                if (dt == null || dt.Rows.Count == 0)
                {
                    break;
                }

                // Passes calctype 1 together with the month range and the base-month text.
                CalcBody_Ver3(dt, tStartDt, tEndDt, _sDate, 1);
            }
        }

        /// <summary>
        /// Set pass for calctype 0. It matches TotalCalc_Ver3_General_FiFo except that it selects
        /// products whose set_yn is 1 or 2. Pairs with set_yn 0 are left to the general loops, so a
        /// general loop and a set loop never pick the same pair.
        /// </summary>
        private void TotalCalc_Ver3_Set_FiFo(string _sDate)
        {
            MsgRun_Last("실시간 점검중");

            DateTime tStartDt;
            DateTime tEndDt;

            string sChkDtFrom = string.Empty;
            string sChkDtTo = string.Empty;

            string sSql = string.Empty;

            DataTable dt = null;

            sChkDtFrom = _sDate + "-01";
            sChkDtTo = sChkDtFrom;

            tStartDt = DateTime.Parse(sChkDtFrom);
            tEndDt = tStartDt.AddMonths(1);
            tEndDt = tEndDt.AddDays(-1);

            sChkDtTo = tEndDt.ToString("yyyy-MM-dd");

            while (true)
            {
                dt = null;

                sSql = "";

                // One-row selection as in the general loops; only the set_yn filter further down
                // differs.
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql = "SELECT a.pcode, a.ocode, a.cnt";
                }
                else
                {
                    sSql = "SELECT TOP 1 a.pcode, a.ocode, a.cnt";
                }

                sSql += " FROM (";

                sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
                sSql += " FROM (";

                // 판매
                sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM sale_m AS a";
                sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, a.ocode ";

                sSql += " UNION ALL";

                // 구매
                sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM buy_m AS a";
                sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, a.ocode";

                sSql += " UNION ALL";

                // 재고이동
                sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
                sSql += " FROM stock_move AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode_o";

                sSql += " UNION ALL";

                // 수불조정
                sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM stock_edit AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode";

                if (Program.G_JEGO3YN && Program.G_bCalcMake)
                {
                    sSql += " UNION ALL";

                    // 생산발주
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";

                    // 생산발주 구성품
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }

                if (Program.G_WORIYN)
                {
                    sSql += " UNION ALL";

                    // 생산발주 원부자재
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " sale_ord_m AS a";
                    sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }

                sSql += " ) AS a";

                sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
                // Both set_yn values 1 and 2 are handled by this loop, still excluding hidden
                // products.
                sSql += " WHERE b.set_yn in (1,2) and b.hidden = 0";
                sSql += " GROUP BY a.pcode, a.ocode) AS a";

                sSql += " LEFT JOIN calclist_temp AS b ";
                sSql += " ON (a.pcode = b.pcode ";
                sSql += " AND a.ocode = b.ocode ";
                sSql += " AND b.basem = '" + _sDate + "'";
                // Uses calctype 0, the same marker as the general calctype 0 loop. The two loops
                // cannot collide because their set_yn filters do not overlap.
                sSql += " AND b.calctype = 0)";
                sSql += " WHERE b.pcode IS NULL";

                sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " LIMIT 1";
                }

                dt = GVar.Db2.GetDataTable(sSql, true, true);

                // Stops once every set pair with activity in the month has a calctype 0 entry, or
                // when the query fails.
                if (dt == null || dt.Rows.Count == 0)
                {
                    break;
                }

                // Hands the single set pair to CalcBody_Ver3 with calctype 0, in the same way as
                // the general calctype 0 loop.
                CalcBody_Ver3(dt, tStartDt, tEndDt, _sDate, 0);
            }
        }

        /// <summary>
        /// Set pass for calctype 1. It matches TotalCalc_Ver3_General_MoveAvg apart from the set_yn
        /// in (1,2) filter. With the other three loops, it means each visible pair with set_yn 0, 1
        /// or 2 is offered once per calctype.
        /// </summary>
        private void TotalCalc_Ver3_Set_MoveAvg(string _sDate)
        {
            MsgRun_Last("실시간 점검중");

            DateTime tStartDt;
            DateTime tEndDt;

            string sChkDtFrom = string.Empty;
            string sChkDtTo = string.Empty;

            string sSql = string.Empty;

            DataTable dt = null;

            sChkDtFrom = _sDate + "-01";
            sChkDtTo = sChkDtFrom;

            tStartDt = DateTime.Parse(sChkDtFrom);
            tEndDt = tStartDt.AddMonths(1);
            tEndDt = tEndDt.AddDays(-1);

            sChkDtTo = tEndDt.ToString("yyyy-MM-dd");

            while (true)
            {
                dt = null;

                sSql = "";

                // Builds the same one-row selection; the query is rebuilt on each pass because
                // only calclist_temp changes.
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql = "SELECT a.pcode, a.ocode, a.cnt";
                }
                else
                {
                    sSql = "SELECT TOP 1 a.pcode, a.ocode, a.cnt";
                }

                sSql += " FROM (";

                sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
                sSql += " FROM (";

                // 판매
                sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM sale_m AS a";
                sSql += " INNER JOIN sale_d as b on a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, a.ocode ";

                sSql += " UNION ALL";

                // 구매
                sSql += " SELECT b.pcode as pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM buy_m AS a";
                sSql += " INNER JOIN buy_d AS b on a.midx = b.midx";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY b.pcode, a.ocode";

                sSql += " UNION ALL";

                // 재고이동
                sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
                sSql += " FROM stock_move AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode_o";

                sSql += " UNION ALL";

                // 수불조정
                sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                sSql += " FROM stock_edit AS a";
                sSql += " WHERE ";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                }
                else
                {
                    sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                }
                sSql += " GROUP BY a.pcode, a.ocode";

                if (Program.G_JEGO3YN && Program.G_bCalcMake)
                {
                    sSql += " UNION ALL";

                    // 생산발주
                    sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY a.pcode, a.ocode";

                    sSql += " UNION ALL";

                    // 생산발주 구성품
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " makelist_m AS a";
                    sSql += " INNER JOIN makelist_d AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }

                if (Program.G_WORIYN)
                {
                    sSql += " UNION ALL";

                    // 생산발주 원부자재
                    sSql += " SELECT b.pcode, b.ocode, COUNT(*) AS cnt";
                    sSql += " FROM";
                    sSql += " sale_ord_m AS a";
                    sSql += " INNER JOIN makeord_wori_w AS b ON a.midx = b.midx";
                    sSql += " WHERE ";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        sSql += " a.dealdate between '" + sChkDtFrom + "' and '" + sChkDtTo + "'";
                    }
                    else
                    {
                        sSql += " a.dealdate between #" + sChkDtFrom + "# and #" + sChkDtTo + "#";
                    }
                    sSql += " GROUP BY b.pcode, b.ocode";
                }

                sSql += " ) AS a";

                sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
                // Restricts this pass to products with set_yn 1 or 2 that are not hidden.
                sSql += " WHERE b.set_yn in (1,2) and b.hidden = 0";
                sSql += " GROUP BY a.pcode, a.ocode) AS a";

                sSql += " LEFT JOIN calclist_temp AS b ";
                sSql += " ON (a.pcode = b.pcode ";
                sSql += " AND a.ocode = b.ocode ";
                sSql += " AND b.basem = '" + _sDate + "'";
                // Skips set pairs that already have a calctype 1 entry for this base month.
                sSql += " AND b.calctype = 1)";
                sSql += " WHERE b.pcode IS NULL";

                sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " LIMIT 1";
                }

                // Same call and the same null-or-empty exit as in the other three loops.
                dt = GVar.Db2.GetDataTable(sSql, true, true);

                if (dt == null || dt.Rows.Count == 0)
                {
                    break;
                }

                // Passes calctype 1 for a set pair, completing the fourth of the four loop
                // combinations.
                CalcBody_Ver3(dt, tStartDt, tEndDt, _sDate, 1);
            }
        }
    }
}
