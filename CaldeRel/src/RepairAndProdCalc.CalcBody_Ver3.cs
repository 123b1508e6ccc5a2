/*
 * Recomputes costs for one product and one ocode over a date range. CalcBody_Ver3 classifies the
 * product from product_m and builds SQL filter fragments from that. It then calls SetCostInit_Ver3
 * to zero the stored costs for the period, loads four DataTables, and hands them to a single
 * ProdCalcMutilThreadOnly1_Ver3 worker on the thread pool, blocking until the worker signals.
 * GetLastBeginMonth_Ver3 gives the opening month that bounds the earlier reads. Calc type 0 works
 * on the "backf" columns and any other value on the "backa" columns; afterwards
 * IntCalcList_Temp_V3 records the product once in calclist_temp.
 */
using System;
using System.Data;
using System.Threading;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Windows.Forms;
using MjLib;

namespace CaldeRel
{
    partial class RepairAndProdCalc
    {
        /// <summary>
        /// 단가, 원가 계산 본체.
        /// </summary>
        /// <param name="_nMRow"></param>
        /// <param name="_dtSDate"></param>
        /// <param name="_dtEDate"></param>
        /// <param name="_sBaseMonth"></param>
        private void CalcBody_Ver3(DataRow _nMRow, DateTime _dtSDate, DateTime _dtEDate, String _sBaseMonth, int _iCalcType)
        {
            // nNum is the index of the only worker slot; the doneEvents and threadArray arrays
            // below are sized by ithCount.
            int nNum = 0
                , nProdType
                , ithCount;

            string sWHERE
                , sWHERE_SalesType
                , sWHERE_Prod
                , sWHERE_Base
                , sDate
                , sBefore
                , sPCode
                , sOutPastCalcEDatStrVal;

            String sSetChildPCodes = string.Empty;
            String sBoruPCode = string.Empty;
            String sBoxPCode = string.Empty;
            DataTable dtTemp = null;
            DataTable dtTemp1 = null;
            DataTable dtTemp2 = null;
            DataTable dtTemp3 = null;
            DataTable dtSpecial = null;

            // The opening month comes back as "yyyy-MM", or as "0000-00" when there is none.
            sBefore = GetLastBeginMonth_Ver3(_dtSDate);
            sDate = String.Empty;
            // For example "2023-12" gives sDate "202312" and sBefore "2023-12-01", the first day
            // of the opening month.
            if (sBefore != "0000-00")
            {
                sDate = sBefore.Replace("-", "");
                sBefore = sBefore + "-01";
            }
            else
            {
                // With no opening month, sDate becomes "0" and sBefore becomes the lowest date
                // literal for the database kind, so the earlier reads start from the beginning.
                sDate = "0";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sBefore = "0000-00-00";
                }
                else
                {
                    sBefore = "0000-01-01";
                }
            }

            ManualResetEvent[] doneEvents;
            ProdCalcMutilThreadOnly1_Ver3[] threadArray = null;
            ProdCalcMutilThreadOnly1_Ver3 prodCalc;

            // The day before the start date ends the "before" window; a start of 2024-03-01 gives
            // "2024-02-29".
            DateTime dtPastEDate = _dtSDate.AddDays(-1);
            dtPastEDate = dtPastEDate.Date;
            sOutPastCalcEDatStrVal = dtPastEDate.ToString("yyyy-MM-dd");

            // Only one worker is ever created, so each array holds exactly one element.
            ithCount = 1;

            doneEvents = new ManualResetEvent[ithCount];
            threadArray = new ProdCalcMutilThreadOnly1_Ver3[ithCount];
            dtTemp = null;
            dtTemp1 = null;
            dtTemp2 = null;
            dtSpecial = null;

            sBoruPCode = String.Empty;
            sBoxPCode = String.Empty;

