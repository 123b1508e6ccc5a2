/*
 * Builds and runs one large UNION ALL query that gathers outgoing quantity records for a FIFO
 * calculation: sales, stock moves, negative stock edits, production rows and negative purchases,
 * plus set products broken into their components. Each method appends one SELECT per source with
 * the same nine columns, tags each branch with a source number in the first column, and appends
 * the caller's WHERE fragments, renaming columns where a source table names them differently. The
 * rows are sorted by product, scode and date, then by source tag and code. The result comes back
 * as a DataTable, or as null when the query throws or finds no rows.
 */
using System;
using System.Data;
using System.Windows.Forms;
using MjLib.DB;

namespace CaldeRel
{
    partial class RepairAndProdCalc
    {
        /// <summary>
        /// Returns every outgoing row dated on or after _dtDate_Sub, with no upper date bound.
        /// _sWHERE and _sWHERE_Prod are raw SQL fragments appended after each branch's own
        /// conditions, so each must be empty or begin with " AND". They must also name columns with
        /// the "s." alias, because some branches rewrite those names with plain text Replace calls.
        /// </summary>
        private DataTable GetOutDataTable_Ver2(int _iOcode_Sub, DateTime _dtDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dt = null;
            
            string strSql = string.Empty;
            string sWHERE = string.Empty;

            #region 쿼리문 작성

            // strSql is built only by += below, so the branches must stay in this order. The first
            // SELECT fixes the result's column names, and every later SELECT must keep the same
            // nine columns in the same order.
            strSql = string.Empty;

            strSql = "";
            // Source tag 1 is a sale of an ordinary product. setcode repeats pcode here so that
            // every branch fills the same column. Only the set branches make setcode differ from
            // pcode.
            strSql += " SELECT 1, s.pcode, s.scode, s.qnt, s.code, s.dealdate, buyprice AS bprice, s.pcode as setcode, s.ccode";
            strSql += " FROM ((sale AS s";
            // bmanage 2 products are left out here because they return in the set region as their
            // components. Without this condition a set sale would be counted twice, once for the
            // set and once for its parts.
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage <> 2)) ";
            // The inner join to product_d drops any sale whose product has no product_d row for
            // _iOcode_Sub. The ocode value is written into the SQL as a number, not a parameter.
            strSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            // The two database kinds need different date literals: quoted strings for MySQL,
            // #-delimited dates otherwise. The date is formatted as yyyy-MM-dd, so any time part
            // of _dtDate_Sub is dropped and the whole start day is included.
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += "  AND s.gatype <> 2";
            // The caller's fragments are appended as they are, with no rewriting. This works
            // because the sale table uses the same column names that the fragments use.
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            // Source tag 2 is a stock move. Its scode_o column is aliased to scode, so the move
            // counts against the source store, and the qnt stays as stored. ccode and bprice are
            // set to 0 because this table supplies neither column.
            strSql += " SELECT 2, s.pcode, s.scode_o AS scode, s.qnt AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM invn_move";
            strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += " AND p.bmanage <> 2";
            // sWHERE is rebuilt from _sWHERE each time, so a rename made for one branch never
            // carries into another. For example, " AND s.scode = 3" becomes " AND s.scode_o = 3"
            // so the filter matches the move table's column.
            sWHERE = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sWHERE = sWHERE.Replace("s.scode", "s.scode_o");
            strSql += sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            // Source tag 3 is a stock edit. Only negative edits are taken, and they are flipped to
            // positive. For example, an edit of qnt -5 becomes an outgoing 5.
            strSql += " SELECT 3, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM invn_edit";
            strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += " AND p.bmanage <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;


            // When G_JEGOPROYN is set, makelist_m header rows with makemode -1 are also taken as
            // tag 4. The product filter then applies to the header's own pcode.
            if (Program.G_JEGOPROYN)
            {
                strSql += " UNION ALL ";
                strSql += "SELECT 4, s.pcode, s.scode, s.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
                strSql += " FROM makelist_m";
                strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
                if (Program.G_DBKIND == "MYSQL")
                    strSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
                else
                    strSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
                strSql += " AND s.qnt <> 0";
                strSql += " AND s.makemode = -1";
                strSql += " AND s.maketype <> 3";
                strSql += _sWHERE;
                strSql += _sWHERE_Prod;
            }

