/*
 * Recalculates cost figures for a date range, handling one pcode/ocode row at a time. For each row
 * it works out which product codes count as the same item and clears the cost columns already
 * stored for those codes. It then reads four data sets for the row and hands them to a thread-pool
 * worker. All database reads and resets run one row at a time on the calling thread, and each
 * worker is paired with its own ManualResetEvent. Once every event is signalled, each row is
 * registered in calclist_temp and ViewPercent_New runs once. Filters are passed around as SQL text
 * written for the aliases s and d, and the reset method rewrites them to fit each table it
 * updates.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Threading;

using MjLib;
using System.CodeDom;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.NetworkInformation;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Drawing.Text;
using System.Collections.Concurrent;
using CaldeRel;

namespace CaldeRel
{
    partial class ProdCalc
    {
        /// <summary>
        /// _dtTable must supply pcode and ocode columns holding integer text in every row, since
        /// ocode goes through int.Parse and pcode is pasted into SQL unquoted. _iCalcType picks
        /// which cost columns are reset: 0 means the backf pair and any other value the backa pair.
        /// _sBaseMonth is only passed on to calclist_temp and ViewPercent_New.
        /// </summary>
        private void CalcBody_Ver3(DataTable _dtTable, DateTime _dtSDate, DateTime _dtEDate, string _sBaseMonth, int _iCalcType)
        {
            int iLoopCnt = 0;

            string sBoruCode = string.Empty;
            string sWHERE_Prod2 = string.Empty;
            string sWHERE_Set = string.Empty;
            string sBoxCode = string.Empty;
            string sWHERE = string.Empty;
            string sWHERE_Prod = string.Empty;


            int nProdType;
            DataTable dt1 = null;
            DataTable dt2 = null;
            DataTable dt3 = null;
            DataTable dt4 = null;
            DataTable dt5 = null;

            // The begin month sets the lower bound of the dt2, dt3 and dt4 reads below, through
            // sDate and sPrevYm.
            string sBeginMonth = GetLastBeginMonth_Ver3(_dtSDate);
            string sPrevYm = string.Empty;
            string sDate = string.Empty;
            // A "0000-00" result means no begin month applies, so sPrevYm becomes "0" and sDate a
            // fixed earliest-date literal chosen per database kind.
            if (sBeginMonth != "0000-00")
            {
                // A begin month in yyyy-MM form becomes yyyyMM here and the first day of that
                // month in sDate.
                sPrevYm = sBeginMonth.Replace("-", "");
                sDate = sBeginMonth + "-01";
            }
            else
            {
                sPrevYm = "0";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sDate = "0000-00-00";
                }
                else
                {
                    sDate = "0000-01-01";
                }
            }
            // Day before the range start; it closes the window for dt3 and dt4, so those reads
            // never overlap the dt1 range, which starts on _dtSDate.
            string sPrevDate = _dtSDate.AddDays(-1).Date.ToString("yyyy-MM-dd");
            #region [쓰레드]
            // One event and one worker per input row, both indexed by the loop counter, so event i
            // always belongs to worker i.
            ManualResetEvent[] manualEvents = new ManualResetEvent[_dtTable.Rows.Count];
            ProdCalcMutilThread_Ver3[] threadArray = new ProdCalcMutilThread_Ver3[_dtTable.Rows.Count];

            iLoopCnt = 0;
            for (; iLoopCnt < _dtTable.Rows.Count; iLoopCnt++)
            {
                // Tables and codes are cleared on each pass so nothing from the previous product
                // carries into this one; dt4 is always reassigned further down.
                dt1 = null;
                dt2 = null;
                dt3 = null;
                dt5 = null;

                sBoruCode = string.Empty;
                sWHERE_Prod2 = string.Empty;
                sWHERE_Set = string.Empty;
                sBoxCode = string.Empty;

                DataRow oDRow = _dtTable.Rows[iLoopCnt];
                #region [기초금액을 뽑기위해 추가]
                string sPcode = oDRow["pcode"].ToString();
                int iOcode = int.Parse(oDRow["ocode"].ToString());
                string sOver = string.Empty;
                string sSQL = "SELECT set_yn, boru_code, box_code FROM product_m WHERE code = " + sPcode;
                dt5 = GVar.Db2.GetDataTable(sSQL, true, true);
                // If the lookup fails, the product is treated as a single item with no alternate
                // codes. nProdType=1 means a single item and 2 means a set.
                if (dt5 == null)
                {
                    nProdType = 1;
                    sBoruCode = string.Empty;
                    sBoxCode = string.Empty;
                }
                else if (dt5.Rows.Count == 1)
                {
                    // set_yn picks the branch: 0 keeps the product's own alternate codes, 1
                    // expands it as a set, and any other value is resolved through its children.
                    // int.Parse throws if set_yn is empty or not numeric.
                    if (int.Parse(dt5.Rows[0]["set_yn"].ToString()) == 0) //낱개 구성
                    {
                        nProdType = 1;
                        sBoruCode = dt5.Rows[0]["boru_code"].ToString();
                        sBoxCode = dt5.Rows[0]["box_code"].ToString();
                    }
                    else if (int.Parse(dt5.Rows[0]["set_yn"].ToString()) == 1)   //세트 구성
                    {
                        nProdType = 2;
                        sBoruCode = string.Empty;
                        sBoxCode = string.Empty;
                        // sOver lists every child of the set plus each child's boru_code and
                        // box_code, and the outer GROUP BY removes duplicates. Example: children
                        // 11 and 12, where 11 has boru_code 21 and neither child has a box_code.
                        // The three branches yield 11, 12, then 21, 0, then 0, 0, and grouping
                        // leaves 11, 12, 21, 0.
                        sOver = " SELECT a.child_pcode FROM";
                        sOver += " (SELECT a.child_pcode";
                        sOver += " FROM product_set AS a";
                        sOver += " WHERE a.parent_pcode = " + sPcode;
                        sOver += " GROUP BY a.child_pcode";
                        sOver += " UNION all";
                        sOver += " SELECT ";
                        // IFNULL on MySQL and IIF(ISNULL(...)) on the other database kind both put
                        // 0 in place of a null code.
                        if (Program.G_DBKIND == "MYSQL")
                        {
                            sOver += " IFNULL(a.boru_code, 0) AS child_pcode ";
                        }
                        else
                        {
                            sOver += " IIF(ISNULL(a.boru_code), 0, a.boru_code) as child_pcode ";
                        }
                        sOver += " from product_m AS a";
                        sOver += " INNER JOIN";
                        sOver += " (SELECT a.child_pcode";
                        sOver += " FROM product_set AS a";
                        sOver += " WHERE a.parent_pcode = " + sPcode;
                        sOver += " GROUP BY a.child_pcode) AS b ON a.code = b.child_pcode";
                        sOver += " UNION ALL";
                        sOver += " SELECT ";
                        if (Program.G_DBKIND == "MYSQL")
                        {
                            sOver += " IFNULL(a.box_code ,0)  AS child_pcode ";
                        }
                        else
                        {
                            sOver += " IIF(ISNULL(a.box_code), 0, a.box_code) as child_pcode ";
                        }
                        sOver += " from product_m AS a";
                        sOver += " INNER JOIN";
                        sOver += " (SELECT a.child_pcode";
                        sOver += " FROM product_set AS a";
                        sOver += " WHERE a.parent_pcode = " + sPcode;
                        sOver += " GROUP BY a.child_pcode) AS b ON a.code = b.child_pcode) AS a";
                        sOver += " GROUP BY a.child_pcode";
                    }
                    else //플라스틱 구성
                    {
                        // For any other set_yn, a product with exactly one child is calculated as
                        // that child, taking the child's code and alternate codes as a single
                        // item. sPcode is replaced for every filter below, but IntCalcList_Temp_V3
                        // still receives the row's original pcode. With zero or several children,
                        // or a failed query, the product stays a set without sOver, so only its
                        // own children match sWHERE_Prod2.
                        dt5 = null;
                        nProdType = 2;
                        sBoruCode = string.Empty;
                        sBoxCode = string.Empty;
                        sSQL = "SELECT a.code, a.boru_code, a.box_code FROM product_m AS a";
                        sSQL += " INNER JOIN(SELECT a.child_pcode FROM product_set AS a";
                        sSQL += " WHERE";
                        sSQL += " a.parent_pcode = " + sPcode;
                        sSQL += " ) AS b ON a.code = b.child_pcode";
                        dt5 = GVar.Db2.GetDataTable(sSQL, true, true);
                        if (dt5 != null)
                        {
                            if (dt5.Rows.Count == 1)
                            {
                                nProdType = 1;
                                sPcode = dt5.Rows[0]["code"].ToString();
                                sBoruCode = dt5.Rows[0]["boru_code"].ToString();
                                sBoxCode = dt5.Rows[0]["box_code"].ToString();
                            }
                        }
                    }
                }
                else
                {
                    // Zero or several product_m rows for the code are also treated as a single
                    // item with no alternate codes.
                    nProdType = 1;
                    sBoruCode = string.Empty;
                    sBoxCode = string.Empty;
                }
                #endregion
                sWHERE_Prod2 = string.Empty;
                sWHERE_Set = string.Empty;
                
                // sWHERE_Prod2 restricts d.pcode to the children of this product and of its alternate
                // codes. A set uses its expanded sOver list instead. An empty boru_code or
                // box_code is simply left out of the OR list.
                if (sOver == string.Empty)
                {
                    sWHERE_Prod2 = " AND d.pcode in (SELECT a.child_pcode";
                    sWHERE_Prod2 += " FROM product_set AS a";
                    sWHERE_Prod2 += " WHERE";
                    if (sBoruCode == string.Empty && sBoxCode == string.Empty)
                    {
                        sWHERE_Prod2 += " a.parent_pcode = " + sPcode;
                    }
                    else if (sBoruCode != string.Empty && sBoxCode == string.Empty)
                    {
                        sWHERE_Prod2 += "(a.parent_pcode = " + sPcode;
                        sWHERE_Prod2 += " OR a.parent_pcode = " + sBoruCode;
                        sWHERE_Prod2 += ")";
                    }
                    else if (sBoruCode == string.Empty && sBoxCode != string.Empty)
                    {
                        sWHERE_Prod2 += "(a.parent_pcode = " + sPcode;
                        sWHERE_Prod2 += " OR a.parent_pcode = " + sBoxCode;
                        sWHERE_Prod2 += ")";
                    }
                    else if (sBoruCode != string.Empty && sBoxCode != string.Empty)
                    {
                        sWHERE_Prod2 += "(a.parent_pcode = " + sPcode;
                        sWHERE_Prod2 += " OR a.parent_pcode = " + sBoruCode;
                        sWHERE_Prod2 += " OR a.parent_pcode = " + sBoxCode;
                        sWHERE_Prod2 += ")";
                    }
                    sWHERE_Prod2 += " GROUP BY a.child_pcode)";
                }
                else
                {
                    sWHERE_Prod2 = " AND d.pcode in (";
                    sWHERE_Prod2 += sOver;
                    sWHERE_Prod2 += " )";
                }


                // sWHERE is written for the aliases s (sale_m) and d (sale_d). SetCostInit_Ver3
                // renames these parts for tables that use other aliases or columns.
                sWHERE = " AND s.ocode = " + iOcode.ToString();
                sWHERE += " AND d.pcode <> 1"; //택배비 제외



                // sWHERE_Prod matches lines of the product itself: its code plus any non-empty
                // alternate codes. For example, pcode 7 with boru_code 8 and no box_code gives "
                // AND (d.pcode = 7 OR d.pcode = 8)".
                if (sOver == string.Empty)
                {
                    if (sBoruCode == string.Empty && sBoxCode == string.Empty)
                    {
                        sWHERE_Prod = " AND d.pcode = " + sPcode;
                    }
                    else if (sBoruCode != string.Empty && sBoxCode == string.Empty)
                    {
                        sWHERE_Prod = " AND (d.pcode = " + sPcode;
                        sWHERE_Prod += " OR d.pcode = " + sBoruCode;
                        sWHERE_Prod += ")";
                    }
                    else if (sBoruCode == string.Empty && sBoxCode != string.Empty)
                    {
                        sWHERE_Prod = " AND (d.pcode = " + sPcode;
                        sWHERE_Prod += " OR d.pcode = " + sBoxCode;
                        sWHERE_Prod += ")";
                    }
                    else if (sBoruCode != string.Empty && sBoxCode != string.Empty)
                    {
                        sWHERE_Prod = " AND (d.pcode = " + sPcode;
                        sWHERE_Prod += " OR d.pcode = " + sBoruCode;
                        sWHERE_Prod += " OR d.pcode = " + sBoxCode;
                        sWHERE_Prod += ")";
                    }
                }
                else
                {
                    // For a set, the product's own code is accepted alongside everything in the
                    // expanded sOver list.
                    sWHERE_Prod = " AND (d.pcode in (";
                    sWHERE_Prod += sOver;
                    sWHERE_Prod += ")";
                    sWHERE_Prod += " OR d.pcode = " + sPcode;
                    sWHERE_Prod += ")";
                }
                // For sets, sWHERE_Set further limits rows to the direct children from product_set.
                if (nProdType == 2)
                {
                    sWHERE_Set = " AND d.pcode in ( select child_pcode from product_set as pset where pset.parent_pcode = " + sPcode + ")";
                }

                // 매출 초기화
                SetCostInit_Ver3(_dtSDate, _dtEDate, sWHERE, sWHERE_Prod, _iCalcType);

                // The cost reset above runs before these reads for the same product. dt1 covers
                // the requested range. dt2 runs from sDate to the range end and also gets the
                // begin month and calc type. dt3 and dt4 both cover sDate up to the day before the
                // range start, and dt4 uses the same method as dt1 over that earlier window.
                dt1 = GetOutDataTable_Ver3_Between(iOcode, _dtSDate.ToString("yyyy-MM-dd"), _dtEDate.ToString("yyyy-MM-dd"), sWHERE, sWHERE_Prod, sWHERE_Set, nProdType, sWHERE_Prod2);
                dt2 = GetInDataTable_Ver3_Between(sDate, _dtEDate.ToString("yyyy-MM-dd"), sPrevYm, iOcode, sWHERE, sWHERE_Prod, sWHERE_Set, nProdType, _iCalcType, sWHERE_Prod2);
                dt3 = GetOutBeforeDataTable_Ver3_Between(sDate, sPrevDate, sPrevYm, iOcode, sWHERE, sWHERE_Prod, sWHERE_Set, nProdType, sWHERE_Prod2);
                dt4 = GetOutDataTable_Ver3_Between(iOcode, sDate, sPrevDate, sWHERE, sWHERE_Prod, sWHERE_Set, nProdType, sWHERE_Prod2);


                // The event starts unsignalled. The worker receives it together with the four
                // tables, the main form, the row index, ocode and calc type.
                manualEvents[iLoopCnt] = new ManualResetEvent(false);
                ProdCalcMutilThread_Ver3 prodCalc = new ProdCalcMutilThread_Ver3(manualEvents[iLoopCnt], dt1, dt2, dt3, dt4, this._MainForm, iLoopCnt, iOcode, _iCalcType);
                threadArray[iLoopCnt] = prodCalc;
                // The loop index is passed as the callback state; the worker is also kept in
                // threadArray for the whole run.
                ThreadPool.QueueUserWorkItem(new WaitCallback(prodCalc.ThreadPoolCallback), iLoopCnt);
            }
            // Blocks this thread until every row's event is signalled. The events are disposed
            // only after that, so each one stays valid for the full wait.
            WaitHandle.WaitAll(manualEvents);
            foreach (ManualResetEvent manualEvent in manualEvents) manualEvent.Dispose();

            iLoopCnt = 0;
            // Runs only after every worker has finished, using each input row's original pcode and
            // ocode rather than any child code substituted above.
            for (; iLoopCnt < _dtTable.Rows.Count; iLoopCnt++)
            {
                IntCalcList_Temp_V3(_dtTable.Rows[iLoopCnt]["pcode"].ToString(), int.Parse(_dtTable.Rows[iLoopCnt]["ocode"].ToString()), _sBaseMonth, _iCalcType);
            }
            


            #endregion
            // Called once, after every row has been registered.
            ViewPercent_New(_sBaseMonth);
        }

        /// <summary>
        /// Adds a calclist_temp row for this pcode, ocode, base month and calc type unless a
        /// matching row already exists, so repeated runs do not duplicate it. If the lookup returns
        /// null, nothing is inserted.
        /// </summary>
        private void IntCalcList_Temp_V3(string _sPcode, int _iOcode, string _sBaseMonth, int _iCalcType)
        {
            string sSQL = string.Empty;
            DataTable dtpass = null;
            // A null base month becomes an empty string, and single quotes are doubled so the
            // value can sit inside a quoted SQL literal; O'B becomes O''B.
            string sBaseMonth = (_sBaseMonth ?? string.Empty).Replace("'", "''");



            sSQL = "SELECT * FROM calclist_temp AS a WHERE a.pcode = " + _sPcode + " and a.ocode = " + _iOcode.ToString() + " and a.basem = '" + sBaseMonth + "' and a.calctype = " + _iCalcType.ToString();
            dtpass = GVar.Db2.GetDataTable(sSQL, true, true);
            if (dtpass == null)
            {
                return;
            }
            else
            {
                if (dtpass.Rows.Count == 0)
                {
                    GVar.Db2.ExecuteNonQuerySilent("INSERT INTO calclist_temp (pcode, ocode, basem, calctype) VALUES(" + _sPcode + "," + _iOcode.ToString() + ",'" + sBaseMonth + "', " + _iCalcType.ToString() + ")");
                }
            }
        }

        /// <summary>
        /// Returns the begin month as yyyy-MM text, or "0000-00" when none applies. The saved
        /// option wins when the date falls after it; otherwise the latest customer_begin_balance
        /// month not after the date is used.
        /// </summary>
        private string GetLastBeginMonth_Ver3(DateTime _dtDate)
        {
            string sValue = string.Empty;
            string sSQL = string.Empty;
            int iDate = 0;

            // 최종기초년월 옵션을 가져온다
            sValue = OptionGetValue("최종기초년월", "000000");
            // The default "000000" stands for an unset option. Any other value must be six digits,
            // because it is parsed as an integer and cut at offsets 0 and 4.
            if (sValue == "000000")
            {
                return "0000-00";
            }

            // yyyyMM as an integer, so comparing months is a plain numeric comparison.
            iDate = int.Parse(_dtDate.ToString("yyyyMM"));

            // DateTime.MinValue formats to a number far below any six-digit option, so it is
            // tested separately in order to return the option as well.
            if (_dtDate == DateTime.MinValue || iDate > int.Parse(sValue))
            {
                return string.Format("{0}-{1}", sValue.Substring(0, 4), sValue.Substring(4, 2));
            }

            // 기초입력기준일까지 월 중에서 가장 큰년월...
            sSQL = string.Format("SELECT MAX(yyyymm) FROM customer_begin_balance WHERE yyyymm <= {0}", iDate);

            // Only months up to the date's own month qualify, so a balance month later than the
            // date is ignored.
            sValue = GVar.Db2.ExecuteScalar(sSQL, true);
            // An empty result or "0" means no balance month exists, so the caller falls back to
            // the earliest-date path.
            if (sValue == string.Empty || sValue == "0")
            {
                sValue = "0000-00";
            }
            else
            {
                // A yyyyMM result gets a dash after the year, giving yyyy-MM.
                sValue = sValue.Insert(4, "-");
            }

            return sValue;
        }
        /// <summary>
        /// Clears the stored cost columns in every table touched by the recalculation, limited to
        /// the date range, nonzero quantities and the given filters. _iCalcType 0 clears the backf
        /// pair and any other value the backa pair. The filters arrive written for s and d, so each
        /// statement renames them to its own aliases or columns before appending them.
        /// </summary>
        private void SetCostInit_Ver3(DateTime _dtSDate_Sub, DateTime _dtEDate_Sub, string _sWHERE, string _sWHERE_Prod, int _iCalcType)
        {
            string sSQL = string.Empty;
            string sTemp = string.Empty;

            // 여러번 사용할까바...
            sTemp = "";
            sTemp += " UPDATE sale_m AS s";
            sTemp += " INNER JOIN sale_d AS d ON s.midx = d.midx SET";
            if (_iCalcType == 0)
            {
                sTemp += " d.cost_amt_backf = 0";
                sTemp += " , d.cost_amt_backf_novat = 0";
            }
            else
            {
                sTemp += " d.cost_amt_backa = 0";
                sTemp += " , d.cost_amt_backa_novat = 0";
            }
            // Naming data_updated in SET with its own value means a column defined to update
            // automatically on change keeps its stored value.
            sTemp += " , d.data_updated = d.data_updated ";
            sTemp += " WHERE";
            // MySQL gets quoted date strings and the other database kind gets #-delimited dates;
            // BETWEEN includes both ends of the range.
            if (Program.G_DBKIND == "MYSQL")
            {
                sTemp += " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sTemp += " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }

            sTemp += " AND d.qty <> 0";
            sTemp += _sWHERE;
            sTemp += _sWHERE_Prod;




            GVar.Db2.ExecuteNonQuerySilent(sTemp);

            // 출고초기화
            sTemp = "";
            // sale_d_set rows are matched through their sale lines. The derived table selects midx
            // values using the same filters as above, and there s and d still mean sale_m and
            // sale_d, so no renaming is needed.
            sTemp += " UPDATE sale_d_set AS s";
            sTemp += " INNER JOIN(";
            sTemp += " SELECT s.midx";
            sTemp += " FROM sale_m AS s";
            sTemp += " INNER JOIN sale_d AS d ON s.midx = d.midx";
            sTemp += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sTemp += " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sTemp += " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sTemp += " AND d.qty <> 0";
            sTemp += _sWHERE;
            sTemp += _sWHERE_Prod;
            // Outside the derived table, s is sale_d_set, so the SET below clears sale_d_set's
            // columns and not sale_m's.
            sTemp += " ) AS d ON s.midx = d.midx ";
            if (_iCalcType == 0)
            {
                sTemp += " SET s.cost_amt_backf = 0, s.cost_amt_backf_novat = 0 ";
            }
            else
            {
                sTemp += " SET s.cost_amt_backa = 0, s.cost_amt_backa_novat = 0 ";
            }
            sTemp += " , s.data_updated = s.data_updated ";



            GVar.Db2.ExecuteNonQuerySilent(sTemp);



            // 입고수불초기화
            sTemp = "";
            // stock_move keeps pcode, ocode_o and scode_o on the same row under alias s, so the
            // filters are renamed before they are appended.
            sTemp += " UPDATE stock_move AS s SET";

            if (_iCalcType == 0)
            {
                sTemp += " s.price_backf = 0";
                sTemp += " , s.price_backf_novat = 0";
            }
            else
            {
                sTemp += " s.price_backa = 0";
                sTemp += " , s.price_backa_novat = 0";
            }
            sTemp += " , data_updated = data_updated ";

            sTemp += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sTemp += " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sTemp += " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sTemp += " AND s.qty <> 0";

            // For example, " AND s.ocode = 5 AND d.pcode <> 1" becomes " AND s.ocode_o = 5 AND
            // s.pcode <> 1".
            sSQL = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sSQL = sSQL.Replace("s.scode", "s.scode_o");
            sSQL = sSQL.Replace("d.pcode", "s.pcode");
            sTemp += sSQL;
            sSQL = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sTemp += sSQL;
            GVar.Db2.ExecuteNonQuerySilent(sTemp);
            // 입고수불초기화
            sTemp = "";
            // stock_edit is cleared only for negative quantities, and its ocode keeps the name
            // s.ocode, so only d.pcode is renamed.
            sTemp += " UPDATE stock_edit AS s SET";

            if (_iCalcType == 0)
            {
                sTemp += " s.price_backf = 0";
                sTemp += " , s.price_backf_novat = 0";
            }
            else
            {
                sTemp += " s.price_backa = 0";
                sTemp += " , s.price_backa_novat = 0";
            }
            sTemp += " , data_updated = data_updated ";

            sTemp += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sTemp += " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sTemp += " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sTemp += " AND s.qty < 0";

            sSQL = _sWHERE.Replace("d.pcode", "s.pcode");
            sTemp += sSQL;
            sSQL = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sTemp += sSQL;
            GVar.Db2.ExecuteNonQuerySilent(sTemp);


            #region [옵션 사용시 - makelist 초기화]
            // Make-list costs are cleared only when both G_JEGO3YN and G_bCalcMake are set.
            if (Program.G_JEGO3YN && Program.G_bCalcMake)
            {
                // 만든 닷수를 초기화
                sTemp = "";
                // For makemode 1 the makelist_m header columns are cleared. For makemode 0 the
                // next statement clears the makelist_d lines instead and checks ocode, scode and
                // pcode on those lines.
                sTemp += " UPDATE makelist_m AS s SET";

                if (_iCalcType == 0)
                {
                    sTemp += " s.price_backf = 0";
                    sTemp += " , s.price_backf_novat = 0";
                }
                else
                {
                    sTemp += " s.price_backa = 0";
                    sTemp += " , s.price_backa_novat = 0";
                }

                sTemp += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sTemp += " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sTemp += " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sTemp += " AND s.qty <> 0";
                sTemp += " AND s.makemode = 1";
                sSQL = _sWHERE.Replace("d.pcode", "s.pcode");
                sTemp += sSQL;
                sSQL = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sTemp += sSQL;
                GVar.Db2.ExecuteNonQuerySilent(sTemp);

                // 만든 닷수를 초기화
                sTemp = "";
                sTemp += " UPDATE makelist_m AS s";
                sTemp += " INNER JOIN makelist_d AS b ON s.midx = b.midx";
                sTemp += " SET";

                if (_iCalcType == 0)
                {
                    sTemp += " b.price_backf = 0";
                    sTemp += " , b.price_backf_novat = 0";
                }
                else
                {
                    sTemp += " b.price_backa = 0";
                    sTemp += " , b.price_backa_novat = 0";
                }

                sTemp += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sTemp += " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sTemp += " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sTemp += " AND s.makemode = 0";
                sTemp += " AND b.qty <> 0";
                sSQL = _sWHERE.Replace("s.ocode", "b.ocode");
                sSQL = sSQL.Replace("s.scode", "b.scode");
                sSQL = sSQL.Replace("d.pcode", "b.pcode");
                sTemp += sSQL;
                sSQL = _sWHERE_Prod.Replace("d.pcode", "b.pcode");
                sTemp += sSQL;
                GVar.Db2.ExecuteNonQuerySilent(sTemp);
            }
            #endregion
            #region [수수료초기화]
            // With G_WORIYN set, makeord_wori_w lines joined to sale_ord_m by midx are cleared.
            // The date comes from the sale_ord_m header, while ocode, scode and pcode are checked
            // on the joined line b.
            if (Program.G_WORIYN)
            {
                sTemp = "";
                sTemp += " UPDATE sale_ord_m AS s";
                sTemp += " INNER JOIN makeord_wori_w AS b ON s.midx = b.midx";
                sTemp += " SET";

                if (_iCalcType == 0)
                {
                    sTemp += " b.price_backf = 0";
                    sTemp += " , b.price_backf_novat = 0";
                }
                else
                {
                    sTemp += " b.price_backa = 0";
                    sTemp += " , b.price_backa_novat = 0";
                }

                sTemp += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sTemp += " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sTemp += " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sTemp += " AND b.qty <> 0";
                sSQL = _sWHERE.Replace("s.ocode", "b.ocode");
                sSQL = sSQL.Replace("s.scode", "b.scode");
                sSQL = sSQL.Replace("d.pcode", "b.pcode");
                sTemp += sSQL;
                sSQL = _sWHERE_Prod.Replace("d.pcode", "b.pcode");
                sTemp += sSQL;



                GVar.Db2.ExecuteNonQuerySilent(sTemp);
            }
            #endregion
        }
    }
}
