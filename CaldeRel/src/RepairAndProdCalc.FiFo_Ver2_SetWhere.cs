/*
 * Builds the SQL that feeds the first-in-first-out cost recalculation and runs one product's
 * recalculation. GetMissingData lists sold products that still have no back-calculated cost.
 * SetOutTableCostInit and SetCostInit_Ver2_New zero the stored set-product costs before new costs
 * are computed. ProdCalc_FiFo_Ver2 resets costs, reads the outflow, opening-stock and receipt
 * tables, then hands them to one thread-pool worker and blocks until it signals. The
 * SetWhere_SetProd_* helpers turn a set product's components into a comma-separated code list,
 * usually wrapped as an "AND d.pcode IN (...)" fragment for these queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace CaldeRel
{
    partial class RepairAndProdCalc
    {
        #region DataTable
        /// <summary>
        /// Returns one row per group of sale lines with both back costs at zero and a non-zero
        /// price, whose product has no repairlist entry, a non-zero buy_d price and a non-zero
        /// buyprice at office _ocode. Results are ordered by creation time, so the earliest sale
        /// comes first.
        /// </summary>
        private DataTable GetMissingData(string _ocode)
        {
            DataTable dtView = null;

            string sQry = "";

            sQry = "SELECT s.pcode, MIN(s.data_created) AS data_created, sm.dealdate";
            sQry += " FROM (((((sale_d AS s";
            sQry += " INNER JOIN sale_m as sm on (s.midx = sm.midx))";
            // With application code 53, pcode is compared to key_code directly. Otherwise CStr
            // converts pcode to text before the comparison.
            if (Program.G_APP_CODE == 53)
            {
                sQry += " LEFT JOIN repairlist AS r ON (s.pcode = r.key_code))";
            }
            else
            {
                sQry += " LEFT JOIN repairlist AS r ON (CStr(s.pcode) = r.key_code))";
            }
            sQry += " INNER JOIN product_m AS p ON (p.code = s.pcode))";
            sQry += " INNER JOIN product_d AS pd ON (p.code = pd.pcode))";
            sQry += " INNER JOIN buy_d AS bd ON (s.pcode = bd.pcode))";
            sQry += " WHERE";
            // Together with the LEFT JOIN, r.key_code IS NULL keeps only sales whose product has
            // no matching repairlist row.
            sQry += " s.cost_amt_backf = 0 AND s.cost_amt_backa = 0 AND s.price <> 0 AND r.key_code IS NULL";
            sQry += " AND bd.price <> 0 AND pd.buyprice <> 0";
            sQry += " AND pd.ocode = " + _ocode + "";
            // s.midx and s.data_created are grouping keys as well as s.pcode. A product sold in
            // several distinct lines therefore gives several rows, not a single earliest date.
            sQry += " GROUP BY s.pcode, s.midx, s.data_created, sm.dealdate";
            sQry += " ORDER BY s.data_created";
            dtView = GVar.Db.GetDataTable(sQry, true, true);

            if (dtView == null)
            {
                return null;
            }

            return dtView;
        }

       

        #endregion

        public delegate void DgMsgEvtSend(string strMsg);

        /// <summary>
        /// Zeroes cost_back and cost_back_novat on sales of set products (bmanage = 2 with a
        /// prodset row) dealt on or after _dtDate_Sub, where the product_d row belongs to office
        /// _iOcode_Sub. The caller's extra filters are then appended.
        /// </summary>
        private void SetOutTableCostInit(int _iOcode_Sub, DateTime _dtDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set)
        {
            string sQry = string.Empty;

            sQry += " UPDATE (((sale AS s ";
            sQry += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            sQry += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            sQry += " INNER JOIN prodset AS t on s.pcode = t.pcode )";
            sQry += " SET s.cost_back = 0 ";
            sQry += " , s.cost_back_novat = 0 ";
            // The date literal follows the database kind. MySQL takes a quoted 'yyyy-MM-dd'
            // string, the other engine a #yyyy-MM-dd# literal.
            if (Program.G_DBKIND == "MYSQL")
            {
                sQry += " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sQry += " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sQry += " AND s.qnt <> 0";
            sQry += " AND s.gatype <> 2";
            // _sWHERE and _sWHERE_Prod are appended as raw SQL. Each must begin with " AND ..." or
            // be empty to keep the WHERE clause valid.
            sQry += _sWHERE;
            sQry += _sWHERE_Prod;

            GVar.Db.ExecuteNonQuerySilent(sQry);
        }

        /// <summary>
        /// Range form of SetOutTableCostInit: resets cost_back and cost_back_novat to zero for the
        /// set-product sales dealt between _dtSDate_Sub and _dtEDate_Sub (both included), the rows
        /// whose components GetOutDataTable_Ver2_New reads and the worker adds back onto. The
        /// product_d row is matched on the sale's own ocode, which _sWHERE fixes to one office.
        /// </summary>
        private void SetCostInit_Ver2_New(DateTime _dtSDate_Sub, DateTime _dtEDate_Sub, string _sWHERE, string _sWHERE_Prod)
        {
            string sQry = string.Empty;

            sQry += " UPDATE (((sale AS s ";
            sQry += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            sQry += " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = s.ocode))";
            sQry += " INNER JOIN prodset AS t on s.pcode = t.pcode )";
            sQry += " SET s.cost_back = 0 ";
            sQry += " , s.cost_back_novat = 0 ";
            sQry += " WHERE s.dealdate between ? AND ?";
            sQry += " AND s.qnt <> 0";
            sQry += " AND s.gatype <> 2";
            sQry += _sWHERE;
            sQry += _sWHERE_Prod;

            // The two dates fill the ? placeholders in order. .Date drops the time, so the range
            // runs from midnight of the start day to midnight of the end day.
            GVar.Db.ExecuteNonQuerySilent(sQry, _dtSDate_Sub.Date, _dtEDate_Sub.Date);
        }

        /// <summary>
        /// ■ 상품별 원가계산 (선입선출 Ver2) : the per-item form of CalcBody_Ver2_New. Recomputes the
        /// first-in-first-out cost of product _sPcode at office _iOcode for every outflow from
        /// _dtDate on, with one ProdCalcMutilThreadOnly1_Ver2 worker, and waits for it.
        /// </summary>
        private void ProdCalc_FiFo_Ver2(int _iOcode, string _sPcode, DateTime _dtDate)
        {
            string sCalcBeginMonth, sCalcBeginDate, sCalcDateEd;
            string sWhereAdd1, sWhereAdd2, sWhereAdd3;
            DataTable dtOut = null;
            DataTable dtIn = null;
            DataTable dtBeg = null;

            // Opening stock month: receipts are read from its first day, outflows before _dtDate
            // are summed from that day to the day before _dtDate.
            GetCalcDates_Ver2(_dtDate, out sCalcBeginMonth, out sCalcBeginDate, out sCalcDateEd);
            int iSetYn = SetWhere_Ver2(_sPcode, _iOcode, out sWhereAdd1, out sWhereAdd2, out sWhereAdd3);

            // Costs are reset before any table is read, so the out tables see zeroed set-product
            // costs.
            SetOutTableCostInit(_iOcode, _dtDate, sWhereAdd1, sWhereAdd2, sWhereAdd3);

            //////////////////////////////출고, 기초재고출고
            if (Program.G_USERID_REAL == "customer0001")
            {
                dtOut = GetOutDataTable_Ver2_cosmic(_iOcode, _dtDate, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);
                dtBeg = GetOutBeforeDataTable_Ver2_cosmic(sCalcBeginDate, sCalcDateEd, sCalcBeginMonth, _iOcode, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);
            }
            else
            {
                dtOut = GetOutDataTable_Ver2(_iOcode, _dtDate, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);
                dtBeg = GetOutBeforeDataTable_Ver2(sCalcBeginDate, sCalcDateEd, sCalcBeginMonth, _iOcode, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);
            }

            //////////////////////////////입고
            dtIn = GetInDataTable_Ver2(sCalcBeginDate, sCalcDateEd, sCalcBeginMonth, _iOcode, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);

            // The event starts unsignalled. The worker gets it together with the three tables,
            // office _iOcode and index 0.
            ManualResetEvent doneEvent = new ManualResetEvent(false);
            ProdCalcMutilThreadOnly1_Ver2 olgData = new ProdCalcMutilThreadOnly1_Ver2(doneEvent, dtOut, dtIn, dtBeg, _MainForm, 0, _iOcode);
            ThreadPool.QueueUserWorkItem(olgData.ThreadPoolCallback, 0);

            // Blocks the calling thread until doneEvent is signalled, so the method returns only
            // after the queued work ends. Disposal comes after the wait, never before.
            doneEvent.WaitOne();
            doneEvent.Dispose();
        }

        /// <summary>
        /// ■ 공통 셋 구성품
        /// </summary>
        private string SetWhere_SetProd_Base(string _sPcode)
        {

            // _sPcode is pasted in unquoted, so it must be a numeric code.
            string strQry = "SELECT child_pcode FROM product_set AS pset WHERE pset.parent_pcode = " + _sPcode;

            DataTable dtPCode = GVar.Db.GetDataTable(strQry, true, true);

            string strPcode;
            if (dtPCode != null && dtPCode.Rows.Count > 0)
            {
                List<string> lChildPcodes = new List<string>();
                foreach (DataRow row in dtPCode.Rows)
                {
                    lChildPcodes.Add(row["child_pcode"].ToString());
                }
                strPcode = string.Join(",", lChildPcodes);
            }
            else
            {
                // "-1" is used when no child rows are found or the query returns null. This keeps
                // the IN list from being empty, which would be invalid SQL.
                strPcode = "-1";
            }

            // Example: children 101 and 205 give " AND d.pcode IN (101,205)".
            return " AND d.pcode IN (" + strPcode + ")";
        }

        /// <summary>
        /// ■ 공통 셋 구성품 (합포장)
        /// </summary>
        private string SetWhere_SetProd_SetTotal(string _sPcode)
        {

            string strQry = string.Empty;
            // A union of three lists, grouped to remove duplicates. The lists are the set's
            // children, each child's boru_code and each child's box_code.
            strQry = " SELECT a.child_pcode FROM";
            strQry += " (SELECT a.child_pcode";
            strQry += " FROM product_set AS a";
            strQry += " WHERE a.parent_pcode = " + _sPcode;
            strQry += " GROUP BY a.child_pcode";
            strQry += " UNION all";
            strQry += " SELECT ";
            // A null boru_code or box_code becomes 0, so 0 can appear in the list whenever a child
            // lacks either code.
            if (Program.G_DBKIND == "MYSQL")
            {
                strQry += " IFNULL(a.boru_code, 0) AS child_pcode ";
            }
            else
            {
                strQry += " IIF(ISNULL(a.boru_code), 0, a.boru_code) as child_pcode ";
            }
            strQry += " from product_m AS a";
            strQry += " INNER JOIN";
            strQry += " (SELECT a.child_pcode";
            strQry += " FROM product_set AS a";
            strQry += " WHERE a.parent_pcode = " + _sPcode;
            strQry += " GROUP BY a.child_pcode) AS b ON a.code = b.child_pcode";
            strQry += " UNION ALL";
            strQry += " SELECT ";
            if (Program.G_DBKIND == "MYSQL")
            {
                strQry += " IFNULL(a.box_code ,0)  AS child_pcode ";
            }
            else
            {
                strQry += " IIF(ISNULL(a.box_code), 0, a.box_code) as child_pcode ";
            }
            strQry += " from product_m AS a";
            strQry += " INNER JOIN";
            strQry += " (SELECT a.child_pcode";
            strQry += " FROM product_set AS a";
            strQry += " WHERE a.parent_pcode = " + _sPcode;
            strQry += " GROUP BY a.child_pcode) AS b ON a.code = b.child_pcode) AS a";
            strQry += " GROUP BY a.child_pcode";

            DataTable dtPCode = GVar.Db.GetDataTable(strQry, true, true);

            string strPcode;
            if (dtPCode != null && dtPCode.Rows.Count > 0)
            {
                List<string> lChildPcodes = new List<string>();
                foreach (DataRow row in dtPCode.Rows)
                {
                    lChildPcodes.Add(row["child_pcode"].ToString());
                }
                strPcode = string.Join(",", lChildPcodes);
            }
            else
            {
                strPcode = "-1";
            }

            // Unlike the other two helpers, this returns only the comma list with no " AND d.pcode
            // IN (...)" wrapper. Example: children 101, 102, a boru code 300 and one null box give
            // "0,101,102,300" in whatever order the query returns them.
            return strPcode;
        }

        /// <summary>
        /// ■ 공통 셋 구성품 (제품, 부룩, 박스)
        /// </summary>
        private string SetWhere_SetProd_Prod2(string _sPcode, string _sBoruCode, string _sBoxCode)
        {

            string strQry = string.Empty;
            strQry = "SELECT a.child_pcode FROM product_set AS a WHERE ";

            // An empty string means the code is absent. Each non-empty code adds another parent
            // whose children are collected along with _sPcode's.
            if (_sBoruCode == string.Empty && _sBoxCode == string.Empty)
            {
                strQry += " a.parent_pcode = " + _sPcode + "";
            }
            else if (_sBoruCode != string.Empty && _sBoxCode == string.Empty)
            {
                strQry += "(a.parent_pcode = " + _sPcode + "";
                strQry += " OR a.parent_pcode = " + _sBoruCode + ")";
            }
            else if (_sBoruCode == string.Empty && _sBoxCode != string.Empty)
            {
                strQry += "(a.parent_pcode = " + _sPcode + "";
                strQry += " OR a.parent_pcode = " + _sBoxCode + ")";
            }
            else if (_sBoruCode != string.Empty && _sBoxCode != string.Empty)
            {
                strQry += "(a.parent_pcode = " + _sPcode + "";
                strQry += " OR a.parent_pcode = " + _sBoruCode;
                strQry += " OR a.parent_pcode = " + _sBoxCode + ")";
            }

            // Grouping removes duplicates, so a child shared by the product and its boru or box
            // parent is listed once.
            strQry += " GROUP BY a.child_pcode";

            DataTable dtPCode = GVar.Db.GetDataTable(strQry, true, true);

            string strPcode;
            if (dtPCode != null && dtPCode.Rows.Count > 0)
            {
                List<string> lChildPcodes = new List<string>();
                foreach (DataRow row in dtPCode.Rows)
                {
                    lChildPcodes.Add(row["child_pcode"].ToString());
                }
                strPcode = string.Join(",", lChildPcodes);
            }
            else
            {
                strPcode = "-1";
            }

            // The clause filters on alias d, so the outer query must join product_d AS d.
            return " AND d.pcode IN (" + strPcode + ")";
        }

 
    }
}
