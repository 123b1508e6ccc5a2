/*
 * Builds one large UNION ALL query over every stock-affecting record dated within a range, runs
 * it, and returns the rows in the order a per-product stock calculation would walk them. Each
 * segment tags its rows with a maintype: 1 for sales, 2 for stock moves, 3 for downward stock
 * edits, 4 for make lists, 6 for order work rows and 5 for purchase returns. Segments 4 and 6 are
 * added only when global flags are set. Every segment is emitted twice, once filtered by
 * _sWHERE_Prod and once by _sWHERE_Prod2, and the outer GROUP BY merges rows that both passes
 * produce. Returns null on an exception, a null table or zero rows, so a null check is the only
 * test a caller needs.
 */
using System;
using System.Windows.Forms;
using System.Data;
using MjLib;

namespace CaldeRel
{
    partial class RepairAndProdCalc
    {
        /// <summary>
        /// The filter fragments are appended straight after an existing condition, so each must be
        /// empty or begin with " AND". They are written against the sale aliases s.ocode and
        /// d.pcode and are rewritten per segment below. The dates are pasted in as literals, so
        /// they must already be in a form the active database accepts. _iOcode_Sub picks which
        /// product_d row supplies buyprice.
        /// </summary>
        private System.Data.DataTable GetOutDataTable_Ver3_Between(int _iOcode_Sub, string _sSDate_Sub, string _sEDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage, string _sWHERE_Prod2)
        {
            System.Data.DataTable cDt = null;
            string sSql = string.Empty;
            string sTemp = string.Empty;

            sSql = string.Empty;
            // Only the outer select's twelve columns reach the caller; every inner segment must
            // return the same number of columns in the same order for the UNION ALL to be valid.
            sSql = " SELECT a.maintype, a.pcode, a.scode, a.qty, a.midx, a.dealdate, a.bprice, a.seq, a.ccode, a.setcode, a.ocode, a.wseq";
            sSql += " FROM ";
            sSql += " (";
            sSql += " SELECT";
            // Plain sale lines. maintype 1 marks them as sales, and setcode repeats pcode because
            // the item is not part of a set.
            sSql += " 1 as maintype, d.pcode, d.scode, d.qty, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            sSql += " FROM (((sale_m as s ";
            sSql += " INNER JOIN sale_d as d on s.midx = d.midx) ";
            // m.set_yn = 0 keeps only products that are not sets. Set sales are taken from
            // sale_d_set further down instead.
            sSql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            // The inner join on product_d for _iOcode_Sub drops any sale line whose product has no
            // product_d row for that value, and it supplies buyprice as bprice.
            sSql += " INNER JOIN product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode_Sub.ToString() + "))";
            sSql += " WHERE ";
            // MySQL takes quoted date literals, while the other database kind takes dates wrapped
            // in #. The same switch is repeated for every segment.
            if (Program.G_DBKIND == "MYSQL") {
                sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND d.qty <> 0 ";                     //SET 구성품이 체크됨 ( 세트만 판매시  SET 구성품 체크되면 재고가 음수가 됨 )
            sSql += " AND d.slip_type <> 11";               // 구매분은 전표합계로 집계하므로 제외합니다.
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            sSql += " UNION ALL ";
            // Stock moves use the from-side columns scode_o and ocode_o. nidx stands in for midx,
            // and price, seq and ccode are fixed at 0 because the table has none.
            sSql += " SELECT 2 AS maintype, s.pcode, s.scode_o as scode, s.qty as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode_o AS ocode, 0 as wseq";
            sSql += " FROM stock_move AS s";
            sSql += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sSql += " WHERE";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND s.qty <> 0 ";
            // stock_move has neither a d alias nor an ocode column, so the sale-shaped filter is
            // rewritten. For example, " AND s.ocode = 3 AND d.pcode = 7" becomes " AND s.ocode_o =
            // 3 AND s.pcode = 7". This is plain text replacement, so any other occurrence of those
            // substrings in the fragment changes too.
            sTemp = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sTemp = sTemp.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            sTemp = "";
            sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sSql += sTemp;

            sSql += " UNION ALL ";
            // Only downward stock edits are taken (qty < 0), and the sign is flipped. An edit of
            // -3 appears as 3, the same sign a sale uses for stock leaving.
            sSql += " SELECT 3 AS maintype, s.pcode, s.scode as scode, s.qty * -1  as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
            sSql += " FROM stock_edit AS s ";
            sSql += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND s.qty < 0 ";
            // stock_edit has its own s.ocode, so only the product column needs rewriting here.
            sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            sTemp = "";
            sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            //매출재고전환
            if (Program.G_JEGO3YN && Program.G_bCalcMake) {
                sSql += " UNION ALL";
                // Make-list header rows are the produced item. Good quantity is qty minus badqty,
                // negated like incoming stock: qty 10 with badqty 2 gives -8. IFNULL turns a
                // missing ccode into 0.
                sSql += " SELECT 4 AS maintype, s.pcode as pcode, s.scode as scode, (s.qty - s.badqty) * -1 as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, 0 as seq, IFNULL(s.ccode,0) as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
                sSql += " FROM makelist_m AS s";
                sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code)";
                sSql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") {
                    sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
                } else {
                    sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
                }
                sSql += " AND s.qty <> 0 ";
                sTemp = _sWHERE.Replace("s.ocode", "s.ocode");
                sTemp = sTemp.Replace("d.pcode", "s.pcode");
                sSql += sTemp;
                sTemp = "";
                sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sSql += sTemp;
                // Header rows are limited to makemode 1, while the following component segment
                // uses makemode 0. A pcode of 1 is excluded from header rows only.
                sSql += " AND s.pcode <> 1";
                sSql += " AND s.makemode = 1";

                sSql += " UNION ALL";
                // Make-list detail rows are the components used, kept with a positive sign like
                // sales. ocode comes from the detail row.
                sSql += " SELECT 4 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, 0 as wseq";
                sSql += " FROM makelist_m AS s";
                sSql += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
                sSql += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
                sSql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") {
                    sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
                } else {
                    sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
                }
                sSql += " AND d.qty <> 0 ";
                // Components carry their own ocode, so the filter's s.ocode is pointed at d.ocode.
                sTemp = _sWHERE.Replace("s.ocode", "d.ocode");
                sTemp = sTemp.Replace("d.pcode", "d.pcode");
                sSql += sTemp;
                sTemp = "";
                sTemp = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                sSql += sTemp;
                sSql += " AND s.makemode = 0";
            }
            ////우리 일때
            if (Program.G_WORIYN) {
                sSql += " UNION ALL";
                // maintype 6 rows come from makeord_wori_w joined to its sale_ord_m header, with
                // the quantity kept as stored and the ocode filter redirected to the detail row
                // below.
                sSql += " SELECT 6 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, d.wseq as wseq";
                sSql += " FROM sale_ord_m AS s";
                sSql += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
                sSql += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
                sSql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") {
                    sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
                } else {
                    sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
                }
                sSql += " AND d.qty <> 0 ";
                sTemp = _sWHERE.Replace("s.ocode", "d.ocode");
                sTemp = sTemp.Replace("d.pcode", "d.pcode");
                sSql += sTemp;
                sTemp = "";
                sTemp = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                sSql += sTemp;
            }
            sSql += " UNION ALL ";
            // Purchase lines with a negative quantity are negated into positive outgoing rows. The
            // alias qnt has no effect because a UNION takes its column names from the first
            // select.
            sSql += " SELECT 5 AS maintype, d.pcode, d.scode, d.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            sSql += " FROM (((buy_m AS s";
            sSql += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            sSql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            sSql += " INNER JOIN product_d AS p ON (m.code = p.pcode AND p.ocode = " + _iOcode_Sub.ToString() + "))";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += "  WHERE s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += "  WHERE s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND d.qty < 0 ";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;


            sSql += " UNION ALL ";
            // Purchase returns of sets (m.set_yn = 2) are broken into their components from
            // buy_d_set, matched on midx and seq. pcode, qty and seq come from the component, and
            // setcode keeps the parent product.
            sSql += " SELECT 5 AS maintype, t.pcode, d.scode, t.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, t.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            sSql += " FROM ((((buy_m AS s";
            sSql += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            sSql += " INNER JOIN buy_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            sSql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 2)) ";
            // The price join uses the component code t.pcode, so each component gets its own
            // buyprice rather than the set's.
            sSql += " INNER JOIN product_d AS p ON (t.pcode = p.pcode AND p.ocode = " + _iOcode_Sub.ToString() + "))";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += "  WHERE s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += "  WHERE s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND t.qty < 0 ";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;
            sSql += " UNION ALL";
            sSql += " SELECT ";
            // Sale set components are expanded the same way. The component becomes pcode, and the
            // sold set code is kept in setcode. product_m is joined on the component with no
            // set_yn condition.
            sSql += " 1 as maintype,  t.pcode as pcode, d.scode, t.qty as qnt, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode , s.ocode, 0 as wseq";
            sSql += " FROM ((((sale_m AS s ";
            sSql += " INNER JOIN sale_d AS d ON s.midx = d.midx) ";
            sSql += " INNER JOIN sale_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            sSql += " INNER JOIN product_m as m on m.code = t.pcode) ";
            sSql += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode_Sub.ToString() + "))";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " and t.qty <> 0  ";
            // Sale lines with slip_type 11 are excluded here as in the first sale segment.
            sSql += " and d.slip_type <> 11";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            sSql += " UNION ALL ";
            sSql += " SELECT";
            // The second pass starts here and repeats the sale, stock move, stock edit, optional
            // make-list and order, and purchase-return segments, this time filtered by
            // _sWHERE_Prod2. The set-component segments are not repeated.
            sSql += " 1 as maintype, d.pcode, d.scode, d.qty, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            sSql += " FROM (((sale_m as s ";
            sSql += " INNER JOIN sale_d as d on s.midx = d.midx) ";
            sSql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            sSql += " INNER JOIN product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode_Sub.ToString() + "))";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND d.qty <> 0 ";
            sSql += " AND d.slip_type <> 11";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod2;

            sSql += " UNION ALL ";
            sSql += " SELECT 2 AS maintype, s.pcode, s.scode_o as scode, s.qty as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode_o AS ocode, 0 as wseq";
            sSql += " FROM stock_move AS s";
            sSql += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sSql += " WHERE";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND s.qty <> 0 ";
            // Same rewrite as the first stock-move segment, applied to the second product filter.
            sTemp = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sTemp = sTemp.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            sTemp = "";
            sTemp = _sWHERE_Prod2.Replace("d.pcode", "s.pcode");
            sSql += sTemp;

            sSql += " UNION ALL ";
            sSql += " SELECT 3 AS maintype, s.pcode, s.scode as scode, s.qty * -1  as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
            sSql += " FROM stock_edit AS s ";
            sSql += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND s.qty < 0 ";
            sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            sTemp = "";
            sTemp = _sWHERE_Prod2.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            //매출재고전환
            if (Program.G_JEGO3YN && Program.G_bCalcMake) {
                sSql += " UNION ALL";
                // Unlike the first pass, this make-list header segment also requires p.set_yn = 0
                // and has no pcode <> 1 condition.
                sSql += " SELECT 4 AS maintype, s.pcode as pcode, s.scode as scode, (s.qty - s.badqty) * -1 as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, 0 as seq, IFNULL(s.ccode,0) as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
                sSql += " FROM makelist_m AS s";
                sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.set_yn = 0)";
                sSql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") {
                    sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
                } else {
                    sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
                }
                // Here the filter is appended before the qty condition. This still yields valid
                // SQL because each fragment starts with its own " AND".
                sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
                sSql += sTemp;
                sTemp = "";
                sTemp = _sWHERE_Prod2.Replace("d.pcode", "s.pcode");
                sSql += sTemp;
                sSql += " AND s.qty <> 0 ";
                sSql += " AND s.makemode = 1";

                sSql += " UNION ALL";
                sSql += " SELECT 4 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, 0 as wseq";
                sSql += " FROM makelist_m AS s";
                sSql += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
                // The component segment of the second pass also restricts products to set_yn = 0.
                sSql += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                sSql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") {
                    sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
                } else {
                    sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
                }
                // The first Replace leaves the text unchanged. The second points the ocode
                // condition at the component's d.ocode.
                sTemp = _sWHERE.Replace("d.pcode", "d.pcode");
                sTemp = sTemp.Replace("s.ocode", "d.ocode");
                sSql += sTemp;
                sTemp = "";
                sTemp = _sWHERE_Prod2.Replace("d.pcode", "d.pcode");
                sSql += sTemp;
                sSql += " AND d.qty <> 0 ";
                sSql += " AND s.makemode = 0";
            }
            ////우리 일때
            if (Program.G_WORIYN) {
                sSql += " UNION ALL";
                // Second-pass order work rows, limited to non-set products and filtered by
                // _sWHERE_Prod2.
                sSql += " SELECT 6 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, d.wseq as wseq";
                sSql += " FROM sale_ord_m AS s";
                sSql += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
                sSql += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
                sSql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + _iOcode_Sub.ToString() + ")";
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") {
                    sSql += " s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
                } else {
                    sSql += " s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
                }
                sTemp = _sWHERE.Replace("d.pcode", "d.pcode");
                sTemp = sTemp.Replace("s.ocode", "d.ocode");
                sSql += sTemp;
                sTemp = "";
                sTemp = _sWHERE_Prod2.Replace("d.pcode", "d.pcode");
                sSql += sTemp;
                sSql += " AND d.qty <> 0 ";
            }

            sSql += " UNION ALL ";
            // Second-pass purchase returns of non-set products, negated to positive like the
            // first-pass segment.
            sSql += " SELECT 5 AS maintype, d.pcode, d.scode, d.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
            sSql += " FROM (((buy_m AS s";
            sSql += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
            sSql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            sSql += " INNER JOIN product_d AS p ON (m.code = p.pcode AND p.ocode = " + _iOcode_Sub.ToString() + "))";
            if (Program.G_DBKIND == "MYSQL") {
                sSql += "  WHERE s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'";
            } else {
                sSql += "  WHERE s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";
            }
            sSql += " AND d.qty < 0 ";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod2;

            // All segments are wrapped in one derived table named a, so grouping and ordering
            // apply to the combined rows.
            sSql += " ) AS a";

            // Grouping on all twelve columns works like DISTINCT. A row produced by both the
            // _sWHERE_Prod and _sWHERE_Prod2 passes appears once, and so do two rows within one
            // segment that match in every column.
            sSql += " GROUP BY a.maintype, a.pcode, a.scode, a.qty, a.midx, a.dealdate, a.bprice, a.seq, a.ccode, a.setcode, a.ocode, a.wseq";
            // The 1 is the first output column, maintype. Rows are grouped per product and scode,
            // then by date. Within one day, sales (1) come before moves (2), edits (3), make lists
            // (4), purchase returns (5) and order rows (6), then by midx, seq and wseq.
            sSql += " ORDER BY a.pcode, a.scode, a.dealdate, 1, a.midx, a.seq, a.wseq";

            try
            {
                // Any database error is caught below and logged with the query context label and
                // the full exception text.
                cDt = GVar.Db.GetDataTable(sSql, true, true);
            }
            catch (System.Exception e)
            {
                GVar.logGlobal.WriteLineExceptionError("[선입선출 기간내 매출자료]", e.ToString());
                // Returning null here gives the caller the same result as an empty range, so a
                // failure and a missing result cannot be told apart.
                return null;
            }

            if(cDt == null)
            {
                return null;
            }
            // A table with zero rows is turned into null, so callers never receive an empty table.
            if(cDt.Rows.Count == 0)
            {
                return null;
            }

            return cDt;
        }
    }
}