            strSql += " UNION ALL ";
            // The second tag 4 branch reads makelist_d detail rows joined to their header by code.
            // pcode and qnt come from the detail line, while setcode holds the header's pcode.
            strSql += " SELECT 4, d.pcode";

            // With G_JEGOPROYN the store comes from the detail line. Otherwise it comes from the
            // header, so every line of one makelist shares a single scode.
            if (Program.G_JEGOPROYN)
                strSql += ", d.scode";
            else
                strSql += ", s.scode";

            strSql += ", d.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            strSql += " FROM makelist_m AS s, makelist_d AS d";
            strSql += " , product_m AS p WHERE d.pcode = p.code AND s.code = d.code";

            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";

            strSql += " AND d.qnt <> 0";
            // Headers with maketype 2 or 3 are excluded here. GetOutDataTable_Ver2_cosmic instead
            // takes only maketype 3.
            strSql += " AND s.maketype <> 2";
            strSql += " AND s.maketype <> 3";

            if (Program.G_JEGOPROYN)
                strSql += " AND s.makemode = 1";


            // The caller's conditions on qnt and pcode are moved onto the detail row. For example,
            // " AND s.pcode = 'A'" becomes " AND d.pcode = 'A'", so the filter picks component
            // lines rather than the produced item. Conditions on scode stay on the header alias s.
            sWHERE = _sWHERE.Replace("s.qnt", "d.qnt");
            sWHERE = sWHERE.Replace("s.pcode", "d.pcode");
            strSql += sWHERE;
            strSql += _sWHERE_Prod.Replace("s.pcode", "d.pcode");

            strSql += " UNION ALL ";
            // Source tag 5 is a purchase row with a negative qnt, flipped to positive. A buy of -2
            // becomes an outgoing 2. As in the sale branch, bmanage 2 products and gatype 2 rows
            // are excluded.
            strSql += " SELECT 5, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            strSql += " FROM buy AS s";
            strSql += " INNER JOIN product_m AS p ON s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += " AND p.bmanage <> 2";
            strSql += " AND s.gatype <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;


