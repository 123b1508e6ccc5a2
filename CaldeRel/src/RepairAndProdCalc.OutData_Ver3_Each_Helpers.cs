/*
 * Builds and runs SQL over the sales, stock movement, stock adjustment, production, order and
 * purchase tables to list outgoing stock rows from a start date, finds the original sale behind a
 * returned line, and selects and prunes pending repair-list entries of type 4 whose state can then
 * be changed. It also reads and writes the options table, computes a cost by walking bomlist
 * recursively down to per-site base prices, and spreads the summed extra costs of production lines
 * over good units in makelist_m. Every query goes through GVar.Db, and Program.G_DBKIND chooses
 * between MySQL quoted date strings and #-delimited date literals with DATEADD for the other
 * engine. GetCalcObject runs DelCalcNoProd first, and GetCost falls back to GetBasePrice whenever
 * a product has no bill-of-materials rows.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Odbc;
using System.Windows.Forms;
using MjLib;

namespace CaldeRel
{
    partial class RepairAndProdCalc
    {
        /// <summary>
        ///  만입출고 DataTable을 구한다.
        /// </summary>
        /// <param name="_iOcode_Sub">사업장ocode.</param>
        /// <param name="_sDate">신고기준일시작.</param>
        /// <param name="_sWHERE">조회조건(DB 테이블 별칭 : s, d).</param>
        /// <returns>만입출고 DataTable.</returns>
        private DataTable GetOutDataTable_Ver3_Each(int _iOcode_Sub, string _sDate, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage, string _sWHERE_Prod2)
        {
            // Stays null unless the query succeeds; a failed query, a null result and an empty
            // result all come back as null, so a caller cannot tell an error from a period with no
            // outgoing rows.
            DataTable dtOut = null;
            string hStr = string.Empty;
            string shStr = string.Empty;

            hStr = string.Empty;

            // 출고
            hStr = " SELECT a.maintype, a.pcode, a.scode, a.qty, a.midx, a.dealdate, a.bprice, a.seq, a.ccode, a.setcode, a.ocode, a.wseq";
            // The branches below are joined with UNION ALL inside the derived table a, so each
            // must yield the same twelve columns in the same order. maintype marks the source: 1
            // sale lines, 2 stock_move, 3 negative stock_edit, 4 makelist rows, 5 negative
            // purchase lines, 6 makeord_wori_w rows. setcode is the product's own code except in
            // the set branches, where it holds the set's code while pcode holds the component.
            hStr += " FROM ";
            hStr += " (";
            // 출고-통상출고
            hStr += " SELECT";
            // Only non-set products (set_yn = 0) are taken here; bprice is the buyprice of the
            // product_d row for _iOcode_Sub, and the inner join drops any sale line whose product
            // has no row for that site.
            hStr += " 1 as maintype, d.pcode, d.scode, d.qty, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            hStr += " FROM (((sale_m as s ";
            hStr += " INNER JOIN sale_d as d on s.midx = d.midx) ";
            hStr += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            hStr += " INNER JOIN product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode_Sub.ToString() + "))";
            hStr += " WHERE ";
            // _sDate is pasted into the literal unchanged, so it has to be in a form the database
            // reads as a date: quoted for MySQL, wrapped in # for the other engine. Every branch
            // repeats this same switch.
            if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
            else hStr += " s.dealdate >= #" + _sDate + "#";
            hStr += " AND d.qty <> 0 ";
            // Sale lines with slip_type 11 are not counted as outgoing here, in the set-sale
            // branch or in the repeated sale branch.
            hStr += " AND d.slip_type <> 11";
            // _sWHERE and _sWHERE_Prod are appended straight after the fixed conditions, so each
            // must be empty or begin with its own AND, and must name columns through the aliases s
            // and d.
            hStr += _sWHERE;
            hStr += _sWHERE_Prod;

            hStr += " UNION ALL ";
            // 출고-이고(수정중)
            hStr += " SELECT 2 AS maintype, s.pcode, s.scode_o as scode, s.qty as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode_o AS ocode, 0 as wseq";
            hStr += " FROM stock_move AS s";
            hStr += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            hStr += " WHERE";
            if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
            else hStr += " s.dealdate >= #" + _sDate + "#";
            hStr += " AND s.qty <> 0 ";
            // The filter is rewritten by plain text replacement because this branch has no d alias
            // and its site column is ocode_o. For example " AND s.ocode = 3 AND d.pcode = 7"
            // becomes " AND s.ocode_o = 3 AND s.pcode = 7".
            shStr = _sWHERE.Replace("s.ocode", "s.ocode_o"); shStr = shStr.Replace("d.pcode", "s.pcode"); hStr += shStr;
            shStr = "";
            shStr = _sWHERE_Prod.Replace("d.pcode", "s.pcode"); hStr += shStr;
                        
            hStr += " UNION ALL ";
            // 출고-재고조정(-)
            hStr += " SELECT 3 AS maintype, s.pcode, s.scode as scode, s.qty * -1  as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
            hStr += " FROM stock_edit AS s ";
            hStr += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            hStr += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
            else hStr += " s.dealdate >= #" + _sDate + "#";
            hStr += " AND s.qty < 0 ";
            // Only d.pcode is renamed here, since stock_edit has an ocode column of its own and
            // s.ocode in the filter works unchanged.
            shStr = _sWHERE.Replace("d.pcode", "s.pcode"); hStr += shStr;
            shStr = "";
            shStr = _sWHERE_Prod.Replace("d.pcode", "s.pcode"); hStr += shStr;

            if (Program.G_JEGO3YN && Program.G_bCalcMake) //가공입고처리를 원하지 않아 재고가 변하는 부분 가공입고 처리 전체로 1에서 4로 변경
            {
                hStr += " UNION ALL";
                // 출고-생산 -- 폐과도 출고 처리
                hStr += " SELECT 4 AS maintype, s.pcode as pcode, s.scode as scode, (s.qty - s.badqty) * -1 as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, 0 as seq, IFNULL(s.ccode,0) as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
                hStr += " FROM makelist_m AS s";
                hStr += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
                hStr += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";

                hStr += " WHERE";
                if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
                else hStr += " s.dealdate >= #" + _sDate + "#";
                // As with stock_edit, makelist_m carries its own ocode, so only the product column
                // needs renaming.
                shStr = _sWHERE.Replace("d.pcode", "s.pcode"); hStr += shStr;
                shStr = "";
                shStr = _sWHERE_Prod.Replace("d.pcode", "s.pcode"); hStr += shStr;
                hStr += " AND s.qty <> 0 ";
                hStr += " AND s.pcode <> 1";
                hStr += " AND s.makemode = 1"; //제품생산

                hStr += " UNION ALL";
                // 출고-생산 -- 폐과도 출고 처리
                hStr += " SELECT 4 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, 0 as wseq";
                hStr += " FROM makelist_m AS s";
                hStr += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
                hStr += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                hStr += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                hStr += " WHERE";
                if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
                else hStr += " s.dealdate >= #" + _sDate + "#";
                shStr = _sWHERE.Replace("s.ocode", "d.ocode"); shStr = shStr.Replace("d.pcode", "d.pcode"); hStr += shStr;
                shStr = "";
                shStr = _sWHERE_Prod.Replace("d.pcode", "d.pcode"); hStr += shStr;
                hStr += " AND d.qty <> 0 ";
                hStr += " AND d.pcode <> 1";
                hStr += " AND s.makemode = 0"; //자재사용
            }

            if (Program.G_WORIYN)
            {
                hStr += " UNION ALL";
                // 출고-생산 -- 폐과도 출고 처리
                hStr += " SELECT 6 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, d.wseq as wseq";
                hStr += " FROM sale_ord_m AS s";
                hStr += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
                hStr += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                hStr += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                hStr += " WHERE";
                if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
                else hStr += " s.dealdate >= #" + _sDate + "#";
                shStr = _sWHERE.Replace("s.ocode", "d.ocode"); shStr = shStr.Replace("d.pcode", "d.pcode"); hStr += shStr;
                shStr = "";
                shStr = _sWHERE_Prod.Replace("d.pcode", "d.pcode"); hStr += shStr;
                hStr += " AND d.qty <> 0 ";
                hStr += " AND d.pcode <> 1";
            }

            hStr += " UNION ALL ";
            // 출고-구입반품
            hStr += " SELECT 5 AS maintype, d.pcode, d.scode, d.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            hStr += " FROM (((buy_m AS s";
            hStr += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            hStr += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            hStr += " INNER JOIN product_d AS p ON (m.code = p.pcode AND p.ocode = " + _iOcode_Sub.ToString() + "))";

            if (Program.G_DBKIND == "MYSQL") hStr += " WHERE s.dealdate >= '" + _sDate + "'";
            else hStr += " WHERE s.dealdate >= #" + _sDate + "#";

            hStr += " AND d.qty < 0 ";
            hStr += _sWHERE;
            hStr += _sWHERE_Prod;
            hStr += " UNION ALL ";
            // 출고-구입반품(세트)
            hStr += " SELECT 5 AS maintype, t.pcode, d.scode, t.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, t.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            hStr += " FROM ((((buy_m AS s";
            hStr += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            hStr += " INNER JOIN buy_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            hStr += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 2)) ";
            hStr += " INNER JOIN product_d AS p ON (t.pcode = p.pcode AND p.ocode = " + _iOcode_Sub.ToString() + "))";
            if (Program.G_DBKIND == "MYSQL") hStr += " WHERE s.dealdate >= '" + _sDate + "'";
            else hStr += " WHERE s.dealdate >= #" + _sDate + "#";
            // The negative test is on the component quantity t.qty, not on the quantity of the set
            // line.
            hStr += " AND t.qty < 0 ";
            hStr += _sWHERE;
            hStr += _sWHERE_Prod;
            hStr += " UNION ALL";
            // 출고-통상출고-"세트-자작인경우" -- 품목
            hStr += " SELECT ";
            // Components of sets sold through sale_d_set are listed with the component as pcode
            // and the set as setcode; unlike the plain sale branch, product_m is joined without a
            // set_yn test, and seq is the set line's seq rather than the component's.
            hStr += " 1 as maintype,  t.pcode as pcode, d.scode, t.qty as qnt, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode , s.ocode, 0 as wseq";
            hStr += " FROM ((((sale_m AS s ";
            hStr += " INNER JOIN sale_d AS d ON s.midx = d.midx) ";
            hStr += " INNER JOIN sale_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            hStr += " INNER JOIN product_m as m on m.code = t.pcode) ";
            hStr += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode_Sub.ToString() + "))";
            hStr += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
            else hStr += " s.dealdate >= #" + _sDate + "#";
            // Component rows with zero quantity are skipped, while the slip_type test still
            // applies to the set line in d.
            hStr += " and t.qty <> 0  ";
            hStr += " and d.slip_type <> 11";
            hStr += _sWHERE;
            hStr += _sWHERE_Prod;

            hStr += " UNION ALL ";
            // 출고-통상출고
            hStr += " SELECT";
            // From here the sale, move, adjustment, production, order and purchase-return branches
            // repeat with _sWHERE_Prod2 in place of _sWHERE_Prod; the two set branches are not
            // repeated.
            hStr += " 1 as maintype, d.pcode, d.scode, d.qty, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            hStr += " FROM (((sale_m as s ";
            hStr += " INNER JOIN sale_d as d on s.midx = d.midx) ";
            hStr += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            hStr += " INNER JOIN product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode_Sub.ToString() + "))";
            hStr += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
            else hStr += " s.dealdate >= #" + _sDate + "#";
            hStr += " AND d.qty <> 0 ";
            hStr += " AND d.slip_type <> 11";
            // 수리테이블의 코드 제품의 차감 법이며 수리코드가 제품을 가진 코드리스트를 조건에 추가한다.
            hStr += _sWHERE;
            hStr += _sWHERE_Prod2;

            hStr += " UNION ALL ";
            // 출고-이고(수정중)
            hStr += " SELECT 2 AS maintype, s.pcode, s.scode_o as scode, s.qty as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode_o AS ocode, 0 as wseq";
            hStr += " FROM stock_move AS s";
            hStr += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            hStr += " WHERE";
            if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
            else hStr += " s.dealdate >= #" + _sDate + "#";

            hStr += " AND s.qty <> 0 ";
            // Same renaming as in the first move branch, applied to _sWHERE and here to
            // _sWHERE_Prod2.
            shStr = _sWHERE.Replace("s.ocode", "s.ocode_o"); shStr = shStr.Replace("d.pcode", "s.pcode"); hStr += shStr;
            shStr = "";
            shStr = _sWHERE_Prod2.Replace("d.pcode", "s.pcode"); hStr += shStr;

            hStr += " UNION ALL ";
            // 출고-재고조정(-)
            hStr += " SELECT 3 AS maintype, s.pcode, s.scode as scode, s.qty * -1  as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
            hStr += " FROM stock_edit AS s ";
            hStr += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            hStr += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
            else hStr += " s.dealdate >= #" + _sDate + "#";

            hStr += " AND s.qty < 0 ";
            shStr = _sWHERE.Replace("d.pcode", "s.pcode"); hStr += shStr;
            shStr = "";
            shStr = _sWHERE_Prod2.Replace("d.pcode", "s.pcode"); hStr += shStr;

            if (Program.G_JEGO3YN && Program.G_bCalcMake) //가공입고처리를 원하지 않아 재고가 변하는 부분 가공입고 처리 전체로 1에서 4로 변경
            {
                hStr += " UNION ALL";
                // 출고-생산 -- 폐과도 출고 처리
                hStr += " SELECT 4 AS maintype, s.pcode as pcode, s.scode as scode, (s.qty - s.badqty) * -1 as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, 0 as seq, IFNULL(s.ccode,0) as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
                hStr += " FROM makelist_m AS s";
                hStr += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
                hStr += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                hStr += " WHERE";
                if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
                else hStr += " s.dealdate >= #" + _sDate + "#";

                shStr = _sWHERE.Replace("d.pcode", "s.pcode"); hStr += shStr;
                shStr = "";
                shStr = _sWHERE_Prod2.Replace("d.pcode", "s.pcode"); hStr += shStr;
                hStr += " AND s.qty <> 0 ";
                hStr += " AND s.pcode <> 1";
                hStr += " AND s.makemode = 1"; //제품생산

                hStr += " UNION ALL";
                // 출고-생산 -- 폐과도 출고 처리
                hStr += " SELECT 4 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, 0 as wseq";
                hStr += " FROM makelist_m AS s";
                hStr += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
                hStr += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                hStr += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";

                hStr += " WHERE";
                if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
                else hStr += " s.dealdate >= #" + _sDate + "#";
                shStr = _sWHERE.Replace("s.ocode", "d.ocode"); shStr = shStr.Replace("d.pcode", "d.pcode"); hStr += shStr;
                shStr = "";
                shStr = _sWHERE_Prod2.Replace("d.pcode", "d.pcode"); hStr += shStr;
                hStr += " AND d.qty <> 0 ";
                hStr += " AND d.pcode <> 1";
                hStr += " AND s.makemode = 0"; //자재사용
            }

            if (Program.G_WORIYN)
            {
                hStr += " UNION ALL";
                // 출고-생산 -- 폐과도 출고 처리
                hStr += " SELECT 6 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, d.wseq as wseq";
                hStr += " FROM sale_ord_m AS s";
                hStr += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
                hStr += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                hStr += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";

                hStr += " WHERE";
                if (Program.G_DBKIND == "MYSQL") hStr += " s.dealdate >= '" + _sDate + "'";
                else hStr += " s.dealdate >= #" + _sDate + "#";

                shStr = _sWHERE.Replace("s.ocode", "d.ocode"); shStr = shStr.Replace("d.pcode", "d.pcode"); hStr += shStr;
                shStr = "";
                shStr = _sWHERE_Prod2.Replace("d.pcode", "d.pcode"); hStr += shStr;
                hStr += " AND d.qty <> 0 ";

                // 제품만 
                hStr += " AND d.pcode <> 1";
            }

            hStr += " UNION ALL ";
            // 출고-구입반품
            hStr += " SELECT 5 AS maintype, d.pcode, d.scode, d.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            hStr += " FROM (((buy_m AS s";
            hStr += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            hStr += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            hStr += " INNER JOIN product_d AS p ON (m.code = p.pcode AND p.ocode = " + _iOcode_Sub.ToString() + "))";
            if (Program.G_DBKIND == "MYSQL") hStr += " WHERE s.dealdate >= '" + _sDate + "'";
            else hStr += " WHERE s.dealdate >= #" + _sDate + "#";

            hStr += " AND d.qty < 0 ";
            hStr += _sWHERE;
            hStr += _sWHERE_Prod2;
            // Closes the derived table that the grouping and ordering below work on.
            hStr += " ) AS a";
            // Grouping on all twelve columns merges rows that are equal in every column, so a
            // movement picked up by both the _sWHERE_Prod and the _sWHERE_Prod2 halves appears
            // once; two separate movements that agree in all twelve values are merged as well.
            hStr += " GROUP BY a.maintype, a.pcode, a.scode, a.qty, a.midx, a.dealdate, a.bprice, a.seq, a.ccode, a.setcode, a.ocode, a.wseq";
            // The bare 1 is the first select-list column, maintype, so rows for the same product,
            // item and date sort by source type before slip number, line and wseq.
            hStr += " ORDER BY a.pcode, a.scode, a.dealdate, 1, a.midx, a.seq, a.wseq";

            try
            {
                dtOut = GVar.Db.GetDataTable(hStr, true, true);
            }
            catch (Exception ex)
            {
                // Any query error is logged and turned into null, the same result as a period with
                // no rows.
                GVar.logGlobal.WriteLineExceptionError("[선입선출 기간내 매출자료]", ex.ToString());
                return null;
            }

            if (dtOut == null) return null;
            if (dtOut.Rows.Count == 0) return null;

            return dtOut;
        }

        /// <summary>
        /// 반품 DataTable을 구한다.(ver3신버젼)
        /// </summary>
        /// <param name="_scode">품목코드.</param>
        /// <param name="_pcode">제품코드.</param>
        /// <param name="_ccode">거래처코드.</param>
        /// <param name="_dealdate">출고일자.</param>
        /// <returns>반품 DataTable.</returns>
        private DataTable GetReturnDataTable_Ver3(int _scode, int _pcode, int _ccode, string _dealdate, int _midx, int _seq, int _ocode)
        {
            DataTable oldDt = null;
            DataTable dt = null;
            string hStr = string.Empty;

            bool newBlock = false;

            hStr = string.Empty;
            hStr = "";
            // The returned line itself may record its original sale in origin_midx and origin_seq;
            // the row is read only when both are nonzero.
            hStr = " select a.origin_midx, a.origin_seq from sale_d as a ";
            hStr += " where  ";
            hStr += " a.midx = " + _midx.ToString();
            hStr += " and a.seq = " + _seq.ToString();
            hStr += " and a.origin_midx <> 0 ";
            hStr += " and a.origin_seq <> 0 ";
            oldDt = GVar.Db.GetDataTable(hStr, true, true);

            // The loop makes at most two passes: the first uses the recorded origin when exactly
            // one row was found, and if that finds nothing, oldDt is cleared so the second pass
            // falls back to the search by site, item, product and customer. A pass that already
            // used the fallback ends the loop.
            while (true)
            {
                // 출고중 반품자료
                if ((oldDt != null) && (oldDt.Rows.Count == 1))
                {
                    // newBlock marks that this pass used the recorded origin, which is what allows
                    // one retry. The origin line must still carry the same scode, otherwise no row
                    // comes back.
                    newBlock = true;
                    hStr = "";
                    hStr = " select s.midx, d.seq as seq from sale_m as s";
                    hStr += " inner join sale_d as d on s.midx = d.midx";
                    hStr += " where";
                    hStr += " s.midx = " + oldDt.Rows[0]["origin_midx"].ToString();
                    hStr += " and d.seq = " + oldDt.Rows[0]["origin_seq"].ToString();
                    hStr += " and d.scode = " + _scode.ToString();
                    hStr += " order by s.midx desc";
                }
                else
                {
                    hStr = "";
                    // The fallback takes earlier positive sales of the same site, item, product
                    // and customer dated strictly before _dealdate, one row per slip with its
                    // highest matching seq, newest midx first. For example slips 120 (seq 1 and 3)
                    // and 95 (seq 2) give (120, 3) then (95, 2), so row 0 is the latest candidate.
                    hStr = " select s.midx, max(d.seq) as seq from sale_m as s";
                    hStr += " inner join sale_d as d on s.midx = d.midx";
                    hStr += " where";
                    hStr += " s.ocode = " + _ocode.ToString();
                    hStr += " and d.scode = " + _scode.ToString();
                    hStr += " and d.pcode = " + _pcode.ToString();
                    hStr += " and s.ccode = " + _ccode.ToString();
                    if (Program.G_DBKIND == "MYSQL") hStr += " and s.dealdate < '" + _dealdate + "'";
                    else hStr += " and s.dealdate < #" + _dealdate + "#";

                    hStr += " and d.qty > 0";
                    hStr += " group by s.midx";
                    hStr += " order by s.midx desc";
                }

                try
                {
                    dt = GVar.Db.GetDataTable(hStr, true, true);
                }
                catch (Exception ex)
                {
                    GVar.logGlobal.WriteLineExceptionError("[반품 원출고 조회]", ex.ToString());
                    return null;
                }

                // A null table ends the search at once without a retry; any rows are handed to the
                // caller as they are.
                if (dt == null) return null;
                if (dt.Rows.Count > 0) return dt;
                // An empty first pass with a recorded origin clears its state and loops into the
                // fallback; an empty fallback pass gives null.
                if (!newBlock) return null;

                newBlock = false;
                oldDt = null;
                dt = null;
            }
        }

        /// <summary>
        /// 재계산 대상 수리항목을 구한다.
        /// </summary>
        /// <returns>재계산 대상 수리항목.</returns>
        protected DataTable GetCalcObject()
        {

            // Pending entries whose key_code matches no product are deleted before the select, so
            // they are not handed back.
            DelCalcNoProd();
            string hStr = string.Empty;
            DataTable dt = null;

            hStr = "";
            hStr += " SELECT a.* FROM repairlist AS a";
            // For app code 52 the join is skipped, so rows are kept even when key_code matches no
            // product_m code; for every other app code the inner join drops them.
            if (Program.G_APP_CODE != 52) hStr += " INNER JOIN product_m AS b on a.key_code = b.code";
            hStr += " WHERE";
            hStr += " a.repair_state = 0"; // 수리안됨
            // Only entries of repair_type 4 still in state 0 are selected; SetRepairState is the
            // method here that writes repair_state.
            hStr += " AND a.repair_type = 4";
            // An entry becomes eligible ten minutes after data_created: MySQL adds the interval
            // with ADDTIME, the other engine with DATEADD in minutes ('N'). An entry created at
            // 09:55 is first picked up by a call after 10:05.
            if (Program.G_DBKIND == "MYSQL") hStr += " AND ADDTIME(a.data_created, '00:10:00') < NOW()";
            else hStr += " AND DATEADD('N', 10, a.data_created) < NOW()";

            dt = GVar.Db.GetDataTable(hStr, true, true);
            // Unlike GetOutDataTable, an empty table is returned as it is; only a null result
            // gives null.
            if (dt == null) return null;

            return dt;
        }

        /// <summary>
        /// 계산 대상에 제품이 없는 계산 항목 삭제
        /// </summary>
        private void DelCalcNoProd()
        {
            string hStr = string.Empty;
            DataTable dt = null;

            try
            { 
                hStr = "";
                // Uses the same state, type and ten-minute filter as GetCalcObject, so it checks
                // the entries that method then selects.
                hStr += " SELECT a.code, a.key_code FROM repairlist AS a";
                hStr += " WHERE";
                hStr += " a.repair_state = 0"; // 수리안됨
                hStr += " AND a.repair_type = 4";
                if (Program.G_DBKIND == "MYSQL") hStr += " AND ADDTIME(a.data_created, '00:10:00') < NOW()";
                else hStr += " AND DATEADD('N', 10, a.data_created) < NOW()";

                dt = GVar.Db.GetDataTable(hStr, true, true);
                if (dt == null) return;
                if (dt.Rows.Count == 0) return;

                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {

                        hStr = "SELECT COUNT(*) AS cnt FROM product_m AS a WHERE";
                        // For app codes 52 and 53 key_code is numeric and parsed as long; a value
                        // that does not parse throws and ends the whole cleanup, logged below.
                        if (Program.G_APP_CODE == 52 || Program.G_APP_CODE == 53) hStr += " code = " + long.Parse(dr["key_code"].ToString()).ToString();
                        else hStr += " code = '" + dr["key_code"].ToString().Replace("'", "''") + "'";


                        // The count comes back as text and only the string "0" triggers the
                        // delete; any other text, including an empty string, leaves the entry in
                        // place.
                        if (GVar.Db.ExecuteScalar(hStr, true) == "0")
                        {
                            // code is parsed as long before it is written into the statement; a
                            // value that does not parse throws, which ends the loop and is logged
                            // by the catch below, while deletes already done stay in place.
                            hStr = "DELETE FROM repairlist WHERE repair_type = 4 AND code = " + long.Parse(dr["code"].ToString()).ToString();
                            GVar.Db.ExecuteNonQuerySilent(hStr);
                        }

                    }
                }
            }
            catch (Exception ex) { GVar.logGlobal.WriteLineExceptionError("[제품없는 원가계산 항목 삭제]", ex.ToString()); }
        }

        /// <summary>
        /// 대상 수리항목의 수리상태값을 변경한다.
        /// </summary>
        private bool SetRepairState(int _iCode, int _iState)
        {
            string hStr = string.Empty;

            try
            {
                hStr = "";
                hStr = "UPDATE repairlist SET";
                hStr += " repair_state = " + _iState;
                hStr += " WHERE";
                hStr += " code = " + _iCode;

                // Only a negative count is taken as failure; an update that matches no code
                // returns 0 and still gives true. Exceptions are written to the console and the
                // log and give false.
                if (GVar.Db.ExecuteNonQuerySilent(hStr) < 0)
                {
                    Console.WriteLine("[복구 대상 키값[" + _iCode + "]의 상태값 변경 실패]"); 
                    GVar.logGlobal.WriteLineExceptionError("[복구 대상 키값[" + _iCode + "]의 상태값 변경 실패]", "");
                    return false;
                }
            }
            catch (Exception ex) { Console.WriteLine(ex); GVar.logGlobal.WriteLineExceptionError("[복구 대상 키값[" + _iCode + "]의 상태값 변경 실패]", ex.ToString()); return false; }
            return true;
        }

        /// <summary>
        /// 설정값 얻기
        /// </summary>
        /// <param name="_key">설정변수</param>
        /// <param name="_defaultValue">기본 값</param>
        /// <returns>설정된 값 또는 기본 값</returns>
        private string OptionGetValue(string _key, string _defaultValue)
        {
            string hStr = string.Empty;

            // Single quotes in the key are doubled before it goes into the condition, so a key
            // such as it's matches the stored it's.
            hStr = GVar.Db.GetMaxData("options", "optvalue", "optname = '" + (_key ?? string.Empty).Replace("'", "''") + "'", true);
            // A stored empty value cannot be told apart from a missing row; both yield
            // _defaultValue.
            if (hStr == string.Empty) return _defaultValue;
            return hStr;
        }

        /// <summary>
        /// 설정값 저장. 설정값은 옵션테이블에 저장된다. 테이블에 없으면 자동으로 생성한다.
        /// </summary>
        /// <param name="_key">설정변수</param>
        /// <param name="_value">설정값</param>
        /// <returns>실패여부</returns>
        private bool OptionSetValue(string _key, string _value)
        {
            string hStrSQL = string.Empty;
            // Quotes are doubled only for the key used in the WHERE conditions; the values pass
            // through UpdateAppendA and InsertAppendA.
            string sSafeKey = (_key ?? string.Empty).Replace("'", "''");

            // An existing row is updated and a missing one inserted; in both paths a result of
            // zero or fewer affected rows makes the method return false.
            if (GVar.Db.IsExistRow("options", string.Format("optname='{0}'", sSafeKey)))
            {
                StringBuilder hUpdateString = new StringBuilder();

                hStrSQL = "UPDATE options SET ";
                GVar.Db.UpdateAppendA(hUpdateString, "optvalue", _value);
                hUpdateString.AppendFormat(" WHERE optname = '{0}'", sSafeKey);
                hStrSQL += hUpdateString.ToString();
                if (GVar.Db.ExecuteNonQuerySilent(hStrSQL) <= 0)
                    return false;
            }
            else
            {
                StringBuilder hInsertString = new StringBuilder();

                hStrSQL = "INSERT INTO options (optname, optvalue) VALUES (";
                GVar.Db.InsertAppendA(hInsertString, _key);
                GVar.Db.InsertAppendA(hInsertString, _value);
                hInsertString.Append(")");
                hStrSQL += hInsertString.ToString();
                if (GVar.Db.ExecuteNonQuerySilent(hStrSQL) <= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 원가계산
        /// </summary>
        /// <returns>계산된 원가</returns>
        private double GetCost(string _sPcode, int _iOcode, int iThisLevel=1)
        {
            // iThisLevel starts at 1 and grows by one per bill-of-materials level; a call at level
            // 21 returns 0, so a part loop adds nothing beyond that depth instead of recursing
            // without end.
            string hStr = string.Empty;
            DataTable dt = null;
            double returnValue = 0;
            
            // 무한 루프 방지
            if (iThisLevel > 20) return returnValue;

            hStr = "";
            // Each bomlist row names a part in pscode and its quantity per unit of _sPcode in qnt.
            hStr += " SELECT pscode, qnt FROM bomlist";
            hStr += " WHERE pcode = '" + (_sPcode ?? string.Empty).Replace("'", "''") + "'";
            dt = GVar.Db.GetDataTable(hStr, true,  true);

            // Bom 리스트에 정보가 없으면 단가 마스터의 기준가를 반환하고 메서드 종료
            if (dt == null)
            {
                returnValue = GetBasePrice(_sPcode, _iOcode);
                return returnValue;
            }
            if (dt.Rows.Count == 0)
            {
                returnValue = GetBasePrice(_sPcode, _iOcode);
                return returnValue;
            }


            double dtemp = 0;
            // qnt is parsed with double.Parse, so a non-numeric quantity throws, and nothing in
            // this method catches it.
            foreach (DataRow dr in dt.Rows)
            {
                
                // A row naming the product as its own part is skipped; the other parts are still
                // summed.
                if (dr["pscode"].ToString() == _sPcode) continue;

                // Cost is the sum of part cost times quantity, e.g. parts costing 100 ×2 and 50 ×3
                // give 350; a part with no bill of materials uses its base price. Each part is one
                // level deeper; its siblings share that level.
                dtemp = GetCost(dr["pscode"].ToString(), _iOcode, iThisLevel + 1) * double.Parse(dr["qnt"].ToString());
                

                returnValue += dtemp;
            }
            
            dt = null;
            
            return returnValue;
        }

        /// <summary>
        /// 단가 마스터의 기준가 가져오기
        /// </summary>
        /// <returns> (기준가) </returns>
        private double GetBasePrice(string _sPCode, int _iOcode)
        {
            double dReturn = 0;
            string hStr = string.Empty;
            DataTable dt = null;

            hStr = "";
            hStr += "SELECT a.buyprice FROM product_d AS a WHERE";
            hStr += " a.pcode = '" + (_sPCode ?? string.Empty).Replace("'", "''") + "'";
            hStr += " AND a.ocode = " + _iOcode.ToString();
            dt = GVar.Db.GetDataTable(hStr, true,  true);
 
            // 제품단가마스터에 정보가 없으면 0을 반환하고 메서드 종료
            if (dt == null) return 0;
            // Only the first row's buyprice is used; with no row for that product and site the
            // result stays 0.
            if (dt.Rows.Count > 0) dReturn = double.Parse(dt.Rows[0]["buyprice"].ToString());


            dt = null;
            return dReturn;
        }


        /// <summary>
        /// 생산 기준가 생성
        /// </summary>
        private void UpdateMastPrice_F(string _sMidx, out double _dTemp_jejo, out double _dTemp_jejo_Novat)
        {
            string hStr = string.Empty;
            string sbackf = string.Empty;

            string sTemp = string.Empty;
            string sqty = string.Empty;

            // Both out values start at 0 and stay 0 when their sum comes back empty;
            // _dTemp_jejo_Novat is assigned later, just before its own query.
            _dTemp_jejo = 0;

            // 생산 기준가 생성 - 부대입고 부과세포함 
            hStr = "SELECT SUM(a.qty * a.price_backf) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            sbackf = GVar.Db.ExecuteScalar(hStr, true);
       
            // 생산 기준가 생성 - 부대입고 부과세포함
            if(sbackf != "")
            {
                hStr = "UPDATE makelist_m AS a SET";
                // The per-unit price is the summed extra cost split over good units, e.g. 1200
                // over qty 10 and badqty 2 gives 150. With no good units (qty equals badqty) the
                // price is left as it is and 0 is given back.
                hStr += " a.price_backf = (" + double.Parse(sbackf).ToString() + " / (a.qty - a.badqty))";
                hStr += " WHERE";
                hStr += " a.midx = " + _sMidx;
                hStr += " AND a.qty <> a.badqty";
                GVar.Db.ExecuteNonQuerySilent(hStr);

                // 제조원가에 대입할 값을 구함
                hStr = "SELECT a.qty - a.badqty AS qty FROM makelist_m AS a WHERE a.midx = " + _sMidx;
                // The good quantity is read again so the returned value matches the stored
                // per-unit price; an empty result is taken as 1, which returns the whole sum, and
                // zero good units leave the value at 0.
                sqty = GVar.Db.ExecuteScalar(hStr, true);
                if (sqty == "") sqty = "1";
                if (double.Parse(sqty) != 0) _dTemp_jejo = double.Parse(sbackf) / double.Parse(sqty);
            }
            // 생산 기준가 생성 - 부대입고 부과세제외
            _dTemp_jejo_Novat = 0;
            // Same steps for the amounts without VAT, stored in price_backf_novat and returned
            // through _dTemp_jejo_Novat.
            hStr = "SELECT SUM(a.qty * a.price_backf_novat) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            sTemp = GVar.Db.ExecuteScalar(hStr, true);
            // 생산 기준가 생성 - 부대입고 부과세제외
            if (sTemp != "")
            {
                hStr = "UPDATE makelist_m AS a SET";
                hStr += " a.price_backf_novat = (" + double.Parse(sTemp).ToString() + " / (a.qty - a.badqty))";
                hStr += " WHERE";
                hStr += " a.midx = " + _sMidx;
                hStr += " AND a.qty <> a.badqty";
                GVar.Db.ExecuteNonQuerySilent(hStr);

                // 제조원가에 대입할 값을 구함
                hStr = "SELECT a.qty - a.badqty AS qty FROM makelist_m AS a WHERE a.midx = " + _sMidx;
                sqty = GVar.Db.ExecuteScalar(hStr, true);
                if (sqty == "") sqty = "1";

                if (double.Parse(sqty) != 0) _dTemp_jejo_Novat = double.Parse(sTemp) / double.Parse(sqty);
            }
        }

        /// <summary>
        /// 가공 기준가 생성
        /// </summary>
        private void UpdateMastPrice_A(string _sMidx)
        {
            string hStr = string.Empty;
            string sTemp = string.Empty;
            string sTemp2 = string.Empty;

            // 가공 기준가 생성 - 자가가공비 부과세포함
            hStr = "SELECT SUM(a.qty * a.price_backa) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            // Same split as in UpdateMastPrice_F for the price_backa columns, but nothing is
            // returned; e.g. lines summing to 900 over qty 12 and badqty 3 store 100.
            sTemp = GVar.Db.ExecuteScalar(hStr, true);

            // 가공 기준가 생성 - 자가가공비 부과세포함
            if (sTemp != "")
            {
                hStr = "UPDATE makelist_m AS a SET";
                hStr += " a.price_backa = (" + double.Parse(sTemp).ToString() + " / (a.qty - a.badqty))";
                hStr += " WHERE";
                hStr += " a.midx = " + _sMidx;
                // Slips where every unit is bad (qty equals badqty) are left untouched, which also
                // keeps the divisor from being zero.
                hStr += " AND a.qty <> a.badqty";
                GVar.Db.ExecuteNonQuerySilent(hStr);
            }
            // 가공 기준가 생성 - 자가가공비 부과세제외
            hStr = "SELECT SUM(a.qty * a.price_backa_novat) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            // The without-VAT amount is summed and stored separately, so one column can be updated
            // while the other stays unchanged when its own sum comes back empty.
            sTemp2 = GVar.Db.ExecuteScalar(hStr, true);

            // 가공 기준가 생성 - 자가가공비 부과세제외
            if (sTemp2 != "")
            {
                hStr = "UPDATE makelist_m AS a SET";
                hStr += " a.price_backa_novat = (" + double.Parse(sTemp2).ToString() + " / (a.qty - a.badqty))";
                hStr += " WHERE";
                hStr += " a.midx = " + _sMidx;
                hStr += " AND a.qty <> a.badqty";
                GVar.Db.ExecuteNonQuerySilent(hStr);
            }
        }
    }
}