            // sPCode can be replaced below by a single child code, but the calclist_temp record at
            // the end still uses the row's own pcode.
            sPCode = _nMRow["pcode"].ToString();
            // int.Parse throws FormatException if ocode is not integer text.
            int iOcode = int.Parse(_nMRow["ocode"].ToString());
            sSetChildPCodes = string.Empty;

            // The product code is concatenated without quotes, so it must be numeric text for this
            // query to parse.
            string sTmpSql = "SELECT set_yn, boru_code, box_code FROM product_m WHERE code = " + sPCode;
            dtSpecial = GVar.Db.GetDataTable(sTmpSql, true, true);
            // A null result is treated as a plain product (type 1) with no companion codes.
            if (dtSpecial == null)
            {
                nProdType = 1;
                sBoruPCode = String.Empty;
                sBoxPCode = String.Empty;
            }
            else
            {
                if (dtSpecial.Rows.Count == 1)
                {
                    // set_yn 0 is a single product whose boru and box codes, when present, are
                    // added to the sales filter below.
                    if (int.Parse(dtSpecial.Rows[0]["set_yn"].ToString()) == 0)
                    {
                        nProdType = 1;
                        sBoruPCode = dtSpecial.Rows[0]["boru_code"].ToString();
                        sBoxPCode = dtSpecial.Rows[0]["box_code"].ToString();
                    }
                    else if (int.Parse(dtSpecial.Rows[0]["set_yn"].ToString()) == 1)
                    {
                        nProdType = 2;
                        sBoruPCode = String.Empty;
                        sBoxPCode = String.Empty;
                        // Only set_yn 1 fills sSetChildPCodes. That switches both product filters
                        // below to an IN list.
                        sSetChildPCodes = SetWhere_SetProd_SetTotal(sPCode);
                    }
                    else
                    {
                        // Any other set_yn value looks up the children in product_set. With
                        // exactly one child, the calculation moves to that child as a type 1
                        // product with the child's companion codes. Otherwise it stays type 2 with
                        // the parent code and no child list.
                        dtSpecial = null;
                        nProdType = 2;
                        sBoruPCode = String.Empty;
                        sBoxPCode = String.Empty;

                        sTmpSql = "SELECT a.code, a.boru_code, a.box_code FROM product_m AS a";
                        sTmpSql += " INNER JOIN(SELECT a.child_pcode FROM product_set AS a";
                        sTmpSql += " WHERE";
                        sTmpSql = sTmpSql + " a.parent_pcode = " + sPCode;
                        sTmpSql += " ) AS b ON a.code = b.child_pcode";
                        dtSpecial = GVar.Db.GetDataTable(sTmpSql, true, true);

                        if (dtSpecial != null && dtSpecial.Rows.Count == 1)
                        {
                            nProdType = 1;
                            sPCode = dtSpecial.Rows[0]["code"].ToString();
                            sBoruPCode = dtSpecial.Rows[0]["boru_code"].ToString();
                            sBoxPCode = dtSpecial.Rows[0]["box_code"].ToString();
                        }
                    }
                }
                else
                {
                    // Zero rows or more than one row for the code fall back to a type 1 product
                    // with no companion codes.
                    nProdType = 1;
                    sBoruPCode = String.Empty;
                    sBoxPCode = String.Empty;
                }
            }

            sWHERE = String.Empty;
            sWHERE_SalesType = String.Empty;
            sWHERE_Base = String.Empty;
            sWHERE_Prod = String.Empty;

            // sWHERE_Prod is a plain product filter unless there is a child list, in which case it
            // matches only the child codes.
            if (sSetChildPCodes == string.Empty)
            {
                sWHERE_Prod = SetWhere_SetProd_Prod2(sPCode, sBoruPCode, sBoxPCode);
            }
            else
            {
                sWHERE_Prod = " AND d.pcode in (";
                sWHERE_Prod += sSetChildPCodes;
                sWHERE_Prod += " )";
            }

            // Product code 1 (잡비) is left out of every query.
            sWHERE = " AND s.ocode = " + iOcode.ToString();
            sWHERE += " AND d.pcode <> 1"; // 잡비 상품은 계산에 포함 시키지 않는다..