            #region 세트상품
            // The three set branches repeat the sale, move and edit branches for bmanage 2
            // products only. They use an inner join to prodset, which gives one output row per
            // component of the set.
            strSql += " UNION ALL ";
            // A component's quantity is its count per set times the set quantity. Selling 2 of a
            // set that holds 3 of component X gives pcode X with qnt 6 and setcode equal to the
            // set's code. bprice is the set's buyprice, not the component's.
            strSql += " SELECT 1, t.pscode as pcode, s.scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, d.buyprice AS bprice, s.pcode as setcode, s.ccode";
            strSql += " FROM ((sale AS s";
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            strSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += " AND s.gatype <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            // A set moved between stores gives one row per component, counted against the source
            // store through scode_o. No sign change is applied, as in the plain move branch.
            strSql += " SELECT 2, t.pscode as pcode, s.scode_o AS scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM (invn_move AS s";
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2)) ";
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            // The same ocode/scode rename as in the plain move branch is applied, because this
            // branch also reads from invn_move.
            sWHERE = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sWHERE = sWHERE.Replace("s.scode", "s.scode_o");
            strSql += sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            // A negative edit of a set is flipped to positive and multiplied out. An edit of -1
            // set holding 4 of X gives qnt 4 for X.
            strSql += " SELECT 3, t.pscode as pcode, s.scode, (t.qnt * s.qnt) * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM (invn_edit AS s";
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;
            #endregion

            // ORDER BY 1 sorts by the first column, the source tag. Within one pcode, scode and
            // date, sales therefore come before moves, edits, production and buy rows, and code
            // breaks any remaining tie. A FIFO pass over this table sees each product-store group
            // as one block in date order.
            strSql += " ORDER BY pcode, scode, dealdate, 1, code";
            #endregion end of 쿼리문 작성


            #region FIFO 접속계정의 출고자료
            // Any exception is logged and turned into a null return, so callers never see the
            // exception itself.
            try
            {
                dt = GVar.Db.GetDataTable(strSql, true, true);
            }
            catch (Exception e)
            {
                GVar.logGlobal.WriteLineExceptionError("[선입선출 기간내 매출자료]", e.ToString());
                return null;
            }

            // Null is returned both for a null table and for a table with no rows, as well as for
            // a failed query. A caller cannot tell these cases apart and must treat null simply as
            // no outgoing data.
            if (dt == null)
            {
                return null;
            }
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            return dt;
            #endregion
        }

        /// <summary>
        /// Same branches, filters and ordering as GetOutDataTable_Ver2, except that every branch
        /// limits dealdate to the range from _dtSDate_Sub to _dtEDate_Sub. BETWEEN includes both
        /// ends.
        /// </summary>
        private DataTable GetOutDataTable_Ver2_New(int _iOcode_Sub, DateTime _dtSDate_Sub, DateTime _dtEDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dt = null;

            string strSql = string.Empty;
            string sWHERE = string.Empty;

            #region 쿼리문 작성

            strSql = string.Empty;

            strSql = "";
            strSql += " SELECT 1, s.pcode, s.scode, s.qnt, s.code, s.dealdate, buyprice AS bprice, s.pcode as setcode, s.ccode";
            strSql += " FROM ((sale AS s";
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage <> 2)) ";
            strSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            // Both ends are formatted as dates without a time. A range from one day to the same
            // day therefore selects only rows whose dealdate equals that date literal.
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += "  AND s.gatype <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            // The move branch keeps the source-store alias scode_o as scode, as in
            // GetOutDataTable_Ver2.
            strSql += " SELECT 2, s.pcode, s.scode_o AS scode, s.qnt AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM invn_move";
            strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += " AND p.bmanage <> 2";
            sWHERE = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sWHERE = sWHERE.Replace("s.scode", "s.scode_o");
            strSql += sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            strSql += " SELECT 3, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM invn_edit";
            strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += " AND p.bmanage <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;


            if (Program.G_JEGOPROYN)
            {
                strSql += " UNION ALL ";
                strSql += "SELECT 4, s.pcode, s.scode, s.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
                strSql += " FROM makelist_m";
                strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
                if (Program.G_DBKIND == "MYSQL")
                    strSql += " AND s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
                else
                    strSql += " AND s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
                strSql += " AND s.qnt <> 0";
                strSql += " AND s.makemode = -1";
                strSql += " AND s.maketype <> 3";
                strSql += _sWHERE;
                strSql += _sWHERE_Prod;
            }

            strSql += " UNION ALL ";
            strSql += " SELECT 4, d.pcode";

            if (Program.G_JEGOPROYN)
                strSql += ", d.scode";
            else
                strSql += ", s.scode";

            strSql += ", d.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            strSql += " FROM makelist_m AS s, makelist_d AS d";
            strSql += " , product_m AS p WHERE d.pcode = p.code AND s.code = d.code";

            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND d.qnt <> 0";
            strSql += " AND s.maketype <> 2";
            strSql += " AND s.maketype <> 3";

            if (Program.G_JEGOPROYN)
                strSql += " AND s.makemode = 1";

            // Detail rows get the same qnt and pcode renaming as in GetOutDataTable_Ver2, applied
            // to a fresh copy of _sWHERE.
            sWHERE = _sWHERE.Replace("s.qnt", "d.qnt");
            sWHERE = sWHERE.Replace("s.pcode", "d.pcode");
            strSql += sWHERE;
            strSql += _sWHERE_Prod.Replace("s.pcode", "d.pcode");

            strSql += " UNION ALL ";
            strSql += " SELECT 5, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            strSql += " FROM buy AS s";
            strSql += " INNER JOIN product_m AS p ON s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += "  WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += "  WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += " AND p.bmanage <> 2";
            strSql += " AND s.gatype <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;


            #region 세트상품
            strSql += " UNION ALL ";
            // Set sales are expanded into components here too, with qnt equal to the component
            // count times the set quantity.
            strSql += " SELECT 1, t.pscode as pcode, s.scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, d.buyprice AS bprice, s.pcode as setcode, s.ccode";
            strSql += " FROM ((sale AS s";
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            strSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
                strSql += "  WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += "  WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += " AND s.gatype <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            strSql += " SELECT 2, t.pscode as pcode, s.scode_o AS scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM (invn_move AS s";
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2)) ";
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
                strSql += "  WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += "  WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            sWHERE = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sWHERE = sWHERE.Replace("s.scode", "s.scode_o");
            strSql += sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            strSql += " SELECT 3, t.pscode as pcode, s.scode, (t.qnt * s.qnt) * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM (invn_edit AS s";
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
                strSql += "  WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += "  WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;
            #endregion

        // The sort order matches GetOutDataTable_Ver2, so both methods feed the same row order to
        // whatever consumes the table.
        strSql += " ORDER BY pcode, scode, dealdate, 1, code";
            #endregion end of 쿼리문 작성


            #region FIFO 접속계정의 출고자료
            try
            {
            // Failure handling matches GetOutDataTable_Ver2: the exception is logged, and null is
            // returned on error or when no rows come back.
            dt = GVar.Db.GetDataTable(strSql, true, true);
            }
            catch (Exception e)
            {
            GVar.logGlobal.WriteLineExceptionError("[선입선출 기간내 매출자료]", e.ToString());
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
            #endregion
        }

        /// <summary>
        /// Variant of GetOutDataTable_Ver2 with a different production and set rule. Consumption
        /// takes only maketype 3, and the set branches take no bmanage condition. _iBmanage
        /// decides which column the product filter applies to for consumption.
        /// </summary>
        private DataTable GetOutDataTable_Ver2_cosmic(int _iOcode_Sub, DateTime _dtDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dt = null;

            string strSql = string.Empty;
            string sWHERE = string.Empty;

            #region 쿼리문 작성

            strSql = string.Empty;

            strSql = "";
            // The plain branches up to the set region match GetOutDataTable_Ver2, dated on or
            // after _dtDate_Sub. The differences begin at the detail branch's maketype condition.
            strSql += " SELECT 1, s.pcode, s.scode, s.qnt, s.code, s.dealdate, buyprice AS bprice, s.pcode as setcode, s.ccode";
            strSql += " FROM ((sale AS s";
            strSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage <> 2)) ";
            strSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += "  AND s.gatype <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            strSql += " SELECT 2, s.pcode, s.scode_o AS scode, s.qnt AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM invn_move";
            strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += " AND p.bmanage <> 2";
            sWHERE = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sWHERE = sWHERE.Replace("s.scode", "s.scode_o");
            strSql += sWHERE;
            strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            strSql += " SELECT 3, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM invn_edit";
            strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += " AND p.bmanage <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;


            if (Program.G_JEGOPROYN)
            {
                strSql += " UNION ALL ";
                strSql += "SELECT 4, s.pcode, s.scode, s.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
                strSql += " FROM makelist_m";
                strSql += " AS s, product_m AS p WHERE s.pcode = p.code";
                if (Program.G_DBKIND == "MYSQL")
                    strSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
                else
                    strSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
                strSql += " AND s.qnt <> 0";
                strSql += " AND s.makemode = -1";
                strSql += " AND s.maketype <> 3";
                strSql += _sWHERE;
                strSql += _sWHERE_Prod;
            }

            strSql += " UNION ALL ";
            strSql += " SELECT 4, d.pcode";

            if (Program.G_JEGOPROYN)
                strSql += ", d.scode";
            else
                strSql += ", s.scode";

            strSql += ", d.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            strSql += " FROM makelist_m AS s, makelist_d AS d";
            strSql += " , product_m AS p WHERE d.pcode = p.code AND s.code = d.code";

            if (Program.G_DBKIND == "MYSQL")
                strSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND d.qnt <> 0";
            strSql += " AND s.maketype = 3";

            if (Program.G_JEGOPROYN)
                strSql += " AND s.makemode = 1";

            sWHERE = _sWHERE.Replace("s.qnt", "d.qnt");
            sWHERE = sWHERE.Replace("s.pcode", "d.pcode");
            strSql += sWHERE;
            // With _iBmanage 1 the product filter is moved onto the component line. For example, "
            // AND s.pcode = 'A'" finds makelists that consume A. With any other value the filter
            // stays on the header's produced pcode.
            if (_iBmanage == 1)
                strSql += _sWHERE_Prod.Replace("s.pcode", "d.pcode");
            else
                strSql += _sWHERE_Prod;

            strSql += " UNION ALL ";
            strSql += " SELECT 5, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            strSql += " FROM buy AS s";
            strSql += " INNER JOIN product_m AS p ON s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += " AND p.bmanage <> 2";
            strSql += " AND s.gatype <> 2";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod;


            #region 세트상품
            // The set region differs from GetOutDataTable_Ver2 in how bmanage and the product
            // filter are handled.
            strSql += " UNION ALL ";
            strSql += " SELECT 1, t.pscode as pcode, s.scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, d.buyprice AS bprice, s.pcode as setcode, s.ccode";
            strSql += " FROM ((sale AS s";
            // No bmanage condition here, so any product whose code appears in prodset.pcode is
            // expanded into its components t.pscode.
            strSql += " INNER JOIN product_m AS p ON s.pcode = p.code)";
            strSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            strSql += " AND s.gatype <> 2";
            strSql += _sWHERE;
            // The product filter is moved to t.pcode, the sold set, while pcode is the component.
            strSql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");

            strSql += " UNION ALL ";
            // Set moves are expanded like set sales. The joined product is the moved item, and the
            // product filter is moved to t.pcode.
            strSql += " SELECT 2, t.pscode as pcode, s.scode_o AS scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM (invn_move AS s";
            strSql += " INNER JOIN product_m AS p ON s.pcode = p.code) ";
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt <> 0";
            sWHERE = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sWHERE = sWHERE.Replace("s.scode", "s.scode_o");
            strSql += sWHERE;
            strSql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");

            strSql += " UNION ALL ";
            strSql += " SELECT 3, t.pscode as pcode, s.scode, (t.qnt * s.qnt) * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            strSql += " FROM (invn_edit AS s";
            // Here prodset is joined first, and product_m is matched on t.pcode, which equals
            // s.pcode through the prodset join. Only negative edits are taken, and they are
            // flipped to positive as in the other edit branches.
            strSql += " INNER JOIN prodset AS t on s.pcode = t.pcode)";
            strSql += " INNER JOIN product_m AS p ON t.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
                strSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else
                strSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            strSql += " AND s.qnt < 0";
            strSql += _sWHERE;
            strSql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            #endregion

            // code is cast to a number so that, for example, 10 sorts after 9 instead of before 2.
            // The source tag still orders rows on the same day. CAST AS SIGNED is MySQL only; the
            // other dialect sorts by code as GetOutDataTable_Ver2 does.
            if (Program.G_DBKIND == "MYSQL")
                strSql += " ORDER BY pcode, scode, dealdate, 1, CAST(code AS SIGNED)";
            else
                strSql += " ORDER BY pcode, scode, dealdate, 1, code";
            #endregion end of 쿼리문 작성


            #region FIFO 접속계정의 출고자료
            try
            {
                // The finished query is run, and any exception is logged and turned into a null
                // return.
                dt = GVar.Db.GetDataTable(strSql, true, true);
            }
            catch (Exception e)
            {
                GVar.logGlobal.WriteLineExceptionError("[선입선출 기간내 매출자료]", e.ToString());
                return null;
            }

            if (dt == null)
            {
                return null;
            }
            // An empty result also gives null, so callers treat null as no outgoing data in every
            // case.
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            return dt;
            #endregion
        }


    }
}
