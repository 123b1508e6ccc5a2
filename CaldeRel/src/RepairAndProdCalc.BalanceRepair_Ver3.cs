/*
 * Rebuilds stored customer balances and points by adding a begin-of-period snapshot to the signed
 * sums of later transactions, and rewrites the stored value when it differs.
 * CurrentBalanceRepair_Ver3 makes two passes over one customer code, one for the purchase
 * (payable) side and one for the sales (receivable) side, and writes to customers. It then runs
 * CurrentPointRepair_Ver3 and, when an addon option is set, OfficeXCurrentBalanceRepair_Ver3. That
 * method repeats the balance work per office code and then calls OfficeXCurrentPointRepair_Ver3.
 * OfficeBfValueCreate_Ver3 computes per-office balances as of thirty days ago, and RepairEnd
 * purges finished repairlist rows. All queries are built as text from the customer code and from
 * the globals Program.G_sLastMon, G_sDateForm and G_DBKIND, and run through GVar.Db.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
using System.Data;

namespace CaldeRel
{
    partial class RepairAndProdCalc
    {
        #region 잔액 Function

        /// <summary>
        /// Checks the customer code before any method here concatenates it into SQL. Returns true
        /// only when the string parses as a 64-bit integer under NumberStyles.Integer, which
        /// accepts surrounding whitespace and a leading sign. For example "123" and " -5 " pass,
        /// while "12a", "", null and a value beyond the long range fail.
        /// </summary>
        private bool IsSafeCustomerCode(string _sCcode)
        {
            long xlCode;
            // The parsed number is discarded; only the success flag is used, and the original
            // string is what gets concatenated.
            return long.TryParse(_sCcode, NumberStyles.Integer, CultureInfo.InvariantCulture, out xlCode);
        }

        /// <summary>
        /// Returns false when the code fails the check, when an update reports a negative result,
        /// or when any exception is thrown. Otherwise it returns true after the point repair and
        /// the optional office repair. The results of those two calls do not change the return
        /// value.
        /// </summary>
        private bool CurrentBalanceRepair_Ver3(string _sCcode)
        {
            if (!IsSafeCustomerCode(_sCcode)) return false;

            // These names are reassigned on each pass and spliced directly into the SQL, so each
            // pass works against a different set of tables and columns.
            string xsGubun = string.Empty;
            string xsDetail = string.Empty;
            string xsPercol = string.Empty;
            string xsBegin = string.Empty;
            string xsCur = string.Empty;
            string xsSQL = string.Empty;
            string xsMemo = string.Empty;

            try
            {
                // Pass 0 handles the purchase side and pass 1 the sales side. The index is also
                // used in the biztype filter, so biztype 2 is matched in both passes, biztype 0
                // only in pass 0, and biztype 1 only in pass 1.
                for (int i = 0; i < 2; i++)
                {
                    if(i == 0)
                    {
                        xsGubun = "buy_m";
                        xsDetail = "buy_d";
                        xsPercol = "payment";
                        xsBegin = "begin_arrear";
                        xsCur = "cur_arrear";
                    }
                    else
                    { 
                        xsGubun = "sale_m";
                        xsDetail = "sale_d";
                        xsPercol = "receive";
                        xsBegin = "begin_recvbl";
                        xsCur = "cur_recvbl";
                    }

                    // Reads the snapshot begin value from customer_begin_balance and the currently
                    // stored value from customers, so the two can be compared after recomputation.
                    xsSQL = "SELECT  c.code, c.code1, c.comp_name, b."+ xsBegin + ", c." + xsCur;  
                    xsSQL += " FROM customers AS c";
                    // G_sLastMon with its hyphens removed becomes the numeric yyyymm key, so a
                    // YYYY-MM value becomes YYYYMM. "0000-00" becomes 0, the same key the point
                    // repair uses.
                    xsSQL += " INNER JOIN customer_begin_balance AS b ON (c.code = b.ccode AND b.yyyymm = " + Program.G_sLastMon.Replace("-", "") + ")";
                    xsSQL += " WHERE (c.biztype = 2 OR c.biztype = " + i.ToString() + ")";
                    xsSQL += " AND c.code = " + _sCcode;
                    xsSQL += " ORDER BY c.code";
                    DataTable xdt_Main = GVar.Db.GetDataTable(xsSQL, true, false);
                    // If no customer matches this side's biztype or has a snapshot for that month,
                    // the pass is skipped.
                    if (xdt_Main.Rows.Count == 0) continue;

                    // The second query is a UNION ALL of two signed sums for this customer. Deal
                    // detail totals count as positive, and payments or receipts count as negative.
                    xsSQL = "SELECT m.ccode, SUM(d.tot_amt) AS sumval FROM " + xsGubun + " AS m";
                    xsSQL += " INNER JOIN " + xsDetail + " AS d ON (m.midx = d.midx)";
                    xsSQL += " WHERE d.tot_amt <> 0";

                    // The date literal syntax depends on the database kind: quoted for MySQL and
                    // #-delimited otherwise. When G_sLastMon is "0000-00", no lower date bound is
                    // added and every transaction is summed onto the month-0 snapshot.
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }

                    xsSQL += " AND m.ccode = " + _sCcode;
                    xsSQL += " GROUP BY m.ccode";
                    xsSQL += " UNION ALL";
                    // Amount, discount and used points all reduce the balance, so their sum is
                    // negated before being unioned with the deal totals.
                    xsSQL += " SELECT ccode, SUM(amount + dc + usepoint) * -1 AS sumval FROM " + xsPercol;
                    xsSQL += " WHERE amount + dc + usepoint <> 0";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }
                    // The union yields at most one row per branch for this code, so titems holds
                    // zero, one or two rows.
                    xsSQL += " AND ccode = " + _sCcode;
                    xsSQL += " GROUP BY ccode";
                    DataTable titems = GVar.Db.GetDataTable(xsSQL, true, false);

                    foreach (DataRow xdr_Main in xdt_Main.Rows)
                    {

                        // Going through double and rounding to five decimals keeps small float
                        // noise out of the decimal accumulator. Example: begin 1000, deal total
                        // 500 and receipts -300 give 1200.
                        decimal dBegin = Convert.ToDecimal(Math.Round(Convert.ToDouble(xdr_Main[xsBegin].ToString()), 5));

                        if (titems.Rows.Count > 0)
                        {
                            // Both queries are restricted to the same code, so this filter picks
                            // the deal row and the payment row for the customer being processed.
                            DataRow[] trows = titems.Select(" ccode = " + xdr_Main["code"].ToString());

                            foreach (DataRow trow in trows)
                            {
                                decimal dsum = Convert.ToDecimal(Math.Round(Convert.ToDouble(trow["sumval"].ToString()), 5));
                                dBegin = dBegin + dsum;
                            }
                        }

                        // The comparison is done in double. ConvertToDouble turns an empty or
                        // unparsable stored value into 0, so an empty stored value with a computed
                        // 0 triggers no update.
                        if (this.ConvertToDouble(xdr_Main[xsCur].ToString()) != Convert.ToDouble(dBegin))
                        {
                            xsSQL = " UPDATE customers";
                            // data_updated is stamped with local time in a fixed yyyy-MM-dd
                            // HH:mm:ss text form.
                            xsSQL += " SET " + xsCur + " = " + dBegin.ToString();
                            xsSQL += ", data_updated = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                            xsSQL += " WHERE code = " + xdr_Main["code"].ToString();
                            // A negative result from ExecuteNonQuerySilent counts as failure and
                            // returns at once. That skips any remaining rows, the sales pass, and
                            // the point and office repairs. Zero affected rows is not treated as
                            // failure.
                            if (GVar.Db.ExecuteNonQuerySilent(xsSQL) < 0)
                            {
                                return false;
                            }

                            if(i == 0)
                            {
                                // Shows the old value, then the new value, then old minus new in
                                // parentheses, with thousands separators and no decimals. Example:
                                // stored 1500 and computed 1200 give "1,500 -> 1,200 (300)". Only
                                // the label differs between the two passes.
                                xsMemo = "[#] 거래처 잔액[미불]: [" + xdr_Main["code1"]?.ToString() + "] " + xdr_Main["comp_name"]?.ToString() + " " + this.GetDecimalFormat(this.ConvertToDouble(xdr_Main[xsCur].ToString()), 0, true, true) + " -> " + this.GetDecimalFormat(this.ConvertToDouble(dBegin.ToString()), 0, true, true)
                                + " (" + this.GetDecimalFormat(this.ConvertToDouble(xdr_Main[xsCur].ToString()) - Convert.ToDouble(dBegin), 0, true, true) + ")";
                            }
                            else
                            {
                                xsMemo = "[#] 거래처 잔액[미수]: [" + xdr_Main["code1"]?.ToString() + "] " + xdr_Main["comp_name"]?.ToString() + " " + this.GetDecimalFormat(this.ConvertToDouble(xdr_Main[xsCur].ToString()), 0, true, true) + " -> " + this.GetDecimalFormat(this.ConvertToDouble(dBegin.ToString()), 0, true, true)
                                + " (" + this.GetDecimalFormat(this.ConvertToDouble(xdr_Main[xsCur].ToString()) - Convert.ToDouble(dBegin), 0, true, true) + ")";
                            }

                            // Each correction is both shown through MsgRun and written to the
                            // success log, so every rewritten balance leaves a trace.
                            this.MsgRun(xsMemo);
                            GVar.logGlobal.WriteLineSucc(xsMemo);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure in either pass is logged and returns false, and the point and office
                // repairs do not run.
                GVar.logGlobal.WriteLineExceptionError("[잔액점검복구오류]", ex.ToString());
                return false;
            }

            // Runs only after both passes finish without an early return.
            this.CurrentPointRepair_Ver3(_sCcode);

            //사업장별거래처잔액관리
            if (OptionGetValue("addon_사업장별거래처잔액관리", "0") == "250305")
            {
                // The office repair runs only when the option holds this exact value. That method
                // checks the same option again before doing anything.
                this.OfficeXCurrentBalanceRepair_Ver3(_sCcode);
            }

            return true;
        }

        /// <summary>
        /// Recomputes the customer's point total as the sum of four parts: begin points from the
        /// month-0 snapshot, savepoint from sale details, savepoint minus usepoint from receipts,
        /// and point_edit adjustments. It does nothing unless the points addon option matches, and
        /// it logs exceptions without rethrowing.
        /// </summary>
        private void CurrentPointRepair_Ver3(string _sCcode)
        {

            if (OptionGetValue("addon_포인트관리", "0") != "931745")
            {
                return;
            }

            if (!IsSafeCustomerCode(_sCcode)) return;

            string xsSQL = string.Empty;
            string xsWHERE = string.Empty;
            DataTable xdt_Main = null;

            // Every union branch aliases its table as a, so this one filter string restricts all
            // four branches to the same customer.
            xsWHERE = " AND a.ccode = " + _sCcode;

            try
            {
                xsSQL = "SELECT a.code, a.code1, a.comp_name, a.cur_pt, a.pt FROM (";
                xsSQL += " SELECT b.code, b.code1, b.comp_name, b.cur_pt, SUM(a.pt) AS pt FROM (";
                xsSQL += " SELECT a.ccode, SUM(a.begin_pt) AS pt";
                xsSQL += " FROM customer_begin_balance AS a";
                xsSQL += " WHERE";
                // The snapshot month is fixed at 0 here and the other branches have no date bound,
                // so points are always rebuilt from full history regardless of G_sLastMon.
                xsSQL += " a.yyyymm = 0";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode";
                xsSQL += " UNION ALL";
                xsSQL += " SELECT";
                // Column names in these branches are backtick-quoted, and this query has no
                // G_DBKIND switch.
                xsSQL += " a.ccode, SUM(b.`savepoint`) AS pt FROM ";
                xsSQL += " sale_m AS a";
                xsSQL += " INNER JOIN sale_d AS b ON a.midx = b.midx";
                xsSQL += " WHERE";
                xsSQL += " 1 = 1";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode";
                xsSQL += " UNION ALL";
                xsSQL += " SELECT ";
                xsSQL += " a.ccode, (SUM(a.`savepoint`) - SUM(a.usepoint)) AS pt";
                xsSQL += " FROM receive AS a";
                xsSQL += " WHERE";
                xsSQL += " 1 = 1";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode";
                xsSQL += " UNION ALL";
                xsSQL += " SELECT a.ccode, sum(a.`point`) AS pt FROM point_edit AS a";
                xsSQL += " WHERE";
                xsSQL += " 1 = 1";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode) AS a";
                xsSQL += " INNER JOIN customers AS b ON a.ccode = b.code";
                // The inner join to customers means a customer with no rows in any branch produces
                // no row, so its cur_pt is left as is.
                xsSQL += " GROUP BY b.code, b.code1, b.comp_name, b.cur_pt) AS a";
                xsSQL += " WHERE";
                // The outer filter returns a row only when the stored and computed points differ.
                xsSQL += " a.cur_pt <> a.pt";

                xdt_Main = GVar.Db.GetDataTable(xsSQL, true, false);
                if (xdt_Main == null) return;
                // The query is limited to one code and grouped per customer, so a single row is
                // expected. Any other count is left untouched.
                if (xdt_Main.Rows.Count == 1)
                {
                    DataRow trow = xdt_Main.Rows[0];

                    // This repeats the outer SQL filter in double. Double.Parse throws on an empty
                    // value, which lands in the catch block.
                    if (Double.Parse(trow["cur_pt"].ToString()) != Double.Parse(trow["pt"].ToString()))
                    {
                        xsSQL = " UPDATE customers";
                        // The new value is the parsed pt written back through double's ToString.
                        xsSQL += " SET cur_pt = " + Double.Parse(trow["pt"].ToString()).ToString();
                        xsSQL += ", data_updated = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        xsSQL += " WHERE code = " + trow["code"].ToString();

                        // The update result is not checked; a failed write is only as visible as
                        // ExecuteNonQuerySilent makes it.
                        GVar.Db.ExecuteNonQuerySilent(xsSQL);
                    }
                }

            }
            catch (Exception ex)
            {
                GVar.logGlobal.WriteLineExceptionError("[포인트점검복구오류]", ex.ToString());
            }
        }

        /// <summary>
        /// Collapses rows that share the same pcode, scode and ocode into one row whose sumqty is
        /// the rounded sum. Field&lt;int&gt; requires those three columns to hold non-null int
        /// values. The result keeps the input schema through Clone, and grouping keys appear in the
        /// order they first occur. Example: (1,1,1,2.0), (1,1,1,3.5) and (2,1,1,1.0) become
        /// (1,1,1,5.5) and (2,1,1,1.0).
        /// </summary>
        private DataTable GetGroupBySum_Ver3(System.Data.DataTable dt)
        {
            System.Data.DataTable dtNew = dt.Clone();

            var query = dt.AsEnumerable()
                        .GroupBy(tab => new
                        {
                            pcode = tab.Field<int>("pcode"),
                            scode = tab.Field<int>("scode"),
                            ocode = tab.Field<int>("ocode")
                        })
                        // GroupBy로 묶인 IGrouping 객체들.
                        .Select(grp => new
                        {
                            pcode1 = grp.Key.pcode,
                            scode1 = grp.Key.scode,
                            ocode1 = grp.Key.ocode,
                            Sum = grp.Sum(r => Change(r["sumqty"]))
                        });

            if (query != null)
            {
                dtNew.Rows.Clear();

                // The LINQ query is deferred and executes here, so any cast errors from Field<int>
                // or Change surface inside this loop.
                foreach (var item in query)
                {
                    // Only the four grouped columns are set; any other columns in the cloned
                    // schema keep their defaults.
                    DataRow drow = dtNew.NewRow();

                    drow["pcode"] = item.pcode1;
                    drow["scode"] = item.scode1;
                    drow["ocode"] = item.ocode1;
                    drow["sumqty"] = item.Sum;

                    dtNew.Rows.Add(drow);
                }
            }

            return dtNew;
        }

        /// <summary>
        /// Unboxes the value to double, which throws for DBNull or for a value boxed as any other
        /// type such as decimal or int. It then rounds to five places with Math.Round's default
        /// to-even midpoint rule, so 2.1234567 becomes 2.12346.
        /// </summary>
        private decimal Change(object values)
        {
            return Convert.ToDecimal(Math.Round((double)values, 5));
        }

        /// <summary>
        /// Returns 0 for null, empty or unparsable input instead of throwing. Parsing uses the
        /// current culture, so the decimal separator follows the machine's settings.
        /// </summary>
        private double ConvertToDouble(string _value)
        {
            double dVar = 0;

            if (_value == null || _value == string.Empty)
            {
                dVar = 0;
            }
            else
            {
                // A failed TryParse already leaves dVar at 0; the explicit assignment restates
                // that.
                if (!Double.TryParse(_value, out dVar))
                {
                    dVar = 0;
                }
            }

            return dVar;
        }

        /// <summary>
        /// Decimal counterpart of ConvertToDouble with the same rules: null, empty or unparsable
        /// input gives 0, and parsing follows the current culture.
        /// </summary>
        private decimal ConvertToDecimal(string _value)
        {
            decimal dVar;

            dVar = 0;

            if (_value == null || _value == string.Empty)
            {
                dVar = 0;
            }
            else
            {
                if (!decimal.TryParse(_value, out dVar))
                {
                    dVar = 0;
                }
            }

            return dVar;
        }

        /// <summary>
        /// Deletes repairlist rows in state 2 whose data_created is more than one hour in the past.
        /// A console line is logged only when at least one row was removed.
        /// </summary>
        protected void RepairEnd()
        {
            string xsSQL = string.Empty;
            int rtn = 0;

            xsSQL = "";
            xsSQL += "DELETE";
            xsSQL += " FROM repairlist";
            xsSQL += " WHERE";
            xsSQL += " repair_state = 2";

            // MySQL adds the hour with ADDTIME, and the other database kind uses DATEADD with the
            // 'H' interval; both compare against NOW().
            if (Program.G_DBKIND == "MYSQL")
            {
                xsSQL += " AND ADDTIME(data_created, '01:00:00') < NOW()";
            }
            else
            {
                xsSQL += " AND DATEADD('H', 1, data_created) < NOW()";
            }

            rtn = GVar.Db.ExecuteNonQuerySilent(xsSQL);
            if (rtn > 0)
            {
                GVar.logGlobal.WriteLineConsole("[1시간 지난 완료 자료[" + rtn.ToString() + "]건 삭제]");
            }
        }

        /// <summary>
        /// Builds a composite format string from the flags, then formats the value. Decimals are
        /// shown when _showzero is true or the value has a fraction. With a comma and two places
        /// the format is "{0:#,##0.##}", so 1234.567 gives "1,234.57" and 1234.5 gives "1,234.5".
        /// The # placeholders drop trailing zeros, and a negative value keeps its minus sign.
        /// </summary>
        private string GetDecimalFormat(double _conval, int _decimalplaces, bool _showcomma = true, bool _showzero = true)
        {
            int dplaces = 0;
            if (_showzero || _conval != Math.Round(_conval)) dplaces = _decimalplaces;

            string format = string.Empty;

            format = "{0:";
            // "#,##" before the final "0" turns on group separators and guarantees at least one
            // integer digit, so 0.5 prints as "0.5".
            if (_showcomma) format += "#,##";
            format += "0";
            if (dplaces > 0)
            {
                format = format + ".";
                // Appends one # per decimal place after the dot. Two places turn "{0:#,##0." into
                // "{0:#,##0.##".
                format = format.PadRight(format.Length + dplaces, '#');
            }
            format = format + "}";
            return string.Format(format, _conval);
        }

        /// <summary>
        /// Per-office version of the balance repair, keyed by (customer code, office code) against
        /// the office snapshot and office current-balance tables. It also counts balance moves
        /// between offices. It returns true without work when the office option is not set, false
        /// on an invalid code, a failed update or an exception, and runs the office point repair
        /// only after success.
        /// </summary>
        private bool OfficeXCurrentBalanceRepair_Ver3(string _sCcode)
        {

            //사업장별거래처잔액관리
            if (OptionGetValue("addon_사업장별거래처잔액관리", "0") != "250305")
            {
                return true;
            }

            if (!IsSafeCustomerCode(_sCcode)) return false;

            string xsGubun = string.Empty;
            string xsDetail = string.Empty;
            string xsPercol = string.Empty;
            string xsBegin = string.Empty;
            string xsCur = string.Empty;
            string xsSQL = string.Empty;
            string xsMemo = string.Empty;
            // xsValue names the move-table column for this side, arrear or recvbl, used in both
            // transfer branches.
            string xsValue = string.Empty;

            try
            {
                for (int i = 0; i < 2; i++)
                {
                    if (i == 0)
                    {
                        xsGubun = "buy_m";
                        xsDetail = "buy_d";
                        xsPercol = "payment";
                        xsBegin = "begin_arrear";
                        xsCur = "cur_arrear";
                        xsValue = "arrear";
                    }
                    else
                    {
                        xsGubun = "sale_m";
                        xsDetail = "sale_d";
                        xsPercol = "receive";
                        xsBegin = "begin_recvbl";
                        xsCur = "cur_recvbl";
                        xsValue = "recvbl";
                    }

                    // The current value is read from the office current-balance row, not from
                    // customers.
                    xsSQL = "SELECT c.code, c.code1, c.comp_name, ob.ocode, c.biztype, ob." + xsBegin + ", ocb." + xsCur ;

                    xsSQL += " FROM ((customers AS c";
                    xsSQL += " INNER JOIN office_x_customer_begin_balance AS ob ON (c.code = ob.ccode AND ob.yyyymm = " + Program.G_sLastMon.Replace("-", "") + "))";
                    // Both inner joins are required, so an office with a snapshot but no
                    // current-balance row is never examined or repaired.
                    xsSQL += " INNER JOIN office_x_customer_current_balance AS ocb ON (ob.ccode = ocb.ccode AND ob.ocode = ocb.ocode))";

                    xsSQL += " WHERE (c.biztype = 2 OR c.biztype = " + i.ToString() + ")";
                    xsSQL += " AND c.code = " + _sCcode;
                    // Ordering by office code makes the per-office memos come out in a stable
                    // order.
                    xsSQL += " ORDER BY c.code, ob.ocode";
                    DataTable xdt_Main = GVar.Db.GetDataTable(xsSQL, true, false);
                    if (xdt_Main.Rows.Count == 0) continue;

                    xsSQL = "SELECT m.ccode, m.ocode, SUM(d.tot_amt) AS sumval FROM " + xsGubun + " AS m";
                    xsSQL += " INNER JOIN " + xsDetail + " AS d ON (m.midx = d.midx)";
                    xsSQL += " WHERE d.tot_amt <> 0";

                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }

                    xsSQL += " AND m.ccode = " + _sCcode;
                    // Grouping by both codes gives one deal sum per office, so titems can hold up
                    // to four rows per office, one from each branch.
                    xsSQL += " GROUP BY m.ccode, m.ocode";
                    xsSQL += " UNION ALL";
                    xsSQL += " SELECT ccode, ocode, SUM(amount + dc + usepoint) * -1 AS sumval FROM " + xsPercol;
                    xsSQL += " WHERE amount + dc + usepoint <> 0";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }
                    xsSQL += " AND ccode = " + _sCcode;
                    xsSQL += " GROUP BY ccode, ocode";
                    xsSQL += " UNION ALL";
                    // Moves out of an office (ocode_o) reduce that office's balance, and moves
                    // into an office (ocode_i) raise it. Example: office 1 begins at 1000, has
                    // deals 200, receipts -50 and a move of 100 to office 2; office 1 totals 1050
                    // and office 2 gains 100.
                    xsSQL += " SELECT ccode, ocode_o as ocode, SUM(" + xsValue + ") * -1 AS sumval";
                    xsSQL += " FROM office_x_customer_move_balance";
                    xsSQL += " WHERE " + xsValue + " <> 0";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }
                    xsSQL += " AND ccode = " + _sCcode;
                    xsSQL += " GROUP BY ccode, ocode_o";

                    xsSQL += " UNION ALL";
                    xsSQL += " SELECT ccode, ocode_i as ocode, SUM(" + xsValue + ") AS sumval";
                    xsSQL += " FROM office_x_customer_move_balance";
                    xsSQL += " WHERE " + xsValue + " <> 0";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }
                    xsSQL += " AND ccode = " + _sCcode;
                    xsSQL += " GROUP BY ccode, ocode_i";

                    DataTable titems = GVar.Db.GetDataTable(xsSQL, true, false);

                    foreach (DataRow xdr_Main in xdt_Main.Rows)
                    {
                        decimal dBegin = Convert.ToDecimal(Math.Round(Convert.ToDouble(xdr_Main[xsBegin].ToString()), 5));

                        if (titems.Rows.Count > 0)
                        {
                            // The filter matches on both codes, so each office row gathers only
                            // its own deal, payment and move sums.
                            DataRow[] trows = titems.Select(string.Format(" ccode = {0} AND ocode = {1}", xdr_Main["code"], xdr_Main["ocode"]));

                            foreach (DataRow trow in trows)
                            {
                                decimal dsum = Convert.ToDecimal(Math.Round(Convert.ToDouble(trow["sumval"].ToString()), 5));
                                dBegin = dBegin + dsum;
                            }
                        }

                        // The double comparison follows the same rules as the customer-level
                        // repair, so an empty stored value and a computed 0 count as equal.
                        if (this.ConvertToDouble(xdr_Main[xsCur].ToString()) != Convert.ToDouble(dBegin))
                        {
                            xsSQL = " UPDATE office_x_customer_current_balance";
                            xsSQL += " SET " + xsCur + " = " + dBegin.ToString();
                            xsSQL += ", data_updated = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                            // Only the single (ccode, ocode) row is rewritten; the customer-level
                            // total in customers is not touched here.
                            xsSQL += string.Format(" WHERE ccode = {0} AND ocode = {1}", xdr_Main["code"], xdr_Main["ocode"]);
                            if (GVar.Db.ExecuteNonQuerySilent(xsSQL) < 0)
                            {
                                // A negative update result aborts the remaining offices, the other
                                // pass and the office point repair.
                                return false;
                            }

                            if (i == 0)
                            {
                                // The office code is added after code1 in the memo, so each line
                                // names both the customer and the office whose balance changed.
                                xsMemo = "[#] 거래처 잔액[미불]: [" + xdr_Main["code1"]?.ToString() + string.Format("(사업장:{0})", xdr_Main["ocode"])
                                    + "] " + xdr_Main["comp_name"]?.ToString() + " " + this.GetDecimalFormat(this.ConvertToDouble(xdr_Main[xsCur].ToString()), 0, true, true) + " -> " + this.GetDecimalFormat(this.ConvertToDouble(dBegin.ToString()), 0, true, true)
                                + " (" + this.GetDecimalFormat(this.ConvertToDouble(xdr_Main[xsCur].ToString()) - Convert.ToDouble(dBegin), 0, true, true) + ")";
                            }
                            else
                            {
                                xsMemo = "[#] 거래처 잔액[미수]: [" + xdr_Main["code1"]?.ToString() + string.Format("(사업장:{0})", xdr_Main["ocode"])
                                    + "] " + xdr_Main["comp_name"]?.ToString() + " " + this.GetDecimalFormat(this.ConvertToDouble(xdr_Main[xsCur].ToString()), 0, true, true) + " -> " + this.GetDecimalFormat(this.ConvertToDouble(dBegin.ToString()), 0, true, true)
                                + " (" + this.GetDecimalFormat(this.ConvertToDouble(xdr_Main[xsCur].ToString()) - Convert.ToDouble(dBegin), 0, true, true) + ")";
                            }

                            this.MsgRun(xsMemo);
                            GVar.logGlobal.WriteLineSucc(xsMemo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GVar.logGlobal.WriteLineExceptionError("[잔액점검복구오류]", ex.ToString());
                return false;
            }

            // Runs only when both passes complete without an early return.
            this.OfficeXCurrentPointRepair_Ver3(_sCcode);
            return true;
        }

        /// <summary>
        /// Rebuilds per-office points from the month-0 office snapshot, sale savepoints, receipt
        /// savepoint minus usepoint, point_edit, and point moves in and out between offices. It
        /// requires both the office option and the points option, and it logs exceptions without
        /// rethrowing.
        /// </summary>
        private void OfficeXCurrentPointRepair_Ver3(string _sCcode)
        {
            //사업장별거래처잔액관리
            if (OptionGetValue("addon_사업장별거래처잔액관리", "0") != "250305")
            {
                return;
            }

            if (OptionGetValue("addon_포인트관리", "0") != "931745")
            {
                return;
            }

            if (!IsSafeCustomerCode(_sCcode)) return;

            string xsSQL = string.Empty;
            string xsWHERE = string.Empty;
            DataTable xdt_Main = null;

            // All six union branches alias their table as a, so this single filter string
            // restricts every branch to the one customer.
            xsWHERE = " AND a.ccode = " + _sCcode;

            try
            {
                xsSQL = "SELECT a.ccode, a.ocode, a.code1, a.comp_name, a.cur_pt, a.pt FROM (";
                xsSQL += " SELECT b.ccode, b.ocode, c.code1, c.comp_name, b.cur_pt, SUM(a.pt) AS pt FROM (";
                xsSQL += " SELECT a.ccode, a.ocode, SUM(a.begin_pt) AS pt";
                xsSQL += " FROM office_x_customer_begin_balance AS a";
                xsSQL += " WHERE";
                xsSQL += " a.yyyymm = 0";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode, a.ocode";
                xsSQL += " UNION ALL";
                xsSQL += " SELECT";
                xsSQL += " a.ccode, a.ocode, SUM(b.`savepoint`) AS pt FROM ";
                xsSQL += " sale_m AS a";
                xsSQL += " INNER JOIN sale_d AS b ON a.midx = b.midx";
                xsSQL += " WHERE";
                xsSQL += " 1 = 1";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode, a.ocode";
                xsSQL += " UNION ALL";
                xsSQL += " SELECT ";
                xsSQL += " a.ccode, a.ocode, (SUM(a.`savepoint`) - SUM(a.usepoint)) AS pt";
                xsSQL += " FROM receive AS a";
                xsSQL += " WHERE";
                xsSQL += " 1 = 1";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode, a.ocode";
                xsSQL += " UNION ALL";
                xsSQL += " SELECT ";
                xsSQL += " a.ccode, a.ocode, sum(a.`point`) AS pt";
                xsSQL += " FROM point_edit AS a";
                xsSQL += " WHERE";
                xsSQL += " 1 = 1";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode, a.ocode";
                xsSQL += " UNION ALL";
                // Points moved out of an office are negated and points moved in are added,
                // mirroring how balances are moved.
                xsSQL += " SELECT a.ccode, a.ocode_o AS ocode, sum(a.`pt`) * -1 AS pt FROM office_x_customer_move_balance AS a";
                xsSQL += " WHERE";
                xsSQL += " 1 = 1";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode, a.ocode_o";
                xsSQL += " UNION ALL";
                xsSQL += " SELECT a.ccode, a.ocode_i AS ocode, sum(a.`pt`) AS pt FROM office_x_customer_move_balance AS a";
                xsSQL += " WHERE";
                xsSQL += " 1 = 1";
                xsSQL += xsWHERE;
                xsSQL += " GROUP BY a.ccode, a.ocode_i";
                xsSQL += ") AS a";
                // Joining on the current-balance table drops offices that have no current row, and
                // the customers join supplies code1 and comp_name.
                xsSQL += " INNER JOIN office_x_customer_current_balance AS b ON (a.ccode = b.ccode AND a.ocode = b.ocode)";
                xsSQL += " INNER JOIN customers AS c ON (a.ccode = c.code)";
                xsSQL += " GROUP BY b.ccode, b.ocode, c.code1, c.comp_name, b.cur_pt) AS a";
                xsSQL += " WHERE";
                xsSQL += " a.cur_pt <> a.pt";

                xdt_Main = GVar.Db.GetDataTable(xsSQL, true, false);
                if (xdt_Main == null) return;

                // Unlike the customer-level point repair, every returned row is updated, one per
                // office whose points differ.
                for (int i = 0; i < xdt_Main.Rows.Count; i++)
                {
                    DataRow trow = xdt_Main.Rows[i];

                    if (Double.Parse(trow["cur_pt"].ToString()) != Double.Parse(trow["pt"].ToString()))
                    {
                        xsSQL = " UPDATE office_x_customer_current_balance";
                        xsSQL += " SET cur_pt = " + Double.Parse(trow["pt"].ToString()).ToString();
                        xsSQL += ", data_updated = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        xsSQL += string.Format(" WHERE ccode = {0} AND ocode = {1}", trow["ccode"], trow["ocode"]);
                        // Each update's result is ignored, so a failed write does not stop the
                        // remaining offices.
                        GVar.Db.ExecuteNonQuerySilent(xsSQL);
                    }
                }
            }
            catch (Exception ex)
            {
                GVar.logGlobal.WriteLineExceptionError("[포인트점검복구오류]", ex.ToString());
            }
        }

        /// <summary>
        /// Computes each office's balance as of thirty days before today and stores it in
        /// bef_arrear or bef_recvbl, with bef_date set to the same cutoff. It uses the same sums as
        /// the office balance repair, with an extra upper date bound on every branch. It checks no
        /// addon option, writes every matched row even when the value is unchanged, and shows or
        /// logs no memo.
        /// </summary>
        private bool OfficeBfValueCreate_Ver3(string _sCcode)
        {
            if (!IsSafeCustomerCode(_sCcode)) return false;

            string xsGubun = string.Empty;
            string xsDetail = string.Empty;
            string xsPercol = string.Empty;
            string xsBegin = string.Empty;
            string xsBefore = string.Empty;
            string xsSQL = string.Empty;
            string xsValue = string.Empty;

            try
            {
                for (int i = 0; i < 2; i++)
                {
                    if (i == 0)
                    {
                        xsGubun = "buy_m";
                        xsDetail = "buy_d";
                        xsPercol = "payment";
                        xsBegin = "begin_arrear";
                        // xsBefore names the stored as-of column that receives the result, in
                        // place of the current-balance column used by the repair.
                        xsBefore = "bef_arrear";
                        xsValue = "arrear";
                    }
                    else
                    {
                        xsGubun = "sale_m";
                        xsDetail = "sale_d";
                        xsPercol = "receive";
                        xsBegin = "begin_recvbl";
                        xsBefore = "bef_recvbl";
                        xsValue = "recvbl";
                    }

                    xsSQL = "SELECT c.code, c.code1, c.comp_name, ob.ocode, ob." + xsBegin + ", ocb." + xsBefore;

                    xsSQL += " FROM ((customers AS c";
                    xsSQL += " INNER JOIN office_x_customer_begin_balance AS ob ON (c.code = ob.ccode AND ob.yyyymm = " + Program.G_sLastMon.Replace("-", "") + "))";
                    xsSQL += " INNER JOIN office_x_customer_current_balance AS ocb ON (ob.ccode = ocb.ccode AND ob.ocode = ocb.ocode))";

                    xsSQL += " WHERE (c.biztype = 2 OR c.biztype = " + i.ToString() + ")";
                    xsSQL += " AND c.code = " + _sCcode;
                    xsSQL += " ORDER BY c.code, ob.ocode";
                    DataTable xdt_Main = GVar.Db.GetDataTable(xsSQL, true, false);
                    if (xdt_Main.Rows.Count == 0) continue;

                    xsSQL = "SELECT m.ccode, m.ocode, SUM(d.tot_amt) AS sumval FROM " + xsGubun + " AS m";
                    xsSQL += " INNER JOIN " + xsDetail + " AS d ON (m.midx = d.midx)";
                    xsSQL += " WHERE d.tot_amt <> 0";

                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }

                    // Each branch gets the thirty-day upper bound in addition to the optional
                    // lower bound, so only transactions between the snapshot date and the cutoff
                    // are counted.
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        xsSQL += " AND m.dealdate <= ADDDATE(CURDATE(),-30) ";
                    }
                    else
                    {
                        xsSQL += " AND m.dealdate <=  DATEADD('D', -30, now()) ";
                    }

                    xsSQL += " AND m.ccode = " + _sCcode;
                    xsSQL += " GROUP BY m.ccode, m.ocode";
                    xsSQL += " UNION ALL";
                    xsSQL += " SELECT ccode, ocode, SUM(amount + dc + usepoint) * -1 AS sumval FROM " + xsPercol;
                    xsSQL += " WHERE amount + dc + usepoint <> 0";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        xsSQL += " AND dealdate <= ADDDATE(CURDATE(),-30) ";
                    }
                    else
                    {
                        xsSQL += " AND dealdate <= DATEADD('D', -30, now()) ";
                    }
                    xsSQL += " AND ccode = " + _sCcode;
                    xsSQL += " GROUP BY ccode, ocode";
                    xsSQL += " UNION ALL";
                    xsSQL += " SELECT ccode, ocode_o as ocode, SUM(" + xsValue + ") * -1 AS sumval";
                    xsSQL += " FROM office_x_customer_move_balance";
                    xsSQL += " WHERE " + xsValue + " <> 0";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        xsSQL += " AND dealdate <= ADDDATE(CURDATE(),-30) ";
                    }
                    else
                    {
                        xsSQL += " AND dealdate <= DATEADD('D', -30, now()) ";
                    }
                    xsSQL += " AND ccode = " + _sCcode;
                    xsSQL += " GROUP BY ccode, ocode_o";

                    xsSQL += " UNION ALL";
                    xsSQL += " SELECT ccode, ocode_i as ocode, SUM(" + xsValue + ") AS sumval";
                    xsSQL += " FROM office_x_customer_move_balance";
                    xsSQL += " WHERE " + xsValue + " <> 0";
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                        }
                    }
                    else
                    {
                        if (Program.G_sLastMon != "0000-00")
                        {
                            xsSQL += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                        }
                    }
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        xsSQL += " AND dealdate <= ADDDATE(CURDATE(),-30) ";
                    }
                    else
                    {
                        xsSQL += " AND dealdate <= DATEADD('D', -30, now()) ";
                    }
                    xsSQL += " AND ccode = " + _sCcode;
                    xsSQL += " GROUP BY ccode, ocode_i";

                    // Same four-branch union as the office repair, restricted to transactions on
                    // or before the cutoff.
                    DataTable titems = GVar.Db.GetDataTable(xsSQL, true, false);

                    foreach (DataRow xdr_Main in xdt_Main.Rows)
                    {
                        // Starts from the snapshot value for the office, then adds the signed sums
                        // found for that (ccode, ocode) pair.
                        decimal dBegin = Convert.ToDecimal(Math.Round(Convert.ToDouble(xdr_Main[xsBegin].ToString()), 5));

                        if (titems.Rows.Count > 0)
                        {
                            DataRow[] trows = titems.Select(string.Format(" ccode = {0} AND ocode = {1}", xdr_Main["code"], xdr_Main["ocode"]));

                            foreach (DataRow trow in trows)
                            {
                                decimal dsum = Convert.ToDecimal(Math.Round(Convert.ToDouble(trow["sumval"].ToString()), 5));
                                dBegin = dBegin + dsum;
                            }
                        }

                        // There is no comparison with the stored value, so every office row found
                        // for this customer is rewritten on each call.
                        xsSQL = " UPDATE office_x_customer_current_balance";
                        xsSQL += " SET " + xsBefore + " = " + dBegin.ToString();

                        if (Program.G_DBKIND == "MYSQL")
                        {
                            // bef_date uses the same thirty-day expression as the transaction
                            // filters, so the stored date matches the cutoff the value was
                            // computed at.
                            xsSQL += ", bef_date = ADDDATE(CURDATE(),-30)";
                        }
                        else
                        {
                            xsSQL += ", bef_date = DATEADD('D', -30, now())";
                        }

                        xsSQL += string.Format(" WHERE ccode = {0} AND ocode = {1}", xdr_Main["code"], xdr_Main["ocode"]);
                        // A negative result stops the method with false and leaves later offices
                        // and the sales pass unwritten.
                        if (GVar.Db.ExecuteNonQuerySilent(xsSQL) < 0)
                        {
                            return false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions are logged under the same tag as the balance repair and return false.
                GVar.logGlobal.WriteLineExceptionError("[잔액점검복구오류]", ex.ToString());
                return false;
            }

            return true;
        }
        #endregion



    }
}
