/*
 * Builds one SQL text that collects stock-outgoing movements within a date range and returns them
 * as a DataTable. The parts it combines are sales, stock transfers, negative stock edits, purchase
 * returns and set-component movements, plus make-list and order movements when global flags allow.
 * Each branch is one UNION ALL SELECT producing the same twelve columns, and the caller's filter
 * fragments are spliced into each branch with aliases rewritten to fit that branch's tables. A
 * second block repeats most branches with the second product filter. Rows equal in all columns are
 * merged, the rest are sorted, and the method returns null on error, a null table or zero rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace CaldeRel
{
  internal partial class ProdCalc
  {
    private DataTable GetOutDataTable_Ver3_Between(
      int _iOcode_Sub,
      string _sSDate_Sub,
      string _sEDate_Sub,
      string _sWHERE,
      string _sWHERE_Prod,
      string _sWHERE_Set,
      int _iBmanage,
      string _sWHERE_Prod2)
    {
      DataTable dataTable = null;
      // Concatenated into every product_d join, so bprice comes from the product_d row belonging
      // to this ocode; a product with no such row is dropped from those branches by the inner
      // join.
      string ocode = _iOcode_Sub.ToString();
      // BETWEEN includes both endpoints; the MYSQL branch quotes the dates as string literals
      // while other back ends get #-delimited date literals, so the caller must format both dates
      // to suit the active G_DBKIND.
      string dateRange = Program.G_DBKIND == "MYSQL"
        ? "s.dealdate between '" + _sSDate_Sub + "' AND '" + _sEDate_Sub + "'"
        : "s.dealdate between #" + _sSDate_Sub + "# AND #" + _sEDate_Sub + "#";

      // UNION ALL matches columns by position, so every branch below must list these twelve values
      // in this order; names come from the first branch, which is why a branch aliasing qnt still
      // lands in qty.
      string sql = " SELECT a.maintype, a.pcode, a.scode, a.qty, a.midx, a.dealdate, a.bprice, a.seq, a.ccode, a.setcode, a.ocode, a.wseq";
      sql += " FROM ";
      sql += " (";

      // sales of single items
      sql += " SELECT";
      // For a single item setcode repeats pcode, marking a row that belongs to no set.
      sql += " 1 as maintype, d.pcode, d.scode, d.qty, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
      sql += " FROM (((sale_m as s ";
      sql += " INNER JOIN sale_d as d on s.midx = d.midx) ";
      // set_yn = 0 keeps only single items here; sold sets reach the result through the sale_d_set
      // branch instead.
      sql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
      sql += " INNER JOIN product_d as p on (m.code = p.pcode and p.ocode = " + ocode + "))";
      sql += " WHERE ";
      sql += " " + dateRange;
      sql += " AND d.qty <> 0 ";
      sql += " AND d.slip_type <> 11";
      // Filter fragments are appended raw, so each must be empty or begin with " AND" and use the
      // s and d aliases of this branch.
      sql += _sWHERE;
      sql += _sWHERE_Prod;

      // stock transfers
      sql += " UNION ALL ";
      // Transfers take the source store and source ocode (scode_o, ocode_o) and carry no price,
      // seq or ccode.
      sql += " SELECT 2 AS maintype, s.pcode, s.scode_o as scode, s.qty as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode_o AS ocode, 0 as wseq";
      sql += " FROM stock_move AS s";
      sql += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
      sql += " WHERE";
      sql += " " + dateRange;
      sql += " AND s.qty <> 0 ";
      // Plain text replacement: the filters must spell the aliases exactly as s.ocode and d.pcode
      // for the rewrite to reach stock_move's columns.
      sql += _sWHERE.Replace("s.ocode", "s.ocode_o").Replace("d.pcode", "s.pcode");
      sql += _sWHERE_Prod.Replace("d.pcode", "s.pcode");

      // negative stock adjustments
      sql += " UNION ALL ";
      // Only negative edits are read, and negating them yields a positive outgoing qty; an edit of
      // -5 becomes 5.
      sql += " SELECT 3 AS maintype, s.pcode, s.scode as scode, s.qty * -1  as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
      sql += " FROM stock_edit AS s ";
      sql += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
      sql += " WHERE ";
      sql += " " + dateRange;
      sql += " AND s.qty < 0 ";
      sql += _sWHERE.Replace("d.pcode", "s.pcode");
      sql += _sWHERE_Prod.Replace("d.pcode", "s.pcode");

      // Make-list movements are added only when both global flags are set.
      if (Program.G_JEGO3YN && Program.G_bCalcMake)
      {
        sql += " UNION ALL";
        // For makemode 1 headers the good output quantity is negated: qty 10 with badqty 2 gives
        // -8.
        sql += " SELECT 4 AS maintype, s.pcode as pcode, s.scode as scode, (s.qty - s.badqty) * -1 as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, 0 as seq, IFNULL(s.ccode,0) as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
        sql += " FROM makelist_m AS s";
        sql += " INNER JOIN product_m AS p ON (s.pcode = p.code)";
        sql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + ocode + ")";
        sql += " WHERE";
        sql += " " + dateRange;
        sql += " AND s.qty <> 0 ";
        sql += _sWHERE.Replace("d.pcode", "s.pcode");
        sql += _sWHERE_Prod.Replace("d.pcode", "s.pcode");
        sql += " AND s.pcode <> 1";
        sql += " AND s.makemode = 1";
        sql += " UNION ALL";
        // makemode 0 rows take their product and ocode from makelist_d lines instead of the
        // header.
        sql += " SELECT 4 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, 0 as wseq";
        sql += " FROM makelist_m AS s";
        sql += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
        sql += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
        sql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + ocode + ")";
        sql += " WHERE";
        sql += " " + dateRange;
        sql += " AND d.qty <> 0 ";
        // Only the ocode alias is rewritten, because makelist_d is already aliased d and owns
        // pcode.
        sql += _sWHERE.Replace("s.ocode", "d.ocode");
        sql += _sWHERE_Prod;
        sql += " AND s.makemode = 0";
      }
      if (Program.G_WORIYN)
      {
        sql += " UNION ALL";
        // maintype 6 is the only branch with a nonzero wseq, taken from makeord_wori_w.
        sql += " SELECT 6 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, d.wseq as wseq";
        sql += " FROM sale_ord_m AS s";
        sql += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
        sql += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
        sql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + ocode + ")";
        sql += " WHERE";
        sql += " " + dateRange;
        sql += " AND d.qty <> 0 ";
        sql += _sWHERE.Replace("s.ocode", "d.ocode");
        sql += _sWHERE_Prod;
      }

      // purchase returns of single items
      sql += " UNION ALL ";
      // Returns are stored with negative d.qty, so negating gives a positive outgoing quantity: -3
      // becomes 3.
      sql += " SELECT 5 AS maintype, d.pcode, d.scode, d.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
      sql += " FROM (((buy_m AS s";
      sql += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
      sql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
      sql += " INNER JOIN product_d AS p ON (m.code = p.pcode AND p.ocode = " + ocode + "))";
      sql += "  WHERE " + dateRange;
      sql += " AND d.qty < 0 ";
      sql += _sWHERE;
      sql += _sWHERE_Prod;

      // purchase returns of set components
      sql += " UNION ALL ";
      // Rows come from the components (t) of returned set headers (set_yn = 2); price and product
      // are the component's, while setcode keeps the set's code.
      sql += " SELECT 5 AS maintype, t.pcode, d.scode, t.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, t.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
      sql += " FROM ((((buy_m AS s";
      sql += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
      sql += " INNER JOIN buy_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
      sql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 2)) ";
      sql += " INNER JOIN product_d AS p ON (t.pcode = p.pcode AND p.ocode = " + ocode + "))";
      sql += "  WHERE " + dateRange;
      sql += " AND t.qty < 0 ";
      sql += _sWHERE;
      sql += _sWHERE_Prod;

      // sales of set components
      sql += " UNION ALL";
      sql += " SELECT ";
      // Sold sets are expanded into their components: pcode is the component, setcode the set, and
      // seq is the set line's seq.
      sql += " 1 as maintype,  t.pcode as pcode, d.scode, t.qty as qnt, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode , s.ocode, 0 as wseq";
      sql += " FROM ((((sale_m AS s ";
      sql += " INNER JOIN sale_d AS d ON s.midx = d.midx) ";
      sql += " INNER JOIN sale_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
      sql += " INNER JOIN product_m as m on m.code = t.pcode) ";
      sql += " inner join product_d as p on (m.code = p.pcode and p.ocode = " + ocode + "))";
      sql += " WHERE ";
      sql += " " + dateRange;
      sql += " and t.qty <> 0  ";
      sql += " and d.slip_type <> 11";
      sql += _sWHERE;
      sql += _sWHERE_Prod;

      // the same movements again for the second product filter
      sql += " UNION ALL ";
      // This block repeats the single-item branches with _sWHERE_Prod2 and has no set-component
      // branches.
      sql += " SELECT";
      sql += " 1 as maintype, d.pcode, d.scode, d.qty, s.midx, s.dealdate, p.buyprice as bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
      sql += " FROM (((sale_m as s ";
      sql += " INNER JOIN sale_d as d on s.midx = d.midx) ";
      sql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
      sql += " INNER JOIN product_d as p on (m.code = p.pcode and p.ocode = " + ocode + "))";
      sql += " WHERE ";
      sql += " " + dateRange;
      sql += " AND d.qty <> 0 ";
      sql += " AND d.slip_type <> 11";
      sql += _sWHERE;
      sql += _sWHERE_Prod2;

      sql += " UNION ALL ";
      sql += " SELECT 2 AS maintype, s.pcode, s.scode_o as scode, s.qty as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode_o AS ocode, 0 as wseq";
      sql += " FROM stock_move AS s";
      sql += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
      sql += " WHERE";
      sql += " " + dateRange;
      sql += " AND s.qty <> 0 ";
      sql += _sWHERE.Replace("s.ocode", "s.ocode_o").Replace("d.pcode", "s.pcode");
      sql += _sWHERE_Prod2.Replace("d.pcode", "s.pcode");

      sql += " UNION ALL ";
      sql += " SELECT 3 AS maintype, s.pcode, s.scode as scode, s.qty * -1  as qty, s.nidx as midx, s.dealdate, 0 as bprice, 0 as seq, 0 as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
      sql += " FROM stock_edit AS s ";
      sql += " INNER JOIN product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
      sql += " WHERE ";
      sql += " " + dateRange;
      sql += " AND s.qty < 0 ";
      sql += _sWHERE.Replace("d.pcode", "s.pcode");
      sql += _sWHERE_Prod2.Replace("d.pcode", "s.pcode");

      if (Program.G_JEGO3YN && Program.G_bCalcMake)
      {
        sql += " UNION ALL";
        sql += " SELECT 4 AS maintype, s.pcode as pcode, s.scode as scode, (s.qty - s.badqty) * -1 as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, 0 as seq, IFNULL(s.ccode,0) as ccode, s.pcode as setcode, s.ocode, 0 as wseq";
        sql += " FROM makelist_m AS s";
        // Unlike the first block, this make-list branch also requires set_yn = 0 and has no pcode
        // <> 1 condition.
        sql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.set_yn = 0)";
        sql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + ocode + ")";
        sql += " WHERE";
        sql += " " + dateRange;
        sql += _sWHERE.Replace("d.pcode", "s.pcode");
        sql += _sWHERE_Prod2.Replace("d.pcode", "s.pcode");
        sql += " AND s.qty <> 0 ";
        sql += " AND s.makemode = 1";
        sql += " UNION ALL";
        sql += " SELECT 4 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, 0 as wseq";
        sql += " FROM makelist_m AS s";
        sql += " INNER JOIN makelist_d AS d ON (s.midx = d.midx)";
        sql += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
        sql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + ocode + ")";
        sql += " WHERE";
        sql += " " + dateRange;
        sql += _sWHERE.Replace("s.ocode", "d.ocode");
        sql += _sWHERE_Prod2;
        sql += " AND d.qty <> 0 ";
        sql += " AND s.makemode = 0";
      }
      if (Program.G_WORIYN)
      {
        sql += " UNION ALL";
        sql += " SELECT 6 AS maintype, d.pcode as pcode, d.scode as scode, d.qty as qty, s.midx as midx, s.dealdate, pd.buyprice as bprice, d.seq as seq, IFNULL(s.ccode,0) as ccode, d.pcode as setcode, d.ocode, d.wseq as wseq";
        sql += " FROM sale_ord_m AS s";
        sql += " INNER JOIN makeord_wori_w AS d ON (s.midx = d.midx)";
        sql += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)";
        sql += " INNER JOIN product_d as pd on (p.code = pd.pcode and pd.ocode = " + ocode + ")";
        sql += " WHERE";
        sql += " " + dateRange;
        sql += _sWHERE.Replace("s.ocode", "d.ocode");
        sql += _sWHERE_Prod2;
        sql += " AND d.qty <> 0 ";
      }

      sql += " UNION ALL ";
      sql += " SELECT 5 AS maintype, d.pcode, d.scode, d.qty * -1 as qnt, s.midx, s.dealdate, p.buyprice AS bprice, d.seq, s.ccode, d.pcode as setcode, s.ocode, 0 as wseq";
      sql += " FROM (((buy_m AS s";
      sql += " INNER JOIN buy_d AS d ON s.midx = d.midx)";
      sql += " INNER JOIN product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
      sql += " INNER JOIN product_d AS p ON (m.code = p.pcode AND p.ocode = " + ocode + "))";
      sql += "  WHERE " + dateRange;
      sql += " AND d.qty < 0 ";
      sql += _sWHERE;
      sql += _sWHERE_Prod2;

      // The derived table must be aliased so the outer select can refer to a.
      sql += " ) AS a";
      // Grouping on every column with no aggregate works like DISTINCT. A movement matched by both
      // product filters therefore appears once, and any two rows equal in all twelve columns also
      // become one.
      sql += " GROUP BY a.maintype, a.pcode, a.scode, a.qty, a.midx, a.dealdate, a.bprice, a.seq, a.ccode, a.setcode, a.ocode, a.wseq";
      // 1 refers by position to maintype, so movements of the same product, store and date are
      // ordered by type, then slip, line and wseq.
      sql += " ORDER BY a.pcode, a.scode, a.dealdate, 1, a.midx, a.seq, a.wseq";
      try
      {
        dataTable = GVar.Db2.GetDataTable(sql, true, true);
      }
      catch (Exception ex)
      {
        // Any database error is logged with the full exception text and reported to the caller
        // only as null.
        GVar.logGlobal2.WriteLineExceptionError("[선입선출 기간내 매출자료]", ex.ToString());
        return null;
      }
      if (dataTable == null)
        return null;
      // An empty result is also returned as null, so callers need only one check for "no data".
      return dataTable.Rows.Count == 0 ? null : dataTable;
    }
  }
}
