/*
 * Runs product cost calculation in two passes and keeps the progress tables and the repairlist
 * queue in order between cycles. CalcStart purges unusable ProdCalc queue rows, then, for the
 * listed application codes, runs a one-time month-by-month pass before the queue pass. The monthly
 * pass seeds calcmonthlist_temp with every month that has sale, buy, move or adjustment rows. For
 * each month not yet done, it costs every (product, office) pair missing from calclist_temp,
 * recording pairs and months as they finish so a stopped run resumes where it left off. The queue
 * pass claims repairlist rows (state 1), runs FIFO costing per office for the product and for
 * every set containing it, then marks rows done (state 2); CalcEnd and CalcStandReNew later delete
 * old done rows and release stale claims. m_iTotalCnt and m_dPercent_bef carry the progress count
 * between SetTotalCnt and ViewPercent_New.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using MjLib;


namespace CaldeRel
{
    /// <summary>repairlist.repair_type</summary>
    enum RepairType { ProdCalc = 4 }

    /// <summary>repairlist.repair_state: 0 waiting, 1 claimed, 2 done</summary>
    enum RepairState { begin = 1, end = 2 }

    partial class RepairAndProdCalc
    {
        #region 원가계산 관련
        
        #region StartEnd

        /// <summary>
        /// One cost cycle: load the receipt-price option into a global flag, purge ProdCalc queue
        /// rows with no usable key_code or cale_date, then dispatch on G_APP_CODE, always running
        /// the full monthly pass before the queue pass.
        /// </summary>
        protected void CalcStart()
        {
            // Option "입고단가_그대로처리" defaults to "0"; int.Parse throws if the stored value is not an
            // integer, which would abort the whole cycle before any deletion.
            Program.G_StockMoveIntactly = int.Parse(OptionGetValue("입고단가_그대로처리", "0"));

            string sSql = string.Empty;

            // Four separate deletes, each removing one kind of ProdCalc row without a usable
            // product key or start date: NULL key, NULL cale_date, empty key, or a zero-date key.
            sSql = "DELETE FROM repairlist WHERE repair_type = " + ((int)RepairType.ProdCalc).ToString() + " AND key_code IS NULL";
            GVar.Db.ExecuteNonQuerySilent(sSql);

            sSql = "DELETE FROM repairlist WHERE repair_type = " + ((int)RepairType.ProdCalc).ToString() + " AND cale_date IS NULL";
            GVar.Db.ExecuteNonQuerySilent(sSql);

            sSql = "DELETE FROM repairlist WHERE repair_type = " + ((int)RepairType.ProdCalc).ToString() + " AND key_code = ''";
            GVar.Db.ExecuteNonQuerySilent(sSql);

            sSql = "DELETE FROM repairlist WHERE repair_type = " + ((int)RepairType.ProdCalc).ToString() + " AND key_code = '0000-00-00'";
            GVar.Db.ExecuteNonQuerySilent(sSql);

            // Codes 1, 3, 11, 12, 30 and 31 run the Ver2 pair and codes 52 and 53 the Ver3 pair;
            // any other code does nothing after the purge.
            switch (Program.G_APP_CODE)
            {
                case 1:
                    TotalCalc_Ver2_Mast_New();
                    CalcStart_Ver2();
                    break;
                case 3:
                    TotalCalc_Ver2_Mast_New();
                    CalcStart_Ver2();
                    break;
                case 11:
                    TotalCalc_Ver2_Mast_New();
                    CalcStart_Ver2();
                    break;
                case 12:
                    TotalCalc_Ver2_Mast_New();
                    CalcStart_Ver2();
                    break;
                case 30:
                    TotalCalc_Ver2_Mast_New();
                    CalcStart_Ver2();
                    break;
                case 31:
                    TotalCalc_Ver2_Mast_New();
                    CalcStart_Ver2();
                    break;
                case 52:
                    TotalCalc_Ver3_Mast();
                    CalcStart_Ver3();
                    break;
                case 53:
                    TotalCalc_Ver3_Mast();
                    CalcStart_Ver3();
                    break;
            }
        }

        /// <summary>
        /// Deletes ProdCalc rows in state 2 (done) whose data_created is more than one hour in the
        /// past; for example, a row created at 10:00 and finished survives until a call after
        /// 11:00.
        /// </summary>
        protected void CalcEnd()
        {
            string sSql = string.Empty;
            int iCnt = 0;

            sSql = "";
            sSql += "DELETE";
            sSql += " FROM repairlist";
            sSql += " WHERE";
            sSql += " repair_state = 2";
            sSql += " and repair_type = " + ((int)RepairType.ProdCalc).ToString();

            // The date arithmetic depends on G_DBKIND: ADDTIME with a time string for MySQL,
            // DATEADD with the 'H' interval for the other engine.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " AND ADDTIME(data_created, '01:00:00') < NOW()";
            }
            else
            {
                sSql += " AND DATEADD('H', 1, data_created) < NOW()";
            }

            // The affected-row count is used only for logging, and the log line is written only
            // when at least one row was deleted.
            iCnt = GVar.Db.ExecuteNonQuerySilent(sSql);

            if (iCnt > 0)
            {
                GVar.logGlobal.WriteLineConsole("[1시간 지난 (원가)완료 자료[" + iCnt.ToString() + "]건 삭제]");
            }
        }

        /// <summary>
        /// 10시간 동안 원가계산이 진행이 되지 않는다면 다시 원가 계산을 시행토록 한다.
        /// </summary>
        protected void CalcStandReNew(bool _bAllData = false)
        {
            // Returns claimed rows (state 1) to waiting (0) so a later CalcStart_Ver2 can claim
            // them again. The age test uses data_created, not the claim time: a row created at
            // 08:00 is released by a call after 18:00 while still in state 1. With _bAllData every
            // claimed row is released, whatever its age.
            string sSql = string.Empty;

            sSql = "";
            sSql += "UPDATE repairlist SET";
            sSql += " repair_state = 0";
            sSql += " WHERE";
            sSql += " repair_state = 1 ";
            sSql += " AND repair_type = " + ((int)RepairType.ProdCalc).ToString();

            if (!_bAllData)
            {
                if (Program.G_DBKIND == "MYSQL")
                {
                    sSql += " AND ADDTIME(data_created, '10:00:00') < NOW()";
                }
                else
                {
                    sSql += " AND DATEADD('H', 10, data_created) < NOW()";
                }
            }

            GVar.Db.ExecuteNonQuerySilent(sSql);
        }
        #endregion

        #region Ver1
        /// <summary>
        /// One-time full recalculation by month, gated by the option "실시간이익계산1회성"; once it is "1"
        /// every later call returns at once.
        /// </summary>
        private void TotalCalc_Ver2_Mast_New()
        {
            MsgRun_Last("실시간 점검중");

            string sSql = string.Empty;
            DataTable dtTable = null;
            string sBaseMonth = string.Empty;

            // The first check skips the seeding query as well once the whole pass has finished.
            if (OptionGetValue("실시간이익계산1회성", "0") == "1")
            {
                return;
            }

            // SetTotalDate_Ver2 may set the flag itself when no transactions exist at all, which
            // is why the flag is tested again right after it.
            SetTotalDate_Ver2();

            if (OptionGetValue("실시간이익계산1회성", "0") == "1")
            {
                return;
            }

            // Only months with calcyn = 0 are taken, oldest first, so a rerun continues with the
            // first unfinished month.
            sSql = "SELECT a.basem FROM calcmonthlist_temp AS a WHERE a.calcyn = 0 ORDER BY a.basem ASC";
            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            // A failed query returns without touching the flag so the next cycle retries; an empty
            // result means every month is done, so the flag is set.
            if (dtTable == null)
            {
                return;
            }
            else if (dtTable.Rows.Count == 0)
            {
                OptionSetValue("실시간이익계산1회성", "1");
                return;
            }

            for (int i = 0; i < dtTable.Rows.Count; i++)
            {
                sBaseMonth = dtTable.Rows[i]["basem"].ToString();

                // SetTotalCnt also stores the pair count in m_iTotalCnt, which ViewPercent_New
                // uses as its denominator; a month with no active pairs skips costing but is still
                // marked done below.
                if (SetTotalCnt(sBaseMonth))
                {
                    GVar.logGlobal.WriteLineConsole("[원가계산 " + m_iTotalCnt.ToString() + "건[" + sBaseMonth + "]의 대상 진행]");
                    MsgRun(m_iTotalCnt.ToString() + "건(" + sBaseMonth + ")의 원가계산 진행중...");

                    //원가계산 (일반)
                    TotalCalc_Ver2_General_New(sBaseMonth);

                    //원가계산 (세트)
                    TotalCalc_Ver2_Set_New(sBaseMonth);

                    GVar.logGlobal.WriteLineConsole("[원가계산 " + m_iTotalCnt.ToString() + "건[" + sBaseMonth + "] 완료]");
                    MsgRun(m_iTotalCnt.ToString() + "건[" + sBaseMonth + "]의 원가계산 완료");
                }

                // The month is marked done after both passes return; pairs already recorded in
                // calclist_temp are skipped if a month is rerun.
                EndTotalMonth_Ver2(dtTable.Rows[i]["basem"].ToString());
            }

            // Reached only after every pending month was processed in this call.
            OptionSetValue("실시간이익계산1회성", "1");
        }


        /// <summary>
        /// Counts the distinct (pcode, ocode) pairs of non-hidden products with any sale, buy, move
        /// or adjustment in the month, storing the count in m_iTotalCnt; returns false when the
        /// query fails or finds none.
        /// </summary>
        private bool SetTotalCnt(string _sBaseMonth)
        {
            DateTime dtSDate, dtEDate;
            string sStart = string.Empty;
            string sEnd = string.Empty;
            string sSql = string.Empty;
            DataTable dtTable = null;

            // From "yyyy-MM" the range runs from day 01 to the last day, found as one month later
            // minus one day; a 30-day month gives the 30th and a leap-year February gives the
            // 29th, and BETWEEN includes both ends.
            sStart = _sBaseMonth + "-01";
            sEnd = sStart;
            dtSDate = DateTime.Parse(sStart);
            dtEDate = dtSDate.AddMonths(1);
            dtEDate = dtEDate.AddDays(-1);
            sEnd = dtEDate.ToString("yyyy-MM-dd");

            // Reset before querying, so a failed or empty query leaves the total at 0.
            m_iTotalCnt = 0;

            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";


            //판매
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM sale AS a";
            sSql += " WHERE ";
            // MySQL takes quoted date strings; the other engine takes dates delimited by #.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode UNION ALL";


            //입고
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode UNION ALL";


            //이동
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            sSql += " FROM invn_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o UNION ALL";


            //조정
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM invn_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode) AS a";


            // The inner join drops codes missing from product_m and the hidden filter drops hidden
            // products; unlike the General and Set queries there is no bmanage filter, so pairs of
            // every bmanage value are counted.
            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            sSql += " WHERE b.hidden = 0";

            sSql += " GROUP BY a.pcode, a.ocode) AS a";

            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            if (dtTable == null)
            {
                return false;
            }
            else if (dtTable.Rows.Count == 0)
            {
                return false;
            }

            // The total is the number of distinct pairs, not the number of transactions summed in
            // cnt.
            m_iTotalCnt = dtTable.Rows.Count;
            return true;
        }
        /// <summary>
        /// Seeds calcmonthlist_temp once: if the table already holds any row nothing happens;
        /// otherwise one row per month found is inserted, relying on the column default for calcyn.
        /// </summary>
        private void SetTotalDate_Ver2()
        {
            string sSql = string.Empty;
            DataTable dtTable = null;

            sSql = "SELECT COUNT(*) AS cnt FROM calcmonthlist_temp";
            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            if (dtTable == null)
            {
                return;
            }
            else if (int.Parse(dtTable.Rows[0]["cnt"].ToString()) > 0)
            {
                return;
            }


            dtTable = null;

            sSql = "";
            sSql += "SELECT a.dealdate";
            sSql += " FROM (";
            // The month key is the first seven characters of dealdate, which yields yyyy-MM when
            // dealdate text starts with the year and month.
            sSql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            sSql += " FROM sale AS a";
            sSql += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            sSql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            sSql += " FROM buy AS a";
            sSql += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            sSql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            sSql += " FROM invn_move AS a";
            sSql += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            sSql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            sSql += " FROM invn_edit AS a";
            sSql += " GROUP BY SUBSTRING(a.dealdate,1,7)) AS a";
            sSql += " GROUP BY a.dealdate";
            sSql += " ORDER BY a.dealdate asc";

            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            // A failed query returns without changes; no months at all sets the one-time flag so
            // TotalCalc_Ver2_Mast_New stops.
            if (dtTable == null)
            {
                return;
            }
            else if (dtTable.Rows.Count == 0)
            {
                OptionSetValue("실시간이익계산1회성", "1");
            }
            else
            {
                //0 = 미계산
                //1 = 계산
                for (int i = 0; i < dtTable.Rows.Count; i++)
                {
                    // Rows are inserted one at a time, so a failure partway leaves a partial list
                    // that the count check above will then treat as complete.
                    sSql = "INSERT INTO `calcmonthlist_temp` (`basem`) VALUES ('" + dtTable.Rows[i]["dealdate"].ToString() + "')";
                    GVar.Db.ExecuteNonQuerySilent(sSql);
                }
            }

            dtTable = null;
        }
        /// <summary>
        /// Marks the month as calculated; months with no matching row are left unchanged.
        /// </summary>
        private void EndTotalMonth_Ver2(string _sBaseMonth)
        {
            string sSql = string.Empty;

            sSql = "UPDATE calcmonthlist_temp SET calcyn = 1 WHERE basem = '" + _sBaseMonth + "'";
            GVar.Db.ExecuteNonQuerySilent(sSql);
        }

        //수량 진행사항
        protected void ViewPercent_New(string _sBaseMonth)
        {
            // Reports progress for one month as recorded pairs over m_iTotalCnt, printing only at
            // 0.5% steps that differ from the last one printed.
            string sSql = string.Empty;
            int iCnt = 0;
            double dCalcPercent = 0;

            sSql = "select count(*) as cnt from calclist_temp where basem = '" + _sBaseMonth + "'";
            // ExecuteScalar's text result goes through int.Parse, which throws if it cannot be
            // read as an integer.
            iCnt = int.Parse(GVar.Db.ExecuteScalar(sSql, true));

            // Strictly more recorded pairs than the total reports 100% and returns; an equal count
            // falls through and reports 100 through the step test.
            if (iCnt > m_iTotalCnt)
            {
                MsgRun("[" + _sBaseMonth + "] 원가계산 진행사항 : 100% 완료");
                return;
            }

            // Example: 37 of 200 pairs gives 18.5 and is printed; 7 of 300 gives 2.333, rounded to
            // 2.3, and is not. With a total of 0 and no recorded rows the result is NaN, which
            // fails every test below, so nothing prints.
            dCalcPercent = (double)iCnt / m_iTotalCnt * 100;
            dCalcPercent = Math.Round(dCalcPercent, 1);

            if (dCalcPercent % 0.5 == 0 && dCalcPercent > 0 && dCalcPercent != m_dPercent_bef)
            {
                MsgRun("[" + _sBaseMonth + "] 원가계산 진행사항 : " + dCalcPercent.ToString() + "% 완료");
                m_dPercent_bef = dCalcPercent;
            }
        }

        //일반재고
        private void TotalCalc_Ver2_General_New(string _sDate)
        {
            // Costs single products (bmanage = 1) for month _sDate: collects their active pairs
            // not yet in calclist_temp and runs CalcBody_Ver2_New for each in turn.
            MsgRun_Last("실시간 점검중");

            DateTime dtSDate, dtEDate;
            string sStart = string.Empty;
            string sEnd = string.Empty;
            string sSql = string.Empty;
            DataTable dtTable = null;

            // Same month range as SetTotalCnt; dtSDate and dtEDate are passed on unchanged to each
            // pair's calculation.
            sStart = _sDate + "-01";
            sEnd = sStart;
            dtSDate = DateTime.Parse(sStart);
            dtEDate = dtSDate.AddMonths(1);
            dtEDate = dtEDate.AddDays(-1);
            sEnd = dtEDate.ToString("yyyy-MM-dd");

            dtTable = null;

            sSql = "";

            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";

            //판매
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM sale AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode UNION ALL";


            //입고
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode UNION ALL";


            //이동
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            sSql += " FROM invn_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o UNION ALL";


            //조정
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM invn_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode) AS a";


            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            // bmanage = 1 restricts this pass to single products; the Set pass takes bmanage = 2.
            sSql += " WHERE b.bmanage = 1 AND b.hidden = 0";

            sSql += " GROUP BY a.pcode, a.ocode) AS a";


            // The LEFT JOIN with the IS NULL test keeps only pairs with no calclist_temp row for
            // this month, which is what makes an interrupted run resume instead of repeating
            // finished pairs.
            sSql += " LEFT JOIN calclist_temp AS b ";
            sSql += " ON (a.pcode = b.pcode ";
            sSql += " AND a.ocode = b.ocode ";
            sSql += " AND b.basem = '" + _sDate + "')";
            sSql += " WHERE b.pcode IS NULL";
            // Pairs with the fewest transactions run first, with code order breaking ties.
            sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            if (dtTable == null)
            {
                return;
            }
            else if (dtTable.Rows.Count == 0)
            {
                return;
            }

            // Pairs are handled one after another; each call records its own pair once its work
            // has finished.
            foreach (DataRow dtRow in dtTable.Rows)
            {
                CalcBody_Ver2_New(dtRow, dtSDate, dtEDate, _sDate);
            }
        }

        //세트
        private void TotalCalc_Ver2_Set_New(string _sDate)
        {
            // Set counterpart of the General pass, taking only bmanage = 2 products;
            // TotalCalc_Ver2_Mast_New calls it after the General pass for the same month.
            MsgRun_Last("실시간 점검중");

            DateTime dtSDate, dtEDate;
            string sStart = string.Empty;
            string sEnd = string.Empty;
            string sSql = string.Empty;
            DataTable dtTable = null;

            sStart = _sDate + "-01";
            sEnd = sStart;
            dtSDate = DateTime.Parse(sStart);
            dtEDate = dtSDate.AddMonths(1);
            dtEDate = dtEDate.AddDays(-1);
            sEnd = dtEDate.ToString("yyyy-MM-dd");

            dtTable = null;

            sSql = "";

            sSql = "SELECT a.pcode, a.ocode, a.cnt";
            sSql += " FROM (";
            sSql += " SELECT a.pcode, a.ocode, SUM(a.cnt) AS cnt";
            sSql += " FROM (";

            //판매
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM sale AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode UNION ALL";


            //입고
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM buy AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode UNION ALL";


            //이동
            sSql += " SELECT a.pcode, a.ocode_o AS ocode, COUNT(*) AS cnt";
            sSql += " FROM invn_move AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode_o UNION ALL";


            //조정
            sSql += " SELECT a.pcode, a.ocode, COUNT(*) AS cnt";
            sSql += " FROM invn_edit AS a";
            sSql += " WHERE ";
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql += " a.dealdate between '" + sStart + "' and '" + sEnd + "'";
            }
            else
            {
                sSql += " a.dealdate between #" + sStart + "# and #" + sEnd + "#";
            }
            sSql += " GROUP BY a.pcode, a.ocode) AS a";


            sSql += " INNER JOIN product_m AS b ON a.pcode = b.code";
            sSql += " WHERE b.bmanage = 2 AND b.hidden = 0";

            sSql += " GROUP BY a.pcode, a.ocode) AS a";



            sSql += " LEFT JOIN calclist_temp AS b ";
            sSql += " ON (a.pcode = b.pcode ";
            sSql += " AND a.ocode = b.ocode ";
            sSql += " AND b.basem = '" + _sDate + "')";
            sSql += " WHERE b.pcode IS NULL";
            sSql += " ORDER BY a.cnt asc, a.pcode, a.ocode";

            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            if (dtTable == null)
            {
                return;
            }
            else if (dtTable.Rows.Count == 0)
            {
                return;
            }

            foreach (DataRow dtRow in dtTable.Rows)
            {
                CalcBody_Ver2_New(dtRow, dtSDate, dtEDate, _sDate);
            }

            dtTable = null;
        }

        /// <summary>
        /// Costs one (pcode, ocode) pair for a month: derive the dates and filters, run
        /// SetCostInit_Ver2_New, build the outflow, receipt and opening-stock tables, pass them to
        /// a ProdCalcMutilThreadOnly1_Ver2 worker, wait, then record the pair and update progress.
        /// </summary>
        private void CalcBody_Ver2_New(DataRow _nMRow, DateTime _dtSDate, DateTime _dtEDate, string _sBaseMonth)
        {
            int i = 0;

            string sCalcBeginMonth, sCalcBeginDate, sCalcDateEd;
            string sPcode = string.Empty;
            int iocode = 0;
            DataTable dtOut = null;
            DataTable dtIn = null;
            DataTable dtBeg = null;
            int iSetYn = 0;

            string sWhereAdd1, sWhereAdd2, sWhereAdd3;

            GetCalcDates_Ver2(_dtSDate, out sCalcBeginMonth, out sCalcBeginDate, out sCalcDateEd);


            ManualResetEvent[] doneEvents;
            ProdCalcMutilThreadOnly1_Ver2[] oDataLogic;
            ProdCalcMutilThreadOnly1_Ver2 olgData;

            // Only one worker slot and one event exist, and the caller blocks on WaitAll, so each
            // pair's work runs on a pool thread while this loop stays serial.
            int itmax = 1;

            doneEvents = new ManualResetEvent[itmax];
            oDataLogic = new ProdCalcMutilThreadOnly1_Ver2[itmax];

            dtOut = null;
            dtIn = null;
            dtBeg = null;

            sPcode = _nMRow["pcode"].ToString();
            // int.Parse throws if ocode is not an integer, ending the month loop at this pair.
            iocode = int.Parse(_nMRow["ocode"].ToString());

            // The set flag decides whether the table builders use sWhereAdd3, the filter on the
            // set's parts.
            iSetYn = SetWhere_Ver2(sPcode, iocode, out sWhereAdd1, out sWhereAdd2, out sWhereAdd3);

            // SetCostInit_Ver2_New is called before any table is read, using the same date range
            // and office/product filters.
            SetCostInit_Ver2_New(_dtSDate, _dtEDate, sWhereAdd1, sWhereAdd2);

            //////////////////////////////출고
            dtOut = GetOutDataTable_Ver2_New(iocode, _dtSDate, _dtEDate, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);

            //////////////////////////////입고
            dtIn = GetInDataTable_Ver2(sCalcBeginDate, sCalcDateEd, sCalcBeginMonth, iocode, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);

            //////////////////////////////기초재고출고
            if (Program.G_USERID_REAL == "customer0001")
            {
                dtBeg = GetOutBeforeDataTable_Ver2_cosmic(sCalcBeginDate, sCalcDateEd, sCalcBeginMonth, iocode, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);
            }
            else
            {
                dtBeg = GetOutBeforeDataTable_Ver2(sCalcBeginDate, sCalcDateEd, sCalcBeginMonth, iocode, sWhereAdd1, sWhereAdd2, sWhereAdd3, iSetYn);
            }


            // The event starts unsignalled and goes to the worker with its slot index; WaitAll
            // below returns once that event is set.
            doneEvents[i] = new ManualResetEvent(false);
            olgData = new ProdCalcMutilThreadOnly1_Ver2(doneEvents[i], dtOut, dtIn, dtBeg, _MainForm, i, iocode);
            oDataLogic[i] = olgData;
            ThreadPool.QueueUserWorkItem(olgData.ThreadPoolCallback, i);

            ManualResetEvent.WaitAll(doneEvents);
            // The event is disposed only after the wait, so the worker still holds a live handle
            // while it runs.
            doneEvents[i].Dispose();

            // The pair is recorded only after the worker finishes, so a run stopped before this
            // line leaves it unrecorded and the next General or Set query picks it up again.
            IntCalcList_Temp_V2(_nMRow["pcode"].ToString(), int.Parse(_nMRow["ocode"].ToString()), _sBaseMonth);

            ViewPercent_New(_sBaseMonth);
        }

        /// <summary>
        /// The dates a Ver2 calculation from _dtSDate reads: the opening stock month (yyyyMM) and its
        /// first day, from which receipts are read, and the day before _dtSDate, up to which earlier
        /// outflows are summed.
        /// </summary>
        private void GetCalcDates_Ver2(DateTime _dtSDate, out string sCalcBeginMonth, out string sCalcBeginDate, out string sCalcDateEd)
        {
            // GetLastBeginMonth_Ver2 returns "yyyy-MM", or "0000-00" when there is no earlier
            // opening month.
            string sBeginMonth = GetLastBeginMonth_Ver2(_dtSDate);

            // Example: "2019-07" gives sCalcBeginMonth "201907" and sCalcBeginDate "2019-07-01".
            if (sBeginMonth != "0000-00")
            {
                sCalcBeginMonth = sBeginMonth.Replace("-", "");
                sCalcBeginDate = sBeginMonth + "-01";
            }
            else
            {
                // With no opening month, the begin date becomes a date string placed before any
                // real date in the dialect's format, and the begin month becomes all zeros.
                sCalcBeginMonth = "000000";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sCalcBeginDate = "0000-00-00";
                }
                else
                {
                    sCalcBeginDate = "0000-01-01";
                }
            }

            // sCalcDateEd is the day before _dtSDate; for a month start this is the last day of
            // the previous month, and time of day is dropped.
            DateTime dtTemp = _dtSDate.AddDays(-1);
            dtTemp = dtTemp.Date;
            sCalcDateEd = dtTemp.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// The set flag (2 for a set product, otherwise 1) and the filters of product sPcode at office
        /// iocode that the Ver2 table builders take: office, product, and a set's parts.
        /// </summary>
        private int SetWhere_Ver2(string sPcode, int iocode, out string sWhereAdd1, out string sWhereAdd2, out string sWhereAdd3)
        {
            string sSql = string.Empty;
            DataTable dtResult = null;
            int iSetYn = 0;

            // Same result in each dialect: CASE for MySQL, IIF for the other engine, both giving 2
            // for bmanage = 2 and 1 otherwise.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql = "SELECT CASE bmanage WHEN 2 THEN 2 ELSE 1 END as SetYn FROM product_m WHERE code = '" + sPcode + "'";
            }
            else
            {
                sSql = "SELECT IIF(bmanage = 2 , 2, 1) as SetYn FROM product_m WHERE code = '" + sPcode + "'";
            }

            dtResult = GVar.Db.GetDataTable(sSql, true, true);

            // A failed lookup, or anything other than exactly one product row, is treated as a
            // single product (1).
            if (dtResult == null)
            {
                iSetYn = 1;
            }
            else if (dtResult.Rows.Count == 1)
            {
                iSetYn = int.Parse(dtResult.Rows[0]["SetYn"].ToString());
            }
            else
            {
                iSetYn = 1;
            }

            sWhereAdd3 = string.Empty;

            // All three filters use the alias s, so every query that appends them must name its
            // transaction table s; product code '000000' is always excluded.
            sWhereAdd1 = " AND s.ocode = " + iocode.ToString();
            sWhereAdd1 += " AND s.pcode <> '000000'";

            sWhereAdd2 = " AND s.pcode = '" + sPcode + "'";


            // Only sets get a parts filter; for single products sWhereAdd3 stays empty.
            if (iSetYn == 2)
            {
                sSql = string.Empty;
                sSql = "SELECT pscode FROM prodset WHERE pcode = '" + sPcode + "'";
                dtResult = GVar.Db.GetDataTable(sSql, true, true);

                string sSubPcode;
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    List<string> _lstOut = new List<string>();

                    foreach (DataRow rowOut1 in dtResult.Rows)
                    {
                        // Each part code is quoted and joined, so parts A and B give " AND s.pcode
                        // IN ('A','B')".
                        _lstOut.Add("'" + rowOut1["pscode"].ToString() + "'");
                    }
                    sSubPcode = string.Join(",", _lstOut);
                }
                else
                {
                    // A set with no parts still gets a valid IN list, "'-1'", which matches no
                    // part unless some product has that code.
                    sSubPcode = "'-1'";
                }

                sWhereAdd3 = " AND s.pcode IN (" + sSubPcode + ")";
            }

            // The return value and the three out strings together form what CalcBody_Ver2_New
            // passes to every table builder.
            return iSetYn;
        }

        /// <summary>
        /// Records a pair as done for the month unless it already is; the check first means a
        /// repeated call adds no second row.
        /// </summary>
        private void IntCalcList_Temp_V2(string _sPcode, int _iOcode, string _sBaseMonth)
        {
            string sSql = string.Empty;
            DataTable dtTable = null;

            sSql = "SELECT * FROM calclist_temp AS a WHERE a.pcode = '" + _sPcode + "' and a.ocode = " + _iOcode.ToString() + " and a.basem = '" + _sBaseMonth + "'";
            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            // If the lookup fails nothing is inserted, so the pair stays pending and is recomputed
            // on the next run.
            if (dtTable == null)
            {
                return;
            }
            else if (dtTable.Rows.Count == 0)
            {
                GVar.Db.ExecuteNonQuerySilent("INSERT INTO calclist_temp (pcode, ocode, basem) VALUES('" + _sPcode + "'," + _iOcode.ToString() + ",'" + _sBaseMonth + "')");
            }
        }


        /// <summary>
        /// Writes cost values from a result table back to the transaction tables, choosing the
        /// target table and whether the value adds to or overwrites the current one by inputtype.
        /// </summary>
        private void UpdateCost_Ver2(DataTable _dtTable)
        {
            string sSql = string.Empty;

            for (int i = 0; i < _dtTable.Rows.Count; i++)
            {
                DataRow dtRow = _dtTable.Rows[i];

                // inputtype 0 and 1 target sale, 2 invn_move and 3 invn_edit; sale keys are
                // compared as quoted text, move and edit keys as unquoted numbers.
                switch (int.Parse(dtRow["inputtype"].ToString()))
                {
                    case 0:

                        sSql = string.Empty;

                        sSql = " update sale set";
                        // Type 0 adds to the stored cost, so rows sharing a key accumulate: 300
                        // then 200 add 500 in total.
                        sSql = sSql + " cost_back = cost_back + " + Double.Parse(dtRow["cost"].ToString()).ToString();
                        sSql = sSql + " ,cost_back_novat = cost_back_novat + " + Double.Parse(dtRow["cost_novat"].ToString()).ToString();
                        sSql += " where ";
                        sSql = sSql + " code = '" + dtRow["key"].ToString() + "'";

                        break;

                    case 1:

                        sSql = string.Empty;

                        sSql = " update sale set";
                        // Type 1 overwrites the sale cost outright, so a later row with the same
                        // key replaces an earlier one.
                        sSql = sSql + " cost_back = " + Double.Parse(dtRow["cost"].ToString());
                        sSql = sSql + " ,cost_back_novat = " + Double.Parse(dtRow["cost_novat"].ToString());
                        sSql += " where ";
                        sSql = sSql + " code = '" + dtRow["key"].ToString() + "'";

                        break;

                    case 2:

                        sSql = string.Empty;

                        sSql = " update invn_move set";
                        sSql = sSql + " price_back = " + Double.Parse(dtRow["cost"].ToString());
                        sSql = sSql + " ,price_back_novat = " + Double.Parse(dtRow["cost_novat"].ToString());
                        sSql += " where ";
                        sSql = sSql + " code = " + dtRow["key"].ToString();
                        // The move update runs only where price_back differs from the new cost, so
                        // rows already holding that value are left untouched.
                        sSql = sSql + " and price_back <> " + Double.Parse(dtRow["cost"].ToString());

                        break;

                    case 3:

                        sSql = string.Empty;

                        sSql = " update invn_edit set";
                        sSql = sSql + " price_back = " + Double.Parse(dtRow["cost"].ToString());
                        sSql = sSql + " ,price_back_novat = " + Double.Parse(dtRow["cost_novat"].ToString());
                        sSql += " where ";
                        sSql = sSql + " code = " + dtRow["key"].ToString();

                        break;
                }

                GVar.Db.ExecuteNonQuerySilent(sSql);
            }

            _dtTable = null;
        }

        /// <summary>
        /// Reads the option "실시간원가계산다시계산"; any value other than "0" counts as a restart request and
        /// is used up by resetting it to '0'. A missing option, duplicate rows or a failed query
        /// all give false.
        /// </summary>
        protected bool ReStartYn()
        {
            bool bRetValue = false;
            string sSql = string.Empty;
            DataTable dtTable = null;

            sSql = "SELECT optvalue FROM options AS a WHERE a.optname = '실시간원가계산다시계산'";
            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            if (dtTable == null)
            {
                return bRetValue;
            }
            else if (dtTable.Rows.Count == 1)
            {
                if (dtTable.Rows[0]["optvalue"].ToString() == "0")
                {
                    bRetValue = false;
                }
                else
                {
                    bRetValue = true;
                    // The request is reset two seconds after it was seen, and only then is true
                    // returned to the caller.
                    Thread.Sleep(2000);
                    GVar.Db.ExecuteNonQuerySilent("UPDATE options SET optvalue = '0' WHERE optname = '실시간원가계산다시계산'");
                }
            }
            else
            {
                bRetValue = false;
            }
            dtTable = null;

            return bRetValue;
        }
        #endregion

        #region Ver2
        /// <summary>
        /// Queue pass: claim every queued ProdCalc row, then for each claimed row run FIFO costing
        /// at every office from its cale_date, recosting sets that contain the product as well, and
        /// mark the row done.
        /// </summary>
        private void CalcStart_Ver2()
        {
            MsgRun_Last("실시간 점검중");

            string sSql = string.Empty;
            string sCalcBeginDate = string.Empty;
            DataTable dtTable = null;
            DataTable dtTableGroup = null;
            DataTable dtTableNew = null;
            int i = 0;
            int j = 0;

            // GetCalcObject supplies the queue rows; a copy is taken so repair_state can be edited
            // locally without touching the source table.
            dtTableNew = GetCalcObject();

            if (dtTableNew == null)
            {
                dtTable = null;
            }
            else
            {
                dtTable = dtTableNew.Copy();
            }

            if (dtTable == null)
            {
                return;
            }
            else if (dtTable.Rows.Count == 0)
            {
                return;
            }

            // Every office is processed for every row; if the office list cannot be read, the pass
            // returns before claiming anything.
            sSql = "SELECT code FROM office";
            dtTableGroup = GVar.Db.GetDataTable(sSql, true, true);

            if (dtTableGroup == null)
            {
                return;
            }


            GVar.logGlobal.WriteLineConsole("[원가계산 " + dtTable.Rows.Count.ToString() + "건[상품]의 대상 진행]");
            MsgRun(dtTable.Rows.Count.ToString() + "건[상품]의 원가계산 진행중...");

            //////레파지토리에 계산대상임을 저장//
            for (i = 0; i < dtTable.Rows.Count; i++)
            {
                // Claiming writes state 1 through SetRepairState; the local copy changes only when
                // that call reports success.
                if (SetRepairState(int.Parse(dtTable.Rows[i]["code"].ToString()), (int)RepairState.begin) == true)
                {
                    dtTable.Rows[i]["repair_state"] = (int)RepairState.begin;
                    // AcceptChanges only clears the local row's change flag; the state itself was
                    // already written by SetRepairState.
                    dtTable.Rows[i].AcceptChanges();
                }
            }

            //////원가 계산 시작//
            for (i = 0; i < dtTable.Rows.Count; i++)
            {
                DataRow rowRepair = dtTable.Rows[i];

                // Only rows whose local repair_state is 1 are costed, including those claimed just
                // above.
                if (int.Parse(rowRepair["repair_state"].ToString()) == (int)RepairState.begin)
                {
                    for (j = 0; j < dtTableGroup.Rows.Count; j++)
                    {
                        // The restart request is checked before each office. When set,
                        // CalcStandReNew(true) returns every claimed row to waiting, including
                        // rows not yet reached, and the pass ends without marking anything done.
                        if (ReStartYn())
                        {
                            GVar.logGlobal.WriteLineConsole("사용자 요청으로 원가계산을 다시 시작");
                            MsgRun("원가 다시 계산(사용자요청)");

                            CalcStandReNew(true);
                            return;
                        }


                        sCalcBeginDate = rowRepair["cale_date"].ToString();

                        // An empty or zero cale_date skips costing at that office, but the row is
                        // still marked done after the loop.
                        if (sCalcBeginDate != "" && sCalcBeginDate != "0000-00-00")
                        {
                            ProdCalc_FiFo_Ver2(int.Parse(dtTableGroup.Rows[j]["code"].ToString()), rowRepair["key_code"].ToString(), DateTime.Parse(sCalcBeginDate));

                            //세트 품목 재 계산
                            CalcStart_Ver2_Set(int.Parse(dtTableGroup.Rows[j]["code"].ToString()), rowRepair["key_code"].ToString(), DateTime.Parse(sCalcBeginDate));
                        }
                    }
                    // State 2 is set once all offices are processed, whether or not any costing
                    // actually ran for the row.
                    SetRepairState(int.Parse(dtTable.Rows[i]["code"].ToString()), (int)RepairState.end);
                }
            }

            MsgRun(dtTable.Rows.Count.ToString() + "건[상품]의 원가계산 완료...");
            GVar.logGlobal.WriteLineConsole("[원가계산 " + dtTable.Rows.Count.ToString() + "건[상품]의 원가계산 완료]");

            dtTable = null;
            dtTableGroup = null;
        }

        /// <summary>
        /// Recosts every set that contains _sPcode as a part, at the same office and start date, so
        /// set costs follow changes in a part's cost; for example, a part used in two sets reruns
        /// FIFO for both, in code order.
        /// </summary>
        private void CalcStart_Ver2_Set(int _iOcode, string _sPcode, DateTime  _dtDate)
        {
            string sSql = string.Empty;
            DataTable dtTable = null;

            // GROUP BY makes each set appear once even if prodset lists the part more than once
            // for it.
            sSql = " SELECT a.pcode FROM prodset AS a WHERE ";
            sSql = sSql + " a.pscode = '" + _sPcode + "'";
            sSql += " GROUP BY a.pcode ORDER BY a.pcode";

            dtTable = GVar.Db.GetDataTable(sSql, true, true);

            // A failed query or a part in no set recosts nothing.
            if (dtTable == null)
            {
                return;
            }
            else if (dtTable.Rows.Count > 0)
            {
                for (int i = 0; i < dtTable.Rows.Count; i++)
                {
                    ProdCalc_FiFo_Ver2(_iOcode, dtTable.Rows[i]["pcode"].ToString(), _dtDate);
                }
            }

            dtTable = null;
        }
        #endregion

        #region Ver3
        #endregion
        #endregion
    }
}
