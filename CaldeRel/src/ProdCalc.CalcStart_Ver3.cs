/*
 * Recalculates product costs one product and office at a time, and builds the quantity query that
 * feeds those costs. CalcStart_Ver3 reads the office codes and the pending work rows from
 * GetCalcObject. It marks each row as begun, calls ProdCalc_Each_Ver3 for every begun row and
 * every office, and then marks the row ended. ProdCalc_Each_Ver3 runs the FIFO pass for the
 * product and then for every set product that contains it, and repeats both with the
 * moving-average pass when Program.g_bNoMoveAvgYn is true. GetOutBeforeDataTable_Ver3_Between
 * joins opening stock, sales, transfers, adjustments, production, work orders and purchase returns
 * into one UNION ALL query, written in two SQL dialects, and returns quantities per product and
 * scode tagged by source.
 */
using System;
using System.Data;
using System.Linq;

namespace CaldeRel
{
    partial class ProdCalc
    {
        /// <summary>
        /// Returns rows from a derived table whose part column tags the source: 0 opening stock of
        /// month _sLastMon, 1 sales, 2 transfers, 3 stock adjustments, 4 production, 5 purchase
        /// returns, 6 work-order lines. BETWEEN makes the date range inclusive at both ends.
        /// _sWHERE, _sWHERE_Prod and _sWHERE_Prod2 are pasted straight after other conditions, so
        /// each must be empty or begin with AND. They are written against the aliases s.ocode and
        /// d.pcode, which each branch rewrites to its own columns.
        /// </summary>
        private DataTable GetOutBeforeDataTable_Ver3_Between(string _sDataFrom, string _sDataTo, string _sLastMon, int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage, string _sWHERE_Prod2)
        {
            DataTable dt = null;
            string strWhere = string.Empty, sTemp = string.Empty;



            #region 이월 출고, 판매, 불량, 수정 쿼리 만들기

            strWhere = string.Empty;
            // The outer query reads the derived table a built from the branches below; setyn is
            // carried inside a for the final grouping but is not returned.
            strWhere = " SELECT a.part, a.pcode, a.scode, a.sumqnt ";
            strWhere += " FROM ";
            strWhere += " ( ";
            // Part 0 takes opening-stock rows with negative quantity, summed per pcode and scode
            // and then negated, so a row of qty -5 yields sumqnt 5.
            strWhere += " select 0 as part, 0 as setyn, pcode, scode, ";
            // Every aggregate is wrapped for the active dialect, IFNULL on MySQL and
            // IIF(ISNULL(...)) otherwise, so a NULL sum comes out as 0.
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " ifnull(sum(qty) ,0) * -1 as sumqnt ";

            }
            else
            {
                strWhere += " IIF(ISNULL(sum(qty)), 0, sum(qty))  * -1 as sumqnt";
            }
            strWhere += " from stock_begin ";
            strWhere += " where ";
            // _sLastMon is inserted without quotes, so it must be a bare numeric value comparable
            // with the yyyymm column.
            strWhere += " yyyymm = " + _sLastMon;
            strWhere += " and qty < 0 ";
            // stock_begin is queried without an alias, so the shared filter's s.ocode and d.pcode
            // are reduced to plain ocode and pcode.
            sTemp = _sWHERE.Replace("s.ocode", "ocode");
            sTemp = sTemp.Replace("d.pcode", "pcode");
            strWhere += sTemp;
            sTemp = _sWHERE_Prod.Replace("d.pcode", "pcode");
            strWhere += sTemp;
            strWhere += " group by pcode, scode ";


            strWhere += " UNION ALL";


            // Part 1 takes sale lines in the range with positive quantity, excluding slip_type 11,
            // for non-set products (set_yn 0) that have a product_d row for office _iOcode.
            strWhere += " select";
            strWhere += " 1 as part, 0 as setyn, d.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " ifnull(sum(d.qty) ,0) as sumqnt";

            }
            else
            {
                strWhere += " IIF(ISNULL(sum(d.qty)), 0, sum(d.qty)) as sumqnt";
            }
            strWhere += " from (((sale_m as s";
            strWhere += " inner join sale_d as d on s.midx = d.midx)";
            strWhere += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            // The office test sits in the join, so a sale of a product with no product_d row for
            // _iOcode drops out even when _sWHERE has no office condition.
            strWhere += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode.ToString() + "))";
            strWhere += " where";
            // MySQL takes quoted date strings while the other dialect needs them wrapped in #, so
            // _sDataFrom and _sDataTo must be in a format the active database parses.
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " s.dealdate between '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " s.dealdate between #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            // The filters already use this join's s and d aliases, so they are appended unchanged
            // here.
            strWhere += _sWHERE;
            strWhere += _sWHERE_Prod;
            strWhere += " and d.qty > 0";
            strWhere += " and d.slip_type <> 11";
            strWhere += " group by d.pcode, d.scode";
            