            // Each non-empty companion code is ORed in. For example pcode 100, boru 200 and an
            // empty box give " AND (d.pcode = 100 OR d.pcode = 200)".
            if (sSetChildPCodes == string.Empty)
            {
                if (sBoruPCode == string.Empty && sBoxPCode == string.Empty)
                {
                    sWHERE_SalesType = " AND d.pcode = " + sPCode;
                }
                else if (sBoruPCode != string.Empty && sBoxPCode == string.Empty)
                {
                    sWHERE_SalesType = " AND (d.pcode = " + sPCode;
                    sWHERE_SalesType = sWHERE_SalesType + " OR d.pcode = " + sBoruPCode;
                    sWHERE_SalesType += ")";
                }
                else if (sBoruPCode == string.Empty && sBoxPCode != string.Empty)
                {
                    sWHERE_SalesType = " AND (d.pcode = " + sPCode;
                    sWHERE_SalesType = sWHERE_SalesType + " OR d.pcode = " + sBoxPCode;
                    sWHERE_SalesType += ")";
                }
                else if (sBoruPCode != string.Empty && sBoxPCode != string.Empty)
                {
                    sWHERE_SalesType = " AND (d.pcode = " + sPCode;
                    sWHERE_SalesType = sWHERE_SalesType + " OR d.pcode = " + sBoruPCode;
                    sWHERE_SalesType = sWHERE_SalesType + " OR d.pcode = " + sBoxPCode;
                    sWHERE_SalesType += ")";
                }
            }
            else
            {
                // A set's filter matches any of its component codes or the product itself.
                sWHERE_SalesType = " AND (d.pcode in (";
                sWHERE_SalesType += sSetChildPCodes;
                sWHERE_SalesType += ")";
                sWHERE_SalesType = sWHERE_SalesType + " OR d.pcode = " + sPCode;
                sWHERE_SalesType += ")";
            }

            // Only type 2 gets a base filter; for type 1 sWHERE_Base stays empty.
            if (nProdType == 2)
            {
                sWHERE_Base = SetWhere_SetProd_Base(sPCode);
            }

            // Zeroing happens before any reads. The sales-type filter goes into the parameter
            // named _sWHERE_Prod, so the reset covers the product and its companion or child
            // codes.
            SetCostInit_Ver3(_dtSDate, _dtEDate, sWHERE, sWHERE_SalesType, _iCalcType);
            // dtTemp holds outbound rows inside the requested period.
            dtTemp = GetOutDataTable_Ver3_Between(iOcode, _dtSDate.ToString("yyyy-MM-dd"), _dtEDate.ToString("yyyy-MM-dd"), sWHERE, sWHERE_SalesType, sWHERE_Base, nProdType, sWHERE_Prod);

            // dtTemp1 holds inbound rows from the opening month's first day through the end date,
            // with sDate carrying the opening month as yyyyMM or "0".
            dtTemp1 = GetInDataTable_Ver3_Between(sBefore, _dtEDate.ToString("yyyy-MM-dd"), sDate, iOcode, sWHERE, sWHERE_SalesType, sWHERE_Base, nProdType, _iCalcType, sWHERE_Prod);

            // dtTemp2 and dtTemp3 both cover the opening month's start up to the day before the
            // period, giving the worker the movement that precedes the period.
            dtTemp2 = GetOutBeforeDataTable_Ver3_Between(sBefore, sOutPastCalcEDatStrVal, sDate, iOcode, sWHERE, sWHERE_SalesType, sWHERE_Base, nProdType, sWHERE_Prod);
            dtTemp3 = GetOutDataTable_Ver3_Between(iOcode, sBefore, sOutPastCalcEDatStrVal, sWHERE, sWHERE_SalesType, sWHERE_Base, nProdType, sWHERE_Prod);

