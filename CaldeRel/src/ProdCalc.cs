/*
 * Runs the ProdCalc loop and builds the one stock-movement query it uses, in three variants. Each
 * variant unions rows from sale, invn_move, invn_edit, makelist_m/makelist_d and buy, and splits
 * set products into their prodset components. Every row has the same columns: a type tag from 1 to
 * 5, pcode, scode, a signed qnt, the document code, dealdate, bprice, setcode (the product
 * actually recorded) and ccode. The rows are sorted by pcode, scode, dealdate, tag and code. A
 * failed or empty query gives null, not a table. The SQL date syntax and some branches depend on
 * the global settings Program.G_DBKIND and Program.G_JEGOPROYN, which are read each time a query
 * is built.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace CaldeRel
{
    internal partial class ProdCalc : RepairAndProdCalc
    {
        /// <summary>
        /// Only passes the form on to the RepairAndProdCalc constructor.
        /// </summary>
        public ProdCalc(MainFrom MainForm) : base(MainForm)
        {
        }

        /// <summary>
        /// The cost half of RepairAndProdCalc.ProdCalcStart, for MainFrom.start(); DataRepair runs
        /// the repair half.
        /// </summary>
        public new void ProdCalcStart()
        {
            // Runs once with true before the loop starts. After that, the loop calls CalcCycle
            // back to back with no pause or check between calls.
            CalcStandReNew(true);

            // There is no break or return, so this method ends only if CalcCycle throws, and it
            // holds the calling thread until then.
            while (true)
            {
                CalcCycle();
            }
        }

        /// <summary>
        /// Returns every movement row dated on or after _dtDate_Sub that passes the caller's
        /// filters. It returns null if the query throws, gives no table or gives zero rows, so
        /// callers must test for null and not for an empty table. _sWHERE and _sWHERE_Prod are raw
        /// SQL appended after each branch's own conditions. Each must therefore start with AND, as
        /// in " AND s.pcode = 100", and be written against the alias s. Some branches rename
        /// columns in them first.
        /// </summary>
        private DataTable GetOutDataTable_Ver2(int _iOcode_Sub, DateTime _dtDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dtRtn = null;
            string sSql = string.Empty;
            string str = string.Empty;
            sSql = string.Empty;


            // The column names of the whole UNION ALL come from this first SELECT. Later branches
            // line up with it by position, and the ORDER BY uses these names.
            sSql = "";
            // Tag 1: sales of products whose bmanage is not 2. qnt is taken as stored, and bprice
            // is buyprice from the product_d row for the given ocode.
            sSql += " SELECT 1, s.pcode, s.scode, s.qnt, s.code, s.dealdate, buyprice AS bprice, s.pcode as setcode, s.ccode";
            sSql += " FROM ((sale AS s";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage <> 2)) ";
            // Because this is an inner join on product_d with d.ocode equal to _iOcode_Sub, a sale
            // whose product has no product_d row for that ocode is left out entirely.
            sSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            // For MySQL the date goes in as a quoted string. Any other G_DBKIND value gets the
            // #yyyy-MM-dd# literal of Microsoft Access SQL. Only the date part is written in both
            // cases.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            // Sale rows with gatype 2 are excluded here and in the set-sale branch below.
            sSql += "  AND s.gatype <> 2";
            // The caller's filters are appended as they are, so a filter that does not start with
            // AND would break the SQL.
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            sSql += " UNION ALL ";
            // Tag 2: invn_move rows, reported under scode_o as their scode. The quantity sign is
            // kept, and bprice and ccode are 0.
            sSql += " SELECT 2, s.pcode, s.scode_o AS scode, s.qnt AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM invn_move";
            sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            sSql += " AND p.bmanage <> 2";
            // The caller's filter is written for sale columns, so s.ocode and s.scode become
            // s.ocode_o and s.scode_o here. For example, " AND s.scode = 3" becomes " AND
            // s.scode_o = 3".
            str = _sWHERE.Replace("s.ocode", "s.ocode_o");
            str = str.Replace("s.scode", "s.scode_o");
            sSql += str;
            sSql += _sWHERE_Prod;
            sSql += " UNION ALL ";
            // Tag 3: only invn_edit rows with negative qnt, and the sign is flipped, so a stored
            // -5 comes out as 5.
            sSql += " SELECT 3, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM invn_edit";
            sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += " AND p.bmanage <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            // When G_JEGOPROYN is true, makelist_m header rows with makemode -1 and maketype other
            // than 3 are added. They are also tagged 4, with qnt as stored.
            if (Program.G_JEGOPROYN == true)
            {
                sSql += " UNION ALL ";
                sSql += "SELECT 4, s.pcode, s.scode, s.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
                sSql += " FROM makelist_m";
                sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sSql += " AND s.qnt <> 0";
                sSql += " AND s.makemode = -1";
                sSql += " AND s.maketype <> 3";
                sSql += _sWHERE;
                sSql += _sWHERE_Prod;
            }

            sSql += " UNION ALL ";
            // Tag 4 again: makelist_d lines joined to their makelist_m header by code. pcode and
            // qnt come from the detail line, and setcode holds the header's pcode.
            sSql += " SELECT 4, d.pcode";
            // With G_JEGOPROYN the line's own d.scode is used; otherwise the header's s.scode is
            // used.
            if (Program.G_JEGOPROYN == true)
            {
                sSql += ", d.scode";
            }
            else
            {
                sSql += ", s.scode";
            }
            sSql += ", d.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            sSql += " FROM makelist_m AS s, makelist_d AS d";
            sSql += " , product_m AS p WHERE d.pcode = p.code AND s.code = d.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            // Zero-quantity lines and headers of maketype 2 or 3 are skipped. With G_JEGOPROYN
            // only makemode 1 headers count, so these rows never overlap the makemode -1 header
            // rows above.
            sSql += " AND d.qnt <> 0";
            sSql += " AND s.maketype <> 2";
            sSql += " AND s.maketype <> 3";
            if (Program.G_JEGOPROYN == true)
            {
                sSql += " AND s.makemode = 1";
            }
            // Filters on s.qnt and s.pcode are moved onto the detail line. For example, " AND
            // s.pcode = 100" becomes " AND d.pcode = 100" and matches the component, not the
            // header product. Any other column in the filter still refers to the header.
            str = _sWHERE.Replace("s.qnt", "d.qnt");
            str = str.Replace("s.pcode", "d.pcode");
            sSql += str;
            sSql += _sWHERE_Prod.Replace("s.pcode", "d.pcode");

            sSql += " UNION ALL ";
            // Tag 5: only buy rows with negative qnt, for products whose bmanage is not 2 and with
            // gatype other than 2. The sign is flipped, so -3 becomes 3, and positive buy rows
            // never appear in this query.
            sSql += " SELECT 5, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            sSql += " FROM buy AS s";
            sSql += " INNER JOIN product_m AS p ON s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += " AND p.bmanage <> 2";
            sSql += " AND s.gatype <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            //세트제품의 경우


            sSql += " UNION ALL ";
            // Set sales: each sale of a bmanage 2 product becomes one row per prodset component
            // (t.pscode), with qnt equal to t.qnt times the sold qnt. For example, a set holding 3
            // units sold twice gives 6. setcode keeps the set's pcode, and bprice is the set's own
            // buyprice for this ocode.
            sSql += " SELECT 1, t.pscode as pcode, s.scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, d.buyprice AS bprice, s.pcode as setcode, s.ccode";
            sSql += " FROM ((sale AS s";
            // bmanage = 2 here and <> 2 in the tag 1 branch, so no sale row is counted by both
            // branches.
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            sSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            // A set product with no prodset rows drops out of this inner join and contributes
            // nothing.
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            sSql += " AND s.gatype <> 2";
            // _sWHERE_Prod is appended unchanged, so its s.pcode matches the set's code, not the
            // component's.
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;


            sSql += " UNION ALL ";
            // Transfers of sets, split by prodset in the same way and reported under scode_o. Here
            // the bmanage = 2 test sits in the join condition.
            sSql += " SELECT 2, t.pscode as pcode, s.scode_o AS scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM (invn_move AS s";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2)) ";
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            // Same s.ocode/s.scode rewrite as the plain invn_move branch, since this branch reads
            // invn_move too.
            str = _sWHERE.Replace("s.ocode", "s.ocode_o");
            str = str.Replace("s.scode", "s.scode_o");
            sSql += str;
            sSql += _sWHERE_Prod;


            sSql += " UNION ALL ";
            // Negative invn_edit rows for sets, split and then negated. For example, -2 sets of 3
            // units gives (3 * -2) * -1 = 6.
            sSql += " SELECT 3, t.pscode as pcode, s.scode, (t.qnt * s.qnt) * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM (invn_edit AS s";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            // The bare 1 is an ordinal reference to the first column, the tag. Rows with the same
            // pcode, scode and dealdate therefore come out in tag order 1 to 5, then by code.
            sSql += " ORDER BY pcode, scode, dealdate, 1, code";

            try
            {
                // Any exception is logged with its full text and becomes a null result, so a
                // failed query looks the same to the caller as no data.
                dtRtn = GVar.Db2.GetDataTable(sSql, true, true);
            }
            catch (Exception ex)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 기간내 매출자료]", ex.ToString());
                return null;
            }

            if (dtRtn == null)
            {
                return null;
            }
            // An empty table is also reported as null, not returned.
            if (dtRtn.Rows.Count == 0)
            {
                return null;
            }


            return dtRtn;
        }


        /// <summary>
        /// Builds the same union as GetOutDataTable_Ver2, but every branch limits dealdate with
        /// BETWEEN _dtSDate_Sub AND _dtEDate_Sub, which includes both bounds. The same null rules
        /// apply to the result.
        /// </summary>
        private DataTable GetOutDataTable_Ver2_New(int _iOcode_Sub, DateTime _dtSDate_Sub, DateTime _dtEDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dtRtn = null;
            string sSql = string.Empty;
            string str = string.Empty;
            sSql = string.Empty;


            sSql = "";
            // The columns and their order match the first SELECT of GetOutDataTable_Ver2, so both
            // produce tables of the same shape.
            sSql += " SELECT 1, s.pcode, s.scode, s.qnt, s.code, s.dealdate, buyprice AS bprice, s.pcode as setcode, s.ccode";
            sSql += " FROM ((sale AS s";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage <> 2)) ";
            sSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";

            // Both bounds are written with their date part only: as quoted strings for MySQL,
            // otherwise as #-delimited literals.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            sSql += "  AND s.gatype <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            sSql += " UNION ALL ";
            // Tag 2 transfers, again under scode_o and with the range filter.
            sSql += " SELECT 2, s.pcode, s.scode_o AS scode, s.qnt AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM invn_move";
            sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            sSql += " AND p.bmanage <> 2";
            // The caller's filter is moved onto the _o columns here, as in GetOutDataTable_Ver2.
            str = _sWHERE.Replace("s.ocode", "s.ocode_o");
            str = str.Replace("s.scode", "s.scode_o");
            sSql += str;
            sSql += _sWHERE_Prod;
            sSql += " UNION ALL ";
            // Only negative invn_edit rows are kept, and they are negated.
            sSql += " SELECT 3, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM invn_edit";
            sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += " AND p.bmanage <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            // The makemode -1 header rows are added only when G_JEGOPROYN is true.
            if (Program.G_JEGOPROYN == true)
            {
                sSql += " UNION ALL ";
                sSql += "SELECT 4, s.pcode, s.scode, s.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
                sSql += " FROM makelist_m";
                sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " AND s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sSql += " AND s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sSql += " AND s.qnt <> 0";
                sSql += " AND s.makemode = -1";
                sSql += " AND s.maketype <> 3";
                sSql += _sWHERE;
                sSql += _sWHERE_Prod;
            }

            sSql += " UNION ALL ";
            sSql += " SELECT 4, d.pcode";
            if (Program.G_JEGOPROYN == true)
            {
                sSql += ", d.scode";
            }
            else
            {
                sSql += ", s.scode";
            }
            sSql += ", d.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            sSql += " FROM makelist_m AS s, makelist_d AS d";
            sSql += " , product_m AS p WHERE d.pcode = p.code AND s.code = d.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND d.qnt <> 0";
            sSql += " AND s.maketype <> 2";
            sSql += " AND s.maketype <> 3";
            if (Program.G_JEGOPROYN == true)
            {
                sSql += " AND s.makemode = 1";
            }
            // Filters on s.qnt and s.pcode are moved onto the detail line, so product filters
            // match the component.
            str = _sWHERE.Replace("s.qnt", "d.qnt");
            str = str.Replace("s.pcode", "d.pcode");
            sSql += str;
            sSql += _sWHERE_Prod.Replace("s.pcode", "d.pcode");

            sSql += " UNION ALL ";
            // Only negative buy rows are kept, and they are negated.
            sSql += " SELECT 5, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            sSql += " FROM buy AS s";
            sSql += " INNER JOIN product_m AS p ON s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += "  WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += "  WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += " AND p.bmanage <> 2";
            sSql += " AND s.gatype <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            //세트제품의 경우


            sSql += " UNION ALL ";
            // Set sales are split by prodset, with qnt equal to component quantity times sold
            // quantity.
            sSql += " SELECT 1, t.pscode as pcode, s.scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, d.buyprice AS bprice, s.pcode as setcode, s.ccode";
            sSql += " FROM ((sale AS s";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            sSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += "  WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += "  WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            sSql += " AND s.gatype <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;


            sSql += " UNION ALL ";
            // Set transfers, split and reported under scode_o.
            sSql += " SELECT 2, t.pscode as pcode, s.scode_o AS scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM (invn_move AS s";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2)) ";
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += "  WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += "  WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            str = _sWHERE.Replace("s.ocode", "s.ocode_o");
            str = str.Replace("s.scode", "s.scode_o");
            sSql += str;
            sSql += _sWHERE_Prod;


            sSql += " UNION ALL ";
            // Negative set adjustments, split and negated.
            sSql += " SELECT 3, t.pscode as pcode, s.scode, (t.qnt * s.qnt) * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM (invn_edit AS s";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += "  WHERE s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += "  WHERE s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            // Same ordering as GetOutDataTable_Ver2: the tag breaks ties within one dealdate.
            sSql += " ORDER BY pcode, scode, dealdate, 1, code";

            try
            {
                // Errors are logged and returned as null, and zero rows are also returned as null.
                dtRtn = GVar.Db2.GetDataTable(sSql, true, true);
            }
            catch (Exception ex)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 기간내 매출자료]", ex.ToString());
                return null;
            }

            if (dtRtn == null)
            {
                return null;
            }
            if (dtRtn.Rows.Count == 0)
            {
                return null;
            }


            return dtRtn;
        }



        /// <summary>
        /// Variant of GetOutDataTable_Ver2. It reads production details of maketype 3 only, expands
        /// sets without a bmanage condition, and sorts codes numerically. _iBmanage chooses which
        /// alias the product filter applies to in the production branch.
        /// </summary>
        private DataTable GetOutDataTable_Ver2_cosmic(int _iOcode_Sub, DateTime _dtDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dtRtn = null;
            string sSql = string.Empty;

            string str = string.Empty;
            sSql = string.Empty;


            sSql = "";
            // The plain sale, invn_move, invn_edit, makelist header and buy branches match
            // GetOutDataTable_Ver2 exactly.
            sSql += " SELECT 1, s.pcode, s.scode, s.qnt, s.code, s.dealdate, buyprice AS bprice, s.pcode as setcode, s.ccode";
            sSql += " FROM ((sale AS s";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage <> 2)) ";
            sSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            sSql += "  AND s.gatype <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;


            sSql += " UNION ALL ";
            sSql += " SELECT 2, s.pcode, s.scode_o AS scode, s.qnt AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM invn_move";
            sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            sSql += " AND p.bmanage <> 2";
            // Moves the filter onto s.ocode_o and s.scode_o for the invn_move table.
            str = _sWHERE.Replace("s.ocode", "s.ocode_o");
            str = str.Replace("s.scode", "s.scode_o");
            sSql += str;
            sSql += _sWHERE_Prod;

            sSql += " UNION ALL ";
            sSql += " SELECT 3, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM invn_edit";
            sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += " AND p.bmanage <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            if (Program.G_JEGOPROYN == true)
            {
                sSql += " UNION ALL ";
                sSql += "SELECT 4, s.pcode, s.scode, s.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
                sSql += " FROM makelist_m";
                sSql += " AS s, product_m AS p WHERE s.pcode = p.code";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sSql += " AND s.qnt <> 0";
                sSql += " AND s.makemode = -1";
                sSql += " AND s.maketype <> 3";
                sSql += _sWHERE;
                sSql += _sWHERE_Prod;
            }

            sSql += " UNION ALL ";
            sSql += " SELECT 4, d.pcode";
            if (Program.G_JEGOPROYN == true)
            {
                sSql += ", d.scode";
            }
            else
            {
                sSql += ", s.scode";
            }
            sSql += ", d.qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            sSql += " FROM makelist_m AS s, makelist_d AS d";
            sSql += " , product_m AS p WHERE d.pcode = p.code AND s.code = d.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " AND s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND d.qnt <> 0";
            // The detail branch reads maketype 3 headers only. This is the reverse of
            // GetOutDataTable_Ver2, which drops maketype 2 and 3, so maketype 2 headers still give
            // no detail rows here.
            sSql += " AND s.maketype = 3";
            if (Program.G_JEGOPROYN == true)
            {
                sSql += " AND s.makemode = 1";
            }
            str = _sWHERE.Replace("s.qnt", "d.qnt");
            str = str.Replace("s.pcode", "d.pcode");
            sSql += str;
            // With _iBmanage 1, " AND s.pcode = 100" becomes " AND d.pcode = 100" and picks lines
            // for component 100. With any other value the filter stays on the header, so it picks
            // every line of headers whose pcode is 100.
            if (_iBmanage == 1)
            {
                sSql += _sWHERE_Prod.Replace("s.pcode", "d.pcode");
            }
            else
            {
                sSql += _sWHERE_Prod;
            }
            sSql += " UNION ALL ";
            // Only negative buy rows of products whose bmanage is not 2 are kept, and they are
            // negated.
            sSql += " SELECT 5, s.pcode, s.scode, s.qnt * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, s.ccode as ccode";
            sSql += " FROM buy AS s";
            sSql += " INNER JOIN product_m AS p ON s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += " AND p.bmanage <> 2";
            sSql += " AND s.gatype <> 2";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;

            //세트제품의 경우


            sSql += " UNION ALL ";
            // The join to product_m below has no bmanage test, so any sold product that has
            // prodset rows is split here, whatever its bmanage.
            sSql += " SELECT 1, t.pscode as pcode, s.scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, d.buyprice AS bprice, s.pcode as setcode, s.ccode";
            sSql += " FROM ((sale AS s";
            sSql += " INNER JOIN product_m AS p ON s.pcode = p.code)";
            sSql += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            // The product filter is applied to t.pcode, the sold set itself with this join.
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            sSql += " AND s.gatype <> 2";
            sSql += _sWHERE;
            // The prodset join makes t.pcode equal to s.pcode, so this rewrite selects the same
            // sale rows as the unchanged filter would.
            sSql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");


            sSql += " UNION ALL ";
            // Transfers of any product with prodset rows are split here, again with no bmanage
            // test.
            sSql += " SELECT 2, t.pscode as pcode, s.scode_o AS scode, (t.qnt * s.qnt) as qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM (invn_move AS s";
            sSql += " INNER JOIN product_m AS p ON s.pcode = p.code) ";
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt <> 0";
            // The filter is moved onto the _o columns of invn_move.
            str = _sWHERE.Replace("s.ocode", "s.ocode_o");
            str = str.Replace("s.scode", "s.scode_o");
            sSql += str;
            sSql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");


            sSql += " UNION ALL ";
            // Negative invn_edit rows of any product with prodset rows are split and negated, e.g.
            // (2 * -1) * -1 = 2.
            sSql += " SELECT 3, t.pscode as pcode, s.scode, (t.qnt * s.qnt) * -1 AS qnt, s.code, s.dealdate, 0 AS bprice, s.pcode as setcode, 0 as ccode";
            sSql += " FROM (invn_edit AS s";
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode)";
            // product_m is joined through the set's t.pcode, the corrected set itself, and no
            // bmanage condition is added in this branch.
            sSql += " INNER JOIN product_m AS p ON t.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qnt < 0";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");

            // The code column is cast to a signed number so that code 10 sorts after code 9 and
            // not after code 1. CAST AS SIGNED is MySQL syntax, so the other dialect sorts by code
            // as GetOutDataTable_Ver2 does.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " ORDER BY pcode, scode, dealdate, 1, CAST(code AS SIGNED)";
            }
            else
            {
                sSql += " ORDER BY pcode, scode, dealdate, 1, code";
            }

            try
            {
                // Errors are logged and returned as null, and an empty result is also returned as
                // null.
                dtRtn = GVar.Db2.GetDataTable(sSql, true, true);
            }
            catch (Exception ex)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 기간내 매출자료]", ex.ToString());
                return null;
            }

            if (dtRtn == null)
            {
                return null;
            }
            if (dtRtn.Rows.Count == 0)
            {
                return null;
            }

            return dtRtn;
        }


    }

}
