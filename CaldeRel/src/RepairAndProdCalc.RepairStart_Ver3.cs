/*
 * Repairs derived totals in the database for requests queued in repairlist. RepairStart_Ver3 picks
 * pending balance (type 2) and stock (type 1) requests older than four hours and marks them
 * started. It then sets the shared Program.G_sLastMon and G_sDateForm fields from the last begin
 * month and hands the rows to RepairBody_Ver3, which dispatches each request and writes back an
 * end or pending state. CurrentStockRepair_Ver3 rebuilds stock_current for one product from the
 * begin stock plus every movement since that month. BfValueCreate_Ver3 rebuilds a customer's
 * earlier payable and receivable from its begin balance plus dealings up to thirty days ago. Both
 * SQL builders read the two shared date fields, so those must be set first, and both use MySQL
 * syntax when G_DBKIND is MYSQL and #date# / DATEADD syntax otherwise.
 */
using System;

using System.Linq;

using MjLib.DB;
using System.Data;

using System.Windows.Forms;
using System.Data.SqlClient;

namespace CaldeRel
{
    internal partial class RepairAndProdCalc
    {
        /// <summary>
        /// Recomputes a customer's balance as of thirty days ago, once for the purchase side
        /// (written to bef_arrear) and once for the sales side (written to bef_recvbl). Returns
        /// false for a non-numeric code, a failed UPDATE or any exception. Returns true when the
        /// customer has no begin-balance row for the month, in which case nothing is written for
        /// that side.
        /// </summary>
        private bool BfValueCreate_Ver3(string _sCcode)
        {
            string sTable1 = string.Empty;
            string sTable2 = string.Empty;
            string sFirstValue = string.Empty;
            string sSecondValue = string.Empty;
            string sRecvbl = string.Empty;
            string sSelect = string.Empty;
            string sQuery = string.Empty;

            long lCcode;
            // A code that does not parse as a long, such as "12A" or an empty string, returns
            // false before any query is built.
            if (!long.TryParse(_sCcode, out lCcode))
            {
                return false;
            }

            try
            {

                // Pass 0 pairs purchase documents with payments and pass 1 pairs sales documents
                // with receipts. The loop index also serves as the biztype filter below.
                for (int i = 0; i < 2; i++)
                {
                    if (i == 0)
                    {
                        sTable1 = "buy_m";
                        sTable2 = "buy_d";
                        sFirstValue = "payment";
                        sSecondValue = "begin_arrear";
                        sRecvbl = "bef_arrear";
                    }
                    else
                    {
                        sTable1 = "sale_m";
                        sTable2 = "sale_d";
                        sFirstValue = "receive";
                        sSecondValue = "begin_recvbl";
                        sRecvbl = "bef_recvbl";
                    }

                    // Loads the customer together with its begin balance for the pass, taken from
                    // the begin-balance row of the last begin month.
                    sSelect = @"SELECT  c.code, c.code1, c.comp_name, b." + sSecondValue + ", c." + sRecvbl +
                                @" FROM customers AS c";
                    // The dashes are stripped so the yyyy-MM text compares against the numeric
                    // yyyymm column. With "0000-00" this becomes 000000.
                    sSelect += @" INNER JOIN customer_begin_balance AS b ON (c.code = b.ccode AND b.yyyymm = " + CaldeRel.Program.G_sLastMon.Replace("-", "") + ")";
                    // biztype 2 matches on both passes, 0 only on the purchase pass and 1 only on
                    // the sales pass. A type 2 customer therefore gets both columns rebuilt.
                    sSelect += @" WHERE (c.biztype = 2 OR c.biztype = " + i.ToString() + ")";
                    sSelect += " AND c.code = " + _sCcode;
                    sSelect += " ORDER BY c.code";

                    DataTable dt = CaldeRel.GVar.Db.GetDataTable(sSelect, true, false);

                    // Without a begin-balance row nothing is recalculated, and the stored earlier
                    // balance is left as it is.
                    if (dt.Rows.Count != 0)
                    {
                        // First branch of a UNION ALL: the customer's document detail amounts,
                        // summed as a positive contribution.
                        sSelect = @"SELECT m.ccode, SUM(d.tot_amt) AS sumval FROM " + sTable1 + @" AS m";
                        sSelect += @" INNER JOIN " + sTable2 + @" AS d ON (m.midx = d.midx)";
                        sSelect += @" WHERE d.tot_amt <> 0";
                        // The lower date bound from G_sDateForm is added only when a begin month
                        // exists. With "0000-00" every document up to the cutoff counts. MySQL
                        // gets a quoted date and the other engine a #date# literal.
                        if (CaldeRel.Program.G_DBKIND == "MYSQL")
                        {
                            if (CaldeRel.Program.G_sLastMon != "0000-00")
                            {
                                sSelect += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                            }
                        }
                        else
                        {
                            if (CaldeRel.Program.G_sLastMon != "0000-00")
                            {
                                sSelect += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                            }
                        }

                        if (CaldeRel.Program.G_DBKIND == "MYSQL")
                        {
                            // Upper bound: only dealings at least thirty days old are summed,
                            // which matches the bef_date stamped below.
                            sSelect += " AND m.dealdate <= ADDDATE(CURDATE(),-30) ";
                        }
                        else
                        {
                            sSelect += " AND m.dealdate <=  DATEADD('D', -30, now()) ";
                        }
                        
                        sSelect += " AND m.ccode = " + _sCcode;
                        sSelect += @" GROUP BY m.ccode";
                        sSelect += " UNION ALL";

                        // Second branch: payments (pass 0) or receipts (pass 1), negated so they
                        // reduce the balance. Amount, dc and usepoint all count as settlement.
                        sSelect += @" SELECT ccode, SUM(amount + dc + usepoint) * -1 AS sumval FROM " + sFirstValue;
                        sSelect += " WHERE amount + dc + usepoint <> 0";

                        if (CaldeRel.Program.G_DBKIND == "MYSQL")
                        {
                            if (CaldeRel.Program.G_sLastMon != "0000-00")
                            {
                                sSelect += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                            }
                        }
                        else
                        {
                            if (CaldeRel.Program.G_sLastMon != "0000-00")
                            {
                                sSelect += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                            }
                        }

                        if (CaldeRel.Program.G_DBKIND == "MYSQL")
                        {
                            sSelect += " AND dealdate <= ADDDATE(CURDATE(),-30) ";
                        }
                        else
                        {
                            sSelect += " AND dealdate <= DATEADD('D', -30, now()) ";
                        }
                        
                        sSelect += " AND ccode = " + _sCcode;
                        sSelect += " GROUP BY ccode";

                        // Each branch is filtered and grouped on this one ccode, so at most two
                        // rows come back, and each one is added to the begin value.
                        DataTable dtTemp = CaldeRel.GVar.Db.GetDataTable(sSelect, true, false);

                        foreach (System.Data.DataRow drwTemp in dt.Rows)
                        {
                            // The begin value and each sum go through double and are rounded to 5
                            // decimals before becoming decimal. Worked case: begin 100000,
                            // purchases 50000 and payments -30000 give 100000 + 50000 - 30000 =
                            // 120000.
                            decimal dec = Convert.ToDecimal(Math.Round(Convert.ToDouble(drwTemp[sSecondValue].ToString()), 5));

                            if (dtTemp.Rows.Count > 0)
                            {
                                // The DataTable filter selects the sums for this customer's code.
                                // Because both queries are restricted to the same code, it matches
                                // every row of dtTemp.
                                foreach (System.Data.DataRow drw2 in dtTemp.Select(" ccode = " + drwTemp["code"].ToString()))
                                {
                                    decimal decSc = Convert.ToDecimal(Math.Round(Convert.ToDouble(drw2["sumval"].ToString()), 5));
                                    dec = dec + decSc;
                                }
                            }

                            // Writes the rebuilt figure into the pass's column. bef_date gets the
                            // same thirty-days-ago cutoff that bounded the sums, so the value and
                            // its date stay consistent.
                            sQuery = " UPDATE customers";
                            sQuery += " SET " + sRecvbl + " = " + dec.ToString();

                            if (CaldeRel.Program.G_DBKIND == "MYSQL")
                            {
                                sQuery += ", bef_date = ADDDATE(CURDATE(),-30)";
                            }
                            else
                            {
                                sQuery += ", bef_date = DATEADD('D', -30, now())";
                            }

                            sQuery += " WHERE code = " + drwTemp["code"].ToString();

                            // A negative result ends the method with false. If this happens on the
                            // sales pass, the purchase pass's update is already written and stays.
                            if (CaldeRel.GVar.Db.ExecuteNonQuerySilent(sQuery) < 0)
                            {
                                return false;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception while building, reading or writing is logged with its full text
                // and turns into false. In that case the per-office step below does not run.
                CaldeRel.GVar.logGlobal.WriteLineExceptionError("[잔액점검복구오류]", e.ToString());
                return false;
            }

            // 2025-03-05 단일사업장이거나, 사업장별 잔액 계산하지 않을 경우 Skip
            if (OptionGetValue("addon_사업장별거래처잔액관리", "0") == "250305")
            {
                // Reached only after both passes finished without failure, and only when the
                // option holds exactly that value. Its result does not change the return value.
                OfficeBfValueCreate_Ver3(_sCcode);
            }

            return true;
        }

        /// <summary>
        /// Runs one repair sweep. Progress goes to the UI through MsgRun and to the console log.
        /// Nothing is returned, and an empty or unreadable queue ends the sweep early.
        /// </summary>
        private void RepairStart_Ver3()
        {
            MsgRun_Last("실시간 점검중");

            string _sQuery = string.Empty;
            int i = 0;
            int iBal = 0;
            int iCurr = 0;
            DataTable asDataTable = null;

            _sQuery = "";
            // Selects pending requests (repair_state 0) of type 2 and type 1 whose data_created is
            // more than four hours old. Newer requests wait for a later sweep.
            _sQuery += " SELECT * FROM repairlist AS a ";
            _sQuery += " WHERE a.repair_state = 0 ";
            _sQuery += " and a.repair_type = 2";

            if (CaldeRel.Program.G_DBKIND == "MYSQL")
            {
                _sQuery += " AND ADDTIME(a.data_created, '04:00:00') < NOW()";
            }
            else
            {
                _sQuery += " AND DATEADD('H', 4, a.data_created) < NOW()";
            }

            _sQuery += " union all";
            _sQuery += " SELECT * ";
            _sQuery += " FROM repairlist AS a";
            _sQuery += " WHERE";
            _sQuery += " a.repair_state = 0 ";
            _sQuery += " and a.repair_type = 1";

            if (CaldeRel.Program.G_DBKIND == "MYSQL")
            {
                _sQuery += " AND ADDTIME(a.data_created, '04:00:00') < NOW()";
            }
            else
            {
                _sQuery += " AND DATEADD('H', 4, a.data_created) < NOW()";
            }

            // Sorts the combined UNION result by the third column of repairlist, descending.
            _sQuery += " ORDER BY 3 desc";

            asDataTable = CaldeRel.GVar.Db.GetDataTable(_sQuery, true, true);
            // A null table from the read and an empty queue both end the sweep before any state is
            // changed.
            if (asDataTable == null) return;

            if (asDataTable.Rows.Count == 0) return;

            // iBal counts balance requests. iCurr counts stock requests, because the query returns
            // only types 1 and 2.
            iBal = asDataTable.Select("repair_type = 2").Length;
            iCurr = asDataTable.Rows.Count - iBal;

            if (iBal > 0)
            {
                CaldeRel.GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iBal.ToString() + "건[잔액]의 대상 진행]");

                MsgRun(iBal.ToString() + "건[잔액]의 데이터 점검 진행중...");
            }

            if (iCurr > 0)
            {
                CaldeRel.GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iCurr.ToString() + "건[재고]의 대상 진행]");

                MsgRun(iCurr.ToString() + "건[재고]의 데이터 점검 진행중...");
            }

            // Each request is marked begin in the database before any work starts. The in-memory
            // row is updated only if that mark succeeded, and AcceptChanges leaves the table
            // without pending edits. A row whose mark failed keeps state 0, and RepairBody_Ver3
            // skips it.
            for (i = 0; i < asDataTable.Rows.Count; i++)
            {
                if (SetRepairState(int.Parse(asDataTable.Rows[i]["code"].ToString()), (int)RepairState.begin))
                {
                    asDataTable.Rows[i]["repair_state"] = (int)RepairState.begin;
                    asDataTable.Rows[i].AcceptChanges();
                }
            }

            // The repair SQL reads these shared fields, so they must be set before RepairBody_Ver3
            // runs. With a begin month, G_sDateForm is its first day (yyyy-MM becomes yyyy-MM-01).
            // Without one, a per-engine placeholder is stored, and the builders add no lower bound
            // because they test G_sLastMon rather than this text.
            CaldeRel.Program.G_sLastMon = GetLastBeginMonth_Ver3();
            if (CaldeRel.Program.G_sLastMon != "0000-00")
            {
                CaldeRel.Program.G_sDateForm = CaldeRel.Program.G_sLastMon + "-01";
            }
            else if (CaldeRel.Program.G_DBKIND == "MDB")
            {
                CaldeRel.Program.G_sDateForm = "0000-01-01";
            }
            else
            {
                CaldeRel.Program.G_sDateForm = "0000-00-00";
            }

            // Completion messages follow only after every marked request has been processed.
            RepairBody_Ver3(asDataTable);

            if (iBal > 0)
            {
                MsgRun(iBal.ToString() + "건[잔액]의 데이터 점검 완료...");

                CaldeRel.GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iBal.ToString() + "건[잔액]의 점검 완료]");
            }

            if (iCurr > 0)
            {
                MsgRun(iCurr.ToString() + "건[재고]의 데이터 점검 완료...");

                CaldeRel.GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + iCurr.ToString() + "건[재고]의 점검 완료]");
            }

            // Written at the end of a sweep that had requests; the early returns above skip it.
            CaldeRel.GVar.logGlobal.WriteLineConsole("실시간 점검 시작");

        }

