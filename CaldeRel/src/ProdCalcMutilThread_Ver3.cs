/*
 * Recalculates stock cost prices for a batch of outgoing rows on a worker thread and writes them
 * to the database, using either first-in-first-out draws from input rows or a running moving
 * average. The pool callback picks the method from the calculation type, stores the result table
 * and signals the done event. The FIFO path works on a fresh copy of the input table on each pass.
 * When a price it derives feeds back into an input row, it reruns the batch, keeping the
 * corrections in a buffer copy matched by keynum. The moving-average path keeps a private ledger
 * of quantity and value for each pcode and scode pair, and GetBeforeMovePrice extends that ledger
 * every time it prices an outgoing amount. Both paths add columns to the caller's input table, so
 * an instance suits one calculation.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;

namespace CaldeRel
{
    /// <summary>
    /// Each instance holds the tables for one batch and one done event. The calculation runs once
    /// through ThreadPoolCallback, and the caller reads m_dTReturn after the event is set.
    /// </summary>
    public class ProdCalcMutilThread_Ver3
    {
        /// <summary>
        /// The signature matches the form's OutPutMsg, so MsgRun can wrap that method in this
        /// delegate for Invoke.
        /// </summary>
        public delegate void DgMsgEvtSend(string strMsg);

        // Thread variable
        private MainFrom _MainForm = null;
        /// <summary>
        /// Assigned by ThreadPoolCallback just before the done event fires, and null until then.
        /// </summary>
        private DataTable _dTReturn = null;
        /// <summary>
        /// Read by the caller after the done event. It is the table returned by whichever
        /// calculation ran.
        /// </summary>
        public DataTable m_dTReturn { get { return _dTReturn; } }
        /// <summary>
        /// The outgoing rows to price. Each row needs pcode, scode, qty, maintype, midx, seq and
        /// bprice. Returns also need setcode, ccode, ocode and dealdate, and case 6 needs wseq.
        /// </summary>
        private DataTable m_dTOutTable = null;
        /// <summary>
        /// The input rows that outgoing quantities are drawn from. Both calculations add InYn and
        /// keynum columns to this table in place and then point the field at working copies, so the
        /// caller's table keeps only those two new columns.
        /// </summary>
        private DataTable m_dTInTable = null;
        /// <summary>
        /// Earlier outgoing totals (sumqnt) per pcode and scode. They are subtracted from the input
        /// quantities before any outgoing row is priced.
        /// </summary>
        private DataTable m_dTOutBeforeTable = null;
        /// <summary>
        /// Copy of the outgoing rows made by the moving-average path. SetMovePriceColumns gives it
        /// a calctype column.
        /// </summary>
        private DataTable m_dTOutTable_Back = null;
        /// <summary>
        /// Moving-average snapshot of the input table, including keynum and InYn.
        /// GetBeforeMovePrice reads it and flags rows as folded into the ledger through calctype.
        /// </summary>
        private DataTable m_dTInTable_Back = null;
        /// <summary>
        /// Filled by the constructor from the between-table argument. The moving-average path
        /// replays its rows through GetBeforeMovePrice to bring the ledger up to date before
        /// pricing the outgoing rows.
        /// </summary>
        private DataTable m_dTOutBeforeTable_Back = null;
        /// <summary>
        /// Moving-average ledger built by SetMovePriceColumns. It holds one row per step, with qty
        /// on hand, jegoprice as total stock value and avgprice as value divided by qty, for each
        /// pcode and scode pair.
        /// </summary>
        private DataTable m_dTMoveTable_Back = null;
        private int m_iCnt = 0;
        private int m_iOcode = 0;
        /// <summary>
        /// 0 selects the FIFO calculation and any other value selects the moving average.
        /// </summary>
        private int m_iCalcType = 0;
        /// <summary>
        /// Last seq given to a ledger row. It is reset to 0 when the moving-average path starts, so
        /// a "seq desc" sort puts the newest step first.
        /// </summary>
        private int m_iMoveSeq = 0;
        /// <summary>
        /// Signalled once the result table is stored, which lets a caller waiting on several
        /// instances continue.
        /// </summary>
        private ManualResetEvent _doneEvent;
        
        /// <summary>
        /// 작업스레드용 생성자
        /// </summary>
        /// <param name="doneEvent"></param>
        /// <param name="_dTOutTable"></param>
        /// <param name="_dTInTable"></param>
        /// <param name="_dTOutBeforeTable"></param>
        /// <param name="pMainForm"></param>
        public ProdCalcMutilThread_Ver3(ManualResetEvent doneEvent, DataTable _dTOutTable, DataTable _dTInTable, DataTable _dTOutBeforeTable, DataTable _dTOutBetweenTable, MainFrom pMainForm, int _iCnt, int _iOcode, int _iCalcType)
        {
            // Only references are kept, so the caller's tables are shared with this instance, and
            // the input table gains columns in place later.
            m_dTOutTable = _dTOutTable;
            m_dTInTable = _dTInTable;
            m_dTOutBeforeTable = _dTOutBeforeTable;
            // The between table is stored in a _Back field that only the moving-average path
            // reads.
            m_dTOutBeforeTable_Back = _dTOutBetweenTable;
            m_iCnt = _iCnt;
            m_iOcode = _iOcode;
            m_iCalcType = _iCalcType;
            _MainForm = pMainForm;
            _doneEvent = doneEvent;
        }

        /// <summary>
        /// 생산종합재계산 지시일별 스레드
        /// </summary>
        /// <param name="threadContext"></param>
        public void ThreadPoolCallback(Object threadContext)
        {
            // threadContext must be a boxed int, otherwise this unboxing cast throws
            // InvalidCastException.
            int threadIndex = (int)threadContext;

            // The FIFO path writes the *_backf columns and the moving average writes the *_backa
            // columns, so the two modes keep separate results in the database.
            if (m_iCalcType == 0)
            {
                _dTReturn = ProdCalc_FiFo_Ver3();
            }
            else
            {
                _dTReturn = ProdCalc_MoveAvg_Ver3();
            }

            // Set is called after _dTReturn is assigned, so a waiter woken by this event sees the
            // finished table.
            _doneEvent.Set();
        }

        /// <summary>
        /// 파견폼으로부터 메시지 전송받기
        /// 참조-http://www.devpia.com/MAEUL/MsgBoardView.aspx?PageNo=1&SearchString=System.Data&Page_Mode=ALL&BoardID=Csharp&InquiryNumber=98798&CategoryID=0&searchDiv=0
        /// </summary>
        /// <param name="strMsg"></param>
        private void MsgRun(string strMsg)
        {
            // Passes the text to the form's OutPutMsg through Invoke, so the worker thread does
            // not call the form method directly.
            _MainForm.Invoke(new DgMsgEvtSend(_MainForm.OutPutMsg), strMsg);
        }

        /// <summary>
        /// 생산재계산함수
        /// </summary>
        /// <returns></returns>
        private DataTable ProdCalc_FiFo_Ver3()
        {
            string strSql = string.Empty;
            string strFilter = string.Empty;
            string sKey = string.Empty;
            double dQty = 0.0;
            double dTempQty = 0.0;
            double dUnitPrice = 0.0;
            double dUnitPrice_NoVat = 0.0;

            DataTable dtReturn = null;
            DataTable dTInTableBuff = null;
            DataTable dTGetPrice = null;

            // iChangeCnt counts input rows already drawn from whose price was rewritten during a
            // pass. iChgCnt limits how many extra passes such changes can trigger, starting at 10.
            int iChangeCnt = 0;
            int iChgCnt = 10;
            double dProcQty = 0.0;
            double dOutQty = 0.0;
            double dMakePrice = 0.0;
            double dMakePrice_NoVat = 0.0;

            // Set when a production header's new price differs from its input row. This asks for
            // another pass.
            bool isPriceCheck = false;

            // Pass counter. It starts at -1 so the first pass is numbered 0.
            int iCalcCnt = -1;

            // The result schema is fixed here. The computed costs themselves go to the database
            // through the UPDATE statements below.
            dtReturn = new DataTable();


            dtReturn.Columns.Add(new DataColumn("inputtype", typeof(int)));
            dtReturn.Columns.Add(new DataColumn("cost", typeof(double)));
            dtReturn.Columns.Add(new DataColumn("cost_novat", typeof(double)));
            dtReturn.Columns.Add(new DataColumn("key", typeof(string)));
            // With no outgoing or no input rows nothing can be priced, so the empty table is
            // returned before the input table is altered.
            if (m_dTOutTable == null)
            {
                return dtReturn;
            }
            if (m_dTInTable == null)
            {
                return dtReturn;
            }

            // InYn flags input rows that an outgoing quantity has drawn from. Columns.Add throws
            // DuplicateNameException if the table already has this column, so one input table
            // cannot go through two calculations.
            DataColumn InYn = new DataColumn("InYn", typeof(int));
            InYn.DefaultValue = 0;
            m_dTInTable.Columns.Add(InYn);

            // keynum gives each input row a stable index (0, 1, 2, ...) that survives Copy. A
            // price correction found in a working copy can then be written to the same row of
            // dTInTableBuff.
            DataColumn keynum = new DataColumn("keynum", typeof(int));
            keynum.DefaultValue = 0;
            m_dTInTable.Columns.Add(keynum);

            for (int i = 0; i < m_dTInTable.Rows.Count; i++)
            {
                m_dTInTable.Rows[i]["keynum"] = i;
            }
            // Commits the keynum values so the copies start with no pending row changes.
            m_dTInTable.AcceptChanges();

            // dTInTableBuff keeps the full quantities plus every price correction found so far.
            // Each pass starts from a fresh copy of it.
            dTInTableBuff = m_dTInTable.Copy();
            // One iteration is one pass that prices every outgoing row. A pass repeats when it
            // rewrote a price that earlier rows in the pass may already have used.
            while (true)
            {
                iCalcCnt++;             // 원가계산 실행횟수 
                dtReturn.Clear();     // 계산된 내용 저장소 초기화 하기
                // Quantities drawn down by the previous pass are restored here, while the prices
                // written into dTInTableBuff carry over.
                m_dTInTable = dTInTableBuff.Copy();

                #region 출고금액을 갱신할때 관련된 출고전금액을 재계산 하기

                // FIFO pre-consumption drains input rows of the same pcode and scode for each
                // earlier outgoing total, in pcode, scode, dealdate, part, midx, seq order.
                // Example: sumqnt 7 against rows with qty 5 and 4 leaves them at 0 and 2, and both
                // rows get InYn 1.
                if (m_dTOutBeforeTable != null)
                {
                    for (int i = 0; i < m_dTOutBeforeTable.Rows.Count; i++)
                    {
                        DataRow dRowOutBefore = m_dTOutBeforeTable.Rows[i];
                        // sumqnt must be a double column, because the value is unboxed with a
                        // cast.
                        dTempQty = (double)dRowOutBefore["sumqnt"];
                        strFilter = string.Empty;
                        strFilter = "pcode = " + dRowOutBefore["pcode"].ToString();
                        strFilter = strFilter + " and scode = " + dRowOutBefore["scode"].ToString();

                        // For the two user IDs checked here, rows with a negative qty are drawn
                        // from as well. For every other user, only positive rows are.
                        if (Program.G_USERID_REAL.Equals("demo_user01") || Program.G_USERID_REAL.Equals("demo_user02"))
                        {
                            strFilter += " and qty <> 0";
                        }
                        else
                        {
                            strFilter += " and qty > 0";
                        }

                        DataRow[] drNewly = m_dTInTable.Select(strFilter, "pcode, scode, dealdate, part, midx, seq");
                        if (drNewly.Length != 0)
                        {
                            dQty = 0.0;

                            for (int j = 0; j < drNewly.Length; j++)
                            {
                                dQty = (double)drNewly[j]["qty"];
                                // Flags the row as drawn from. This flag later decides whether a
                                // price change to the row forces another pass.
                                drNewly[j]["InYn"] = 1;
                                // Takes the smaller of the amount still to subtract and the row's
                                // qty.
                                if (dTempQty <= dQty)
                                {
                                    dQty = dTempQty;
                                }

                                drNewly[j]["qty"] = (double)drNewly[j]["qty"] - dQty;
                                dTempQty = dTempQty - dQty;
                                // Stops once the earlier total is fully covered. If the rows run
                                // out first, the loop simply ends with the remainder unsubtracted.
                                if (dTempQty == 0.0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                // Commits the drained quantities as this pass's baseline before pricing begins.
                m_dTInTable.AcceptChanges();

                #endregion

                #region 지시일로우프
                // Scratch totals used by the set-sum step in case 1 and by the move case. They are
                // reset where they are used.
                double dMasCost = 0;
                double dMasCost_NoVat = 0;
                // -1 means no unit price is known yet for the current pcode and scode pair. The
                // value is reset whenever the pair changes, so consecutive outgoing rows of the
                // same pair inherit the last price found.
                double dTempPrice = -1;
                double dTempPrice_NoVat = -1;
                double dMovePrice = 0;
                double dMovePrice_NoVat = 0;
                string oldPcode = string.Empty;
                string oldScode = string.Empty;

                // Outgoing rows are handled in table order. The price carry-over reaches only the
                // rows that follow without a change of pcode or scode.
                for (int i = 0; i < m_dTOutTable.Rows.Count; i++)
                {
                    DataRow dRowOut = m_dTOutTable.Rows[i];

                    if (oldPcode != dRowOut["pcode"].ToString() || oldScode != dRowOut["scode"].ToString())
                    {
                        dTempPrice = -1;
                        dTempPrice_NoVat = -1;

                        oldPcode = dRowOut["pcode"].ToString();
                        oldScode = dRowOut["scode"].ToString();
                    }

                    // dOutQty keeps the original quantity as the divisor for per-unit prices in
                    // the update section, because dQty shrinks while input rows are consumed.
                    dQty = (double)dRowOut["qty"];
                    dOutQty = dQty;
                    dUnitPrice = 0.0;              // 단가초기화
                    dUnitPrice_NoVat = 0.0;        // 단가초기화
                    // maintype chooses where the amount is written: 1 to sale lines or set lines,
                    // 2 to stock_move, 3 to stock_edit, 4 to production lists, 6 to
                    // makeord_wori_w. Other values are priced but not written.
                    string maintype = dRowOut["maintype"].ToString();
                    // Records that a price source was found. This stops case 1 from falling back
                    // to qty times bprice.
                    bool bOldInput = false;

                    #region 지시일가격 구하는 가격
                    // A negative quantity with maintype 1 is priced from the sale line it returns
                    // rather than from the input rows.
                    if (dQty < 0 && maintype == "1")        // 지시일반품 가격 가지고 오기
                    {
                        SetBreakTime();
                        // setcode is passed as the pcode argument, so the lookup matches sale
                        // lines by the set's code. A null result means no earlier sale line was
                        // found.
                        dTGetPrice = GetReturnDataTable_Ver3((int)dRowOut["scode"],
                                                                      int.Parse(dRowOut["setcode"].ToString()),
                                                                      int.Parse(dRowOut["ccode"].ToString()),
                                                                      Convert.ToDateTime(dRowOut["dealdate"].ToString()).ToString("yyyy-MM-dd"),
                                                                      int.Parse(dRowOut["midx"].ToString()),
                                                                      int.Parse(dRowOut["seq"].ToString()),
                                                                      int.Parse(dRowOut["ocode"].ToString()));

                        // Without an earlier sale, the row's own bprice is used for both the VAT
                        // and the no-VAT price.
                        if (dTGetPrice == null)
                        {
                            dTempPrice = (double)dRowOut["bprice"];
                            dUnitPrice = dTempPrice * dQty;
                            dTempPrice_NoVat = (double)dRowOut["bprice"];
                            dUnitPrice_NoVat = dTempPrice_NoVat * dQty;
                            bOldInput = true;
                        }
                        else
                        {
                            #region 대표 sale_d midx 검사
                            double dTemp_OrgSaleQty = 0;
                            double dTemp_priceM = 0;
                            double dTemp_priceM_NoVat = 0;
                            bool bFound = false;

                            for (int j = 0; j < dTGetPrice.Rows.Count; j++)
                            {
                                DataRow dd = dTGetPrice.Rows[j];
                                DataTable dtTemp = null;
                                //대표 자료 찾기 (sale_d_set는 개별 셋트 품목 sale_d는 대표 품목 즉 셋트 품목인것)
                                strSql = string.Empty;

                                // A pcode that differs from setcode marks a component of a set,
                                // whose cost is stored per component in sale_d_set. Otherwise the
                                // cost sits on the sale_d line.
                                if (dRowOut["setcode"].ToString() != dRowOut["pcode"].ToString())
                                {
                                    strSql = " select s.cost_amt_backf as price, s.cost_amt_backf_novat as price_novat, s.qty from sale_d_set as s ";
                                    strSql = strSql + " where ";
                                    strSql = strSql + " s.midx = " + dd["midx"].ToString();
                                    strSql = strSql + " and s.seq = " + dd["seq"].ToString();
                                    strSql = strSql + " and s.pcode = " + dRowOut["pcode"].ToString();
                                }
                                else
                                {
                                    strSql = " select s.cost_amt_backf as price, s.cost_amt_backf_novat as price_novat, s.qty from sale_d as s ";
                                    strSql = strSql + " where ";
                                    strSql = strSql + " s.midx = " + dd["midx"].ToString();
                                    strSql = strSql + " and s.seq = " + dd["seq"].ToString();
                                }
                                dtTemp = GVar.Db2.GetDataTable(strSql, true, false);
                                //sale_d_set찾음 그러면 sale_d_set는 실적1 출고1 이렇게 1대 1이다.
                                //그러므로 sale_d_set에 계산된 원가를 넣어준다.
                                if (dtTemp.Rows.Count > 0)
                                {
                                    dTemp_OrgSaleQty = (double)dtTemp.Rows[0]["qty"];
                                    dTemp_priceM = (double)dtTemp.Rows[0]["price"];
                                    // The unit price is the stored total divided by the sold
                                    // quantity, rounded to 2 places.
                                    dTempPrice = Math.Round((dTemp_priceM / dTemp_OrgSaleQty), 2);
                                    dTemp_priceM_NoVat = (double)dtTemp.Rows[0]["price_novat"];
                                    dTempPrice_NoVat = Math.Round(dTemp_priceM_NoVat / dTemp_OrgSaleQty, 2);
                                    // When the whole sale line is returned, the stored total is
                                    // reused with its sign flipped, so no rounding drift creeps
                                    // in. Example: a total of 1000 for qty 3 gives unit price
                                    // 333.33. Returning all 3 yields -1000 rather than 333.33 × -3
                                    // = -999.99.
                                    if (dTemp_OrgSaleQty == Math.Abs(dOutQty))
                                    {
                                        dUnitPrice = dTemp_priceM * -1;
                                        dUnitPrice_NoVat = dTemp_priceM_NoVat * -1;
                                    }
                                    else
                                    {
                                        dUnitPrice = dTempPrice * dOutQty;
                                        dUnitPrice_NoVat = dTempPrice_NoVat * dOutQty;
                                    }
                                    bOldInput = true;
                                    bFound = true;
                                    break;
                                }
                                else
                                {
                                    // bFound is still false here, so only candidate lines that come
                                    // before any hit fall back to bprice. The first line that has
                                    // a cost ends the loop.
                                    if (!bFound)
                                    {
                                        dUnitPrice = (double)dRowOut["bprice"] * dQty;
                                        dTempPrice = (double)dRowOut["bprice"];
                                        dUnitPrice_NoVat = (double)dRowOut["bprice"] * dQty;
                                        dTempPrice_NoVat = (double)dRowOut["bprice"];
                                        bOldInput = true;
                                    }
                                }
                            }
                            #endregion
                        }

                        // Finds the input rows this return produced (part 5 with the same midx and
                        // seq), so the return price can feed into later outgoing rows.
                        strFilter = string.Empty;
                        strFilter = "midx = " + dRowOut["midx"].ToString();
                        strFilter = strFilter + " and seq = " + dRowOut["seq"].ToString();
                        strFilter = strFilter + " and part = 5";
                        // Sorted in the same key order as the FIFO draws, so the first match is
                        // the earliest such row.
                        DataRow[] dr = m_dTInTable.Select(strFilter, "pcode, scode, dealdate, part, midx, seq");
                        if (dr.Length != 0)
                        {
                            for (int j = 0; j < dr.Length; j++)
                            {
                                // Every path through this body ends in break, so only the first
                                // matching row is ever checked. Prices are compared after
                                // Math.Ceiling, so for example 333.33 and 333.9 both count as 334
                                // and leave the row as it is.
                                if (Math.Ceiling(double.Parse(dr[j]["price"].ToString())) == Math.Ceiling(dTempPrice))
                                {
                                    break;
                                }

                                // 변경된 input data의 keynum에 해당하는 dTInTableBuff를 찾아야한다.

                                sKey = string.Empty;
                                sKey = "keynum = " + dr[j]["keynum"].ToString();
                                // The keynum lookup carries the new price into the buffer, so
                                // every later pass starts with it.
                                DataRow[] drBuffdt = dTInTableBuff.Select(sKey);
                                if (drBuffdt.Length == 1)
                                {
                                    drBuffdt[0]["price"] = dTempPrice;
                                    drBuffdt[0]["price_novat"] = dTempPrice_NoVat;
                                    drBuffdt[0].AcceptChanges();
                                }

                                // A row already drawn from in this pass may have priced earlier
                                // outgoing rows at the old price, so the change is counted and
                                // causes another pass.
                                if (int.Parse(dr[j]["InYn"].ToString()) == 1) //입력에 사용함.
                                {
                                    // 실적입력 코드일때는 가격을 바꾸어 주되
                                    dr[j]["price"] = dTempPrice;
                                    dr[j]["price_novat"] = dTempPrice_NoVat;
                                    dr[j].AcceptChanges();
                                    iChangeCnt++;   // 변경됨.
                                    break;
                                }//입력에 사용하지 않은것은.
                                else
                                {
                                    // A row not yet drawn from takes the price without a rerun,
                                    // because outgoing rows later in this pass read it directly.
                                    dr[j]["price"] = dTempPrice;//입력대신 출고에 가격넣기
                                    dr[j]["price_novat"] = dTempPrice_NoVat;//입력대신 출고에 가격넣기
                                    dr[j].AcceptChanges();
                                    break;
                                }
                            }//모든입력원가 가격으로 넣어주기
                        }
                    }//지시일반품 가격 넣는 부분끝
                    else
                        #endregion
                    #region 일반적인 매출가격 적용하는 내용
                    {
                        SetBreakTime();
                        strFilter = string.Empty;
                        // FIFO draw: only input rows of the pair with stock left, oldest first by
                        // dealdate.
                        strFilter = " qty > 0";
                        strFilter = strFilter + " and pcode = " + dRowOut["pcode"].ToString();
                        strFilter = strFilter + " and scode = " + dRowOut["scode"].ToString();
                        DataRow[] dr = m_dTInTable.Select(strFilter, "pcode, scode, dealdate, part, midx, seq");
                        if (dr.Length == 0)                           // 출고할 수 있는 입고내역이 없다면
                        {
                            // With no stock left, the latest input of the pair by dealdate prices
                            // the whole quantity, even if that row's qty is zero or negative. With
                            // no input at all, the row's bprice is used.
                            strFilter = string.Empty;
                            strFilter = "pcode = " + dRowOut["pcode"].ToString();
                            strFilter = strFilter + " and scode = " + dRowOut["scode"].ToString();
                            DataRow[] dr2 = m_dTInTable.Select(strFilter, "pcode, scode, dealdate desc");
                            //입력된 적이 없는 경우
                            if (dr2.Length == 0)
                            {
                                dTempPrice = (double)dRowOut["bprice"];
                                dTempPrice_NoVat = (double)dRowOut["bprice"];
                            }
                            else
                            {
                                dTempPrice = (double)dr2[0]["price"];
                                dTempPrice_NoVat = (double)dr2[0]["price_novat"];
                                dr2[0]["InYn"] = 1;
                            }

                            // dUnitPrice accumulates the total amount for the outgoing row, not a
                            // per-unit price.
                            dUnitPrice = dUnitPrice + (dTempPrice * dQty);
                            dUnitPrice_NoVat = dUnitPrice_NoVat + (dTempPrice_NoVat * dQty);
                        }
                        else
                        {
                            dProcQty = 0.0;

                            // Example: outgoing 7 against rows of 5 at 100 and 4 at 120 takes 5 ×
                            // 100 + 2 × 120 = 740 and leaves the rows at 0 and 2. A negative dQty
                            // takes the first row's price for the whole quantity, adds that
                            // quantity back to the row's qty and stops.
                            for (int j = 0; j < dr.Length; j++)     //입고한 수량(+외장포함) filter의 값만큼 loop
                            {
                                dProcQty = (double)dr[j]["qty"];
                                // The flag is set even when only part of the row is taken.
                                dr[j]["InYn"] = 1;
                                if (dQty <= dProcQty)
                                {
                                    dProcQty = dQty;
                                }

                                if ((double)dr[j]["qty"] > 0)
                                {
                                    dUnitPrice = dUnitPrice + ((double)dr[j]["price"] * dProcQty);
                                    // The last row drawn from becomes the pair's current price,
                                    // used for any leftover quantity and for later outgoing rows
                                    // of the same pair.
                                    dTempPrice = (double)dr[j]["price"];
                                    dUnitPrice_NoVat = dUnitPrice_NoVat + ((double)dr[j]["price_novat"] * dProcQty);
                                    dTempPrice_NoVat = (double)dr[j]["price_novat"];
                                    bOldInput = true;
                                }
                                else
                                {
                                    if (dTempPrice > 0)
                                    {
                                        dUnitPrice = dUnitPrice + (dTempPrice * dQty);
                                        dUnitPrice_NoVat = dUnitPrice_NoVat + (dTempPrice_NoVat * dQty);
                                    }
                                }
                                // dProcQty is the part taken, so the row keeps only what remains.
                                dr[j]["qty"] = (double)dr[j]["qty"] - dProcQty;
                                // Commits after each step so the reduced qty is the row's baseline
                                // for the next Select.
                                m_dTInTable.AcceptChanges();
                                dQty = dQty - dProcQty;
                                if (dQty == 0.0)
                                {
                                    break;
                                }
                            }

                            // 계산후 미출고 수량이 있다면 다음 유효단가로 적용한다.
                            if (dQty > 0)
                            {
                                // Leftover quantity after all stock is used is priced at the last
                                // drawn price, or at bprice if none was found. Example: outgoing
                                // 10 against a single row of 5 at 100 gives 500 + 5 × 100 = 1000.
                                if (dTempPrice == -1)
                                {
                                    dTempPrice = (double)dRowOut["bprice"];
                                    dTempPrice_NoVat = (double)dRowOut["bprice"];
                                }
                                dUnitPrice = dUnitPrice + (dTempPrice * dQty);
                                dUnitPrice_NoVat = dUnitPrice_NoVat + (dTempPrice_NoVat * dQty);
                            }
                        }
                    }
                    #endregion

                    #region 단가를 계산된 값을 주문 및 실적에 update

                    if (maintype != null)
                    {
                        switch (maintype)
                        {
                            case "1": //외주반품의 경우
                                SetBreakTime();
                                // With no amount and no price source at all, the amount falls back
                                // to qty times bprice. Example: qty -2 with bprice 150 gives -300
                                // for both amounts.
                                if (dUnitPrice == 0.0 && bOldInput == false)
                                {
                                    dUnitPrice = (double)dRowOut["qty"] * (double)dRowOut["bprice"];
                                    dUnitPrice_NoVat = (double)dRowOut["qty"] * (double)dRowOut["bprice"];
                                }

                                // For a set component, the component line is updated first. The
                                // set's sale_d line then gets the sum over all its components, so
                                // after this step it equals the total of its component costs.
                                if (dRowOut["pcode"].ToString() != dRowOut["setcode"].ToString())
                                {
                                    strSql = string.Empty;
                                    strSql = " update sale_d_set set";
                                    strSql = strSql + " cost_amt_backf = " + dUnitPrice.ToString();
                                    strSql = strSql + " ,cost_amt_backf_novat = " + dUnitPrice_NoVat.ToString();
                                    strSql = strSql + " where ";
                                    strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                    strSql = strSql + " and seq = " + dRowOut["seq"].ToString();
                                    strSql = strSql + " and pcode = " + dRowOut["pcode"].ToString();
                                    GVar.Db2.ExecuteNonQuerySilent(strSql);

                                    #region 셋트 내품목 개별금액의 합계를 다시 sale_d backf에 넣기

                                    dMasCost = 0;
                                    dMasCost_NoVat = 0;
                                    strSql = string.Empty;

                                    // MySQL uses IFNULL and the other database kind uses
                                    // IIF(ISNULL(...)), so a sum over no rows comes back as 0
                                    // rather than NULL before double.Parse reads it.
                                    if (Program.G_DBKIND == "MYSQL")
                                    {
                                        strSql = " SELECT IFNULL(SUM(a.cost_amt_backf),0) as cost_amt_backf";
                                    }
                                    else
                                    {
                                        strSql = " SELECT IIF(ISNULL(SUM(a.cost_amt_backf)), 0, sum(a.cost_amt_backf)) as cost_amt_backf";
                                    }

                                    strSql += " FROM sale_d_set AS a";
                                    strSql += " WHERE";
                                    strSql = strSql + " a.midx = " + dRowOut["midx"].ToString();
                                    strSql = strSql + " AND a.seq = " + dRowOut["seq"].ToString();
                                    dMasCost = double.Parse(GVar.Db2.ExecuteScalar(strSql, false));

                                    strSql = string.Empty;

                                    if (Program.G_DBKIND == "MYSQL")
                                    {
                                        strSql = " SELECT IFNULL(SUM(a.cost_amt_backf_novat),0) as cost_amt_backf_novat";
                                    }
                                    else
                                    {
                                        strSql = " SELECT IIF(ISNULL(SUM(a.cost_amt_backf_novat)), 0, sum(a.cost_amt_backf_novat)) as cost_amt_backf_novat";
                                    }

                                    strSql += " FROM sale_d_set AS a";
                                    strSql += " WHERE";
                                    strSql = strSql + " a.midx = " + dRowOut["midx"].ToString();
                                    strSql = strSql + " AND a.seq = " + dRowOut["seq"].ToString();
                                    dMasCost_NoVat = double.Parse(GVar.Db2.ExecuteScalar(strSql, false));

                                    strSql = string.Empty;
                                    strSql = " update sale_d set";
                                    strSql = strSql + " cost_amt_backf = " + dMasCost.ToString();
                                    strSql = strSql + " ,cost_amt_backf_novat = " + dMasCost_NoVat.ToString();
                                    // Assigning data_updated to itself keeps its value. Where the
                                    // column is a MySQL auto-updating timestamp, the explicit
                                    // assignment also keeps this cost update from refreshing it.
                                    strSql = strSql + " ,data_updated = data_updated ";
                                    strSql = strSql + " where ";
                                    strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                    strSql = strSql + " and seq = " + dRowOut["seq"].ToString();
                                    GVar.Db2.ExecuteNonQuerySilent(strSql);

                                    #endregion
                                }
                                else
                                {
                                    strSql = string.Empty;
                                    strSql = " update sale_d set";
                                    strSql = strSql + " cost_amt_backf = " + dUnitPrice.ToString();
                                    strSql = strSql + " ,cost_amt_backf_novat = " + dUnitPrice_NoVat.ToString();
                                    strSql = strSql + " ,data_updated = data_updated ";
                                    strSql = strSql + " where ";
                                    strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                    strSql = strSql + " and seq = " + dRowOut["seq"].ToString();
                                    // A line whose pcode equals its setcode takes the amount
                                    // directly on sale_d.
                                    GVar.Db2.ExecuteNonQuerySilent(strSql);
                                }
                                break;
                            case "2":   //이동의 경우
                                SetBreakTime();
                                // The move's unit price is the total amount over the original
                                // quantity, rounded to a whole number. Math.Round rounds halves to
                                // even, so 2.5 becomes 2 and 3.5 becomes 4.
                                dMovePrice = Math.Round(dUnitPrice / dOutQty, 0);
                                dMovePrice_NoVat = Math.Round(dUnitPrice_NoVat / dOutQty, 0);
                                strSql = string.Empty;
                                strSql = " update stock_move set";
                                strSql = strSql + " price_backf = " + dMovePrice.ToString();
                                strSql = strSql + " ,price_backf_novat = " + dMovePrice_NoVat.ToString();
                                strSql = strSql + " , data_updated = data_updated ";
                                strSql = strSql + " where ";
                                // The stock_move row is matched by nidx against the outgoing row's
                                // midx.
                                strSql = strSql + " nidx" + " = " + (dRowOut["midx"]).ToString();
                                // Only a row whose stored price differs is updated, so a non-zero
                                // count means the move price changed and its input rows must
                                // follow.
                                strSql = strSql + " and price_backf <> " + dMovePrice.ToString();
                                if (GVar.Db2.ExecuteNonQuerySilent(strSql) > 0)
                                {
                                    strFilter = string.Empty;
                                    strFilter = "midx = " + dRowOut["midx"];
                                    strFilter = strFilter + " and part = 2";
                                    // Input rows with part 2 and this midx are the receiving side
                                    // of the move. Prices are compared to 1 decimal place, and the
                                    // first differing row is rewritten both in the buffer and in
                                    // this pass.
                                    DataRow[] dr = m_dTInTable.Select(strFilter, "pcode, scode, dealdate, part, midx, seq");
                                    if (dr.Length != 0)
                                    {
                                        for (int j = 0; j < dr.Length; j++)
                                        {
                                            if (Math.Round(double.Parse(dr[j]["price"].ToString()), 1) != Math.Round(dMovePrice, 1))
                                            {
                                                // 변경된 input data의 keynum에 해당하는 dTInTableBuff를 찾아야한다.
                                                sKey = string.Empty;
                                                sKey = "keynum = " + dr[j]["keynum"].ToString();
                                                DataRow[] drBuffdt = dTInTableBuff.Select(sKey);
                                                if (drBuffdt.Length == 1)
                                                {
                                                    drBuffdt[0]["price"] = dMovePrice;
                                                    drBuffdt[0]["price_novat"] = dMovePrice_NoVat;
                                                    drBuffdt[0].AcceptChanges();
                                                }

                                                // As with returns, a change to a row already drawn
                                                // from counts toward another pass. Other rows are
                                                // only updated.
                                                if (int.Parse(dr[j]["InYn"].ToString()) == 1) //입력에 사용함.
                                                {
                                                    dr[j]["price"] = dMovePrice;
                                                    dr[j]["price_novat"] = dMovePrice_NoVat;
                                                    dr[j].AcceptChanges();
                                                    iChangeCnt++;   // 변경됨.
                                                    break;
                                                }//입력에 사용하지 않은것은.
                                                else
                                                {
                                                    dr[j]["price"] = dMovePrice;//입력대신 출고에 가격넣기
                                                    dr[j]["price_novat"] = dMovePrice_NoVat;//입력대신 출고에 가격넣기
                                                    dr[j].AcceptChanges();
                                                    break;
                                                }
                                            }
                                        }//모든입력원가 가격으로 넣어주기
                                    }
                                }
                                break;
                            case "3":   //실사수정의 경우
                                SetBreakTime();
                                strSql = string.Empty;
                                strSql = " update stock_edit set";
                                // The stock edit price is the total amount over the original
                                // quantity, rounded to a whole number, and the row is matched by
                                // nidx.
                                strSql = strSql + " price_backf =" + Math.Round(dUnitPrice / dOutQty, 0).ToString();
                                strSql = strSql + " ,price_backf_novat =" + Math.Round(dUnitPrice_NoVat / dOutQty, 0).ToString();
                                strSql = strSql + " where ";
                                strSql = strSql + " nidx " + " = " + (dRowOut["midx"]).ToString();
                                GVar.Db2.ExecuteNonQuerySilent(strSql);
                                break;
                            case "4":   //생산의 경우
                                //생산가격 계산 설정이 꺼져 있으면 생산 가격은 여기서 계산하지 않도록 한다.
                                if (!Program.G_JEGO3YN || !Program.G_bCalcMake)
                                    continue;
                                strSql = string.Empty;
                                // seq 0 is the production header, which is priced directly. Any
                                // other seq is a detail line, and a change to it also rebuilds the
                                // header through UpdateMastPrice_F.
                                if (dRowOut["seq"].ToString() == "0")     //생산 헤더부분의 가격 계산
                                {
                                    strSql = " update makelist_m set";
                                    // The header price is the total amount over the outgoing
                                    // quantity, rounded to a whole number.
                                    strSql = strSql + " price_backf =" + Math.Round(dUnitPrice / dOutQty, 0).ToString();
                                    strSql = strSql + " ,price_backf_novat =" + Math.Round(dUnitPrice_NoVat / dOutQty, 0).ToString();
                                    strSql = strSql + " where ";
                                    strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                    GVar.Db2.ExecuteNonQuerySilent(strSql);
                                }
                                else
                                {
                                    strSql = " update makelist_d set";
                                    strSql = strSql + " price_backf =" + Math.Round(dUnitPrice / dOutQty, 0).ToString();
                                    strSql = strSql + " , price_backf_novat =" + Math.Round(dUnitPrice_NoVat / dOutQty, 0).ToString();
                                    strSql = strSql + " , data_updated = data_updated";
                                    strSql = strSql + " where ";
                                    strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                    strSql = strSql + " AND seq = " + dRowOut["seq"].ToString();
                                    // The header is rebuilt only when this update reports at least
                                    // one affected row.
                                    if (GVar.Db2.ExecuteNonQuerySilent(strSql) > 0)
                                    {
                                        // dMakePrice receives the header's new per-unit cost. It
                                        // decides whether the header's input row needs a new
                                        // price.
                                        UpdateMastPrice_F(dRowOut["midx"].ToString(), out dMakePrice, out dMakePrice_NoVat);

                                        strFilter = string.Empty;
                                        strFilter = "midx = " + dRowOut["midx"].ToString();
                                        strFilter = strFilter + " and seq = 0";
                                        strFilter = strFilter + " and part = 4";
                                        // The header's own input row is the one with part 4, seq 0
                                        // and this midx. If there is none, or its price matches to
                                        // 1 decimal place, nothing changes.
                                        DataRow[] mClist = m_dTInTable.Select(strFilter, "pcode, scode, dealdate, part, midx, seq");

                                        if (mClist.Length == 0 || Math.Round(double.Parse(mClist[0]["price"].ToString()), 1) == Math.Round(dMakePrice, 1))
                                        {
                                            continue;
                                        }

                                        // 변경된 input data의 keynum에 해당하는 dTInTableBuff를 찾아야한다.
                                        sKey = string.Empty;
                                        sKey = "keynum = " + mClist[0]["keynum"].ToString();
                                        DataRow[] drBuffdt = dTInTableBuff.Select(sKey);

                                        if (drBuffdt.Length == 0)
                                        {
                                            continue;
                                        }
                                        // Only the buffer copy is updated, so the new header price
                                        // takes effect on the next pass, which isPriceCheck
                                        // requests.
                                        drBuffdt[0]["price"] = dMakePrice;
                                        drBuffdt[0]["price_novat"] = dMakePrice_NoVat;
                                        isPriceCheck = true;
                                    }
                                }
                                break;
                            case "6":   //반품(매출반품)의 경우
                                // Return lines are written to makeord_wori_w only while this flag
                                // is on, matched by midx, seq and wseq.
                                if (Program.G_WORIYN)
                                {
                                    strSql = " update makeord_wori_w set";
                                    strSql = strSql + " price_backf =" + Math.Round(dUnitPrice / dOutQty, 0).ToString();
                                    strSql = strSql + " , price_backf_novat =" + Math.Round(dUnitPrice_NoVat / dOutQty, 0).ToString();
                                    strSql = strSql + " , data_updated = data_updated";
                                    strSql = strSql + " where ";
                                    strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                    strSql = strSql + " AND seq = " + dRowOut["seq"].ToString();
                                    strSql = strSql + " AND wseq = " + dRowOut["wseq"].ToString();
                                    GVar.Db2.ExecuteNonQuerySilent(strSql);
                                }
                                break;
                        }
                    }
                    #endregion
                }
                #endregion

                #region remark
                // 받아온 DB series 전체의 처리가 끝나면 dtReturn 값을 return한다.

                //기초치 변경이 있다면 변경했던 개별 데이타 부터 다시 계산한다.
                if (iChgCnt > 0 && iChangeCnt > 0)
                {
                    // First rerun rule: a pass that changed the price of an input row already
                    // drawn from repeats while iChgCnt lasts, which allows at most 10 such reruns.
                    // The change count is cleared so the next pass counts afresh.
                    iChangeCnt = 0;
                    iChgCnt--;
                    continue;
                }
                else if (Program.G_JEGO3YN && Program.G_bCalcMake && isPriceCheck)
                {
                    // Second rule: a production header price change repeats the pass until the
                    // overall pass counter iCalcCnt reaches 3. The counter includes passes caused
                    // by the first rule.
                    isPriceCheck = false;
                    if (iCalcCnt >= 3)
                        break;
                }
                else
                {
                    // Any pass that triggers neither rule ends the calculation.
                    break;
                }
                #endregion
            }

            return dtReturn;
        }

        // 지시일반품 관련 가격 구하기
        private DataTable GetReturnDataTable_Ver3(int _scode, int _pcode, int _ccode, string _dealdate, int _midx, int _seq, int _ocode)
        {
            // Finds the sale line a return refers to. It first tries the original line recorded in
            // origin_midx and origin_seq. If that gives nothing, it takes the latest earlier sale
            // with the same ocode, scode, pcode and ccode and a positive qty. The result is either
            // null or a table of midx and seq with at least one row.
            DataTable dtTemp = null;
            DataTable dtReturn = null;

            string strSql = string.Empty;
            bool isChkYn = false;
            strSql = string.Empty;
            strSql = "";
            strSql = " select a.origin_midx, a.origin_seq from sale_d as a ";
            strSql = strSql + " where  ";
            strSql = strSql + " a.midx = " + _midx.ToString();
            strSql = strSql + " and a.seq = " + _seq.ToString();
            strSql = strSql + " and a.origin_midx <> 0 ";
            strSql = strSql + " and a.origin_seq <> 0 ";
            // Only lines whose origin fields are both non-zero are read. Exactly one such row
            // selects the direct query below.
            dtTemp = GVar.Db2.GetDataTable(strSql, true, true);

            // Runs at most twice: once with the origin query and, if that matches nothing, once
            // more with the fallback query.
            while (true)
            {
                if (dtTemp != null)
                {
                    if (dtTemp.Rows.Count == 1)
                    {
                        isChkYn = true;

                        strSql = "";
                        strSql = " select s.midx, d.seq as seq from sale_m as s";
                        strSql = strSql + " inner join sale_d as d on s.midx = d.midx";
                        strSql = strSql + " where";
                        strSql = strSql + " s.midx = " + dtTemp.Rows[0]["origin_midx"].ToString();
                        strSql = strSql + " and d.seq = " + dtTemp.Rows[0]["origin_seq"].ToString();
                        // The original line must also have the same scode, so a return under a
                        // different scode falls back to the date-based search.
                        strSql = strSql + " and d.scode = " + _scode.ToString();
                        strSql = strSql + " order by s.midx desc";
                    }
                    else
                    {
                        strSql = "";
                        // Fallback query: one row per sale header holding its highest detail seq
                        // with positive qty. Only headers dated strictly before the return are
                        // included, newest first.
                        strSql = " select s.midx, max(d.seq) as seq from sale_m as s";
                        strSql = strSql + " inner join sale_d as d on s.midx = d.midx";
                        strSql = strSql + " where";
                        strSql = strSql + " s.ocode = " + _ocode.ToString();
                        strSql = strSql + " and d.scode = " + _scode.ToString();
                        strSql = strSql + " and d.pcode = " + _pcode.ToString();
                        strSql = strSql + " and s.ccode = " + _ccode.ToString();
                        // MySQL takes a quoted date literal, while the other database kind takes
                        // #...# delimiters.
                        if (Program.G_DBKIND == "MYSQL")
                            strSql = strSql + " and s.dealdate < '" + _dealdate + "'";
                        else
                            strSql = strSql + " and s.dealdate < #" + _dealdate + "#";
                        strSql = strSql + " and d.qty > 0";
                        strSql = strSql + " group by s.midx";
                        strSql = strSql + " order by s.midx desc";
                    }
                }
                else
                {
                    strSql = "";
                    strSql = " select s.midx, max(d.seq) as seq from sale_m as s";
                    strSql = strSql + " inner join sale_d as d on s.midx = d.midx";
                    strSql = strSql + " where";
                    strSql = strSql + " s.ocode = " + _ocode.ToString();
                    strSql = strSql + " and d.scode = " + _scode.ToString();
                    strSql = strSql + " and d.pcode = " + _pcode.ToString();
                    strSql = strSql + " and s.ccode = " + _ccode.ToString();
                    if (Program.G_DBKIND == "MYSQL")
                        strSql = strSql + " and s.dealdate < '" + _dealdate + "'";
                    else
                        strSql = strSql + " and s.dealdate < #" + _dealdate + "#";
                    strSql = strSql + " and d.qty > 0";
                    strSql = strSql + " group by s.midx";
                    strSql = strSql + " order by s.midx desc";
                }

                try
                {
                    // Any exception from the query becomes a null result, which the caller treats
                    // like having no earlier sale.
                    dtReturn = GVar.Db2.GetDataTable(strSql, true, true);
                }
                catch (Exception _ex)
                {
                    return null;
                }
                if (dtReturn == null)
                {
                    return null;
                }
                else
                {
                    if (dtReturn.Rows.Count == 0)
                    {
                        // An empty fallback result ends the search with null. An empty direct
                        // result clears isChkYn and dtTemp, so the next round builds the fallback
                        // query.
                        if (isChkYn == false)
                        {
                            break;
                        }
                        else
                        {
                            isChkYn = false;
                            dtTemp = null;
                            dtReturn = null;
                        }
                    }
                    else
                    {
                        // The first non-empty result is returned unchanged, and the caller walks
                        // its rows in midx desc order.
                        return dtReturn;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Moving-average costing. It builds a ledger of quantity and value for each pcode and
        /// scode from the input rows and replays the between rows to advance it. It then prices
        /// each outgoing row at the running average and writes the *_backa columns, all in a single
        /// pass.
        /// </summary>
        private DataTable ProdCalc_MoveAvg_Ver3()
        {
            string strSql;

            double dQty = 0.0;
            double dTempQty;
            double dTempProcQty = 0.0;
            double dUnitPrice = 0.0;
            double dUnitPrice_NoVat = 0.0;
            double dMasCost = 0.0;
            double dMasCostNoVat = 0.0;

            string strFilter;
            
            DataTable dtReturn = null;

            // Clears state left by any earlier run on this instance, including the ledger seq
            // counter.
            m_dTOutTable_Back = null;
            m_dTInTable_Back = null;
            m_dTMoveTable_Back = null;
            m_iMoveSeq = 0;
            dtReturn = new DataTable();
            dtReturn.Columns.Add(new DataColumn("inputtype", typeof(int)));
            dtReturn.Columns.Add(new DataColumn("cost", typeof(double)));
            dtReturn.Columns.Add(new DataColumn("cost_novat", typeof(double)));
            dtReturn.Columns.Add(new DataColumn("key", typeof(string)));
            if (m_dTOutTable == null)
            {
                return dtReturn;
            }

            // The copy is taken before the input check, so m_dTOutTable_Back exists even when the
            // method returns early.
            m_dTOutTable_Back = m_dTOutTable.Copy();

            if (m_dTInTable == null)
            {
                return dtReturn;
            }

            // Adds the same InYn and keynum columns as the FIFO path, with the same rule that the
            // table must not already have them.
            DataColumn InYn = new DataColumn("InYn", typeof(int));
            InYn.DefaultValue = 0;
            m_dTInTable.Columns.Add(InYn);

            DataColumn keynum = new DataColumn("keynum", typeof(int));
            keynum.DefaultValue = 0;
            m_dTInTable.Columns.Add(keynum);

            for (int i = 0; i < m_dTInTable.Rows.Count; i++)
            {
                m_dTInTable.Rows[i]["keynum"] = i;
            }
            m_dTInTable.AcceptChanges();

            // m_dTInTable_Back is the table the ledger reads and marks. m_dTInTable becomes a
            // separate working copy for the subtraction below.
            m_dTInTable_Back = m_dTInTable.Copy();

            dtReturn.Clear();     // 계산된 내용 저장소 초기화 하기
            m_dTInTable = m_dTInTable_Back.Copy();

            #region 출고금액을 갱신할때 관련된 출고전금액을 재계산 하기

            // Earlier outgoing totals drain the working copy in FIFO order, as in the FIFO path
            // but always with the qty > 0 filter. The ledger lookups read m_dTInTable_Back, whose
            // quantities this step leaves as loaded.
            if (m_dTOutBeforeTable != null)
            {
                for (int i = 0; i < m_dTOutBeforeTable.Rows.Count; i++)
                {
                    DataRow dRowOutBefore = m_dTOutBeforeTable.Rows[i];
                    dTempQty = (double)dRowOutBefore["sumqnt"];
                    strFilter = string.Empty;
                    strFilter = "pcode = " + dRowOutBefore["pcode"].ToString();
                    strFilter = strFilter + " and scode = " + dRowOutBefore["scode"].ToString();
                    strFilter = strFilter + " and qty > 0";

                    // Uses the same oldest-first key order as the FIFO path.
                    DataRow[] drNewly = m_dTInTable.Select(strFilter
                                                            , "pcode, scode, dealdate, part, midx, seq");
                    if (drNewly.Length > 0)
                    {
                        dQty = 0.0;
                        for (int j = 0; j < drNewly.Length; j++)
                        {
                            dQty = (double)drNewly[j]["qty"];
                            drNewly[j]["InYn"] = 1;

                            if (dTempQty <= dQty)
                            {
                                dQty = dTempQty;
                            }

                            drNewly[j]["qty"] = (double)drNewly[j]["qty"] - dQty;
                            dTempQty = dTempQty - dQty;

                            if (dTempQty == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            // Must run before GetBeforeMovePrice. It creates the ledger and the calctype column
            // that the ledger filter names, and DataTable.Select throws on a filter that names a
            // missing column.
            SetMovePriceColumns();

            // Replaying the between rows folds their inputs into the ledger and records their
            // issues, so outgoing rows are averaged from the right stock level. The amounts
            // returned here are discarded.
            if (m_dTOutBeforeTable_Back != null)
            {
                for (int i = 0; i < m_dTOutBeforeTable_Back.Rows.Count; i++)
                {
                    DataRow dRowOutBefore = m_dTOutBeforeTable_Back.Rows[i];

                    dUnitPrice = 0.0;              // 단가초기화
                    dUnitPrice_NoVat = 0.0;        // 단가초기화

                    // The casts require pcode and scode to be int columns and qty a double column,
                    // or unboxing throws InvalidCastException.
                    GetBeforeMovePrice((int)dRowOutBefore["pcode"],
                                    (int)dRowOutBefore["scode"],
                                    Convert.ToDateTime(dRowOutBefore["dealdate"].ToString()).ToString("yyyy-MM-dd"),
                                    (double)dRowOutBefore["qty"],
                                    out dUnitPrice,
                                    out dUnitPrice_NoVat);
                }
            }

            m_dTInTable.AcceptChanges();

            #endregion

            #region 일반적인 매출가격 적용하는 내용
            for (int i = 0; i < m_dTOutTable.Rows.Count; i++)
            {
                DataRow dRowOut = m_dTOutTable.Rows[i];

                dQty = (double)dRowOut["qty"];
                // dTempProcQty keeps the outgoing quantity as the divisor for the per-unit prices
                // below.
                dTempProcQty = dQty;
                dUnitPrice = 0.0;           // 단가초기화
                dUnitPrice_NoVat = 0.0;     // 단가초기화

                double dDayUnitPrice = 0;
                double dDayUnitPrice_NoVat = 0;

                string maintype = dRowOut["maintype"].ToString();

                // Returns the total amount for this outgoing row at the running average and
                // appends the resulting stock state to the ledger.
                GetBeforeMovePrice((int)dRowOut["pcode"],
                                (int)dRowOut["scode"],
                                Convert.ToDateTime(dRowOut["dealdate"].ToString()).ToString("yyyy-MM-dd"),
                                (double)dRowOut["qty"],
                                out dDayUnitPrice,
                                out dDayUnitPrice_NoVat);

                // dUnitPrice started at 0, so after this it equals the ledger amount for the row.
                dUnitPrice += dDayUnitPrice;
                dUnitPrice_NoVat += dDayUnitPrice_NoVat;

                if (maintype != null)
                {
                    switch (maintype)
                    {
                        // Same structure as the FIFO case 1 but writing the cost_amt_backa
                        // columns. There is no bprice fallback, so a row the ledger cannot price
                        // is written as 0.
                        case "1": //외주반품의 경우
                            if (dRowOut["pcode"].ToString() != dRowOut["setcode"].ToString())
                            {
                                strSql = string.Empty;
                                strSql = " update sale_d_set set";
                                strSql = strSql + " cost_amt_backa = " + dUnitPrice.ToString();
                                strSql = strSql + " ,cost_amt_backa_novat = " + dUnitPrice_NoVat.ToString();
                                strSql = strSql + " ,data_updated = data_updated ";
                                strSql = strSql + " where ";
                                strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                strSql = strSql + " and seq = " + dRowOut["seq"].ToString();
                                strSql = strSql + " and pcode = " + dRowOut["pcode"].ToString();
                                GVar.Db2.ExecuteNonQuerySilent(strSql);

                                #region 셋트 내품목 개별금액의 합계를 다시 sale_d backa에 넣기

                                dMasCost = 0;
                                dMasCostNoVat = 0;

                                strSql = string.Empty;

                                if (Program.G_DBKIND == "MYSQL")
                                {
                                    strSql = " SELECT IFNULL(SUM(a.cost_amt_backa),0) as cost_amt_backa";
                                }
                                else
                                {
                                    strSql = " SELECT IIF(ISNULL(SUM(a.cost_amt_backa)), 0, sum(a.cost_amt_backa)) as cost_amt_backa";
                                }

                                strSql += " FROM sale_d_set AS a";
                                strSql += " WHERE";
                                strSql = strSql + " a.midx = " + dRowOut["midx"].ToString();
                                strSql = strSql + " AND a.seq = " + dRowOut["seq"].ToString();
                                dMasCost = double.Parse(GVar.Db2.ExecuteScalar(strSql, false));

                                strSql = string.Empty;

                                if (Program.G_DBKIND == "MYSQL")
                                {
                                    strSql = " SELECT IFNULL(SUM(a.cost_amt_backa_novat),0) as cost_amt_backa_novat";
                                }
                                else
                                {
                                    strSql = " SELECT IIF(ISNULL(SUM(a.cost_amt_backa_novat)), 0, sum(a.cost_amt_backa_novat)) as cost_amt_backa_novat";
                                }

                                strSql += " FROM sale_d_set AS a";
                                strSql += " WHERE";
                                strSql = strSql + " a.midx = " + dRowOut["midx"].ToString();
                                strSql = strSql + " AND a.seq = " + dRowOut["seq"].ToString();
                                dMasCostNoVat = double.Parse(GVar.Db2.ExecuteScalar(strSql, false));

                                strSql = string.Empty;
                                strSql = " update sale_d set";
                                strSql = strSql + " cost_amt_backa = " + dMasCost.ToString();
                                strSql = strSql + " ,cost_amt_backa_novat = " + dMasCostNoVat.ToString();
                                strSql = strSql + " ,data_updated = data_updated ";
                                strSql = strSql + " where ";
                                strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                strSql = strSql + " and seq = " + dRowOut["seq"].ToString();
                                GVar.Db2.ExecuteNonQuerySilent(strSql);
                                #endregion
                            }
                            else
                            {
                                strSql = string.Empty;
                                strSql = " update sale_d set";
                                strSql = strSql + " cost_amt_backa = " + dUnitPrice.ToString();
                                strSql = strSql + " ,cost_amt_backa_novat = " + dUnitPrice_NoVat.ToString();
                                strSql = strSql + " ,data_updated = data_updated ";
                                strSql = strSql + " where ";
                                strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                strSql = strSql + " and seq = " + dRowOut["seq"].ToString();
                                GVar.Db2.ExecuteNonQuerySilent(strSql);
                            }

                            break;
                        case "2":   //이동의 경우
                            strSql = string.Empty;
                            strSql = " update stock_move set";
                            // The per-unit move price is the ledger amount over the outgoing
                            // quantity, rounded to a whole number. Input rows are not rewritten
                            // afterwards.
                            strSql = strSql + " price_backa =" + Math.Round(dUnitPrice / dTempProcQty, 0).ToString();
                            strSql = strSql + " ,price_backa_novat =" + Math.Round(dUnitPrice_NoVat / dTempProcQty, 0).ToString();
                            strSql = strSql + " , data_updated = data_updated ";
                            strSql = strSql + " where ";
                            strSql = strSql + " nidx" + " = " + dRowOut["midx"].ToString();
                            // The rounded price is compared with the stored one, so an unchanged
                            // row is not updated.
                            strSql = strSql + " and price_backa <> " + Math.Round(dUnitPrice / dTempProcQty, 0).ToString();
                            GVar.Db2.ExecuteNonQuerySilent(strSql);
                            break;
                        case "3":   //실사수정의 경우
                            strSql = string.Empty;
                            strSql = " update stock_edit set";
                            strSql = strSql + " price_backa =" + Math.Round(dUnitPrice / dTempProcQty, 0).ToString();
                            strSql = strSql + " ,price_backa_novat =" + Math.Round(dUnitPrice_NoVat / dTempProcQty, 0).ToString();
                            strSql = strSql + " where ";
                            strSql = strSql + " nidx" + " = " + (dRowOut["midx"]).ToString();
                            GVar.Db2.ExecuteNonQuerySilent(strSql);
                            break;
                        case "4":   //생산의 경우
                            //생산가격 계산 설정이 꺼져 있으면 생산 가격은 여기서 계산하지 않도록 한다.
                            if (!Program.G_JEGO3YN || !Program.G_bCalcMake)
                                continue;

                            strSql = string.Empty;
                            if (dRowOut["seq"].ToString() == "0")     //생산 헤더부분의 가격 계산
                            {
                                strSql = " update makelist_m set";
                                strSql = strSql + " price_backa =" + Math.Round(dUnitPrice / dTempProcQty, 0).ToString();
                                strSql = strSql + " ,price_backa_novat =" + Math.Round(dUnitPrice_NoVat / dTempProcQty, 0).ToString();
                                strSql = strSql + " where ";
                                strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                GVar.Db2.ExecuteNonQuerySilent(strSql);
                            }
                            else
                            {
                                strSql = " update makelist_d set";
                                strSql = strSql + " price_backa =" + Math.Round(dUnitPrice / dTempProcQty, 0).ToString();
                                strSql = strSql + " ,price_backa_novat =" + Math.Round(dUnitPrice_NoVat / dTempProcQty, 0).ToString();
                                strSql = strSql + " , data_updated = data_updated";
                                strSql = strSql + " where ";
                                strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                strSql = strSql + " AND seq = " + dRowOut["seq"].ToString();
                                if (GVar.Db2.ExecuteNonQuerySilent(strSql) > 0)
                                {
                                    // When a detail line is updated, the header's makelist_m
                                    // price_backa is rebuilt from all its detail lines.
                                    UpdateMastPrice_A(dRowOut["midx"].ToString());
                                }
                            }
                            break;
                        case "6":   //반품(매출반품)의 경우
                            // Written only while the flag is on, matched by midx, seq and wseq.
                            if (Program.G_WORIYN)
                            {
                                strSql = " update makeord_wori_w set";
                                strSql = strSql + " price_backa =" + Math.Round(dUnitPrice / dTempProcQty, 0).ToString();
                                strSql = strSql + " ,price_backa_novat =" + Math.Round(dUnitPrice_NoVat / dTempProcQty, 0).ToString();
                                strSql = strSql + " , data_updated = data_updated";
                                strSql = strSql + " where ";
                                strSql = strSql + " midx = " + dRowOut["midx"].ToString();
                                strSql = strSql + " AND seq = " + dRowOut["seq"].ToString();
                                strSql = strSql + " AND wseq = " + dRowOut["wseq"].ToString();
                                GVar.Db2.ExecuteNonQuerySilent(strSql);
                            }
                            break;
                    }

                }
            }
            #endregion

            return dtReturn;
        }

        /// <summary>
        /// Creates an empty ledger and adds calctype to the three _Back tables. A calctype of 0,
        /// the default, means not yet folded into the ledger. m_dTOutBeforeTable_Back is the
        /// caller's own table, so it gains the column in place.
        /// </summary>
        private void SetMovePriceColumns()
        {
            m_dTMoveTable_Back = new DataTable();
            m_dTMoveTable_Back.Columns.Add("seq", typeof(int));
            // Ledger rows written from _datadate carry the yyyy-MM-dd form, whose string order
            // matches date order. Rows copied from input rows take that column's ToString form.
            m_dTMoveTable_Back.Columns.Add("dealdate", typeof(string));
            m_dTMoveTable_Back.Columns.Add("pcode", typeof(int));
            m_dTMoveTable_Back.Columns.Add("scode", typeof(int));
            m_dTMoveTable_Back.Columns.Add("qty", typeof(double));
            m_dTMoveTable_Back.Columns.Add("jegoprice", typeof(double));
            m_dTMoveTable_Back.Columns.Add("avgprice", typeof(double));
            m_dTMoveTable_Back.Columns.Add("jegoprice_novat", typeof(double));
            m_dTMoveTable_Back.Columns.Add("avgprice_novat", typeof(double));

            if (m_dTOutTable_Back != null)
            {
                DataColumn calctype = new DataColumn("calctype", typeof(int));
                calctype.DefaultValue = 0;
                m_dTOutTable_Back.Columns.Add(calctype);
            }

            if (m_dTInTable_Back != null)
            {
                DataColumn calctype = new DataColumn("calctype", typeof(int));
                calctype.DefaultValue = 0;
                m_dTInTable_Back.Columns.Add(calctype);
            }

            if (m_dTOutBeforeTable_Back != null)
            {
                DataColumn calctype = new DataColumn("calctype", typeof(int));
                calctype.DefaultValue = 0;
                m_dTOutBeforeTable_Back.Columns.Add(calctype);
            }
        }

        /// <summary>
        /// Prices an outgoing quantity for one pcode and scode pair on one date from the
        /// moving-average ledger, then appends the stock state after the issue. Input rows dated on
        /// or before that date that are not yet folded in are added to the ledger first. The out
        /// parameters return total amounts, not unit prices, and stay 0 when nothing can be priced.
        /// </summary>
        private void GetBeforeMovePrice(int _pcode, int _scode, string _datadate, double _qty, out double _dPrice, out double _dPrice_NoVat)
        {
            string strFilter = string.Empty;

            #region 변수초기값
            double dQty = 0.0;
            double dTempPrice = 0.0;
            double dTempPrice_NoVat = 0.0;

            double dOutPrice = 0.0;
            double dOutPrice_NoVat = 0.0;
            double dTempQty = 0.0;
            double dOutTempPrice = 0.0;
            double dOutTempPrice_NoVat = 0.0;

            double dTempAvgPrice = 0.0;
            double dTempAvgPrice_NoVat = 0.0;

            double dTempNewQty = 0.0;
            double dTempNewUnitPrice = 0.0;
            double dTempNewUnitPrice_NoVat = 0.0;
            double dTempNewPrice = 0.0;
            double dTempNewPrice_NoVat = 0.0;
            #endregion
            // The out values start at 0, so every early return yields a zero amount.
            _dPrice = 0.0;
            _dPrice_NoVat = 0.0;

            strFilter = string.Empty;
            // New inputs are rows with positive qty, the same pair, a date on or before the
            // outgoing date and calctype 0, excluding part 5 rows.
            strFilter = "qty > 0";
            strFilter = strFilter + " and pcode = " + _pcode.ToString();
            strFilter = strFilter + " and scode = " + _scode.ToString();
            strFilter = strFilter + " and dealdate <= '" + _datadate + "'";
            strFilter = strFilter + " and calctype = 0";
            strFilter = strFilter + " and part <> 5";
            // Sorted by dealdate so inputs enter the ledger oldest first.
            DataRow[] drArr = m_dTInTable_Back.Select(strFilter, "pcode, scode, dealdate, part");
            //원가계산이 이뤄지기 전에 move의 최초 입력이전의 출고건에 대한 처리
            if (drArr.Length == 0)
            {
                // This count covers the whole ledger, so the method returns 0 only when no pair
                // has any ledger row.
                if (m_dTMoveTable_Back.Rows.Count == 0)
                {
                    return;
                }

                strFilter = string.Empty;
                strFilter = "pcode = " + _pcode.ToString();
                strFilter = strFilter + " and scode = " + _scode.ToString();
                strFilter = strFilter + " and dealdate <= '" + _datadate + "'";

                // seq desc makes the first row the newest ledger step for the pair up to the date.
                DataRow[] drMoveArr = m_dTMoveTable_Back.Select(strFilter, "seq desc");
                if (drMoveArr.Length == 0)
                {
                    return;
                }

                dTempQty = (double)drMoveArr[0]["qty"];
                // With no stock on hand the issue is not priced and no ledger row is added.
                if (dTempQty <= 0)
                {
                    return;
                }

                dTempAvgPrice = (double)drMoveArr[0]["avgprice"];
                dTempPrice = (double)drMoveArr[0]["jegoprice"];
                dTempAvgPrice_NoVat = (double)drMoveArr[0]["avgprice_novat"];
                dTempPrice_NoVat = (double)drMoveArr[0]["jegoprice_novat"];

                dQty = _qty;
                dOutTempPrice = (double)drMoveArr[0]["avgprice"];   // 출고가.
                dOutPrice = dQty * dOutTempPrice;
                dOutTempPrice_NoVat = (double)drMoveArr[0]["avgprice_novat"];   // 출고가.
                dOutPrice_NoVat = dQty * dOutTempPrice_NoVat;

                // The amount is capped at the stock on hand. Example: stock 10 valued 1000
                // (average 100) and an issue of 12 gives 10 × 100 = 1000.
                if (dTempQty >= dQty)
                {
                    _dPrice = _dPrice + (dOutTempPrice * dQty);
                    _dPrice_NoVat = _dPrice_NoVat + (dOutTempPrice_NoVat * dQty);
                }
                else if (dTempQty < dQty)
                {
                    _dPrice = _dPrice + (dOutTempPrice * dTempQty);
                    _dPrice_NoVat = _dPrice_NoVat + (dOutTempPrice_NoVat * dTempQty);
                }

                // The new state subtracts the full issue at the average price. The example above
                // leaves qty -2 and value -200 at average 100, while an issue of 4 would leave 6,
                // 600 and 100.
                dTempNewQty = dTempQty - dQty;
                dTempNewUnitPrice = dTempPrice - dOutPrice;
                dTempNewUnitPrice_NoVat = dTempPrice_NoVat - dOutPrice_NoVat;

                // A zero remaining quantity would divide by zero, so the average is set to 0
                // instead.
                if (dTempNewQty != 0)
                {
                    dTempNewPrice = Math.Round(dTempNewUnitPrice / dTempNewQty, 2);
                    dTempNewPrice_NoVat = Math.Round(dTempNewUnitPrice_NoVat / dTempNewQty, 2);
                }
                else
                {
                    dTempNewPrice = 0;
                    dTempNewPrice_NoVat = 0;
                }

                DataRow drNew = m_dTMoveTable_Back.NewRow();
                // Each ledger row takes the next seq, which is how the seq desc lookups find the
                // latest state.
                m_iMoveSeq++;
                drNew["seq"] = m_iMoveSeq;
                drNew["dealdate"] = _datadate;
                drNew["pcode"] = _pcode;
                drNew["scode"] = _scode;
                drNew["qty"] = dTempNewQty;
                drNew["jegoprice"] = dTempNewUnitPrice;
                drNew["avgprice"] = dTempNewPrice;
                drNew["jegoprice_novat"] = dTempNewUnitPrice_NoVat;
                drNew["avgprice_novat"] = dTempNewPrice_NoVat;

                m_dTMoveTable_Back.Rows.Add(drNew);
            }

            // The filter already limits drArr to rows with calctype 0, so each row reached here is
            // folded into the ledger.
            for (int j = 0; j < drArr.Length; j++)
            {
                if ((int)drArr[j]["calctype"] == 0)
                {
                    // An empty ledger (no rows for any pair) is seeded from this input: its qty, a
                    // value of price × qty, and the price as the average.
                    if (m_dTMoveTable_Back.Rows.Count == 0)
                    {
                        DataRow drNew = m_dTMoveTable_Back.NewRow();
                        m_iMoveSeq++;
                        drNew["seq"] = m_iMoveSeq;
                        drNew["dealdate"] = drArr[j]["dealdate"].ToString();
                        drNew["pcode"] = (int)drArr[j]["pcode"];
                        drNew["scode"] = (int)drArr[j]["scode"];
                        drNew["qty"] = (double)drArr[j]["qty"];
                        drNew["jegoprice"] = (double)drArr[j]["price"] * (double)drArr[j]["qty"];
                        drNew["avgprice"] = (double)drArr[j]["price"];
                        drNew["jegoprice_novat"] = (double)drArr[j]["price_novat"] * (double)drArr[j]["qty"];
                        drNew["avgprice_novat"] = (double)drArr[j]["price_novat"];
                        m_dTMoveTable_Back.Rows.Add(drNew);

                        // calctype 1 keeps the row from being folded in again by later calls.
                        drArr[j]["calctype"] = 1;
                        m_dTInTable_Back.AcceptChanges();

                        // With a single input the issue follows at once, and the amount is not
                        // capped at the stock on hand. Example: seeding 5 at 100 and issuing 3
                        // gives 300 and leaves 2, 200 and 100.
                        if (drArr.Length == 1)
                        {
                            strFilter = string.Empty;
                            strFilter = "pcode = " + _pcode.ToString();
                            strFilter = strFilter + " and scode = " + _scode.ToString();
                            strFilter = strFilter + " and dealdate <= '" + _datadate + "'";

                            DataRow[] drMoveArr = m_dTMoveTable_Back.Select(strFilter, "seq desc");
                            dTempQty = (double)drMoveArr[0]["qty"];
                            dTempAvgPrice = (double)drMoveArr[0]["avgprice"];
                            dTempPrice = (double)drMoveArr[0]["jegoprice"];
                            dTempAvgPrice_NoVat = (double)drMoveArr[0]["avgprice_novat"];
                            dTempPrice_NoVat = (double)drMoveArr[0]["jegoprice_novat"];

                            dQty = _qty;
                            dOutTempPrice = (double)drMoveArr[0]["avgprice"];   // 출고가.
                            dOutPrice = dQty * dOutTempPrice;
                            dOutTempPrice_NoVat = (double)drMoveArr[0]["avgprice_novat"];   // 출고가.
                            dOutPrice_NoVat = dQty * dOutTempPrice_NoVat;
                            _dPrice = _dPrice + dOutPrice;
                            _dPrice_NoVat = _dPrice_NoVat + dOutPrice_NoVat;

                            dTempNewQty = dTempQty - dQty;
                            dTempNewUnitPrice = dTempPrice - dOutPrice;
                            dTempNewUnitPrice_NoVat = dTempPrice_NoVat - dOutPrice_NoVat;

                            if (dTempNewQty != 0)
                            {
                                dTempNewPrice = Math.Round(dTempNewUnitPrice / dTempNewQty, 2);
                                dTempNewPrice_NoVat = Math.Round(dTempNewUnitPrice_NoVat / dTempNewQty, 2);
                            }
                            else
                            {
                                dTempNewPrice = 0;
                                dTempNewPrice_NoVat = 0;
                            }

                            DataRow newRow = m_dTMoveTable_Back.NewRow();
                            m_iMoveSeq++;
                            newRow["seq"] = m_iMoveSeq;
                            newRow["dealdate"] = _datadate;
                            newRow["pcode"] = _pcode;
                            newRow["scode"] = _scode;
                            newRow["qty"] = dTempNewQty;
                            newRow["jegoprice"] = dTempNewUnitPrice;
                            newRow["avgprice"] = dTempNewPrice;
                            newRow["jegoprice_novat"] = dTempNewUnitPrice_NoVat;
                            newRow["avgprice_novat"] = dTempNewPrice_NoVat;

                            m_dTMoveTable_Back.Rows.Add(newRow);
                        }

                    }
                    else
                    {
                        // The ledger already has rows, so the newest step of this pair is taken,
                        // or a seed row is made if the pair has none yet.
                        strFilter = string.Empty;
                        strFilter = "pcode = " + _pcode.ToString();
                        strFilter = strFilter + " and scode = " + _scode.ToString();
                        strFilter = strFilter + " and dealdate <= '" + _datadate + "'";

                        DataRow[] drMoveArr = m_dTMoveTable_Back.Select(strFilter, "seq desc");
                        if (drMoveArr.Length == 0)
                        {
                            DataRow drNew = m_dTMoveTable_Back.NewRow();
                            m_iMoveSeq++;
                            drNew["seq"] = m_iMoveSeq;
                            drNew["dealdate"] = drArr[j]["dealdate"].ToString();
                            drNew["pcode"] = (int)drArr[j]["pcode"];
                            drNew["scode"] = (int)drArr[j]["scode"];
                            drNew["qty"] = (double)drArr[j]["qty"];
                            drNew["jegoprice"] = (double)drArr[j]["price"] * (double)drArr[j]["qty"];
                            drNew["avgprice"] = (double)drArr[j]["price"];
                            drNew["jegoprice_novat"] = (double)drArr[j]["price_novat"] * (double)drArr[j]["qty"];
                            drNew["avgprice_novat"] = (double)drArr[j]["price_novat"];
                            m_dTMoveTable_Back.Rows.Add(drNew);

                            drArr[j]["calctype"] = 1;
                            m_dTInTable_Back.AcceptChanges();
                            if (drArr.Length == 1)
                            {
                                strFilter = string.Empty;
                                strFilter = "pcode = " + _pcode.ToString();
                                strFilter = strFilter + " and scode = " + _scode.ToString();
                                strFilter = strFilter + " and dealdate <= '" + _datadate + "'";

                                drMoveArr = m_dTMoveTable_Back.Select(strFilter, "seq desc");
                                dTempQty = (double)drMoveArr[0]["qty"];
                                dTempAvgPrice = (double)drMoveArr[0]["avgprice"];
                                dTempPrice = (double)drMoveArr[0]["jegoprice"];
                                dTempAvgPrice_NoVat = (double)drMoveArr[0]["avgprice_novat"];
                                dTempPrice_NoVat = (double)drMoveArr[0]["jegoprice_novat"];

                                dQty = _qty;
                                dOutTempPrice = (double)drMoveArr[0]["avgprice"];   // 출고가.
                                dOutPrice = dQty * dOutTempPrice;
                                dOutTempPrice_NoVat = (double)drMoveArr[0]["avgprice_novat"];   // 출고가.
                                dOutPrice_NoVat = dQty * dOutTempPrice_NoVat;
                                _dPrice = _dPrice + dOutPrice;
                                _dPrice_NoVat = _dPrice_NoVat + dOutPrice_NoVat;

                                dTempNewQty = dTempQty - dQty;
                                dTempNewUnitPrice = dTempPrice - dOutPrice;
                                dTempNewUnitPrice_NoVat = dTempPrice_NoVat - dOutPrice_NoVat;

                                if (dTempNewQty != 0)
                                {
                                    dTempNewPrice = Math.Round(dTempNewUnitPrice / dTempNewQty, 2);
                                    dTempNewPrice_NoVat = Math.Round(dTempNewUnitPrice_NoVat / dTempNewQty, 2);
                                }
                                else
                                {
                                    dTempNewPrice = 0;
                                    dTempNewPrice_NoVat = 0;
                                }

                                DataRow newRow = m_dTMoveTable_Back.NewRow();
                                m_iMoveSeq++;
                                newRow["seq"] = m_iMoveSeq;
                                newRow["dealdate"] = _datadate;
                                newRow["pcode"] = _pcode;
                                newRow["scode"] = _scode;
                                newRow["qty"] = dTempNewQty;
                                newRow["jegoprice"] = dTempNewUnitPrice;
                                newRow["avgprice"] = dTempNewPrice;
                                newRow["jegoprice_novat"] = dTempNewUnitPrice_NoVat;
                                newRow["avgprice_novat"] = dTempNewPrice_NoVat;

                                m_dTMoveTable_Back.Rows.Add(newRow);
                            }
                        }
                        else
                        {
                            // Adds the input to the latest state and recomputes the average.
                            // Example: stock 6 valued 600 plus an input of 4 at 150 gives 10, 1200
                            // and average 120.
                            dTempQty = (double)drMoveArr[0]["qty"];
                            dTempAvgPrice = (double)drMoveArr[0]["avgprice"];
                            dTempPrice = (double)drMoveArr[0]["jegoprice"];
                            dTempAvgPrice_NoVat = (double)drMoveArr[0]["avgprice_novat"];
                            dTempPrice_NoVat = (double)drMoveArr[0]["jegoprice_novat"];

                            dQty = (double)drArr[j]["qty"];
                            dOutTempPrice = (double)drArr[j]["price"];
                            dOutPrice = dQty * dOutTempPrice;
                            dOutTempPrice_NoVat = (double)drArr[j]["price_novat"];
                            dOutPrice_NoVat = dQty * dOutTempPrice_NoVat;

                            dTempNewQty = dTempQty + dQty;
                            dTempNewUnitPrice = dTempPrice + dOutPrice;
                            dTempNewUnitPrice_NoVat = dTempPrice_NoVat + dOutPrice_NoVat;

                            if (dTempNewQty != 0)
                            {
                                dTempNewPrice = Math.Round(dTempNewUnitPrice / dTempNewQty, 2);
                                dTempNewPrice_NoVat = Math.Round(dTempNewUnitPrice_NoVat / dTempNewQty, 2);
                            }
                            else
                            {
                                dTempNewPrice = 0;
                                dTempNewPrice_NoVat = 0;
                            }

                            DataRow newRow = m_dTMoveTable_Back.NewRow();
                            m_iMoveSeq++;
                            newRow["seq"] = m_iMoveSeq;
                            newRow["dealdate"] = drArr[j]["dealdate"].ToString();
                            newRow["pcode"] = (int)drArr[j]["pcode"];
                            newRow["scode"] = (int)drArr[j]["scode"];
                            newRow["qty"] = dTempNewQty;
                            newRow["jegoprice"] = dTempNewUnitPrice;
                            newRow["avgprice"] = dTempNewPrice;
                            newRow["jegoprice_novat"] = dTempNewUnitPrice_NoVat;
                            newRow["avgprice_novat"] = dTempNewPrice_NoVat;

                            m_dTMoveTable_Back.Rows.Add(newRow);

                            drArr[j]["calctype"] = 1;
                            m_dTInTable_Back.AcceptChanges();

                            // The new state becomes the base for the next input or for the issue.
                            dTempQty = dTempNewQty;
                            dTempAvgPrice = dTempNewPrice;
                            dTempPrice = dTempNewUnitPrice;
                            dTempAvgPrice_NoVat = dTempNewPrice_NoVat;
                            dTempPrice_NoVat = dTempNewUnitPrice_NoVat;

                            // 마지막 loop 도달 시 데이터 insert, 이후 출고금액 구하기
                            if (drArr.Length - 1 == j)
                            {
                                // After the last input, the issue is priced at the updated
                                // average. Continuing the example, issuing 5 gives 600 and leaves
                                // 5, 600 and 120.
                                dQty = _qty;
                                dOutTempPrice = dTempAvgPrice;
                                dOutPrice = dQty * dOutTempPrice;
                                dOutTempPrice_NoVat = dTempAvgPrice_NoVat;
                                dOutPrice_NoVat = dQty * dOutTempPrice_NoVat;
                                _dPrice = _dPrice + (dOutTempPrice * dQty);
                                _dPrice_NoVat = _dPrice_NoVat + (dOutTempPrice_NoVat * dQty);

                                dTempNewQty = dTempQty - dQty;
                                dTempNewUnitPrice = dTempPrice - dOutPrice;
                                dTempNewUnitPrice_NoVat = dTempPrice_NoVat - dOutPrice_NoVat;

                                if (dTempNewQty != 0)
                                {
                                    dTempNewPrice = Math.Round(dTempNewUnitPrice / dTempNewQty, 2);
                                    dTempNewPrice_NoVat = Math.Round(dTempNewUnitPrice_NoVat / dTempNewQty, 2);
                                }
                                else
                                {
                                    dTempNewPrice = 0;
                                    dTempNewPrice_NoVat = 0;
                                }

                                DataRow drNew = m_dTMoveTable_Back.NewRow();
                                m_iMoveSeq++;
                                drNew["seq"] = m_iMoveSeq;
                                drNew["dealdate"] = _datadate;
                                drNew["pcode"] = _pcode;
                                drNew["scode"] = _scode;
                                drNew["qty"] = dTempNewQty;
                                drNew["jegoprice"] = dTempNewUnitPrice;
                                drNew["avgprice"] = dTempNewPrice;
                                drNew["jegoprice_novat"] = dTempNewUnitPrice_NoVat;
                                drNew["avgprice_novat"] = dTempNewPrice_NoVat;

                                m_dTMoveTable_Back.Rows.Add(drNew);
                            }
                        }
                    }
                }
            }
        }

        private void SetBreakTime()
        {
        }

        /// <summary>
        /// Rebuilds a production header's price_backf and price_backf_novat from its detail lines:
        /// the sum of qty × price over makelist_d, divided by the good quantity qty - badqty. The
        /// out parameters return the same per-unit figures computed in C#, or 0 when the sum is
        /// empty or the good quantity is 0.
        /// </summary>
        private void UpdateMastPrice_F(string _sMidx, out double _dTemp_jejo, out double _dTemp_jejo_Novat)
        {
            string strSql = string.Empty;
            string strTemp = string.Empty;
            string strTempQty = string.Empty;

            string strTemp_NoVat = string.Empty;
            string strTempQty_NoVat = string.Empty;

            _dTemp_jejo = 0;
            strSql = "SELECT SUM(a.qty * a.price_backf) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            strTemp = GVar.Db2.ExecuteScalar(strSql, true);

            // When the sum comes back as an empty string, the header is left as it is and the out
            // value stays 0.
            if (strTemp != "")
            {
                strSql = "UPDATE makelist_m AS a SET";
                // Example: details summing to 9000 on a header with qty 100 and badqty 10 give
                // 9000 / 90 = 100.
                strSql = strSql + " a.price_backf = (" + double.Parse(strTemp).ToString() + " / (a.qty - a.badqty))";
                strSql = strSql + " WHERE";
                strSql = strSql + " a.midx = " + _sMidx;
                // Headers whose qty equals badqty are skipped, so the SQL division never divides
                // by zero.
                strSql = strSql + " AND a.qty <> a.badqty";
                GVar.Db2.ExecuteNonQuerySilent(strSql);

                strSql = "SELECT a.qty - a.badqty AS qty FROM makelist_m AS a WHERE a.midx = " + _sMidx;
                strTempQty = GVar.Db2.ExecuteScalar(strSql, true);
                if (strTempQty == "")
                {
                    // An empty good quantity is read as 1, so the out value becomes the plain sum.
                    strTempQty = "1";
                }
                // A zero good quantity leaves the out value at 0, matching the header row that was
                // not updated.
                if (double.Parse(strTempQty) != 0) _dTemp_jejo = double.Parse(strTemp) / double.Parse(strTempQty);
            }

            _dTemp_jejo_Novat = 0;
            strSql = "SELECT SUM(a.qty * a.price_backf_novat) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            strTemp_NoVat = GVar.Db2.ExecuteScalar(strSql, true);

            if (strTemp_NoVat != "")
            {
                strSql = "UPDATE makelist_m AS a SET";
                strSql = strSql + " a.price_backf_novat = (" + double.Parse(strTemp_NoVat).ToString() + " / (a.qty - a.badqty))";
                strSql = strSql + " WHERE";
                strSql = strSql + " a.midx = " + _sMidx;
                strSql = strSql + " AND a.qty <> a.badqty";
                GVar.Db2.ExecuteNonQuerySilent(strSql);

                strSql = "SELECT a.qty - a.badqty AS qty FROM makelist_m AS a WHERE a.midx = " + _sMidx;
                strTempQty_NoVat = GVar.Db2.ExecuteScalar(strSql, true);
                if (strTempQty_NoVat == "")
                {
                    strTempQty_NoVat = "1";
                }
                if (double.Parse(strTempQty_NoVat) != 0) _dTemp_jejo_Novat = double.Parse(strTemp_NoVat) / double.Parse(strTempQty_NoVat);
            }
        }

        /// <summary>
        /// Performs the same header rebuild as UpdateMastPrice_F for the price_backa columns,
        /// without returning values. Each of the two sums is applied only when it is not empty, and
        /// headers whose qty equals badqty are skipped.
        /// </summary>
        private void UpdateMastPrice_A(string _sMidx)
        {
            string strSql = string.Empty;
            string strTemp = string.Empty;
            string strTemp_NoVat = string.Empty;

            strSql = "SELECT SUM(a.qty * a.price_backa) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            strTemp = GVar.Db2.ExecuteScalar(strSql, true);

            if (strTemp != "")
            {
                strSql = "UPDATE makelist_m AS a SET";
                strSql = strSql + " a.price_backa = (" + double.Parse(strTemp).ToString() + " / (a.qty - a.badqty))";
                strSql = strSql + " WHERE";
                strSql = strSql + " a.midx = " + _sMidx;
                strSql = strSql + " AND a.qty <> a.badqty";
                GVar.Db2.ExecuteNonQuerySilent(strSql);
            }

            strSql = "SELECT SUM(a.qty * a.price_backa_novat) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            strTemp_NoVat = GVar.Db2.ExecuteScalar(strSql, true);

            if (strTemp_NoVat != "")
            {
                strSql = "UPDATE makelist_m AS a SET";
                strSql = strSql + " a.price_backa_novat = (" + double.Parse(strTemp_NoVat).ToString() + " / (a.qty - a.badqty))";
                strSql = strSql + " WHERE";
                strSql = strSql + " a.midx = " + _sMidx;
                strSql = strSql + " AND a.qty <> a.badqty";
                GVar.Db2.ExecuteNonQuerySilent(strSql);
            }
        }

    }
}