            // The event starts unsignalled and WaitAll has no timeout, so this method returns only
            // after the worker sets it.
            doneEvents[nNum] = new ManualResetEvent(false);
            prodCalc = new ProdCalcMutilThreadOnly1_Ver3(doneEvents[nNum], dtTemp, dtTemp1, dtTemp2, dtTemp3, _MainForm, nNum, iOcode, _iCalcType);
            threadArray[nNum] = prodCalc;
            ThreadPool.QueueUserWorkItem(new WaitCallback(prodCalc.ThreadPoolCallback), nNum);
            // Wait for all threads in pool to calculate.
            WaitHandle.WaitAll(doneEvents);
            // The event is disposed only after the wait, so the worker can still signal it.
            doneEvents[nNum].Dispose();

            // The original row's pcode and ocode are used here, not a child code substituted
            // above.
            IntCalcList_Temp_V3(_nMRow["pcode"].ToString(), int.Parse(_nMRow["ocode"].ToString()), _sBaseMonth, _iCalcType);

            ViewPercent_New(_sBaseMonth);
        }

        /// <summary>
        /// Adds a calclist_temp row for the pcode, ocode, base month and calc type only when none
        /// exists, so repeated runs leave one row per key.
        /// </summary>
        private void IntCalcList_Temp_V3(String _sPcode, int _iOcode, String _sBaseMonth, int _iCalcType)
        {
            string sSql = string.Empty;

            DataTable dtTable = null;

            // pcode, ocode and calctype go in unquoted as numbers, while basem is quoted as text.
            sSql = "SELECT * FROM calclist_temp AS a WHERE a.pcode = " + _sPcode + " and a.ocode = " + _iOcode.ToString() + " and a.basem = '" + _sBaseMonth + "' and a.calctype = " + _iCalcType.ToString();

            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            // A null result from the query skips the insert altogether; only an empty table leads
            // to one.
            if (dtTable == null)
                return;

            if (dtTable.Rows.Count == 0)
            {
                GVar.Db.ExecuteNonQuerySilent("INSERT INTO calclist_temp (pcode, ocode, basem, calctype) VALUES(" + _sPcode + "," + _iOcode.ToString() + ",'" + _sBaseMonth + "', " + _iCalcType.ToString() + ")");
            }
        }        

        /// <summary>
        /// 최종기초년월.
        /// </summary>
        /// <param name="_dtDate"></param>
        /// <returns></returns>
        private String GetLastBeginMonth_Ver3(DateTime _dtDate)
        {
            // Returns the opening month as "yyyy-MM", or "0000-00" when none applies.
            String sRst;
            String sSQL;

            // The option is stored as six digits yyyyMM, with "000000" meaning it is not set.
            sRst = OptionGetValue("최종기초년월", "000000");
            if (sRst == "000000")
            {
                return "0000-00";
            }

            int nTemp;
            nTemp = Int32.Parse(_dtDate.ToString("yyyyMM"));

            // A MinValue date or a month after the option uses the option directly. For example
            // option "202401" and date 2024-03 (202403 > 202401) give "2024-01".
            if (_dtDate == DateTime.MinValue || nTemp > int.Parse(sRst))
            {
                return string.Format("{0}-{1}", sRst.Substring(0, 4), sRst.Substring(4, 2));
            }

            // Otherwise the latest balance month at or before the date's month is taken from
            // customer_begin_balance.
            sSQL = string.Format("SELECT MAX(yyyymm) FROM customer_begin_balance WHERE yyyymm <= {0}"
                                            , nTemp
                                            );
            sRst = GVar.Db.ExecuteScalar(sSQL, true);

            // An empty or "0" result means no balance month was found; a result such as "202312"
            // becomes "2023-12".
            if (sRst == string.Empty || sRst == "0")
            {
                sRst = "0000-00";
            }
            else
                sRst = sRst.Insert(4, "-");

            return sRst;
        }