        /// <summary>
        /// The last begin month as of today, "yyyy-MM"; "0000-00" when there is none.
        /// </summary>
        private string GetLastBeginMonth_Ver3()
        {
            // Evaluates against today's date. RepairStart_Ver3 stores the result in G_sLastMon.
            return GetLastBeginMonth_Ver3(DateTime.Today);
        }

        /// <summary>
        /// Processes the rows RepairStart_Ver3 marked as begin, one at a time, and records each
        /// outcome. Success sets end; failure sets the state back to 0, so a later sweep selects
        /// the request again.
        /// </summary>
        private void RepairBody_Ver3(DataTable _dtTable)
        {
            for (int i = 0; i < _dtTable.Rows.Count; i++)
            {
                System.Data.DataRow drw = _dtTable.Rows[i];
                bool crt;
                // Rows whose begin mark failed are skipped and remain pending.
                if (int.Parse(drw["repair_state"].ToString()) != (int)RepairState.begin) continue;
                {
                    // Type 1 runs the stock repair on key_code and continues the loop. Type 2
                    // breaks out of the switch to the balance repair that follows it. Any other
                    // type is left in begin state untouched.
                    switch (int.Parse(drw["repair_type"].ToString()))
                    {
                        case 1:
                            crt = CurrentStockRepair_Ver3(drw["key_code"].ToString());
                            if (crt)
                            {
                                SetRepairState(int.Parse(drw["code"].ToString()), (int)RepairState.end);
                            }
                            else
                            {
                                // 0 is the pending state that RepairStart_Ver3 queries, so the
                                // failed request is retried on a later sweep.
                                SetRepairState(int.Parse(drw["code"].ToString()), 0);
                            }
                            continue;
                        case 2:
                            break;
                        default:
                            continue;
                    }

                    // Only type 2 rows reach this point.
                    crt = CurrentBalanceRepair_Ver3(drw["key_code"].ToString());
                    if (crt)
                    {
                        SetRepairState(int.Parse(drw["code"].ToString()), (int)RepairState.end);
                    }
                    else
                    {
                        SetRepairState(int.Parse(drw["code"].ToString()), 0);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds stock_current for one product. It reads the stored quantity per office and
        /// warehouse (ocode, scode) and recalculates it from the begin stock of the last begin
        /// month plus every movement since. Keys that are missing are inserted, and keys whose
        /// stored quantity differs are updated or inserted. Returns false for a non-numeric code,
        /// an unreadable query, a failed write or an exception.
        /// </summary>
        private bool CurrentStockRepair_Ver3(string _sPcode)
        {
            string sTable = string.Empty;
            string _sWhere = string.Empty;
            string sMsg = string.Empty;

            long lPcode;
            if (!long.TryParse(_sPcode, out lPcode))
            {
                return false;
            }

            // The filter is written with alias a and retargeted with Replace to d or t in branches
            // that use another alias. This works only because the text holds nothing but a.pcode.
            _sWhere = " AND a.pcode = " + _sPcode;


            try
            {

                // Stored quantities, one row per pcode, ocode and scode, for products whose set_yn
                // is 0. Every query here excludes product codes 1 and below.
                sTable = " SELECT  a.pcode, a.ocode, a.scode, a.qty, p.code1";
                sTable += " FROM stock_current AS a";
                sTable += " INNER JOIN product_m AS p ON ( a.pcode = p.code AND p.set_yn = 0 )";
                sTable += " WHERE 1 = 1";
                sTable += " AND a.pcode > 1";
                sTable += _sWhere;
                sTable += " ORDER BY pcode, ocode, scode";

                DataTable dtTable1 = CaldeRel.GVar.Db.GetDataTable(sTable, true, true);
                // If the stored rows or the recalculation cannot be read, the method returns false.
                if (dtTable1 == null) return false;

                sTable = string.Empty;
                // Branches 1 to 9 always apply. Each one sums quantities per product, office and
                // warehouse, with outflows negated. Branch 1 is the begin stock recorded for
                // G_sLastMon.
                sTable = " SELECT 1 AS iType, a.pcode, a.ocode, a.scode, SUM(a.qty) AS sumqty";   //1type
                sTable += " FROM stock_begin AS a";
                sTable += " INNER JOIN product_m AS p ON ( a.pcode = p.code AND p.set_yn = 0 )";
                sTable += " WHERE a.qty <> 0";
                sTable += " AND a.pcode > 1";
                sTable += _sWhere;
                sTable += " AND a.yyyymm = " + CaldeRel.Program.G_sLastMon.Replace("-", "");
                sTable += " GROUP BY a.pcode, a.ocode, a.scode";
                sTable += " UNION ALL";
                // Branch 2: purchase detail lines add stock under the document's office and the
                // line's warehouse.
                sTable += " SELECT 2 AS iType, d.pcode, m.ocode, d.scode, SUM(d.qty) AS sumqty";   //2type
                sTable += " FROM (buy_m AS m";
                sTable += " INNER JOIN buy_d AS d ON (m.midx = d.midx))";
                sTable += " INNER JOIN product_m AS p ON ( d.pcode = p.code AND p.set_yn = 0 )";
                sTable += " WHERE d.qty <> 0";

                // Each movement branch gets a lower dealdate bound only when a begin month exists,
                // so movements dated before that month's first day are not summed. There is no
                // upper bound, so the totals run up to now.
                if (CaldeRel.Program.G_DBKIND == "MYSQL")
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                    }
                }
                else
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                    }
                }

                sTable += " AND d.pcode > 1";
                sTable += _sWhere.Replace("a.", "d.");
                sTable += " GROUP BY d.pcode, m.ocode, d.scode";
                sTable += " UNION ALL";
                // Branches 3 and 4 count each transfer twice: added at the receiving office and
                // warehouse (ocode_i, scode_i) and subtracted at the sending one (ocode_o,
                // scode_o). A transfer of 5 from warehouse 1 to warehouse 2 gives +5 at 2 and -5
                // at 1.
                sTable += " SELECT 3 AS iType, a.pcode, a.ocode_i AS ocode, a.scode_i AS scode, SUM(a.qty) AS sumqty"; //3type
                sTable += " FROM stock_move AS a";
                sTable += " INNER JOIN product_m AS p ON ( a.pcode = p.code AND p.set_yn = 0 )";
                sTable += " WHERE qty <> 0";

                if (CaldeRel.Program.G_DBKIND == "MYSQL")
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND a.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                    }
                }
                else
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND a.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                    }
                }

                sTable += " AND a.pcode > 1";
                sTable += _sWhere;
                sTable += " GROUP BY a.pcode, a.ocode_i, a.scode_i";
                sTable += " UNION ALL";
                sTable += " SELECT 4 AS iType, a.pcode, a.ocode_o AS ocode, a.scode_o AS scode, SUM(a.qty) * -1 AS sumqty"; //4type
                sTable += " FROM stock_move AS a";
                sTable += " INNER JOIN product_m AS p ON ( a.pcode = p.code AND p.set_yn = 0 )";
                sTable += " WHERE a.qty <> 0";

                if (CaldeRel.Program.G_DBKIND == "MYSQL")
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND a.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                    }
                }
                else
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND a.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                    }
                }

                sTable += " AND a.pcode > 1";
                sTable += _sWhere;
                sTable += " GROUP BY a.pcode, a.ocode_o, a.scode_o";
                sTable += " UNION ALL";
                // Branches 5 and 7 split stock adjustments by sign. Branch 7 sums the negative
                // quantities as they are, so they already subtract.
                sTable += " SELECT 5 AS iType, a.pcode, a.ocode, a.scode, SUM(a.qty) AS sumqty"; //5type
                sTable += " FROM stock_edit AS a";
                sTable += " INNER JOIN product_m AS p ON ( a.pcode = p.code AND p.set_yn = 0 )";
                sTable += " WHERE a.qty > 0";

                if (CaldeRel.Program.G_DBKIND == "MYSQL")
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND a.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                    }
                }
                else
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND a.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                    }
                }

                sTable += " AND a.pcode > 1";
                sTable += _sWhere;
                sTable += " GROUP BY a.pcode, a.ocode, a.scode";
                sTable += " UNION ALL";

                // Branch 6: sales lines subtract stock, except lines whose slip_type is 11.
                sTable += " SELECT 6 AS iType, d.pcode, m.ocode, d.scode, SUM(d.qty) * -1 AS sumqty";       //6type
                sTable += " FROM (sale_m as m";
                sTable += " INNER JOIN sale_d AS d ON (m.midx = d.midx))";
                sTable += " INNER JOIN product_m AS p ON ( d.pcode = p.code AND p.set_yn = 0 )";
                sTable += " WHERE d.qty <> 0";

                if (CaldeRel.Program.G_DBKIND == "MYSQL")
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                    }
                }
                else
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                    }
                }

                sTable += " AND d.pcode > 1";
                sTable += " AND d.slip_type <> " + 11;
                sTable += _sWhere.Replace("a.", "d.");
                sTable += " GROUP BY d.pcode, m.ocode, d.scode";
                sTable += " UNION ALL";
                sTable += " SELECT 7 AS iType, a.pcode, a.ocode, a.scode, SUM(a.qty) AS sumqty"; //7type
                sTable += " FROM stock_edit AS a";
                sTable += " INNER JOIN product_m AS p ON ( a.pcode = p.code AND p.set_yn = 0 )";
                sTable += " WHERE qty < 0";

                if (CaldeRel.Program.G_DBKIND == "MYSQL")
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND a.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                    }
                }
                else
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND a.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                    }
                }

                sTable += " AND a.pcode > 1";
                sTable += _sWhere;
                sTable += " GROUP BY a.pcode, a.ocode, a.scode";
                sTable += " UNION ALL";
                // Branches 8 and 9 count the component lines of set items, added for purchases and
                // subtracted for sales. They are keyed by the parent document's office and the
                // detail line's warehouse. Branch 9 joins product_m without the set_yn condition.
                sTable += " SELECT 8 AS iType, t.pcode, s.ocode, d.scode, SUM(t.qty) AS sumqty"; // 매입코드(buy_m::ocode) + 창고코드(buy_d::scode)
                sTable += " FROM (buy_m AS s ";
                sTable += " INNER JOIN buy_d AS d ON (s.midx = d.midx)) "; // 모입전표 Join 개체 전표이력
                sTable += " INNER JOIN buy_d_set AS t ON (d.midx = t.midx AND t.seq = d.seq) "; // 매입 Join 세브 개체
                sTable += " WHERE t.qty <> 0";

                if (CaldeRel.Program.G_DBKIND == "MYSQL")
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND s.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                    }
                }
                else
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND s.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                    }
                }

                sTable += " AND t.pcode > 1";
                sTable += _sWhere.Replace("a.", "t.");
                sTable += " GROUP BY t.pcode, s.ocode, d.scode";
                sTable += " UNION ALL";
                sTable += " SELECT 9 AS iType, t.pcode, s.ocode, d.scode, SUM(t.qty) * -1 AS sumqty"; // 판매코드(sale_m::ocode) + 창고코드(sale_d::scode)
                sTable += " FROM ((sale_m AS s";
                sTable += " INNER JOIN sale_d AS d ON (s.midx = d.midx)) "; // 판매전표 Join 개체 전표이력
                sTable += " INNER JOIN sale_d_set AS t ON (d.midx = t.midx AND t.seq = d.seq))"; // 판매이력 Join 세트 개체
                sTable += " INNER JOIN product_m as p on (p.code = t.pcode) ";
                sTable += " WHERE t.qty <> 0";

                if (CaldeRel.Program.G_DBKIND == "MYSQL")
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND s.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                    }
                }
                else
                {
                    if (CaldeRel.Program.G_sLastMon != "0000-00")
                    {
                        sTable += string.Format(" AND s.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                    }
                }

                sTable += " AND t.pcode > 1";
                sTable += " AND d.slip_type <> " + 11;
                sTable += _sWhere.Replace("a.", "t.");
                sTable += " GROUP BY t.pcode, s.ocode, d.scode";

                // With G_JEGO3YN set, production records are included. Branch 10 adds makelist_d
                // quantities where makemode is 1. Branch 11 adds the made quantity net of badqty
                // where makemode is 0. Branch 12 subtracts that net quantity where makemode is 1.
                // Branch 13 subtracts makelist_d quantities where makemode is 0. For example, a
                // makemode 0 record with qty 10 and badqty 2 adds 8 for its product.
                if (CaldeRel.Program.G_JEGO3YN == true)
                {
                    sTable += " UNION ALL";
                    sTable += " SELECT 10 AS iType, d.pcode, d.ocode, d.scode, SUM(d.qty) AS sumqty";    // 완성품입고 판매 제외
                    sTable += " FROM makelist_m AS m";
                    sTable += " INNER JOIN makelist_d AS d ON(m.midx = d.midx)";
                    sTable += " INNER JOIN product_m AS p ON(d.pcode = p.code)";
                    sTable += " WHERE d.qty <> 0";
                    sTable += " AND m.makemode = 1"; // 판매
                    if (CaldeRel.Program.G_DBKIND == "MYSQL")
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                        }
                    }

                    sTable += " AND d.pcode > 1";
                    sTable += _sWhere.Replace("a.", "d.");
                    sTable += " GROUP BY d.pcode, d.ocode, d.scode";
                    sTable += " UNION ALL";
                    sTable += " SELECT 11 AS iType, d.pcode, d.ocode, d.scode, SUM(d.qty - d.badqty) AS sumqty";    // 완료전표입고 생산입고
                    sTable += " FROM makelist_m AS d";
                    sTable += " INNER JOIN product_m AS p ON(d.pcode = p.code)";
                    sTable += " WHERE (d.qty - d.badqty) <> 0";
                    sTable += " AND d.makemode = 0";  // 생산
                    if (CaldeRel.Program.G_DBKIND == "MYSQL")
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND d.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND d.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                        }
                    }

                    sTable += " AND d.pcode > 1";
                    sTable += _sWhere.Replace("a.", "d.");
                    sTable += " GROUP BY d.pcode, d.ocode, d.scode";
                    sTable += " UNION ALL";
                    sTable += " SELECT 12 AS iType, d.pcode, d.ocode, d.scode, SUM(d.qty - d.badqty) * -1 AS sumqty";  // 완성품입고 판매
                    sTable += " FROM makelist_m AS d";
                    sTable += " INNER JOIN product_m AS p ON(d.pcode = p.code)";
                    sTable += " WHERE (d.qty - d.badqty) <> 0";
                    sTable += " AND d.makemode = 1"; // 판매
                    if (CaldeRel.Program.G_DBKIND == "MYSQL")
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND d.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND d.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                        }
                    }

                    sTable += " AND d.pcode > 1";
                    sTable += _sWhere.Replace("a.", "d.");
                    sTable += " GROUP BY d.pcode, d.ocode, d.scode";
                    sTable += " UNION ALL";
                    sTable += " SELECT 13 AS iType, d.pcode, d.ocode, d.scode, SUM(d.qty) * -1 AS sumqty"; // 완성품입고출고 사용출고
                    sTable += " FROM makelist_m AS m";
                    sTable += " INNER JOIN makelist_d AS d ON(m.midx = d.midx)";
                    sTable += " INNER JOIN product_m AS p ON(d.pcode = p.code)";
                    sTable += " WHERE d.qty <> 0";
                    sTable += " AND m.makemode = 0";  // 생산
                    if (CaldeRel.Program.G_DBKIND == "MYSQL")
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                        }
                    }

                    sTable += " AND d.pcode > 1";
                    sTable += _sWhere.Replace("a.", "d.");
                    sTable += " GROUP BY d.pcode, d.ocode, d.scode";
                }
                // With G_WORIYN set, branch 14 subtracts makeord_wori_w quantities, date-bounded
                // by their sale_ord_m document.
                if (CaldeRel.Program.G_WORIYN == true)
                {
                    sTable += " UNION ALL";
                    sTable += " SELECT 14 AS iType, d.pcode, d.ocode, d.scode, SUM(d.qty) * -1 AS sumqty";   // 주문외주출고 사용출고
                    sTable += " FROM sale_ord_m AS m";
                    sTable += " INNER JOIN makeord_wori_w AS d ON (m.midx = d.midx)";
                    sTable += " INNER JOIN product_m AS p ON (d.pcode = p.code)";
                    sTable += " WHERE d.qty <> 0";

                    if (CaldeRel.Program.G_DBKIND == "MYSQL")
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", CaldeRel.Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (CaldeRel.Program.G_sLastMon != "0000-00")
                        {
                            sTable += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", CaldeRel.Program.G_sDateForm);
                        }
                    }

                    sTable += " AND d.pcode > 1";
                    sTable += _sWhere.Replace("a.", "d.");
                    sTable += " GROUP BY d.pcode, d.ocode, d.scode";
                }
                // The ORDER BY applies to the whole UNION and uses the output column names that
                // every branch shares.
                sTable += " ORDER BY pcode, ocode, scode";                

                // The second argument differs from the dtTable1 read; a null result ends the
                // method with false.
                DataTable dtTable2 = CaldeRel.GVar.Db.GetDataTable(sTable, false, true);
                if (dtTable2 == null) return false;

                int iCnt = 0;
                decimal iChk = 0;
                string _iPcode = string.Empty;
                string _iOcode = string.Empty;
                string _iScode = string.Empty;
                                               
                // One key can come from several branches. Everything below reads this grouped
                // table and takes the first matching row's sumqty per key, so it must hold one row
                // per pcode, ocode and scode.
                var _GroupBy_dtTable2 = GetGroupBySum_Ver3(dtTable2);

                // Left join of recalculated keys to stored rows; a key with no stored
                // stock_current row is flagged "empty". Field<int> and Field<double> require those
                // column types in both tables and throw otherwise, which ends in the catch below.
                var query_Result = from table_a in _GroupBy_dtTable2.AsEnumerable()
                              join table_b in dtTable1.AsEnumerable()
                              on new { pcode = table_a.Field<int>("pcode"), scode = table_a.Field<int>("scode"), ocode = table_a.Field<int>("ocode") }
                                                             equals new { pcode = table_b.Field<int>("pcode"), scode = table_b.Field<int>("scode"), ocode = table_b.Field<int>("ocode") }
                              into temp
                              from subTemp in temp.DefaultIfEmpty()

                              select new
                              {
                                  pcode = table_a.Field<int>("pcode"),
                                  scode = table_a.Field<int>("scode"),
                                  ocode = table_a.Field<int>("ocode"),
                                  sumqty = table_a == null ? 0 : table_a.Field<double>("sumqty"),
                                  empty = subTemp == null ? "empty" : "noneempty"
                              };

                // Copies the join result into a DataTable so it can be filtered with a Select
                // expression.
                System.Data.DataTable dtab = new DataTable();
                dtab.Columns.Add("pcode", typeof(int));
                dtab.Columns.Add("scode", typeof(int));
                dtab.Columns.Add("ocode", typeof(int));
                dtab.Columns.Add("sumqty", typeof(double));
                dtab.Columns.Add("bEmpty", typeof(string));

                foreach (var item in query_Result)
                {
                    DataRow drNew = dtab.NewRow();

                    drNew["pcode"] = item.pcode;
                    drNew["scode"] = item.scode;
                    drNew["ocode"] = item.ocode;
                    drNew["sumqty"] = item.sumqty;
                    drNew["bEmpty"] = item.empty;

                    dtab.Rows.Add(drNew);
                }

                // Keys that have movements but no stored row are inserted. A zero total for such a
                // key is not written. Example: a purchase of 12 at office 1, warehouse 3 with no
                // stored row inserts qty 12.
                DataRow[] qr2 = dtab.Select(" bEmpty = 'empty' AND sumqty <> 0");

                if (qr2.Length > 0)
                {
                    foreach (System.Data.DataRow drw2 in qr2)
                    {
                        _iPcode = drw2["pcode"].ToString();
                        _iOcode = drw2["ocode"].ToString();
                        _iScode = drw2["scode"].ToString();
                        iChk = ConvertToDecimal(drw2["sumqty"].ToString());

                        sTable = " INSERT INTO stock_current (pcode, ocode, scode, qty, data_updated) VALUES (";
                        sTable += _iPcode;
                        sTable += ", " + _iOcode;
                        sTable += ", " + _iScode;
                        sTable += "," + iChk.ToString();
                        sTable += ", '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                        // An insert reporting no affected row only leaves iCnt unchanged, and the
                        // loop goes on.
                        if (CaldeRel.GVar.Db.ExecuteNonQuerySilent(sTable) > 0)
                        {
                            iCnt = iCnt + 1;
                        }
                    }
                }

                // Next, every stored row is compared with its recalculated total, and a stored key
                // with no movements at all is given 0. Example: stored 15, with begin 10 +
                // purchase 5 - sale 3 = 12, so qty becomes 12.
                foreach (System.Data.DataRow drwTable1 in dtTable1.Rows)
                {
                    iChk = 0;
                    _iPcode = drwTable1["pcode"].ToString();
                    _iOcode = drwTable1["ocode"].ToString();
                    _iScode = drwTable1["scode"].ToString();

                    if (dtTable2 != null && dtTable2.Rows.Count > 0)
                    {
                        System.Data.DataRow[] drwCheck = _GroupBy_dtTable2.Select(string.Format(" pcode = {0} AND ocode = {1} AND scode = {2}", _iPcode, _iOcode, _iScode));
                        if (drwCheck.Length > 0)
                        {
                            iChk = ConvertToDecimal(drwCheck[0]["sumqty"].ToString());
                        }
                    }

                    // Rows whose stored quantity already equals the total are neither written nor
                    // logged.
                    if (ConvertToDouble(drwTable1["qty"].ToString()) != ConvertToDouble(iChk.ToString()))
                    {
                        // The row's presence is checked again in the database at write time:
                        // UPDATE when it exists, INSERT otherwise.
                        if (CaldeRel.GVar.Db.GetRowCount("stock_current",
                            string.Format("pcode = {0} AND ocode = {1} AND scode = {2}", drwTable1["pcode"].ToString(),
                            drwTable1["ocode"].ToString(), drwTable1["scode"].ToString()), true) > 0)
                        {
                            sTable = " UPDATE stock_current";
                            sTable += " SET qty = " + iChk.ToString();
                            sTable += ", data_updated = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                            sTable += " WHERE pcode = " + drwTable1["pcode"].ToString();
                            sTable += " AND ocode = " + drwTable1["ocode"].ToString();
                            sTable += " AND scode = " + drwTable1["scode"].ToString();                            
                        }
                        else
                        {
                            sTable = " INSERT INTO stock_current (pcode, ocode, scode, qty, data_updated) VALUES (";
                            sTable += drwTable1["pcode"].ToString();
                            sTable += ", " + drwTable1["ocode"].ToString();
                            sTable += ", " + drwTable1["scode"].ToString();
                            sTable += "," + iChk.ToString();
                            sTable += ", '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                        }

                        // A negative result stops the method with false, and rows already written
                        // stay changed.
                        if (CaldeRel.GVar.Db.ExecuteNonQuerySilent(sTable) < 0)
                        {
                            return false;
                        }
                        // Records the old and new quantity with the product, office and warehouse
                        // codes, both on screen and in the success log.
                        sMsg = string.Format("[#] 재고량 복구: 상품코드={0}, 사업장코드={1}, 창고코드={2} 수량={3} -> {4})",
                            drwTable1["pcode"].ToString(), drwTable1["ocode"].ToString(), drwTable1["scode"].ToString(), drwTable1["qty"].ToString(), iChk.ToString()
                            );

                        MsgRun(sMsg);
                        CaldeRel.GVar.logGlobal.WriteLineSucc(sMsg);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions, including column-type mismatches in the join, are logged under the
                // stock repair tag and reported as false.
                CaldeRel.GVar.logGlobal.WriteLineExceptionError("[재고점검복구오류]", e.ToString());
                return false;
            }

            return true;
        }
    }
}
