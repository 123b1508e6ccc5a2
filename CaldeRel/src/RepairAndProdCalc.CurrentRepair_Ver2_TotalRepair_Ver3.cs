/*
 * Rebuilds stock quantities and customer balances from an opening figure plus the dated movements
 * since that month, and writes back any stored figure that disagrees. These checks run from a
 * one-time full pass and from queues of customers or jobs that need base values. The stock repair
 * first inserts zero rows so every office store has an invn_real row for the product. It then sums
 * opening stock and all movements in one UNION ALL query, merges duplicate keys with
 * GetGroupBySum_Ver2 and updates differing rows. Program.G_sLastMon and Program.G_sDateForm are
 * shared state: the repair queries read them but never set them, so every shown entry point
 * computes both first.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace CaldeRel
{
    partial class RepairAndProdCalc
    {



        /// <summary>
        /// Returns true once the product's rows are checked. Returns false when an insert, read or
        /// update fails, when the Access path finds no office_store rows, or when an exception is
        /// caught. Rows whose stored qnt already matches the rebuilt figure are left untouched.
        /// </summary>
        private bool CurrentStockRepair_Ver2(string _sPcode)
        {

            string sql = string.Empty;
            string sWhere = string.Empty;
            string sPcode = string.Empty;
            string sOcode = string.Empty;
            string sScode = string.Empty;
            string sMsg = string.Empty;

            // This filter is written with the "p." alias. Later queries reuse it as is, point it at
            // product_m's code for the inserts, or swap it to "d." for makelist_d.
            sWhere = " AND p.pcode = '" + EscapeSqlText(_sPcode) + "'";
            //=======================================================


            try
            {
                // MySQL does the fill in one statement. The cross product of office_store and
                // product_m is left-joined to invn_real, and only pairs with no existing row
                // (r.code is null) are kept, so a second run inserts nothing. Example: 3 stores
                // with 1 row already present gives 2 new rows with qnt 0.
                if (Program.G_DBKIND == "MYSQL")
                {
                    //invn_real 없는 행만 추가
                    sql = "";
                    sql += "INSERT INTO invn_real (ocode, scode, pcode, qnt, lastmodify)";
                    sql += " SELECT os.ocode, os.scode, p.code AS pcode, 0 AS qnt, now() AS lastmodify";
                    sql += " FROM (office_store AS os, product_m AS p)";
                    sql += " LEFT JOIN invn_real AS r ON (r.ocode = os.ocode AND r.pcode = p.code AND r.scode = os.scode)";
                    sql += " WHERE r.code is null";
                    // product_m's key column is code, so the p.pcode filter is rewritten to
                    // p.code.
                    sql += sWhere.Replace("p.pcode", "p.code");
                    if (GVar.Db.ExecuteNonQuerySilent(sql) < 0 )
                    {
                        // A failed fill stops the repair before any comparison is made.
                        return false;
                    }
                }
                else
                {
                    //invn_real 없는 행만 추가
                    //MS-ACCESS에서는 INSERT INTO 질의문에서 SELECT에 상수를 택하면 이상한 결과가 나옴으로 루핑으로 해결
                    DataTable dtO = null;
                    sql = "SELECT ocode, scode FROM office_store";
                    // Access inserts per office store instead, so the store list is read first.
                    dtO = GVar.Db.GetDataTable(sql, true, true);
                    if (dtO == null)
                    {
                        return false;
                    }
                    else if (dtO.Rows.Count <= 0)
                    {
                        // With no office store there is nothing to fill or compare, and the repair
                        // reports false.
                        return false;
                    }
                    else
                    {
                        for (int i = 0; i < dtO.Rows.Count; i++)
                        {
                            DataRow R = dtO.Rows[i];
                            sql = "";
                            sql += "INSERT INTO invn_real (ocode, scode, pcode, qnt, lastmodify)";
                            // ocode and scode from the store row are pasted in unquoted, so the
                            // SQL treats them as numeric literals. The same values bound the left
                            // join below, so only pairs missing for this store are inserted.
                            sql += " SELECT " +  R["ocode"].ToString() + " AS ocode, " + R["scode"].ToString() + " AS scode";
                            sql += " , p.code AS pcode, 0 AS qnt, now() AS lastmodify";
                            sql += " FROM product_m AS p";
                            sql += " LEFT JOIN invn_real AS r ON (r.pcode = p.code AND r.ocode = " + R["ocode"].ToString() + " AND r.scode = " + R["scode"].ToString() + ")";
                            sql += " WHERE r.code is null";
                            sql += sWhere.Replace("p.pcode", "p.code");
                            if (GVar.Db.ExecuteNonQuerySilent(sql) < 0)
                            {
                                return false;
                            }
                        }
                    }
                }


                //1. 먼저 기준재고량, 입출고 데이터를 어셈블링 시킨다.
                #region 재고점검복구
                //======================================================
                //1) DataTable 1
                //======================================================
                sql = "SELECT p.pcode, p.ocode, p.scode, p.qnt";
                sql += " FROM invn_real as p";
                sql += " WHERE 1 = 1";
                sql += sWhere;
                sql += " ORDER BY p.pcode, p.ocode, p.scode";
                // Only invn_real rows are checked later. A key that has movements but no invn_real
                // row is never written, which is why the fill above runs first.
                DataTable dtRealStock = GVar.Db.GetDataTable(sql, true, true);
                if (dtRealStock == null)
                {
                    // A failed read here ends the method with failure, as a failed read of the
                    // rebuilt figure below does.
                    return false;
                }

                //======================================================
                //2) DataTable 2
                //======================================================
                sql = string.Empty;
                // Every branch yields pcode, ocode, scode and a signed sumqnt. Receipts count as
                // positive: opening stock, purchases, transfers in, positive adjustments and
                // production output. Issues count as negative: transfers out, sales, negative
                // adjustments and raw materials used. The same key can appear in several branches,
                // so the result is merged afterwards.
                sql = "SELECT p.pcode, p.ocode, p.scode, SUM(p.qnt) AS sumqnt";	//기준재고량
                sql += " FROM invn_base as p";
                sql += " WHERE p.qnt <> 0";
                sql += " AND p.pcode <> '000000'";
                // Opening stock comes from the base month in G_sLastMon with the dash removed, so
                // 'YYYY-MM' is matched as 'YYYYMM'.
                sql += " AND p.yyyymm = '" + Program.G_sLastMon.Replace("-", "") + "'";	//당월
                sql += sWhere;
                sql += " GROUP BY p.pcode, p.ocode, p.scode";
                //--------------------------------------------------------
                sql += " UNION ALL";
                //--------------------------------------------------------
                sql += " SELECT p.pcode, p.ocode, p.scode, SUM(p.qnt) AS sumqnt";		//구매
                sql += " FROM buy as p";
                sql += " WHERE p.qnt <> 0";
                //날짜 조건 추가
                if (Program.G_DBKIND == "MYSQL")
                {
                    // When no base month exists, G_sLastMon is '0000-00' and the date bound is
                    // skipped, so all transactions count. The yyyy-MM-dd specifier has no effect
                    // on a string argument, so G_sDateForm is inserted as stored, i.e. the first
                    // day of the base month.
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                }
                else
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        // Access needs date literals in # marks instead of quotes. The same
                        // MySQL/Access split repeats in every branch below.
                        sql += string.Format(" AND p.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                }
                sql += " AND pcode <> '000000'";
                // Purchases with gatype 1 are left out of stock, as are sales with gatype 1
                // further down.
                sql += " AND gatype <> 1";
                sql += sWhere;
                sql += " GROUP BY p.pcode, p.ocode, p.scode";
                //--------------------------------------------------------
                sql += " UNION ALL";
                //--------------------------------------------------------
                sql += " SELECT p.pcode, p.ocode_i AS ocode, p.scode_i AS scode, SUM(p.qnt) AS sumqnt";	//대체(입고)
                sql += " FROM invn_move as p";
                sql += " WHERE p.qnt <> 0";
                //날짜 조건 추가
                if (Program.G_DBKIND == "MYSQL")
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                }
                else
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                }
                sql += " AND p.pcode <> '000000'";
                sql += sWhere;
                sql += " GROUP BY p.pcode, p.ocode_i, p.scode_i";
                //--------------------------------------------------------
                sql += " UNION ALL";
                //--------------------------------------------------------
                sql += " SELECT p.pcode, p.ocode_o AS ocode, p.scode_o AS scode, SUM(p.qnt)*-1 AS sumqnt";//대체(출고)
                sql += " FROM invn_move as p";
                sql += " WHERE p.qnt <> 0";
                //날짜 조건 추가
                if (Program.G_DBKIND == "MYSQL")
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                }
                else
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                }
                sql += " AND p.pcode <> '000000'";
                sql += sWhere;
                sql += " GROUP BY p.pcode, p.ocode_o, p.scode_o";
                //--------------------------------------------------------
                sql += " UNION ALL";
                //--------------------------------------------------------
                sql += " SELECT p.pcode, p.ocode, p.scode, SUM(p.qnt) AS sumqnt";	//조정(입고)
                sql += " FROM invn_edit as p";
                // Adjustments are split by sign into two branches. The negative branch below keeps
                // its own sign without a -1 factor, so together they add the net adjustment.
                sql += " WHERE p.qnt > 0";

                //날짜 조건 추가
                if (Program.G_DBKIND == "MYSQL")
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                }
                else
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                }
                sql += " AND p.pcode <> '000000'";
                sql += sWhere;
                sql += " GROUP BY p.pcode, p.ocode, p.scode";
                //--------------------------------------------------------
                sql += " UNION ALL";
                //--------------------------------------------------------
                if (Program.G_JEGOPROYN == true)//2019-09-04 재고량 공제 옵션
                {
                    // With G_JEGOPROYN on, each output quantity is multiplied by makemode. With it
                    // off, the plain qnt is added.
                    sql += " SELECT p.pcode, p.ocode, p.scode, SUM(p.qnt*p.makemode) AS sumqnt";		//제조(입고)
                }
                else
                {
                    sql += " SELECT p.pcode, p.ocode, p.scode, SUM(p.qnt) AS sumqnt";		//제조(입고)
                }
                sql += " FROM makelist_m as p";
                sql += " WHERE p.qnt <> 0";
                //날짜 조건 추가
                if (Program.G_DBKIND == "MYSQL")
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                }
                else
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                }
                sql += " AND p.pcode <> '000000'";
                sql += sWhere;
                // Production entries with maketype 1 add no output here, and the raw-material
                // branch below drops maketype 2.
                sql += " AND maketype <> 1";
                sql += " GROUP BY p.pcode, p.ocode, p.scode";
                //--------------------------------------------------------
                sql += " UNION ALL";
                //--------------------------------------------------------
                sql += " SELECT p.pcode, p.ocode, p.scode, SUM(p.qnt)*-1 AS sumqnt";	//판매(출고)
                sql += " FROM sale as p";
                sql += " WHERE p.qnt <> 0";
                //날짜 조건 추가
                if (Program.G_DBKIND == "MYSQL")
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                }
                else
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                }
                sql += " AND p.pcode <> '000000'";
                sql += " AND p.gatype <> 1 ";	//관리전표 제외
                sql += sWhere;
                sql += " GROUP BY p.pcode, p.ocode, p.scode";
                //--------------------------------------------------------
                sql += " UNION ALL";
                //--------------------------------------------------------
                sql += " SELECT p.pcode, p.ocode, p.scode, SUM(p.qnt) AS sumqnt";	//조정(출고)
                sql += " FROM invn_edit as p";
                sql += " WHERE p.qnt < 0";
                //날짜 조건 추가
                if (Program.G_DBKIND == "MYSQL")
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                }
                else
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND p.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                }
                sql += "  AND p.pcode <> '000000'";
                sql += sWhere;
                sql += " GROUP BY p.pcode, p.ocode, p.scode";
                //--------------------------------------------------------
                sql += " UNION ALL";
                //--------------------------------------------------------
                if (Program.G_JEGOPROYN == true)//2019-09-04 재고량 공제 옵션
                {
                    // Raw materials are the makelist_d detail lines joined to their makelist_m
                    // header by code, and the office always comes from the header. With
                    // G_JEGOPROYN on, the store comes from the detail line and the quantity is
                    // scaled by the header's makemode. With it off, the store also comes from the
                    // header.
                    sql += " SELECT d.pcode, m.ocode, d.scode, SUM(d.qnt*m.makemode)*-1 AS sumqnt";	//제조(출고)=>원재료(출고)
                }
                else
                {
                    sql += " SELECT d.pcode, m.ocode, m.scode, SUM(d.qnt)*-1 AS sumqnt";	//제조(출고)=>원재료(출고)
                }
                sql += " FROM makelist_m AS m, makelist_d AS d";
                sql += " WHERE m.code = d.code";
                //날짜 조건 추가
                if (Program.G_DBKIND == "MYSQL")
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                    }
                }
                else
                {
                    if (Program.G_sLastMon != "0000-00")
                    {
                        sql += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                    }
                }
                sql += " AND d.qnt <> 0";
                sql += " AND d.pcode <> '000000'";
                // The material consumed is d.pcode, so the product filter is moved to the detail
                // alias.
                sql += sWhere.Replace("p.", "d.");
                sql += " AND m.maketype <> 2";
                if (Program.G_JEGOPROYN == true)//2019-09-04 재고량 공제 옵션
                {
                    sql += " GROUP BY d.pcode, m.ocode, d.scode";
                }
                else
                {
                    sql += " GROUP BY d.pcode, m.ocode, m.scode";
                }

                // Sorting by column position works across all UNION ALL branches, whose column
                // names differ.
                sql += " ORDER BY 1, 2, 3";
                DataTable dtEndingStock = GVar.Db.GetDataTable(sql, false, true);
                if (dtEndingStock == null)
                {
                    return false;
                }

                decimal dValue = 0;

                // The merge leaves one row per key, so the lookup below finds the full total and
                // not just one partial sum. Example: opening 10, purchases 5 and sales -3 at one
                // store become a single row with sumqnt 12.
                DataTable dtTemp = GetGroupBySum_Ver2(dtEndingStock); //group 중복제거한다.

                foreach (DataRow R in dtRealStock.Rows)
                {
                    dValue = 0;
                    sPcode = R["pcode"].ToString();
                    sOcode = R["ocode"].ToString();
                    sScode = R["scode"].ToString();

                    if ((!(dtEndingStock == null)) && dtEndingStock.Rows.Count > 0)
                    {
                        // A key with no movement at all keeps dValue 0, so a stored non-zero
                        // quantity without history is reset to 0. In this filter ocode and scode
                        // are compared as numbers and pcode as text.
                        DataRow[] arrRow = dtTemp.Select(string.Format(" pcode = '{0}' AND ocode = {1} AND scode = {2}", sPcode, sOcode, sScode));
                        if (arrRow.Length > 0)
                        {
                            dValue = ConvertToDecimal(arrRow[0]["sumqnt"].ToString());
                        }
                    }
                    // Both sides go through ConvertToDouble before comparing. Example: stored 15
                    // against rebuilt 12 updates the row to 12 and logs '15 -> 12'.
                    if (ConvertToDouble(R["qnt"].ToString()) != ConvertToDouble(dValue.ToString()))
                    {
                        // The UPDATE is built only when a row for this pcode, ocode and scode is
                        // counted in invn_real.
                        if (GVar.Db.GetRowCount("invn_real", string.Format("pcode = '{0}' AND ocode = {1} AND scode = {2}", R["pcode"].ToString(), R["ocode"].ToString(), R["scode"].ToString()), true) > 0)
                        {
                            sql = " UPDATE invn_real";
                            sql += " SET qnt = " + dValue.ToString();
                            // lastmodify is written as a local-time text literal in yyyy-MM-dd
                            // HH:mm:ss form.
                            sql += ",lastmodify =  '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                            sql += " WHERE pcode = '" + R["pcode"].ToString() + "'";
                            sql += " AND ocode = " + R["ocode"].ToString();
                            sql += " AND scode = " + R["scode"].ToString();
                        }
                        if (GVar.Db.ExecuteNonQuerySilent(sql) < 0)
                        {
                            return false;
                        }
                        // The message shows the key and the old and new quantity. It goes both to
                        // the screen through MsgRun and to the success log.
                        sMsg = string.Format("[#] 재고량 복구: 상품코드={0}, 사업장코드={1}, 창고코드={2} 수량={3} -> {4})", R["pcode"].ToString(), R["ocode"].ToString(), R["scode"].ToString(), R["qnt"].ToString(), dValue.ToString());
                        MsgRun(sMsg);
                        GVar.logGlobal.WriteLineSucc(sMsg);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception is logged with its full text and reported as false, the same
                // result as a failed statement.
                GVar.logGlobal.WriteLineExceptionError("[재고점검복구오류]", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds one customer's current purchase balance, then its current sales balance. Each
        /// is the base balance for G_sLastMon plus dealings since G_sDateForm minus settlements,
        /// and any differing figure is stored. Returns false when an update fails or an exception
        /// is caught.
        /// </summary>
        private bool CurrentBalanceRepair_Ver2(string _sCcode)
        {
            string sql = string.Empty;
            string sTableName = string.Empty;
            string sTableName2 = string.Empty;
            string sColumnName1 = string.Empty;
            string sColumnName2 = string.Empty;
            string sMsg = string.Empty;

            try
            {
                // Pass 0 handles payables (buy against payment) and pass 1 receivables (sale
                // against receive). The pass number also decides which customer part values
                // qualify.
                for (int i = 0; i < 2; i++)
                {
                    if (i == 0)
                    {
                        sTableName = "buy";	//구매(매입)
                        sTableName2 = "payment";	//출금(매입)
                        sColumnName1 = "baln_buy";	//기준 잔액매입
                        sColumnName2 = "curn_baln_buy";		//현재 잔액매입
                    }
                    else
                    {
                        sTableName = "sale";	//판매(매출)
                        sTableName2 = "receive";	//입금(매출)
                        sColumnName1 = "baln_sale";	//기준 잔액매출
                        sColumnName2 = "curn_baln_sale";	//현재 잔액매출
                    }

                    //거래처 기준잔액 읽기
                    sql = "SELECT c.code, c.compname, b." + sColumnName1 + ", c." + sColumnName2;
                    sql += " FROM customer AS c";
                    // The inner join means a customer without a cust_base row for the base month
                    // returns no row and is skipped for that pass.
                    sql += " INNER JOIN cust_base b ON (c.code = b.ccode AND b.yyyymm = '" + Program.G_sLastMon.Replace("-", "") + "')";
                    // A customer with part 2 is checked in both passes, part 0 only in the
                    // purchase pass and part 1 only in the sales pass.
                    sql += " WHERE (c.part = 2 OR c.part = " + i.ToString() + ")";
                    sql += " AND c.code = '" + EscapeSqlText(_sCcode) + "'";
                    sql += " ORDER BY c.code";

                    DataTable dtCustBase = GVar.Db.GetDataTable(sql, true, false);
                    //기준잔액 0보다 커야 진행
                    if (dtCustBase.Rows.Count != 0)
                    {
                        sql = "SELECT m.ccode, SUM(m.total) AS sumval FROM " + sTableName + " AS m";
                        sql += " WHERE m.total <> 0";
                        //날짜 조건 추가
                        if (Program.G_DBKIND == "MYSQL")
                        {
                            if (Program.G_sLastMon != "0000-00")
                            {
                                sql += string.Format(" AND m.dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);
                            }
                        }
                        else
                        {
                            if (Program.G_sLastMon != "0000-00")
                            {
                                sql += string.Format(" AND m.dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                            }
                        }
                        sql += " AND m.ccode = '" + EscapeSqlText(_sCcode) + "'";
                        // Dealings with gatype 2 are left out of the balance.
                        sql += " AND m.gatype <> 2";
                        sql += " GROUP BY m.ccode";

                        sql += " UNION ALL";
                        // Settlements count against the balance as amount plus dc plus usepoint,
                        // negated. Example: purchases of 1,000 and a payment of 900 with dc 50
                        // give 1,000 - 950 = 50, which is added to the base.
                        sql += " SELECT ccode, SUM(amount+dc+usepoint)*-1 AS sumval FROM " + sTableName2;
                        sql += " WHERE amount+dc+usepoint <> 0";

                        //날짜 조건 추가
                        if (Program.G_DBKIND == "MYSQL")
                        {
                            if (Program.G_sLastMon != "0000-00")
                            {
                                sql += string.Format(" AND dealdate >= '{0:yyyy-MM-dd}'", Program.G_sDateForm);	//해당월+1일
                            }
                        }
                        else
                        {
                            if (Program.G_sLastMon != "0000-00")
                            {
                                sql += string.Format(" AND dealdate >= #{0:yyyy-MM-dd}#", Program.G_sDateForm);
                            }
                        }
                        sql += " AND ccode = '" + EscapeSqlText(_sCcode) + "'";
                        sql += " GROUP BY ccode";
                        DataTable dtDealBalance = GVar.Db.GetDataTable(sql, true, false);

                        foreach (DataRow r in dtCustBase.Rows)
                        {
                            //기준 잔액
                            decimal dValue = Convert.ToDecimal(Math.Round(Convert.ToDouble(r[sColumnName1].ToString()), 5));
                            //기준 잔액이 반영된, 확정된 각종 거래가 DB에 저장되어 있는 거래 잔액 합계를 구함
                            if (dtDealBalance.Rows.Count > 0)
                            {
                                // The rows of both UNION ALL branches for this customer are added
                                // one by one, so both the dealings and the settlements reach
                                // dValue.
                                foreach (DataRow Rs in dtDealBalance.Select(" ccode = '" + r["code"].ToString() + "'"))
                                {
                                    decimal dD = Convert.ToDecimal(Math.Round(Convert.ToDouble(Rs["sumval"].ToString()), 5));
                                    dValue += dD;
                                }
                            }
                            // The stored current balance is compared as a double with the rebuilt
                            // decimal, and the customer row is rewritten only when they differ.
                            if (ConvertToDouble(r[sColumnName2].ToString()) != Convert.ToDouble(dValue))
                            {
                                // *** 미수액(예수) 관련 2015-10-26
                                sql = "UPDATE customer";
                                sql += " SET " + sColumnName2 + " = " + dValue.ToString();
                                sql += " WHERE code = '" + r["code"].ToString() + "'";
                                if (GVar.Db.ExecuteNonQuerySilent(sql) < 0)
                                {
                                    return false;
                                }
                                if (i == 0)
                                {
                                    // The figure in brackets is old minus new, so a positive
                                    // number means the stored balance was too high.
                                    sMsg = "[#] 거래처 잔액[미불]: [" + r["code"]?.ToString() + "] " + r["compname"]?.ToString() + " " + GetDecimalFormat(ConvertToDouble(r[sColumnName2].ToString()), 0, true, true) + " -> " + GetDecimalFormat(ConvertToDouble(dValue.ToString()), 0, true, true) + " (" + GetDecimalFormat((ConvertToDouble(r[sColumnName2].ToString()) - Convert.ToDouble(dValue)), 0, true, true) + ")";
                                }
                                else
                                {
                                    sMsg = "[#] 거래처 잔액[미수]: [" + r["code"]?.ToString() + "] " + r["compname"]?.ToString() + " " + GetDecimalFormat(ConvertToDouble(r[sColumnName2].ToString()), 0, true, true) + " -> " + GetDecimalFormat(ConvertToDouble(dValue.ToString()), 0, true, true) + " (" + GetDecimalFormat((ConvertToDouble(r[sColumnName2].ToString()) - Convert.ToDouble(dValue)), 0, true, true) + ")";
                                }
                                MsgRun(sMsg);
                                GVar.logGlobal.WriteLineSucc(sMsg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions end both passes at once, so a failure in the purchase pass also skips
                // the sales pass.
                GVar.logGlobal.WriteLineExceptionError("[잔액점검오류]", ex.ToString());
                return false;
            }

            return true;
        }
   

        /// <summary>
        /// Returns a table with the input's columns and one row per pcode, scode and ocode, where
        /// sumqnt is the total of that key's values as read by Change. Key columns are read with
        /// Field&lt;UInt16&gt; under MySQL and Field&lt;Int16&gt; otherwise, so the provider must
        /// return exactly those types or Field throws InvalidCastException.
        /// </summary>
        private DataTable GetGroupBySum_Ver2(DataTable dt)
        {
            DataTable cleanTable = dt.Clone();

            if (Program.G_DBKIND == "MYSQL")
            {
                // LINQ grouping keeps each key in the order it first appears, which follows the
                // ORDER BY of the source query.
                var temp = from tab in dt.AsEnumerable()
                           group tab by new { pcode = tab.Field<string>("pcode"), scode = tab.Field<UInt16>("scode"), ocode = tab.Field<UInt16>("ocode") }
                               into grp
                               select new
                               {
                                   pcode1 = grp.Key.pcode,
                                   scode1 = grp.Key.scode,
                                   ocode1 = grp.Key.ocode,
                                   Sum = grp.Sum(r => Change(r["sumqnt"])),
                               };
                if (!(temp == null))
                {
                    cleanTable.Rows.Clear();
                    foreach (var Rs in temp)
                    {
                        DataRow R = cleanTable.NewRow();
                        R["pcode"] = Rs.pcode1;
                        R["scode"] = Rs.scode1;
                        R["ocode"] = Rs.ocode1;
                        R["sumqnt"] = Rs.Sum;
                        cleanTable.Rows.Add(R);
                    }
                }
            }
            else
            {
                var temp = from tab in dt.AsEnumerable()
                           group tab by new { pcode = tab.Field<string>("pcode"), scode = tab.Field<Int16>("scode"), ocode = tab.Field<Int16>("ocode") }
                               into grp
                               select new
                               {
                                   pcode1 = grp.Key.pcode,
                                   scode1 = grp.Key.scode,
                                   ocode1 = grp.Key.ocode,
                                   Sum = grp.Sum(r => Change(r["sumqnt"])),
                               };
                if (!(temp == null))
                {
                    cleanTable.Rows.Clear();
                    foreach (var Rs in temp)
                    {
                        DataRow R = cleanTable.NewRow();
                        R["pcode"] = Rs.pcode1;
                        R["scode"] = Rs.scode1;
                        R["ocode"] = Rs.ocode1;
                        R["sumqnt"] = Rs.Sum;
                        cleanTable.Rows.Add(R);
                    }
                }
            }
            return cleanTable;
        }

        /// <summary>
        /// Runs a full stock and balance check over all products and customers once. An options row
        /// gates it, and both the in-memory flag and the stored value '1' stop later runs.
        /// </summary>
        private void TotalRepair_Ver3()
        {
            // mBFirstYn ends later calls in the same process without reading options again.
            if (mBFirstYn == true) return;

            MsgRun_Last("실시간 점검중");
            string sql = string.Empty;
            int IMax = 0;
            int i = 0;
            DataTable dt = null;

            sql = "SELECT optvalue FROM options AS a WHERE a.optname = '실시간점검1회성'";
            dt = GVar.Db.GetDataTable(sql, true, true);
            if (dt == null)
            {
                return;
            }
            else if (dt.Rows.Count == 0)
            {
                // A missing option row is created with '0' and the full check goes ahead. Any
                // stored value other than '1' also goes ahead.
                GVar.Db.ExecuteNonQuerySilent("INSERT INTO options (optname, optvalue) VALUES('실시간점검1회성', '0')");
                dt = null;
            }
            else if (dt.Rows[0]["optvalue"].ToString() == "1")
            {
                mBFirstYn = true;
                dt = null;
                return;
            }

            //기준년월 구하기
            Program.G_sLastMon = GetLastBeginMonth_Ver3();
            // The base month must be set before the per-item repairs, which read G_sLastMon and
            // G_sDateForm. When it is '0000-00', G_sDateForm gets an all-zero date whose form
            // depends on the database kind, and the shown repair queries skip their date bound in
            // that case.
            if (Program.G_sLastMon != "0000-00")
            {
                Program.G_sDateForm = Program.G_sLastMon + "-01";
            }
            else
            {
                if (Program.G_DBKIND == "MDB")
                {
                    Program.G_sDateForm = "0000-01-01";
                }
                else
                {
                    Program.G_sDateForm = "0000-00-00";
                }
            }

            // Products with code 1 are left out of the stock check.
            sql = "SELECT code FROM product_m WHERE code <> 1";
            dt = null;
            dt = GVar.Db.GetDataTable(sql, true, true);
            if (dt != null)
            {
                IMax = dt.Rows.Count;
                if (IMax > 0)
                {
                    GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + IMax.ToString() + "건[재고]의 대상 진행]");
                    MsgRun(IMax.ToString() + "건[재고]의 데이터 점검 진행중...");
                    for (i = 0; i < dt.Rows.Count; i++)
                    {
                        // The per-item results are not checked, and the loop goes on to the next
                        // product either way.
                        CurrentStockRepair_Ver3(dt.Rows[i]["code"].ToString());
                    }
                    MsgRun(IMax.ToString() + "건[재고]의 데이터 점검 완료");
                }
            }

            sql = "SELECT code FROM customers";
            dt = null;
            dt = GVar.Db.GetDataTable(sql, true, true);
            if (dt != null)
            {
                IMax = dt.Rows.Count;
                if (IMax > 0)
                {
                    GVar.logGlobal.WriteLineConsole("[데이터 점검복구 " + IMax.ToString() + "건[잔액]의 대상 진행]");
                    MsgRun(IMax.ToString() + "건[잔액]의 데이터 점검 진행중...");
                    for (i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each customer code is checked on its own, and results are again not
                        // checked.
                        CurrentBalanceRepair_Ver3(dt.Rows[i]["code"].ToString());
                    }
                    MsgRun(IMax.ToString() + "건[잔액]의 데이터 점검 완료");
                }
            }

            // The option is set to '1' after both loops, whatever the per-item results, so the
            // full check is not repeated. mBFirstYn stays false until the next call reads this
            // value.
            GVar.Db.ExecuteNonQuerySilent("UPDATE options SET optvalue = '1' WHERE optname = '실시간점검1회성'");
            dt = null;
        }

        /// <summary>
        /// Creates base values for customers that have none first, then handles queued emergency
        /// jobs.
        /// </summary>
        private void BfValueSet_Ver3()
        {
            BfValueSet_Today_Ver3();
            BfValueSet_Emergency_Ver3();
        }

        /// <summary>
        /// Processes repairlist jobs of repair_type 3 that are still in state 0 and were created
        /// more than 30 seconds ago. BfValueCreate_Ver3 runs on each job's key_code.
        /// </summary>
        private void BfValueSet_Emergency_Ver3()
        {
            MsgRun_Last("실시간 점검중");
            string sql = string.Empty;
            DataTable dt = null;
            int i = 0;

            sql = "";
            sql += " SELECT * FROM repairlist AS a ";
            sql += " WHERE a.repair_state = 0 ";
            sql += " and a.repair_type = 3";
            if (Program.G_DBKIND == "MYSQL")
            {
                // ADDTIME adds 30 seconds in MySQL, and Access uses DATEADD with the 'S' unit for
                // the same test.
                sql += " AND ADDTIME(a.data_created, '00:00:30') < NOW()";
            }
            else
            {
                sql += " AND DATEADD('S', 30, a.data_created) < NOW()";
            }
            dt = GVar.Db.GetDataTable(sql, true, true);
            if (dt == null)
            {
                return;
            }
            else if (dt.Rows.Count == 0)
            {
                return;
            }


            //기준년월 구하기
            Program.G_sLastMon = GetLastBeginMonth_Ver3();
            // The shared month and date are set before any job runs, using the same rule as in
            // TotalRepair_Ver3.
            if (Program.G_sLastMon != "0000-00")
            {
                Program.G_sDateForm = Program.G_sLastMon + "-01";
            }
            else
            {
                if (Program.G_DBKIND == "MDB")
                {
                    Program.G_sDateForm = "0000-01-01";
                }
                else
                {
                    Program.G_sDateForm = "0000-00-00";
                }
            }

            for (i = 0; i < dt.Rows.Count; i++)
            {
                // All jobs are claimed first. Only jobs whose SetRepairState call returns true are
                // marked begin in the local table, and AcceptChanges clears the row's modified
                // state after that edit.
                if (SetRepairState(int.Parse(dt.Rows[i]["code"].ToString()), (int)RepairState.begin))
                {
                    dt.Rows[i]["repair_state"] = (int)RepairState.begin;
                    dt.Rows[i].AcceptChanges();
                }
            }

            // The counts shown cover all fetched jobs, including any whose claim failed.
            GVar.logGlobal.WriteLineConsole("[" + dt.Rows.Count.ToString() + "건 기준잔액 데이터 갱신중]");
            MsgRun("[" + dt.Rows.Count.ToString() + "건 기준잔액 데이터 갱신중]");
            for (i = 0; i < dt.Rows.Count; i++)
            {
                DataRow R = dt.Rows[i];
                // A row whose claim failed keeps state 0 locally and is skipped here.
                if (int.Parse(R["repair_state"].ToString()) == (int)RepairState.begin)
                {
                    if (BfValueCreate_Ver3(R["key_code"].ToString()))
                    {
                        SetRepairState(int.Parse(R["code"].ToString()), (int)RepairState.end);
                    }
                    else
                    {
                        // A failed build puts the job back to state 0. Its creation time is
                        // already more than 30 seconds old, so it qualifies again on the next run.
                        SetRepairState(int.Parse(R["code"].ToString()), 0);
                    }
                }
            }
            GVar.logGlobal.WriteLineConsole("[" + dt.Rows.Count.ToString() + "건 기준잔액 데이터 갱신완료]");
            MsgRun("[" + dt.Rows.Count.ToString() + "건 기준잔액 데이터 갱신완료]");

        }

        /// <summary>
        /// Creates base values for every customer whose bef_date is null, in code order. The
        /// results of BfValueCreate_Ver3 are not checked.
        /// </summary>
        private void BfValueSet_Today_Ver3()
        {
            MsgRun_Last("실시간 점검중");
            string sql = string.Empty;
            DataTable dt = null;
            int i = 0;

            sql = "";
            sql += " SELECT a.code ";
            sql += " FROM customers AS a ";
            sql += " WHERE ";
            sql += " a.bef_date IS NULL ";
            sql += " order by a.code ";

            // With a failed read or no such customer, the method returns before touching the
            // shared month and date.
            dt = GVar.Db.GetDataTable(sql, true, true);
            if (dt == null)
            {
                return;
            }
            else if (dt.Rows.Count == 0)
            {
                return;
            }


            //기준년월 구하기
            Program.G_sLastMon = GetLastBeginMonth_Ver3();
            // The shared month and date are set before the per-customer loop, using the same rule
            // as the other entry points.
            if (Program.G_sLastMon != "0000-00")
            {
                Program.G_sDateForm = Program.G_sLastMon + "-01";
            }
            else
            {
                if (Program.G_DBKIND == "MDB")
                {
                    Program.G_sDateForm = "0000-01-01";
                }
                else
                {
                    Program.G_sDateForm = "0000-00-00";
                }
            }

            GVar.logGlobal.WriteLineConsole("[" + dt.Rows.Count.ToString() + "건 기준잔액 데이터 생성중]");
            MsgRun("[" + dt.Rows.Count.ToString() + "건 기준잔액 데이터 생성중]");
            for (i = 0; i < dt.Rows.Count; i++)
            {
                DataRow R = dt.Rows[i];
                BfValueCreate_Ver3(R["code"].ToString());
            }
            GVar.logGlobal.WriteLineConsole("[" + dt.Rows.Count.ToString() + "건 기준잔액 데이터 생성완료]");
            MsgRun("[" + dt.Rows.Count.ToString() + "건 기준잔액 데이터 생성완료]");
        }
    }
}