        /// <summary>
        /// 비교일자에 해당되는 매출건들의 원가계산을 초기 0으로 셋팅.
        /// </summary>        
        /// <param name="_dtSDate_Sub"></param>
        /// <param name="_dtEDate_Sub"></param>
        /// <param name="_sWHERE"></param>
        /// <param name="_sWHERE_Prod"></param>
        private void SetCostInit_Ver3(DateTime _dtSDate_Sub, DateTime _dtEDate_Sub, String _sWHERE, String _sWHERE_Prod, int _iCalcType)
        {
            // Zeroes the stored cost of every row matching the date range and filters: sale
            // details, their set rows, and stock moves and stock edits. Production rows are added
            // when G_JEGO3YN and G_bCalcMake are both set, and makeord_wori_w rows when G_WORIYN
            // is set.
            String sSql = string.Empty;
            String sTemp = string.Empty;

            sSql = "";
            // Sale details are joined to their header so the filters can use both s.ocode and
            // d.pcode.
            sSql += " UPDATE sale_m AS s";
            sSql += " INNER JOIN sale_d AS d ON s.midx = d.midx SET";
            if (_iCalcType == 0)
            {
                sSql += " d.cost_amt_backf = 0";
                sSql += " , d.cost_amt_backf_novat = 0";
            }
            else
            {
                sSql += " d.cost_amt_backa = 0";
                sSql += " , d.cost_amt_backa_novat = 0";
            }

            // data_updated is assigned to itself, so the column is named in the SET list while its
            // value stays the same.
            sSql += " , d.data_updated = d.data_updated ";
            
            sSql += " WHERE";
            // MySQL takes quoted date strings; other database kinds take #-delimited date
            // literals.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql = sSql + " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql = sSql + " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            // Rows with zero quantity are left as they are.
            sSql += " AND d.qty <> 0";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;
            GVar.Db.ExecuteNonQuerySilent(sSql);

            sSql = "";
            // Set component rows are zeroed when their midx belongs to a sale that matches the
            // same date, quantity and product filters.
            sSql += " UPDATE sale_d_set AS s";
            sSql += " INNER JOIN(";
            sSql += " SELECT s.midx";
            sSql += " FROM sale_m AS s";
            sSql += " INNER JOIN sale_d AS d ON s.midx = d.midx";
            sSql += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql = sSql + " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql = sSql + " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND d.qty <> 0";
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;
            sSql += " ) AS d ON s.midx = d.midx ";
            if (_iCalcType == 0)
            {
                sSql += " SET s.cost_amt_backf = 0, s.cost_amt_backf_novat = 0 ";
            }
            else
            {
                sSql += " SET s.cost_amt_backa = 0, s.cost_amt_backa_novat = 0 ";
            }

            sSql += " , s.data_updated = s.data_updated ";

            GVar.Db.ExecuteNonQuerySilent(sSql);

            sSql = "";
            // stock_move has no sale_d alias, so the filters are renamed to its own columns before
            // they are appended.
            sSql += " UPDATE stock_move AS s SET";
            if (_iCalcType == 0)
            {
                sSql += " s.price_backf = 0";
                sSql += " , s.price_backf_novat = 0";
            }
            else
            {
                sSql += " s.price_backa = 0";
                sSql += " , s.price_backa_novat = 0";
            }

            sSql += " , data_updated = data_updated ";
            sSql += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql = sSql + " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql = sSql + " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qty <> 0";
            // For example " AND s.ocode = 5 AND d.pcode <> 1" becomes " AND s.ocode_o = 5 AND
            // s.pcode <> 1"; any s.scode becomes s.scode_o.
            sTemp = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sTemp = sTemp.Replace("s.scode", "s.scode_o");
            sTemp = sTemp.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            GVar.Db.ExecuteNonQuerySilent(sSql);

            sSql = "";
            // In stock_edit only rows with negative quantity are reset.
            sSql += " UPDATE stock_edit AS s SET";
            if (_iCalcType == 0)
            {
                sSql += " s.price_backf = 0";
                sSql += " , s.price_backf_novat = 0";
            }
            else
            {
                sSql += " s.price_backa = 0";
                sSql += " , s.price_backa_novat = 0";
            }

            sSql += " , data_updated = data_updated ";
            sSql += " WHERE";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql = sSql + " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql = sSql + " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
            }
            sSql += " AND s.qty < 0";
            // stock_edit is aliased s and its columns are referenced as s.ocode and s.pcode, so
            // only d.pcode needs renaming.
            sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sSql += sTemp;
            GVar.Db.ExecuteNonQuerySilent(sSql);