            strWhere += " UNION ALL ";

            // Part 2 takes stock transfers with nonzero quantity, keyed by the source side
            // scode_o; qty keeps its sign, so moves in both directions net out within a group.
            strWhere += " SELECT 2 AS part, 0 AS setyn, s.pcode, s.scode_o as scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " IFNULL(sum(s.qty),0) as sumqnt ";

            }
            else
            {
                strWhere += " IIF(ISNULL(sum(s.qty)), 0, sum(s.qty)) as sumqnt ";
            }

            strWhere += " from stock_move AS s ";
            strWhere += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            strWhere += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            strWhere += " AND s.qty <> 0 ";
            // The office filter is retargeted to the transfer's source office column ocode_o, and
            // the product filter to s.pcode.
            sTemp = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sTemp = sTemp.Replace("d.pcode", "s.pcode");
            strWhere += sTemp;
            sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            strWhere += sTemp;
            strWhere += " GROUP BY s.pcode, s.scode_o";


            strWhere += " UNION ALL ";
            // Part 3 takes negative stock adjustments and negates them, so a correction of -3
            // contributes +3.
            strWhere += " SELECT 3 AS part, 0 AS setyn, s.pcode, s.scode as scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " IFNULL(sum(s.qty * -1),0) as sumqnt";

            }
            else
            {
                strWhere += " IIF(ISNULL(sum(s.qty * -1)), 0, sum(s.qty * -1)) as sumqnt";
            }
            strWhere += " FROM stock_edit AS s";
            strWhere += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            strWhere += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            strWhere += " AND s.qty < 0 ";
            // Alias s is stock_edit here, so s.ocode in _sWHERE stays as it is and only d.pcode is
            // retargeted.
            sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
            strWhere += sTemp;
            sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            strWhere += sTemp;
            strWhere += " GROUP BY s.pcode, s.scode";

            // Production rows are added only when both Program.G_JEGO3YN and Program.G_bCalcMake
            // are true; otherwise no part 4 rows appear.
            if (Program.G_JEGO3YN == true && Program.G_bCalcMake == true)
            {
                strWhere += " UNION ALL";
                // The first part 4 branch takes makelist_m headers with makemode 1 and positive
                // good quantity, negated: a run of qty 10 with badqty 2 gives -8. The product join
                // in this branch has no set_yn condition.
                strWhere += " SELECT 4 AS part, 0 AS setyn, s.pcode as pcode, s.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " IFNULL(SUM(s.qty - s.badqty) * -1,0) AS sumqnt ";

                }
                else
                {
                    strWhere += " IIF(ISNULL(SUM(s.qty - s.badqty) * -1), 0, SUM(s.qty - s.badqty) * -1) AS sumqnt ";
                }
                strWhere += " FROM makelist_m AS s";
                strWhere += " INNER JOIN product_m AS p ON (s.pcode = p.code)";
                strWhere += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

                }
                else
                {
                    strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                strWhere += " AND s.qty - s.badqty > 0 ";
                strWhere += " AND s.makemode = 1";
                sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
                strWhere += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                strWhere += sTemp;
                strWhere += " GROUP BY s.pcode, s.scode";

                strWhere += " UNION ALL";
                // The second part 4 branch takes detail lines of makemode 0 headers with positive
                // quantity, kept positive and filtered by the detail line's own office d.ocode.
                strWhere += " SELECT 4 AS part, 0 AS setyn, d.pcode as pcode, d.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " IFNULL(SUM(d.qty),0) AS sumqnt ";
                }
                else
                {
                    strWhere += " IIF(ISNULL(SUM(d.qty)), 0, SUM(d.qty)) AS sumqnt ";
                }
                strWhere += " FROM makelist_m AS s";
                strWhere += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
                strWhere += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
                strWhere += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

                }
                else
                {
                    strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                strWhere += " AND d.qty > 0 ";
                strWhere += " AND s.makemode = 0";
                sTemp = _sWHERE.Replace("s.ocode", "d.ocode");
                sTemp = sTemp.Replace("d.pcode", "d.pcode");
                strWhere += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                strWhere += sTemp;
                strWhere += " GROUP BY d.pcode, d.scode";
            }

            // Part 6 is included only when Program.G_WORIYN is true. It sums positive
            // makeord_wori_w lines under sale_ord_m headers, filtered by the line's office
            // d.ocode.
            if (Program.G_WORIYN == true)
            {
                strWhere += " UNION ALL";
                strWhere += " SELECT 6 AS part, 0 AS setyn, d.pcode as pcode, d.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " IFNULL(SUM(d.qty),0) AS sumqnt ";
                }
                else
                {
                    strWhere += " IIF(ISNULL(SUM(d.qty)), 0, SUM(d.qty)) AS sumqnt ";
                }
                strWhere += " FROM sale_ord_m AS s";
                strWhere += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
                strWhere += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
                strWhere += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

                }
                else
                {
                    strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                strWhere += " AND d.qty > 0 ";
                sTemp = _sWHERE.Replace("s.ocode", "d.ocode");
                sTemp = sTemp.Replace("d.pcode", "d.pcode");
                strWhere += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                strWhere += sTemp;
                strWhere += " GROUP BY d.pcode, d.scode";

            }

            strWhere += " UNION ALL ";

            // Part 5 with setyn 0 takes purchase lines of non-set products with negative quantity,
            // negated, so a return line of -4 adds 4.
            strWhere += " SELECT 5 AS part, 0 AS setyn, d.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " IFNULL(SUM(d.qty) * -1,0) AS sumqnt ";
            }
            else
            {
                strWhere += " IIF(ISNULL(SUM(d.qty) * -1), 0, SUM(d.qty) * -1) AS sumqnt ";
            }

            strWhere += " FROM ((buy_m AS s";
            strWhere += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            strWhere += " INNER JOIN product_m AS p ON (d.pcode = p.code AND p.set_yn = 0)) ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            strWhere += " AND d.qty < 0 ";
            strWhere += _sWHERE;
            strWhere += _sWHERE_Prod;
            strWhere += " GROUP BY d.pcode, d.scode";

            strWhere += " UNION ALL ";

            // Part 5 with setyn 1 splits purchases of products flagged set_yn 2 into their
            // buy_d_set component rows, matched on midx and seq. Each negative component quantity
            // is negated and grouped under the component t.pcode.
            strWhere += " SELECT 5 AS part, 1 AS setyn, t.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " IFNULL(SUM(t.qty) * -1,0) AS sumqnt ";
            }
            else
            {
                strWhere += " IIF(ISNULL(SUM(t.qty) * -1), 0, SUM(t.qty) * -1) AS sumqnt ";
            }
            strWhere += " FROM (((buy_m AS s";
            strWhere += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            strWhere += " INNER JOIN buy_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            strWhere += " INNER JOIN product_m AS p ON (d.pcode = p.code AND p.set_yn = 2)) ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            strWhere += " AND t.qty < 0 ";
            strWhere += _sWHERE;
            // _iBmanage chooses the product filter for this branch: 1 uses _sWHERE_Prod and any
            // other value uses _sWHERE_Prod2. Both are appended without rewriting, so a d.pcode
            // condition tests the purchased set line, not its component.
            if (_iBmanage == 1)
            {
                strWhere += _sWHERE_Prod;
            }
            else
            {
                strWhere += _sWHERE_Prod2;
            }
            strWhere += " GROUP BY t.pcode, d.scode";

            strWhere += " UNION ALL";
            strWhere += " SELECT ";
            // Part 1 with setyn 1 takes the sale_d_set component rows of sale lines in the range
            // with positive component quantity, skipping lines whose d.pcode is 1 or whose
            // slip_type is 11.
            strWhere += " 1 as part, 1 as setyn, t.pcode as pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " ifnull(sum(t.qty),0) as sumqnt ";
            }
            else
            {
                strWhere += " IIF(ISNULL(sum(t.qty)), 0, sum(t.qty)) AS sumqnt ";
            }
            strWhere += " FROM ((sale_m AS s ";
            strWhere += " INNER JOIN sale_d AS d ON s.midx = d.midx) ";
            strWhere += " INNER JOIN sale_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            strWhere += " where";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " s.dealdate between '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " s.dealdate between #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            // This branch retargets d.pcode to t.pcode, unlike the purchase set branch, so product
            // conditions here test the component.
            sTemp = _sWHERE.Replace("d.pcode", "t.pcode");
            strWhere += sTemp;
            if (_iBmanage == 1)
            {
                sTemp = _sWHERE_Prod.Replace("d.pcode", "t.pcode");

            }
            else
            {
                sTemp = _sWHERE_Prod2.Replace("d.pcode", "t.pcode");
            }
            strWhere += sTemp;
            strWhere += " and d.pcode <> 1";
            strWhere += " and t.qty > 0";
            strWhere += " AND d.slip_type <> 11";
            strWhere += " group by t.pcode, d.scode";

            strWhere += " UNION ALL ";

            // From here parts 0, 1, 2, 3 and the setyn 0 part 5 repeat with _sWHERE_Prod2 in place
            // of _sWHERE_Prod, so a product selected by either filter is covered.
            strWhere += " select 0 as part, 0 as setyn, pcode, scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " ifnull(sum(qty) ,0) * -1 as sumqnt ";

            }
            else
            {
                strWhere += " IIF(ISNULL(sum(qty)), 0, sum(qty))  * -1 as sumqnt";
            }
            strWhere += " from stock_begin ";
            strWhere += " where ";
            strWhere += " yyyymm = " + _sLastMon;
            strWhere += " and qty < 0 ";
            sTemp = _sWHERE.Replace("s.ocode", "ocode");
            sTemp = sTemp.Replace("d.pcode", "pcode");
            strWhere += sTemp;
            sTemp = _sWHERE_Prod2.Replace("d.pcode", "pcode");
            strWhere += sTemp;
            strWhere += " group by pcode, scode ";

            strWhere += " UNION ALL";
            strWhere += " select";
            strWhere += " 1 as part, 0 as setyn, d.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " ifnull(sum(d.qty) ,0) as sumqnt";

            }
            else
            {
                strWhere += " IIF(ISNULL(sum(d.qty)), 0, sum(d.qty)) as sumqnt";
            }
            strWhere += " from (((sale_m as s";
            strWhere += " inner join sale_d as d on s.midx = d.midx)";
            strWhere += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            strWhere += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode.ToString() + "))";
            strWhere += " where";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " s.dealdate between '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " s.dealdate between #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            strWhere += _sWHERE;
            // _sWHERE_Prod2 is appended unchanged, so it must also be written against d.pcode.
            strWhere += _sWHERE_Prod2;
            strWhere += " and d.qty > 0";
            strWhere += " and d.slip_type <> 11";
            strWhere += " group by d.pcode, d.scode";
            strWhere += " UNION ALL ";

            strWhere += " SELECT 2 AS part, 0 AS setyn, s.pcode, s.scode_o as scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " IFNULL(sum(s.qty),0) as sumqnt ";

            }
            else
            {
                strWhere += " IIF(ISNULL(sum(s.qty)), 0, sum(s.qty)) as sumqnt ";
            }

            strWhere += " from stock_move AS s ";
            strWhere += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            strWhere += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            strWhere += " AND s.qty <> 0 ";
            sTemp = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sTemp = sTemp.Replace("d.pcode", "s.pcode");
            strWhere += sTemp;
            sTemp = _sWHERE_Prod2.Replace("d.pcode", "s.pcode");
            strWhere += sTemp;
            strWhere += " GROUP BY s.pcode, s.scode_o";
            

            strWhere += " UNION ALL ";
            strWhere += " SELECT 3 AS part, 0 AS setyn, s.pcode, s.scode as scode, ";

            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " IFNULL(sum(s.qty * -1),0) as sumqnt";

            }
            else
            {
                strWhere += " IIF(ISNULL(sum(s.qty * -1)), 0, sum(s.qty * -1)) as sumqnt";
            }
            strWhere += " FROM stock_edit AS s";
            strWhere += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            strWhere += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            strWhere += " AND s.qty < 0 ";
            sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
            strWhere += sTemp;
            sTemp = _sWHERE_Prod2.Replace("d.pcode", "s.pcode");
            strWhere += sTemp;
            strWhere += " GROUP BY s.pcode, s.scode";

            // In this repeated production block the product filter is still _sWHERE_Prod, and both
            // product joins now require set_yn 0.
            if (Program.G_JEGO3YN == true && Program.G_bCalcMake == true)
            {
                strWhere += " UNION ALL";

                strWhere += " SELECT 4 AS part, 0 AS setyn, s.pcode as pcode, s.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " IFNULL(SUM(s.qty - s.badqty) * -1,0) AS sumqnt ";

                }
                else
                {
                    strWhere += " IIF(ISNULL(SUM(s.qty - s.badqty) * -1), 0, SUM(s.qty - s.badqty) * -1) AS sumqnt ";
                }
                strWhere += " FROM makelist_m AS s";
                strWhere += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.set_yn = 0)";
                strWhere += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

                }
                else
                {
                    strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                strWhere += " AND s.qty - s.badqty > 0 ";
                strWhere += " AND s.makemode = 1";
                sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
                strWhere += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                strWhere += sTemp;
                strWhere += " GROUP BY s.pcode, s.scode";

                strWhere += " UNION ALL";
                strWhere += " SELECT 4 AS part, 0 AS setyn, d.pcode as pcode, d.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " IFNULL(SUM(d.qty),0) AS sumqnt ";
                }
                else
                {
                    strWhere += " IIF(ISNULL(SUM(d.qty)), 0, SUM(d.qty)) AS sumqnt ";
                }
                strWhere += " FROM makelist_m AS s";
                strWhere += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
                strWhere += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                strWhere += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

                }
                else
                {
                    strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                strWhere += " AND d.qty > 0 ";
                strWhere += " AND s.makemode = 0";
                sTemp = _sWHERE.Replace("s.ocode", "d.ocode");
                sTemp = sTemp.Replace("d.pcode", "d.pcode");
                strWhere += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                strWhere += sTemp;
                strWhere += " GROUP BY d.pcode, d.scode";
                

            }

            // The repeated work-order branch also keeps _sWHERE_Prod and adds set_yn 0 to its
            // product join.
            if (Program.G_WORIYN == true)
            {
                strWhere += " UNION ALL";
                strWhere += " SELECT 6 AS part, 0 AS setyn, d.pcode as pcode, d.scode as scode,";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " IFNULL(SUM(d.qty),0) AS sumqnt ";
                }
                else
                {
                    strWhere += " IIF(ISNULL(SUM(d.qty)), 0, SUM(d.qty)) AS sumqnt ";
                }
                strWhere += " FROM sale_ord_m AS s";
                strWhere += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
                strWhere += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                strWhere += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    strWhere += " s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

                }
                else
                {
                    strWhere += " s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                strWhere += " AND d.qty > 0 ";
                sTemp = _sWHERE.Replace("s.ocode", "d.ocode");
                sTemp = sTemp.Replace("d.pcode", "d.pcode");
                strWhere += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                strWhere += sTemp;
                strWhere += " GROUP BY d.pcode, d.scode";

            }

            // The repeated setyn 0 purchase-return branch closes the union; the set-purchase and
            // set-sale branches are not repeated.
            strWhere += " UNION ALL ";

            strWhere += " SELECT 5 AS part, 0 AS setyn, d.pcode, d.scode, ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " IFNULL(SUM(d.qty) * -1,0) AS sumqnt ";
            }
            else
            {
                strWhere += " IIF(ISNULL(SUM(d.qty) * -1), 0, SUM(d.qty) * -1) AS sumqnt ";
            }

            strWhere += " FROM ((buy_m AS s";
            strWhere += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            strWhere += " INNER JOIN product_m AS p ON (d.pcode = p.code AND p.set_yn = 0)) ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strWhere += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";

            }
            else
            {
                strWhere += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            strWhere += " AND d.qty < 0 ";
            strWhere += _sWHERE;
            strWhere += _sWHERE_Prod2;
            strWhere += " GROUP BY d.pcode, d.scode";

            // This closes the derived table a.
            strWhere += " ) AS a";

            // The grouping includes sumqnt and applies no aggregate, so it only merges exact
            // duplicates. For example, when both halves return part 1, pcode 10, scode 2 and
            // sumqnt 7, one row remains.
            strWhere += " GROUP BY a.part, a.setyn, a.pcode, a.scode, a.sumqnt ";
            // Ordinals refer to the outer select list, where 1 is part and 3 is scode, so rows
            // sort by pcode, then scode, then part.
            strWhere += " ORDER BY a.pcode, 3, 1";
            #endregion
            try
            {
                // A query failure is logged to logGlobal2 and becomes a null return instead of
                // being rethrown.
                dt = GVar.Db2.GetDataTable(strWhere, true, true);
            }
            catch (Exception _e)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 이월출고자료]", _e.ToString());
                return null;
            }

            if (dt == null)
            {
                return null;
            }

            // An empty result is also returned as null, so a null result may mean failure, no
            // table or no rows.
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            return dt;
        }

        /// <summary>
        /// Returns early, without writing any repair state, when the office query returns null or
        /// the work list is null or empty.
        /// </summary>
        private void CalcStart_Ver3()
        {
            MsgRun_Last("실시간 점검중");
            string sQuery = string.Empty;

            string sWHERE = string.Empty;
            DataTable dtR = null, dtPCalc = null, dtOffice = null;
            int i = 0, j = 0;

            // Office codes are read once; each begun work row is recalculated once for every
            // office in this list.
            sQuery = "SELECT code FROM offices";
            dtOffice = GVar.Db2.GetDataTable(sQuery, true, true);
            if (dtOffice == null)
                return;

            m_isFirstCollect = false;
            if (m_isFirstCollect)
            {
                m_isFirstCollect = false;

                try
                {
                    m_dtFirstSale = GetMissingData(dtOffice.Rows[j]["code"].ToString());
                    if (m_dtFirstSale != null)
                    {
                        string strQueryContent = "";
                        string sFirstInsertQuery = "";
                        sFirstInsertQuery = "INSERT INTO repairlist (key_code, repair_type, repair_state, cale_date, data_created) VALUES ";

                        for (int index = 0; index < m_dtFirstSale.Rows.Count; index++)
                        {
                            strQueryContent = "";
                               
                            DateTime dtCreate = DateTime.Parse(m_dtFirstSale.Rows[index]["data_created"].ToString());
                            DateTime dtSale = DateTime.Parse(m_dtFirstSale.Rows[index]["dealdate"].ToString());
                            
                            if (index != 0)
                                strQueryContent += ",";

                            strQueryContent += string.Format("({0}, {1}, {2}, {3}, '{4}')", new object[] {
                                m_dtFirstSale.Rows[index]["pcode"].ToString(),
                                1,
                                0,
                                "NULL",
                                dtCreate.ToString("yyyy-MM-dd HH:mm:ss")
                            });

                            strQueryContent += string.Format(", ({0}, {1}, {2}, '{3}', '{4}')", new object[] {
                                m_dtFirstSale.Rows[index]["pcode"].ToString(),
                                (int)RepairType.ProdCalc,
                                0,
                                dtSale.ToString("yyyy-MM-dd"),
                                dtCreate.ToString("yyyy-MM-dd HH:mm:ss")
                            });

                            sFirstInsertQuery += strQueryContent;

                        }

                        if (!string.IsNullOrEmpty(strQueryContent))
                            GVar.Db2.ExecuteNonQuery(sFirstInsertQuery);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }


            // The table from GetCalcObject is copied, so repair_state can be edited on the copy
            // without touching dtR.
            dtR = GetCalcObject();
            if (dtR == null)
                dtPCalc = null;
            else
                dtPCalc = dtR.Copy();

            if (dtPCalc == null)
            {
                return;
            }

            if (dtPCalc.Rows.Count == 0)
            {
                return;
            }

            GVar.logGlobal.WriteLineConsole("[원가계산 " + dtPCalc.Rows.Count.ToString() + "건[상품]의 대상 진행]");
            #region 전체 건수중 1로 변환하기
            MsgRun(dtPCalc.Rows.Count.ToString() + "건[상품]의 원가계산 진행중...");
            // In the first pass each row whose SetRepairState call to begin returns true gets
            // begin in the copy. Rows where the call returns false keep the state they were read
            // with.
            for (i = 0; i < dtPCalc.Rows.Count; i++)
            {
                if (SetRepairState(int.Parse(dtPCalc.Rows[i]["code"].ToString()), (int)RepairState.begin))
                {
                    dtPCalc.Rows[i]["repair_state"] = (int)RepairState.begin;
                    // AcceptChanges commits the edit on the copy, so the row does not carry a
                    // pending change.
                    dtPCalc.Rows[i].AcceptChanges();
                }
            }
            #endregion
            #region 각 원가 시작, 써브쿼리 이용
            for (i = 0; i < dtPCalc.Rows.Count; i++)
            {
                DataRow dr_Ori = dtPCalc.Rows[i];

                // In the second pass only rows whose state reads begin are processed; the cell is
                // parsed from text before it is compared.
                if (int.Parse(dr_Ori["repair_state"].ToString()) == (int)RepairState.begin)
                {
                    for (j = 0; j < dtOffice.Rows.Count; j++)
                    {
                        // ReStartYn is checked before each office. When it is true,
                        // CalcStandReNew(true) starts the calculation over and this pass returns
                        // at once, so unfinished rows keep the begin state written in the first
                        // pass.
                        if (ReStartYn())
                        {
                            GVar.logGlobal2.WriteLineConsole("사용자 요청으로 원가계산을 다시 시작");
                            MsgRun("원가 다시 계산(사용자요청)");
                            CalcStandReNew(true);
                            return;
                        }
                        string cale_date = dr_Ori["cale_date"].ToString();

                        // An empty cale_date or the text 0000-00-00 skips the office call, since
                        // DateTime.Parse cannot read either; the row is still marked ended below.
                        if (cale_date != "" && cale_date != "0000-00-00")
                        {
                            ProdCalc_Each_Ver3(int.Parse(dtOffice.Rows[j]["code"].ToString()), dr_Ori["key_code"].ToString(), DateTime.Parse(cale_date));
                        }
                    }
                    // The end state is written after the office loop, whether or not any office
                    // call ran.
                    SetRepairState(int.Parse(dtPCalc.Rows[i]["code"].ToString()), (int)RepairState.end);
                }
            }
            #endregion
            MsgRun(dtPCalc.Rows.Count.ToString() + "건[상품]의 원가계산 완료...");
            GVar.logGlobal.WriteLineConsole("[원가계산 " + dtPCalc.Rows.Count.ToString() + "건[상품]의 원가계산 완료]");
            dtPCalc = null;
            dtOffice = null;
        }
        /// <summary>
        /// For one office, product and start date, this runs FIFO for the product first and then
        /// for the set products containing it, so the sets are recomputed after their component.
        /// </summary>
        private void ProdCalc_Each_Ver3(int _iOcode, string _sPcode, DateTime _dtDate)
        {
            EachCalc_Ver3_General_FiFo(_iOcode, _sPcode, _dtDate);
            ProdCalc_Each_Ver3_Set(_iOcode, _sPcode, _dtDate, 0);

            // The moving-average pass and its set pass run only when Program.g_bNoMoveAvgYn is
            // true, and always after both FIFO calls.
            if (Program.g_bNoMoveAvgYn == true)
            {
                EachCalc_Ver3_General_MoveAvg(_iOcode, _sPcode, _dtDate);
                ProdCalc_Each_Ver3_Set(_iOcode, _sPcode, _dtDate, 1);
            }
        }

        /// <summary>
        /// Finds the set products (set_yn 1) that list _sPcode as a child in product_set and
        /// recalculates each one for the same office and date: FIFO when _iCalcType is 0, moving
        /// average for any other value.
        /// </summary>
        private void ProdCalc_Each_Ver3_Set(int _iOcode, string _sPcode, DateTime _dtDate, int _iCalcType)
        {
            string sQuery = string.Empty;
            DataTable dt = null;

            sQuery = " SELECT a.parent_pcode AS pcode ";
            sQuery += " FROM product_set AS a ";
            sQuery += " INNER JOIN product_m AS b on a.parent_pcode = b.code";
            sQuery += " WHERE ";
            // _sPcode is inserted without quotes, so it must be a numeric product code.
            sQuery += " a.child_pcode = " + _sPcode;
            sQuery += " AND b.set_yn = 1";
            // Grouping by parent_pcode returns each parent once, even when it lists the child on
            // several rows, so no set is recalculated twice in one call.
            sQuery += " GROUP BY a.parent_pcode ORDER BY a.parent_pcode ";

            // A null lookup returns at once, and an empty one leaves the loop below with nothing
            // to do.
            dt = GVar.Db2.GetDataTable(sQuery, true, true);
            if (dt == null)
            {
                return;
            }

            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (_iCalcType == 0)
                    {
                        EachCalc_Ver3_General_FiFo(_iOcode, dt.Rows[i]["pcode"].ToString(), _dtDate);
                    }
                    else
                    {
                        EachCalc_Ver3_General_MoveAvg(_iOcode, dt.Rows[i]["pcode"].ToString(), _dtDate);
                    }
                }
            }

            dt = null;
        }

    }
}
