/*
 * Collects, in one SQL query, every stock row that counts as incoming for a product from a start
 * date onward, and returns it as a DataTable. Each source gets its own UNION ALL branch tagged by
 * a part number: 0 opening stock, 1 purchases (plain and set components), 2 stock moves, 3 stock
 * edits, 4 production when enabled, and 5 sale returns. Each branch emits the same nine columns.
 * Caller-supplied WHERE fragments are appended to every branch, with the d.pcode or s.ocode prefix
 * rewritten to fit that branch's aliases. The outer query joins product_d for the given ocode and
 * sorts rows so each product and scode reads chronologically.
 */
using CaldeRel;
using MjLib;
using MjLib.DB;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace CaldeRel {
    internal partial class RepairAndProdCalc {

        /// <summary>
        /// Builds the SQL text step by step into sql, runs it once, and returns the rows, or null
        /// if the query throws. Each filter fragment is appended straight after an existing
        /// condition, so it must be empty or begin with a space and a connector such as AND. The
        /// date and month strings are pasted into the text as they are.
        /// </summary>
        DataTable GetInDataTable_Ver3_Between(string _sDataFrom, string _sDataTo, string _sLastMon, int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage, int _iCalcType, string _sWHERE_Prod2) {
            DataTable l_dt = null;
            string sql = string.Empty;
            string l_s = string.Empty;
            sql = "";
            sql = " select m.part, m.pcode, m.scode, m.qty, ";

            // While G_StockMoveIntactly is 0, a zero price or price_novat is replaced by
            // pd.buyprice from the outer product_d join. Otherwise stored prices pass through
            // unchanged.
            if (Program.G_StockMoveIntactly == 0) {
                if (Program.G_DBKIND == "MYSQL") {
                    // With _iCalcType 0 and g_bCostBuypriceYn set, the fallback covers every part.
                    // Otherwise purchase rows (part 1) are excluded. Example: a part 0 row with
                    // price 0 and buyprice 500 becomes 500 either way, but a part 1 row with price
                    // 0 stays 0 in the else branch.
                    if (_iCalcType == 0 && Program.g_bCostBuypriceYn) {
                        sql += " if(m.price = 0, pd.buyprice, m.price) AS price, "; // 원가반영률 후정액 채운후 기초
                    }
                    else {
                        sql += " if(m.part <> 1 AND m.price = 0, pd.buyprice, m.price) AS price, ";
                    }
                    if (_iCalcType == 0 && Program.g_bCostBuypriceYn) {
                        sql += " if(m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat, "; // 원가반영률 후정액 채운후 기초
                    }
                    else {
                        sql += " if(m.part <> 1 AND m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat, ";
                    }
                }
                else { // MSSQL
                    // Same choice as the MySQL branch above, written with IIF instead of IF.
                    if (_iCalcType == 0 && Program.g_bCostBuypriceYn) {
                        sql += " IIF(m.price = 0, pd.buyprice, m.price) AS price, "; // 원가반영률 후정액 채운후 기초
                    }
                    else {
                        sql += " IIF(m.part <> 1 AND m.price = 0, pd.buyprice, m.price) AS price, ";
                    }
                    if (_iCalcType == 0 && Program.g_bCostBuypriceYn) {
                        sql += " IIF(m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat, "; // 원가반영률 후정액 채운후 기초
                    }
                    else {
                        sql += " IIF(m.part <> 1 AND m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat, ";
                    }
                }
            }
            else {
                sql += " m.price AS price, ";
                sql += " m.price_novat AS price_novat, ";
            }
            // These nine columns, in this order, must match every UNION ALL branch below, or the
            // union fails.
            sql += " m.dealdate, m.midx, m.seq ";
            sql += " from ";
            sql += " (select ";
            // Part 0 is opening stock; stock_begin supplies one price, so it serves as both price
            // and price_novat.
            sql += " 0 as part, s.pcode, s.scode, s.qty, ";
            sql += " s.price , ";
            sql += " s.price AS price_novat, ";
            // A constant date of 1000-01-01 sorts ahead of any real transaction date, so opening
            // rows come first for each pcode and scode.
            if (_iCalcType == 0) {
                if (Program.G_DBKIND == "MYSQL") {
                    sql += " date_format('1000-01-01','%Y-%m-%d') as dealdate,";
                }
                else {
                    sql += " FORMAT('1000-01-01', 'yyyy-mm-dd') as dealdate,";
                }
            }
            else {
                if (Program.G_DBKIND == "MYSQL") {
                    sql += " date_format('1000-01-01','%Y-%m-%d') as dealdate,";
                }
                else {
                    sql += " FORMAT('1000-01-01', 'yyyy-mm-dd') as dealdate,";
                }
            }
            sql += " s.nidx as midx, 0 as seq";
            sql += " from stock_begin as s";
            sql += " inner join product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sql += " where";
            // _sLastMon goes into the text without quotes, so it is compared as a numeric literal
            // against yyyymm.
            sql += " s.yyyymm = " + _sLastMon;

            // _iBmanage 2 swaps the product filter for the set filter. Both fragments are written
            // against d.pcode, which is renamed to this branch's s alias.
            if (_iBmanage == 2) {
                l_s = _sWHERE_Set.Replace("d.pcode", "s.pcode");
                sql += l_s;
            }
            else {
                l_s = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sql += l_s;
            }

            l_s = _sWHERE.Replace("d.pcode", "s.pcode");
            sql += l_s;
            // Opening rows with zero quantity are kept and negative ones dropped.
            sql += " and s.qty >= 0";

            sql += " UNION ALL ";
            sql += " select ";
            // Part 1 covers purchase lines for non-set products, with a unit price taken from the
            // line total. Example: tot_amt 11000, vat 1000, qty 10 gives price 1100 and
            // price_novat 1000. The d.qty > 0 filter keeps the division away from zero.
            sql += " 1 as part, d.pcode, d.scode, d.qty ";
            sql += " ,(d.tot_amt/d.qty) as price ";
            sql += " ,((d.tot_amt - d.vat)/d.qty) as price_novat ";
            sql += " ,s.dealdate, s.midx as midx, d.seq as seq";
            sql += " from (((buy_m as s";
            sql += " inner join buy_d as d on s.midx = d.midx)";
            sql += " inner join product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            // Only products registered in product_d for _iOcode are kept.
            sql += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode.ToString() + "))";
            sql += " where";
            // MySQL gets a quoted date string; the other kind wraps the date in # delimiters.
            if (Program.G_DBKIND == "MYSQL") {
                sql += " s.dealdate  >= '" + _sDataFrom + "'";
            }
            else {
                sql += " s.dealdate  >= #" + _sDataFrom + "#";
            }
            // This branch aliases buy_d as d, so the fragments fit without renaming.
            sql += _sWHERE;
            if (_iBmanage == 2) {
                sql += _sWHERE_Set;
            }
            else {
                sql += _sWHERE_Prod;
            }
            sql += " and d.qty > 0";

            sql += " UNION ALL ";
            sql += " select ";
            // Set purchases: components from buy_d_set under a parent with set_yn 2. The parent
            // line's total is divided by each component's own quantity. This branch always uses
            // _sWHERE_Prod, whatever _iBmanage is.
            sql += " 1 as part, t.pcode, d.scode, t.qty ";
            sql += " ,(d.tot_amt/t.qty) as price ";
            sql += " ,((d.tot_amt - d.vat)/t.qty) as price_novat ";
            sql += " ,s.dealdate, s.midx as midx, t.seq as seq";
            sql += " from ((((buy_m as s";
            sql += " inner join buy_d as d on s.midx = d.midx)";
            sql += " INNER JOIN buy_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            sql += " inner join product_m AS m ON (d.pcode = m.code AND m.set_yn = 2)) ";
            sql += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode.ToString() + "))";
            sql += " where";
            if (Program.G_DBKIND == "MYSQL") {
                sql += " s.dealdate  >= '" + _sDataFrom + "'";
            }
            else {
                sql += " s.dealdate  >= #" + _sDataFrom + "#";
            }
            sql += _sWHERE;
            sql += _sWHERE_Prod;
            sql += " and t.qty > 0";

            sql += " UNION ALL ";

            // Part 2 is stock moves, using scode_i as the location. _iCalcType picks the backf or
            // backa price pair, as in parts 4 and 5.
            sql += " SELECT 2 AS part, s.pcode, s.scode_i AS scode, s.qty AS qty";

            if (_iCalcType == 0) {
                sql += " , s.price_backf as price";
                sql += " , s.price_backf_novat as price_novat";
            }
            else {
                sql += " , s.price_backa as price";
                sql += " , s.price_backa_novat as price_novat";
            }
            sql += " , s.dealdate, s.nidx as midx, 0 as seq";
            sql += " FROM stock_move AS s";
            sql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.set_yn = 0) ";
            if (Program.G_DBKIND == "MYSQL") {
                sql += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else {
                sql += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }
            // Any nonzero quantity is kept, so moves of either sign are included.
            sql += " AND s.qty <> 0 ";
            // In stock_move the office column is ocode_i, so s.ocode in the shared filter is
            // renamed before use.
            l_s = _sWHERE.Replace("s.ocode", "s.ocode_i");
            l_s = l_s.Replace("d.pcode", "s.pcode");
            sql += l_s;
            if (_iBmanage == 2) {
                l_s = _sWHERE_Set.Replace("d.pcode", "s.pcode");
                sql += l_s;
            }
            else {
                l_s = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sql += l_s;
            }

            sql += " UNION ALL ";
            // Part 3 is stock edits, limited to positive quantities, with one price used for both
            // price columns.
            sql += " SELECT 3 AS part, s.pcode, s.scode AS scode, s.qty AS qty, s.price as price, s.price as price_novat, s.dealdate, s.nidx as midx, 0 as seq";
            sql += " FROM stock_edit AS s";
            sql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.set_yn = 0) ";
            if (Program.G_DBKIND == "MYSQL") {
                sql += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else {
                sql += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }
            sql += " AND s.qty > 0 ";
            l_s = _sWHERE.Replace("d.pcode", "s.pcode");
            sql += l_s;
            if (_iBmanage == 2) {
                l_s = _sWHERE_Set.Replace("d.pcode", "s.pcode");
                sql += l_s;
            }
            else {
                l_s = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sql += l_s;
            }

            // Production rows are added only when both G_JEGO3YN and G_bCalcMake are set.
            if (Program.G_JEGO3YN && Program.G_bCalcMake) {
                sql += " UNION ALL";
                // First production branch: detail lines of makemode 1 runs, taken from makelist_d.
                sql += " SELECT 4 AS part, d.pcode as pcode, d.scode as scode, d.qty as qty";
                if (_iCalcType == 0) {
                    sql += " , s.price_backf as price";
                    sql += " , s.price_backf_novat as price_novat";
                }
                else {
                    sql += " , s.price_backa as price";
                    sql += " , s.price_backa_novat as price_novat";
                }
                sql += " , s.dealdate, s.midx as midx, d.seq as seq";
                sql += " FROM ((makelist_m AS s";
                sql += " INNER JOIN makelist_d AS d ON (s.midx = d.midx))";
                sql += " INNER JOIN product_m AS p ON (d.pcode = p.code))";
                if (Program.G_DBKIND == "MYSQL") {
                    sql += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
                }
                else {
                    sql += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
                }
                sql += " AND d.qty > 0 ";
                // makelist_d carries its own ocode, so s.ocode is renamed to d.ocode.
                l_s = _sWHERE.Replace("s.ocode", "d.ocode");
                l_s = l_s.Replace("d.pcode", "d.pcode");
                sql += l_s;


                if (_iBmanage == 2) {
                    l_s = _sWHERE_Set.Replace("d.pcode", "d.pcode");
                    sql += l_s;
                }
                else {
                    l_s = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                    sql += l_s;
                }

                sql += " and d.pcode <> 1"; // 무게해당상품이다.
                sql += " AND s.makemode = 1";

                sql += " UNION ALL";
                // Second production branch: output of makemode 0 runs, counted net of rejects.
                // Example: qty 100 with badqty 3 adds 97.
                sql += " SELECT 4 AS part, s.pcode as pcode, s.scode as scode, s.qty - s.badqty as qty";
                if (_iCalcType == 0) {
                    sql += " , s.price_backf as price";
                    sql += " , s.price_backf_novat as price_novat";
                }
                else {
                    sql += " , s.price_backa as price";
                    sql += " , s.price_backa_novat as price_novat";
                }
                sql += " , s.dealdate, s.midx as midx, 0 as seq";
                sql += " FROM (makelist_m AS s";
                sql += " INNER JOIN product_m AS p ON (s.pcode = p.code))";
                if (Program.G_DBKIND == "MYSQL") {
                    sql += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
                }
                else {
                    sql += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
                }
                l_s = _sWHERE.Replace("d.pcode", "s.pcode");
                sql += l_s;
                if (_iBmanage == 2) {
                    l_s = _sWHERE_Set.Replace("d.pcode", "s.pcode");
                    sql += l_s;
                }
                else {
                    l_s = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                    sql += l_s;
                }

                sql += " and s.qty > 0";
                sql += " and s.pcode <> 1"; // 무게해당상품이다.
                sql += " AND s.makemode = 0";
            }


            sql += " UNION ALL ";
            // Part 5 is sale lines with negative quantity other than slip_type 11. The sign is
            // flipped so they count as incoming. The cost amount is divided by the still-negative
            // d.qty.
            sql += " SELECT 5 AS part, d.pcode, d.scode, d.qty * -1 as qty"; //MINUS일 경우 판출일 경우.
            if (_iCalcType == 0) {
                sql += " , (d.cost_amt_backf / d.qty) as price ";
                sql += " , (d.cost_amt_backf_novat / d.qty) as price_novat ";
            }
            else {
                sql += " , (d.cost_amt_backa / d.qty) as price ";
                sql += " , (d.cost_amt_backa_novat / d.qty) as price_novat ";
            }
            sql += " , s.dealdate, s.midx as midx, d.seq as seq";
            sql += " FROM ((sale_m AS s";
            sql += " INNER JOIN sale_d AS d ON s.midx = d.midx)";
            sql += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)) ";
            if (Program.G_DBKIND == "MYSQL") {
                sql += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else {
                sql += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }
            sql += " AND d.qty < 0 ";
            sql += " AND d.slip_type <> 11";
            sql += _sWHERE;
            sql += _sWHERE_Prod;

            sql += " UNION ALL";
            sql += " SELECT ";
            // Returned set components carry price 0. UNION ALL takes column names from the first
            // branch, so the qnt alias here still lands in qty.
            sql += " 5 as part,  t.pcode as pcode, d.scode, t.qty * -1 as qnt, 0 as price, 0 as price_novat, s.dealdate, s.midx as midx, t.seq as seq ";
            sql += " FROM (((sale_m AS s ";
            sql += " INNER JOIN sale_d AS d ON s.midx = d.midx) ";
            sql += " INNER JOIN sale_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            sql += " INNER JOIN product_m as p on p.code = t.pcode) ";
            if (Program.G_DBKIND == "MYSQL") {
                sql += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else {
                sql += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }

            l_s = _sWHERE.Replace("d.pcode", "t.pcode");
            sql += l_s;
            l_s = _sWHERE_Prod.Replace("d.pcode", "t.pcode");
            sql += l_s;

            sql += " AND t.qty < 0 ";
            sql += " AND d.pcode <> 1 "; // 무게해당상품이다.
            sql += " AND d.slip_type <> 11";

            // The union becomes derived table m. Joining product_d for _iOcode supplies
            // pd.buyprice for the zero-price fallback and drops rows for products not registered
            // under that ocode.
            sql += " ) as m";
            sql += " inner join product_d as pd on (m.pcode = pd.pcode and pd.ocode = " + _iOcode.ToString() + ")";

            // Within each pcode and scode, rows run by date. On the same date they run by part, so
            // opening stock comes before purchases, moves, edits, production and returns, then by
            // midx and seq.
            sql += " order by m.pcode, m.scode, m.dealdate, m.part, m.midx, m.seq";


            try {
                l_dt = GVar.Db.GetDataTable(sql, true, true);
            }
            catch (Exception ex1) {
                // A failed query is logged and turns into null, so callers must check for null
                // before using the table.
                GVar.logGlobal.WriteLineExceptionError("[선입선출 기간내 매입자료]", ex1.ToString());
                return null;
            }

            return l_dt;
        }
    }
}