            // Production rows are reset only when G_JEGO3YN and G_bCalcMake are both true.
            if (Program.G_JEGO3YN && Program.G_bCalcMake)
            {
                sSql = "";
                sSql += " UPDATE makelist_m AS s SET";
                if (_iCalcType == 0)
                {
                    sSql += " s.price_backf = 0";
                    sSql += " , s.price_backf_novat = 0";
                }
                else
                {
                    sSql += " s.price_backa = 0";
                    sSql += " , s.price_backa_novat = 0";
                }
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql = sSql + " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sSql = sSql + " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sSql += " AND s.qty <> 0";
                // Header rows with makemode 1 carry their own pcode and price columns and are
                // reset here.
                sSql += " AND s.makemode = 1";
                sTemp = _sWHERE.Replace("d.pcode", "s.pcode");
                sSql += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sSql += sTemp;
                GVar.Db.ExecuteNonQuerySilent(sSql);

                sSql = "";
                // For makemode 0 the price lives on the makelist_d lines, so the filters are
                // rewritten to the b alias.
                sSql += " UPDATE makelist_m AS s";
                sSql += " INNER JOIN makelist_d AS b ON s.midx = b.midx";
                sSql += " SET";
                if (_iCalcType == 0)
                {
                    sSql += " b.price_backf = 0";
                    sSql += " , b.price_backf_novat = 0";
                }
                else
                {
                    sSql += " b.price_backa = 0";
                    sSql += " , b.price_backa_novat = 0";
                }
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql = sSql + " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sSql = sSql + " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sSql += " AND s.makemode = 0";
                sSql += " AND b.qty <> 0";
                sTemp = _sWHERE.Replace("s.ocode", "b.ocode");
                sTemp = sTemp.Replace("s.scode", "b.scode");
                sTemp = sTemp.Replace("d.pcode", "b.pcode");
                sSql += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "b.pcode");
                sSql += sTemp;
                GVar.Db.ExecuteNonQuerySilent(sSql);
            }

            // makeord_wori_w lines are reset only when G_WORIYN is set, with dates taken from the
            // sale_ord_m header and the filters rewritten to b.
            if (Program.G_WORIYN)
            {
                sSql = "";
                sSql += " UPDATE sale_ord_m AS s";
                sSql += " INNER JOIN makeord_wori_w AS b ON s.midx = b.midx";
                sSql += " SET";
                if (_iCalcType == 0)
                {
                    sSql += " b.price_backf = 0";
                    sSql += " , b.price_backf_novat = 0";
                }
                else
                {
                    sSql += " b.price_backa = 0";
                    sSql += " , b.price_backa_novat = 0";
                }
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql = sSql + " s.dealdate between '" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "' AND '" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "'";
                }
                else
                {
                    sSql = sSql + " s.dealdate between #" + _dtSDate_Sub.ToString("yyyy-MM-dd") + "# AND #" + _dtEDate_Sub.ToString("yyyy-MM-dd") + "#";
                }
                sSql += " AND b.qty <> 0";
                sTemp = _sWHERE.Replace("s.ocode", "b.ocode");
                sTemp = sTemp.Replace("s.scode", "b.scode");
                sTemp = sTemp.Replace("d.pcode", "b.pcode");
                sSql += sTemp;
                sTemp = _sWHERE_Prod.Replace("d.pcode", "b.pcode");
                sSql += sTemp;
                GVar.Db.ExecuteNonQuerySilent(sSql);
            }
        }
    }
}
