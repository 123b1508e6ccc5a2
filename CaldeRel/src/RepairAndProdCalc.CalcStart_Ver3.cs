/*
 * Builds one large UNION ALL query that totals, per product code and scode, the quantities from
 * carry-over stock, sales, stock moves, stock edits, purchase returns, set components and, when
 * flags allow, make lists and makeord_wori_w rows in a date range, and returns them as a
 * DataTable. CalcStart_Ver3 drives the cost run: it reads every office code, takes a copy of the
 * rows from GetCalcObject, and marks each row begin through SetRepairState. It then calls
 * ProdCalc_Each_Ver3 for each begun row and each office, and marks the row end. ProdCalc_Each_Ver3
 * runs the FIFO calculation for the product and then for each set that contains it. When
 * Program.g_bNoMoveAvgYn is true it repeats both steps with the moving-average calculation.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using MjLib;

namespace CaldeRel
{
    partial class RepairAndProdCalc
    {
        /// <summary>
        /// 이월출고처리
        /// </summary>
        private DataTable GetOutBeforeDataTable_Ver3_Between(string _sDataFrom
                                                            , string _sDataTo
                                                            , string _sLastMon
                                                            , int _iOcode
                                                            , string _sWHERE
                                                            , string _sWHERE_Prod
                                                            , string _sWHERE_Set
                                                            , int _iBmanage
                                                            , string _sWHERE_Prod2)
        {
            // The method returns either a table with at least one row or null. A query exception,
            // a null result and an empty result all come back as null, so a caller cannot tell "no
            // movement" from "query failed".
            DataTable dt = null;
            string sSQL = string.Empty;
            // Each UNION branch uses its own table alias, while the caller's filters are written
            // against s.ocode and d.pcode. This variable holds a copy of a filter rewritten by
            // plain text Replace for the current branch. Replace swaps every occurrence, including
            // one inside a longer column name.
            string sWHERE_TEMP = string.Empty;

            sSQL = string.Empty;

            //--출고이월출고
            sSQL = " SELECT a.part, a.pcode, a.scode, a.sumqnt ";
            sSQL += " FROM ";
            sSQL += " ( ";
            sSQL += " select 0 as part, 0 as setyn, pcode, scode, ";
            // The MySQL branch uses IFNULL and quoted date literals. The other branch writes the
            // same expression as IIF(ISNULL(...)) and wraps dates in # signs. Every branch below
            // repeats this split, so any change must be made in both forms.
            if (Program.G_DBKIND == "MYSQL")
            {
                // Only negative carry-over rows are read, and the sum is negated so this branch
                // gives a positive figure. For example, rows of -3 and -2 sum to -5 and yield 5.
                sSQL += " ifnull(sum(qty) ,0) * -1 as sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(qty)), 0, sum(qty))  * -1 as sumqnt";
            }
            sSQL += " from stock_begin ";
            sSQL += " where ";
            // _sLastMon is concatenated without quotes, so it must be text the database can
            // compare directly with yyyymm. An empty value leaves "yyyymm = " with nothing after
            // it, which the database will reject as invalid SQL.
            sSQL += " yyyymm = " + _sLastMon;
            sSQL += " and qty < 0 ";
            // stock_begin has no alias, so the s. and d. prefixes in the caller's filters are
            // stripped to bare column names before they are appended.
            sWHERE_TEMP = _sWHERE.Replace("s.ocode", "ocode");
            sWHERE_TEMP = sWHERE_TEMP.Replace("d.pcode", "pcode");
            sSQL += sWHERE_TEMP;
            sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "pcode");
            sSQL += sWHERE_TEMP;
            sSQL += " group by pcode, scode ";
            sSQL += " UNION ALL";
            //판매(세트자동)
            sSQL += " select";
            // Sales rows count only products with set_yn = 0 that also have a product_d row for
            // _iOcode. Lines with qty > 0 and slip_type other than 11 are included.
            sSQL += " 1 as part, 0 as setyn, d.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " ifnull(sum(d.qty) ,0) as sumqnt";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(d.qty)), 0, sum(d.qty)) as sumqnt";
            }
            sSQL += " from (((sale_m as s";
            sSQL += " inner join sale_d as d on s.midx = d.midx)";
            sSQL += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            sSQL += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode.ToString() + "))";
            sSQL += " where";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " s.dealdate between '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " s.dealdate between #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            // Caller filters are appended straight after the date condition with no connective.
            // Each filter must therefore be empty or begin with something like " and ...". An
            // empty string adds nothing and leaves the query valid.
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod;
            sSQL += " and d.qty > 0";
            sSQL += " and d.slip_type <> 11";
            sSQL += " group by d.pcode, d.scode";
            sSQL += " UNION ALL ";
            //판매수량변경
            sSQL += " SELECT 2 AS part, 0 AS setyn, s.pcode, s.scode_o as scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " IFNULL(sum(s.qty),0) as sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(s.qty)), 0, sum(s.qty)) as sumqnt ";
            }
            sSQL += " from stock_move AS s ";
            sSQL += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sSQL += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            sSQL += " AND s.qty <> 0 ";
            // s.ocode is rewritten before d.pcode. Rewriting d.pcode first would not affect the
            // s.ocode text, but the order matters if the rewrite rules are ever changed to
            // overlap.
            sWHERE_TEMP = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sWHERE_TEMP = sWHERE_TEMP.Replace("d.pcode", "s.pcode");
            sSQL += sWHERE_TEMP;
            sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sSQL += sWHERE_TEMP;
            sSQL += " GROUP BY s.pcode, s.scode_o";
            sSQL += " UNION ALL ";
            //재고수정
            sSQL += " SELECT 3 AS part, 0 AS setyn, s.pcode, s.scode as scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                // Only negative stock edits are read, and each is negated before summing. For
                // example, edits of -3 and -1 give 4.
                sSQL += " IFNULL(sum(s.qty * -1),0) as sumqnt";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(s.qty * -1)), 0, sum(s.qty * -1)) as sumqnt";
            }
            sSQL += " FROM stock_edit AS s";
            sSQL += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sSQL += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            sSQL += " AND s.qty < 0 ";
            // Only d.pcode needs rewriting here, because the branch's own alias is already s, so
            // an s.ocode filter applies as written.
            sWHERE_TEMP = _sWHERE.Replace("d.pcode", "s.pcode");
            sSQL += sWHERE_TEMP;
            sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sSQL += sWHERE_TEMP;
            sSQL += " GROUP BY s.pcode, s.scode";
            //작지
            if (Program.G_JEGO3YN && Program.G_bCalcMake)
            {
                sSQL += " UNION ALL";
                //완성창고
                sSQL += " SELECT 4 AS part, 0 AS setyn, s.pcode as pcode, s.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    // Finished-goods rows (makemode 1) count the good quantity, qty - badqty,
                    // negated. Because each row must have qty - badqty > 0, this sum is never
                    // positive. For example, qty 10 and badqty 2 gives -8.
                    sSQL += " IFNULL(SUM(s.qty - s.badqty) * -1,0) AS sumqnt ";
                }
                else
                {
                    sSQL += " IIF(ISNULL(SUM(s.qty - s.badqty) * -1), 0, SUM(s.qty - s.badqty) * -1) AS sumqnt ";
                }
                sSQL += " FROM makelist_m AS s";
                // This join applies no set_yn condition, so it takes finished rows for products of
                // any set_yn. The matching branch in the second half adds set_yn = 0.
                sSQL += " INNER JOIN product_m AS p ON (s.pcode = p.code)";
                sSQL += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
                }
                else
                {
                    sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                sSQL += " AND s.qty - s.badqty > 0 ";
                sSQL += " AND s.makemode = 1";
                sWHERE_TEMP = _sWHERE.Replace("d.pcode", "s.pcode");
                sSQL += sWHERE_TEMP;
                sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sSQL += sWHERE_TEMP;
                sSQL += " GROUP BY s.pcode, s.scode";
                //자재출고
                sSQL += " UNION ALL";
                // Material-issue rows (makemode 0) take positive qty from makelist_d. The ocode
                // filter is rewritten to d.ocode so it applies to the detail line.
                sSQL += " SELECT 4 AS part, 0 AS setyn, d.pcode as pcode, d.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " IFNULL(SUM(d.qty),0) AS sumqnt ";
                }
                else
                {
                    sSQL += " IIF(ISNULL(SUM(d.qty)), 0, SUM(d.qty)) AS sumqnt ";
                }
                sSQL += " FROM makelist_m AS s";
                sSQL += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
                sSQL += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
                sSQL += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
                }
                else
                {
                    sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                sSQL += " AND d.qty > 0 ";
                sSQL += " AND s.makemode = 0";
                sWHERE_TEMP = _sWHERE.Replace("s.ocode", "d.ocode");
                // Replacing d.pcode with d.pcode leaves the text unchanged, because this branch's
                // detail alias is already d.
                sWHERE_TEMP = sWHERE_TEMP.Replace("d.pcode", "d.pcode");
                sSQL += sWHERE_TEMP;
                sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                sSQL += sWHERE_TEMP;
                sSQL += " GROUP BY d.pcode, d.scode";
            }
            //외주
            if (Program.G_WORIYN)
            {
                sSQL += " UNION ALL";
                sSQL += " SELECT 6 AS part, 0 AS setyn, d.pcode as pcode, d.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " IFNULL(SUM(d.qty),0) AS sumqnt ";
                }
                else
                {
                    sSQL += " IIF(ISNULL(SUM(d.qty)), 0, SUM(d.qty)) AS sumqnt ";
                }
                sSQL += " FROM sale_ord_m AS s";
                sSQL += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
                sSQL += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
                sSQL += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
                }
                else
                {
                    sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                sSQL += " AND d.qty > 0 ";
                sWHERE_TEMP = _sWHERE.Replace("s.ocode", "d.ocode");
                sWHERE_TEMP = sWHERE_TEMP.Replace("d.pcode", "d.pcode");
                sSQL += sWHERE_TEMP;
                sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                sSQL += sWHERE_TEMP;
                sSQL += " GROUP BY d.pcode, d.scode";
            }
            //구매반출
            sSQL += " UNION ALL ";
            // Purchase lines with negative qty are read and the sum is negated. For example,
            // return lines of -4 and -1 yield 5.
            sSQL += " SELECT 5 AS part, 0 AS setyn, d.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " IFNULL(SUM(d.qty) * -1,0) AS sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(SUM(d.qty) * -1), 0, SUM(d.qty) * -1) AS sumqnt ";
            }
            sSQL += " FROM ((buy_m AS s";
            sSQL += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            sSQL += " INNER JOIN product_m AS p ON (d.pcode = p.code AND p.set_yn = 0)) ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            sSQL += " AND d.qty < 0 ";
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod;
            sSQL += " GROUP BY d.pcode, d.scode";
            sSQL += " UNION ALL ";
            // Set purchases are split into their components through buy_d_set, matched on midx and
            // seq, for parents with set_yn = 2. setyn 1 marks these component rows. Negative
            // component quantities are negated the same way.
            sSQL += " SELECT 5 AS part, 1 AS setyn, t.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " IFNULL(SUM(t.qty) * -1,0) AS sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(SUM(t.qty) * -1), 0, SUM(t.qty) * -1) AS sumqnt ";
            }
            sSQL += " FROM (((buy_m AS s";
            sSQL += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            sSQL += " INNER JOIN buy_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            sSQL += " INNER JOIN product_m AS p ON (d.pcode = p.code AND p.set_yn = 2)) ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            sSQL += " AND t.qty < 0 ";
            sSQL += _sWHERE;
            // _iBmanage equal to 1 chooses _sWHERE_Prod, and any other value chooses
            // _sWHERE_Prod2. In this branch the filter is appended unchanged, so a d.pcode
            // condition applies to the set parent, not to the component.
            if (_iBmanage == 1)
            {
                sSQL += _sWHERE_Prod;
            }
            else
            {
                sSQL += _sWHERE_Prod2;
            }
            sSQL += " GROUP BY t.pcode, d.scode";
            sSQL += " UNION ALL";
            //판매(세트)
            sSQL += " SELECT ";
            // Set sales are split into components through sale_d_set. No product_m join is made,
            // so set_yn is not checked. Lines whose parent pcode is 1 are excluded, and slip_type
            // 11 is skipped as in plain sales.
            sSQL += " 1 as part, 1 as setyn, t.pcode as pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " ifnull(sum(t.qty),0) as sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(t.qty)), 0, sum(t.qty)) AS sumqnt ";
            }
            sSQL += " FROM ((sale_m AS s ";
            sSQL += " INNER JOIN sale_d AS d ON s.midx = d.midx) ";
            sSQL += " INNER JOIN sale_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            sSQL += " where";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " s.dealdate between '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " s.dealdate between #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            // Here d.pcode is rewritten to t.pcode, so product filters apply to the component
            // code. This differs from the purchase-set branch above, where the filter stays on the
            // parent.
            sWHERE_TEMP = _sWHERE.Replace("d.pcode", "t.pcode");
            sSQL += sWHERE_TEMP;
            if (_iBmanage == 1)
            {
                sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "t.pcode");
            }
            else
            {
                sWHERE_TEMP = _sWHERE_Prod2.Replace("d.pcode", "t.pcode");
            }            
            sSQL += sWHERE_TEMP;
            sSQL += " and d.pcode <> 1";
            sSQL += " and t.qty > 0";
            sSQL += " AND d.slip_type <> 11";
            sSQL += " group by t.pcode, d.scode";
            
            //--------------------------이월입고


            sSQL += " UNION ALL ";
            //--출고이월출고
            sSQL += " select 0 as part, 0 as setyn, pcode, scode, ";
            // This second group repeats the carry-over, sales, move, edit and purchase-return
            // branches with _sWHERE_Prod2 in place of _sWHERE_Prod. Only rows that produce the
            // same part, setyn, pcode, scode and sumqnt are merged by the outer grouping.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " ifnull(sum(qty) ,0) * -1 as sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(qty)), 0, sum(qty))  * -1 as sumqnt";
            }
            sSQL += " from stock_begin ";
            sSQL += " where ";
            sSQL += " yyyymm = " + _sLastMon;
            sSQL += " and qty < 0 ";
            sWHERE_TEMP = _sWHERE.Replace("s.ocode", "ocode");
            sWHERE_TEMP = sWHERE_TEMP.Replace("d.pcode", "pcode");
            sSQL += sWHERE_TEMP;
            sWHERE_TEMP = _sWHERE_Prod2.Replace("d.pcode", "pcode");
            sSQL += sWHERE_TEMP;
            sSQL += " group by pcode, scode ";
            sSQL += " UNION ALL";
            //판매(세트자동)
            sSQL += " select";
            sSQL += " 1 as part, 0 as setyn, d.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " ifnull(sum(d.qty) ,0) as sumqnt";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(d.qty)), 0, sum(d.qty)) as sumqnt";
            }
            sSQL += " from (((sale_m as s";
            sSQL += " inner join sale_d as d on s.midx = d.midx)";
            sSQL += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            sSQL += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode.ToString() + "))";
            sSQL += " where";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " s.dealdate between '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " s.dealdate between #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            sSQL += _sWHERE;
            // In this repeat the raw _sWHERE_Prod2 filter is appended, so it must also begin with
            // a connective or be empty.
            sSQL += _sWHERE_Prod2;
            sSQL += " and d.qty > 0";
            sSQL += " and d.slip_type <> 11";
            sSQL += " group by d.pcode, d.scode";
            sSQL += " UNION ALL ";
            //판매수량변경
            sSQL += " SELECT 2 AS part, 0 AS setyn, s.pcode, s.scode_o as scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " IFNULL(sum(s.qty),0) as sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(s.qty)), 0, sum(s.qty)) as sumqnt ";
            }
            sSQL += " from stock_move AS s ";
            sSQL += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sSQL += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            sSQL += " AND s.qty <> 0 ";
            sWHERE_TEMP = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sWHERE_TEMP = sWHERE_TEMP.Replace("d.pcode", "s.pcode");
            sSQL += sWHERE_TEMP;
            sWHERE_TEMP = _sWHERE_Prod2.Replace("d.pcode", "s.pcode");
            sSQL += sWHERE_TEMP;
            sSQL += " GROUP BY s.pcode, s.scode_o";
            sSQL += " UNION ALL ";
            //재고수정
            sSQL += " SELECT 3 AS part, 0 AS setyn, s.pcode, s.scode as scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " IFNULL(sum(s.qty * -1),0) as sumqnt";
            }
            else
            {
                sSQL += " IIF(ISNULL(sum(s.qty * -1)), 0, sum(s.qty * -1)) as sumqnt";
            }
            sSQL += " FROM stock_edit AS s";
            sSQL += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sSQL += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            sSQL += " AND s.qty < 0 ";
            sWHERE_TEMP = _sWHERE.Replace("d.pcode", "s.pcode");
            sSQL += sWHERE_TEMP;
            sWHERE_TEMP = _sWHERE_Prod2.Replace("d.pcode", "s.pcode");
            sSQL += sWHERE_TEMP;
            sSQL += " GROUP BY s.pcode, s.scode";
            //작지
            if (Program.G_JEGO3YN && Program.G_bCalcMake)
            {
                // The make-list branches in this half append _sWHERE_Prod rather than
                // _sWHERE_Prod2, and their product joins add set_yn = 0.
                sSQL += " UNION ALL";
                //완성창고
                sSQL += " SELECT 4 AS part, 0 AS setyn, s.pcode as pcode, s.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " IFNULL(SUM(s.qty - s.badqty) * -1,0) AS sumqnt ";
                }
                else
                {
                    sSQL += " IIF(ISNULL(SUM(s.qty - s.badqty) * -1), 0, SUM(s.qty - s.badqty) * -1) AS sumqnt ";
                }
                sSQL += " FROM makelist_m AS s";
                sSQL += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.set_yn = 0)";
                sSQL += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
                }
                else
                {
                    sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                sSQL += " AND s.qty - s.badqty > 0 ";
                sSQL += " AND s.makemode = 1";
                sWHERE_TEMP = _sWHERE.Replace("d.pcode", "s.pcode");
                sSQL += sWHERE_TEMP;
                // The finished-goods filter here uses _sWHERE_Prod, the same filter as the first
                // half, so the product condition is identical in both halves.
                sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sSQL += sWHERE_TEMP;
                sSQL += " GROUP BY s.pcode, s.scode";
                //자재출고
                sSQL += " UNION ALL";
                sSQL += " SELECT 4 AS part, 0 AS setyn, d.pcode as pcode, d.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " IFNULL(SUM(d.qty),0) AS sumqnt ";
                }
                else
                {
                    sSQL += " IIF(ISNULL(SUM(d.qty)), 0, SUM(d.qty)) AS sumqnt ";
                }
                sSQL += " FROM makelist_m AS s";
                sSQL += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
                sSQL += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                sSQL += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
                }
                else
                {
                    sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                sSQL += " AND d.qty > 0 ";
                sSQL += " AND s.makemode = 0";
                sWHERE_TEMP = _sWHERE.Replace("s.ocode", "d.ocode");
                sWHERE_TEMP = sWHERE_TEMP.Replace("d.pcode", "d.pcode");
                sSQL += sWHERE_TEMP;
                sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                sSQL += sWHERE_TEMP;
                sSQL += " GROUP BY d.pcode, d.scode";                
            }
            //외주
            if (Program.G_WORIYN)
            {
                // The makeord_wori_w branch is repeated here with a set_yn = 0 join and the
                // _sWHERE_Prod filter.
                sSQL += " UNION ALL";
                sSQL += " SELECT 6 AS part, 0 AS setyn, d.pcode as pcode, d.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " IFNULL(SUM(d.qty),0) AS sumqnt ";
                }
                else
                {
                    sSQL += " IIF(ISNULL(SUM(d.qty)), 0, SUM(d.qty)) AS sumqnt ";
                }
                sSQL += " FROM sale_ord_m AS s";
                sSQL += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
                sSQL += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                sSQL += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
                }
                else
                {
                    sSQL += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                sSQL += " AND d.qty > 0 ";
                sWHERE_TEMP = _sWHERE.Replace("s.ocode", "d.ocode");
                sWHERE_TEMP = sWHERE_TEMP.Replace("d.pcode", "d.pcode");
                sSQL += sWHERE_TEMP;
                sWHERE_TEMP = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                sSQL += sWHERE_TEMP;
                sSQL += " GROUP BY d.pcode, d.scode";
            }
            //구매반출
            sSQL += " UNION ALL ";
            // Only plain (set_yn = 0) purchase returns are repeated in this half. The
            // set-component purchase and set-sale branches appear once, in the first half.
            sSQL += " SELECT 5 AS part, 0 AS setyn, d.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " IFNULL(SUM(d.qty) * -1,0) AS sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(SUM(d.qty) * -1), 0, SUM(d.qty) * -1) AS sumqnt ";
            }
            sSQL += " FROM ((buy_m AS s";
            sSQL += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            sSQL += " INNER JOIN product_m AS p ON (d.pcode = p.code AND p.set_yn = 0)) ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            sSQL += " AND d.qty < 0 ";
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod2;
            sSQL += " GROUP BY d.pcode, d.scode";
            // The outer GROUP BY includes sumqnt, so the same row coming from both the
            // _sWHERE_Prod half and the _sWHERE_Prod2 half collapses into one. setyn keeps set
            // component rows apart from plain rows of the same part and quantity. Rows whose
            // quantities differ stay separate and are not added together.
            sSQL += " ) AS a";
            sSQL += " GROUP BY a.part, a.setyn, a.pcode, a.scode, a.sumqnt ";
            // Ordinal positions refer to the outer select list (part, pcode, scode, sumqnt).
            // Position 3 is scode and 1 is part, so rows are sorted by pcode, then scode, then
            // part. setyn is grouped on but is not returned.
            sSQL += " ORDER BY a.pcode, 3, 1";

            try
            {
                dt = GVar.Db.GetDataTable(sSQL, true, true);
            }
            catch (Exception e)
            {
                // A failed query is logged with the exception text and reported to the caller as
                // null, the same as an empty result.
                GVar.logGlobal.WriteLineExceptionError("[선입선출 이월출고자료]", e.ToString());
                return null;
            }
            if (dt == null)
            {
                return null;
            }
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            return dt;
        }

        /// <summary>
        /// The run stops early without touching any repair state if the office query or the object
        /// list returns null, or if the list is empty. An office table that is non-null but empty
        /// does not stop the run. In that case the office loop does nothing, and each begun row is
        /// still marked end.
        /// </summary>
        private void CalcStart_Ver3()
        {
            // A status message is shown before any data is read.
            MsgRun_Last("실시간 점검중");
            string _sSQL = string.Empty;
            string sCaleDate = string.Empty;
            DataTable dt = null;
            DataTable dtobjs = null;
            DataTable dt_offices = null;
            int i;
            int j;

            _sSQL = "SELECT code FROM offices";
            dt_offices = GVar.Db.GetDataTable(_sSQL, true, true);
            if (dt_offices == null)
            {
                return;
            }
            // m_isFirstCollect is cleared only after the office list has loaded successfully, so a
            // null office result leaves the field as it was.
            m_isFirstCollect = false;

            dt = GetCalcObject();
            if (dt == null)
            {
                dtobjs = null;
            }
            else
            {
                // The rows are copied so that the repair_state changes made below affect this
                // local table only, not the table GetCalcObject returned.
                dtobjs = dt.Copy();
            }
            if (dtobjs == null)
            {
                return;
            }
            if (dtobjs.Rows.Count == 0)
            {
                return;
            }

            GVar.logGlobal.WriteLineConsole("[원가계산 " + Convert.ToString(dtobjs.Rows.Count) + "건[상품]의 대상 진행]");
            MsgRun(Convert.ToString(dtobjs.Rows.Count) + "건[상품]의 원가계산 진행중...");
            // First pass. Every object is marked begin in the store. The local row is updated and
            // its change accepted only when SetRepairState returns true, so a row whose marking
            // failed keeps the repair_state it was loaded with.
            for (i = 0; i <= (dtobjs.Rows.Count - 1); i++)
            {
                if (SetRepairState(int.Parse(dtobjs.Rows[i]["code"].ToString()), (int)RepairState.begin))
                {
                    dtobjs.Rows[i]["repair_state"] = (int)RepairState.begin;
                    dtobjs.Rows[i].AcceptChanges();
                }
            }

            for (i = 0; i <= (dtobjs.Rows.Count - 1); i++)
            {
                DataRow dr = dtobjs.Rows[i];
                // Second pass. It acts on every row whose repair_state equals begin, including a
                // row that already held begin when loaded even if marking it just now failed.
                if (int.Parse(dr["repair_state"].ToString()) == (int)RepairState.begin)
                {
                    for (j = 0; j <= (dt_offices.Rows.Count - 1); j++)
                    {
                        // The restart check runs before each office. When ReStartYn returns true,
                        // CalcStandReNew(true) is called and the method returns at once. The
                        // current row and any later rows are then left without their end state.
                        if (ReStartYn())
                        {
                            GVar.logGlobal.WriteLineConsole("사용자 요청으로 원가계산을 다시 시작");
                            MsgRun("원가 다시 계산(사용자요청)");
                            CalcStandReNew(true);
                            return;
                        }
                        // cale_date is read for each office. An empty value or "0000-00-00" skips
                        // the calculation for that office. Any other value goes to DateTime.Parse,
                        // which throws on text it cannot parse.
                        sCaleDate = dr["cale_date"].ToString();
                        if (sCaleDate != "" && sCaleDate != "0000-00-00")
                        {
                            // The office code and the row's key_code are passed on, not the row's
                            // code column, which is used only for SetRepairState.
                            ProdCalc_Each_Ver3((int.Parse(dt_offices.Rows[j]["code"].ToString())), dr["key_code"].ToString(), DateTime.Parse(sCaleDate));
                        }
                    }

                    // The row is marked end after all offices, even when every office was skipped
                    // because the date was empty or zero. The return value is not checked.
                    SetRepairState(int.Parse(dtobjs.Rows[i]["code"].ToString()), (int)RepairState.end);
                }
            }
            MsgRun(Convert.ToString(dtobjs.Rows.Count) + "건[상품]의 원가계산 완료...");
            GVar.logGlobal.WriteLineConsole("[원가계산 " + Convert.ToString(dtobjs.Rows.Count) + "건[상품]의 원가계산 완료]");
            dtobjs = null;
            dt_offices = null;
        }

        /// <summary>
        /// 상품별 원가계산
        /// </summary>
        private void ProdCalc_Each_Ver3(int _iOcode, string _sPcode, DateTime _dtDate)
        {
            // FIFO runs for the product itself before its set parents are recalculated, so the
            // parents are computed after the component's new figures exist.
            EachCalc_Ver3_General_FiFo(_iOcode, _sPcode, _dtDate);
            ProdCalc_Each_Ver3_Set(_iOcode, _sPcode, _dtDate, 0);
            if (Program.g_bNoMoveAvgYn)
            {
                // The moving-average pass, for the product and then its sets, runs only when
                // Program.g_bNoMoveAvgYn is true. Otherwise only FIFO is computed.
                EachCalc_Ver3_General_MoveAvg(_iOcode, _sPcode, _dtDate);
                ProdCalc_Each_Ver3_Set(_iOcode, _sPcode, _dtDate, 1);
            }
        }
        /// <summary>
        /// 상품별 원가계산(세트상품)
        /// </summary>
        private void ProdCalc_Each_Ver3_Set(int _iOcode, string _sPcode, DateTime _dtDate, int _iCalcType)
        {
            // _iCalcType 0 selects FIFO for each parent set, and any other value selects moving
            // average. ProdCalc_Each_Ver3 passes 0 and 1.
            string sSQL = string.Empty;
            DataTable dtSet = null;

            // The query finds set parents (product_m set_yn = 1) that list _sPcode as a child.
            // GROUP BY returns each parent once even if it lists the child several times.
            sSQL = " SELECT a.parent_pcode AS pcode ";
            sSQL += " FROM product_set AS a ";
            sSQL += " INNER JOIN product_m AS b on a.parent_pcode = b.code";
            sSQL += " WHERE ";
            // _sPcode is concatenated without quotes, so it must be numeric text. An empty code
            // leaves the condition incomplete.
            sSQL += " a.child_pcode = " + _sPcode;
            sSQL += " AND b.set_yn = 1";
            sSQL += " GROUP BY a.parent_pcode ORDER BY a.parent_pcode ";
            dtSet = GVar.Db.GetDataTable(sSQL, true, true);
            // A null result skips the set step. A table with no rows simply leaves the loop body
            // unexecuted.
            if (dtSet == null)
            {
                return;
            }
            if (dtSet.Rows.Count > 0)
            {
                for (int i = 0; i < dtSet.Rows.Count; i++)
                {
                    if (_iCalcType == 0)
                    {
                        // Each parent is recalculated for the same office and date as the child
                        // that triggered it. Parents of those parents are not looked up here.
                        EachCalc_Ver3_General_FiFo(_iOcode, dtSet.Rows[i]["pcode"].ToString(), _dtDate);
                    }
                    else
                    {
                        EachCalc_Ver3_General_MoveAvg(_iOcode, dtSet.Rows[i]["pcode"].ToString(), _dtDate);
                    }
                }
            }
            dtSet = null;
        }        
    }
}
