/*
 * Computes inventory costs for a batch of outflow rows on a thread-pool thread, either
 * first-in-first-out or by moving average, and writes the results through GVar.Db into sale, stock
 * move, stock edit, production and order tables. The constructor captures the outflow, inflow and
 * earlier-outflow tables, and ThreadPoolCallback picks the method from the calculation type. When
 * that method returns, ThreadPoolCallback sets the shared ManualResetEvent so the caller knows
 * this instance is finished. The FIFO path consumes inflow rows per pcode|scode. It repeats whole
 * passes when a written cost changes the price of an inflow already consumed, and keeps edited
 * prices in a buffer table between passes. The moving-average path keeps a ledger table of running
 * quantity and value per product and store, and appends one row for each inflow folded in and each
 * issue priced. Both paths add columns to the inflow table they were given, so a second run on the
 * same table would fail on the duplicate column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

using System.Collections;


namespace CaldeRel
{
    /// <summary>
    /// One instance is one unit of work: tables and settings come in through the constructor, and
    /// the result comes out through m_dTReturn after the done event is set.
    /// </summary>
    public class ProdCalcMutilThreadOnly1_Ver3
    {
        private MainFrom _MainForm;
        /// <summary>
        /// Result of the calculation, assigned by ThreadPoolCallback just before the done event is
        /// set; null until then.
        /// </summary>
        private DataTable _dTReturn;

        /// <summary>
        /// Outflow rows to cost, read in table order. Columns read include pcode, scode, setcode,
        /// maintype, qty, bprice, midx and seq, and for returns also ccode, dealdate and ocode.
        /// </summary>
        private DataTable m_dTOutTable;
        /// <summary>
        /// Inflow rows with qty, price, price_novat, pcode, scode, dealdate, part, midx and seq.
        /// Both paths add InYn and keynum to the given table and then point this field at working
        /// copies, so after a run it no longer refers to the caller's table.
        /// </summary>
        private DataTable m_dTInTable;
        /// <summary>
        /// Earlier outflows summed per product and store in sumqnt; their quantity is taken from
        /// the inflows before the current outflows are costed.
        /// </summary>
        private DataTable m_dTOutBeforeTable;

        private DataTable m_dTOutTable_Back;
        /// <summary>
        /// Source table for the moving-average ledger. It keeps full quantities and receives move
        /// prices, and its calctype column marks rows already folded into the ledger.
        /// </summary>
        private DataTable m_dTInTable_Back;
        /// <summary>
        /// Holds the constructor's between table; the moving-average path replays each of its rows
        /// through the ledger before it prices the current outflows.
        /// </summary>
        private DataTable m_dTOutBeforeTable_Back;
        /// <summary>
        /// Running ledger of stock per pcode and scode, rebuilt on each moving-average run; the row
        /// with the highest seq for a product, store and date is the current state.
        /// </summary>
        private DataTable m_dTMoveTable_Back;

        private int m_iCnt;
        private int m_iOcode;
        /// <summary>
        /// 0 selects FIFO; any other value selects moving average.
        /// </summary>
        private int m_iCalcType;
        /// <summary>
        /// Last seq written to the move ledger. It restarts at 0 on each moving-average run, so seq
        /// grows by one for each appended row.
        /// </summary>
        private int m_iMoveSeq;

        //delegate
        public delegate void DgMsgEvtSend(string strMsg);

        // done event
        private ManualResetEvent _doneEvent;

        /// <summary>
        /// Meant to be read only after the done event is set; before that it is still null.
        /// </summary>
        public DataTable m_dTReturn
        {
            get { return _dTReturn; }
        }

        /// <summary>
        /// Only stores references, without copying the tables. A run therefore adds columns to the
        /// caller's inflow table (InYn, keynum) and, on the moving-average path, to the caller's
        /// between table (calctype).
        /// </summary>
        public ProdCalcMutilThreadOnly1_Ver3(
        ManualResetEvent doneEvent, 
        DataTable _dTOutTable, 
        DataTable _dTInTable, 
        DataTable _dTOutBeforeTable,
        DataTable _dTOutBetweenTable, 
        MainFrom pMainForm,
        int _iCnt, 
        int _iOcode,
        int _iCalcType)
        {
            m_dTOutTable = _dTOutTable;
            m_dTInTable = _dTInTable;
            m_dTOutBeforeTable = _dTOutBeforeTable;
            m_dTOutBeforeTable_Back = _dTOutBetweenTable;
            m_iCnt = _iCnt;
            m_iOcode = _iOcode;
            m_iCalcType = _iCalcType;
            _MainForm = pMainForm;
            _doneEvent = doneEvent;
        }
        // ThreadPool에 넘길 시그니처: WaitCallback
        // 반드시 (object state) 형태
        public void ThreadPoolCallback(object threadContext)
        {
            // The state must be a boxed int; otherwise this cast throws InvalidCastException
            // before any work starts.
            int threadIndex = (int)threadContext;

            // Any value other than 0 runs the moving-average path.
            if (m_iCalcType == 0)
            {
                //FiFo
                _dTReturn = this.ProdCalc_FiFo_Ver3();
            }
            else
            {
                //이동평균
                _dTReturn = this.ProdCalc_MoveAvg_Ver3();
            }

            // 끝났음을 알림
            _doneEvent.Set();
        }


        private void MsgRun(string strMsg)
        {
            this._MainForm.Invoke(
                new DgMsgEvtSend(this._MainForm.OutPutMsg), new object[] { strMsg });
        }

        /// <summary>
        /// FIFO costing. Each pass rebuilds the working inflow table from dTInTableBuff,
        /// consumes it for earlier and current outflows, and writes costs to the database. A later
        /// pass is needed when a write changes the unit price of an inflow that was already
        /// consumed. Such price changes are written into the back copy through inbackMap, so the
        /// next pass picks them up.
        /// </summary>
        private DataTable ProdCalc_FiFo_Ver3()
        {
            DataTable dtReturn = null;
            DataTable dTInTableBuff = null;
            // Counts writes that changed the price of an inflow already consumed in the current
            // pass; any count above zero asks for another pass.
            int ReCheck = 0;
            // At most ten extra passes are spent on such price changes; after that, remaining
            // changes are left as they are.
            int iRecheck_Cnt = 10;
            bool bAgainYn = false;       // (본생산)원료 단가변경 후에 재귀 돌려야 할경우..
            // Pass counter, 0 on the first pass after the increment at the top of the loop.
            // Recheck passes also advance it, which bounds the production reruns below.
            int iCalcCnt = -1;

            dtReturn = new DataTable();
            dtReturn.Columns.Add(new DataColumn("inputtype", typeof(int)));
            dtReturn.Columns.Add(new DataColumn("cost", typeof(double)));
            dtReturn.Columns.Add(new DataColumn("cost_novat", typeof(double)));
            dtReturn.Columns.Add(new DataColumn("key", typeof(string)));

            // With no outflows or no inflows, the empty result table is returned and nothing is
            // written to the database.
            if (m_dTOutTable == null)
            {
                return dtReturn;
            }

            if (m_dTInTable == null)
            {
                return dtReturn;
            }

            // InYn becomes 1 once any quantity of a row is consumed. UpdateReturnInCost_ByMap and
            // the move branch of UpdateCostToDB use it to decide whether a price change needs
            // another pass. Adding a column that already exists throws, so a table can go through
            // this only once.
            DataColumn dColumn = new DataColumn("InYn", typeof(int));
            dColumn.DefaultValue = 0;
            m_dTInTable.Columns.Add(dColumn);

            DataColumn dColumn1 = new DataColumn("keynum", typeof(int));
            dColumn1.DefaultValue = 0;
            m_dTInTable.Columns.Add(dColumn1);

            //날짜순으로 정렬이 되어 있음.
            for (int i = 0; i < m_dTInTable.Rows.Count; i++)
            {
                // keynum is the row's position in the inflow table. It ties a row in each rebuilt
                // working copy to the same row in dTInTableBuff through inbackMap.
                m_dTInTable.Rows[i]["keynum"] = i;
            }
            // Sets every row to Unchanged before the buffer copy is taken.
            m_dTInTable.AcceptChanges();
            // dTInTableBuff is the source of truth between passes. Only price fields are edited
            // in it. Quantities are consumed in the per-pass copy, so every pass starts again from
            // full quantities.
            dTInTableBuff = m_dTInTable.Copy();

            //Dictionary 로 빠른 상태
            Dictionary<int, DataRow> inbackMap = new Dictionary<int, DataRow>();
            // Maps keynum to the buffer row. The update helpers write new prices through this map
            // so that the next pass's copy starts with them.
            foreach (DataRow row in dTInTableBuff.Rows)
            {
                int num = int.Parse(row["keynum"].ToString());
                inbackMap[num] = row;
            }


            // Each pass recomputes every outflow from scratch and rewrites its cost. The loop ends
            // when no consumed inflow changed price, the recheck budget is spent, or the
            // production rule stops asking for reruns.
            while (true)
            {
                iCalcCnt++;

                //재계산을 위한 초기화
                dtReturn.Clear();
    
                // Fresh copy per pass: quantities start full again, and prices include every
                // change written to the buffer during earlier passes.
                m_dTInTable = dTInTableBuff.Copy();

                /////////////////////////////////////////////////////
                // sale.pcode / sale.scode / dealdate 같은 단어장
                ////////////////////////////////////////////////////
                /// 

                Dictionary<string, List<DataRow>> inMapByPS = new Dictionary<string, List<DataRow>>();

                // Builds the FIFO queues per pcode|scode. The lists hold the same DataRow objects
                // as the working table, so consuming through a list changes the table.
                foreach (DataRow row in m_dTInTable.Rows)
                {
                    // qty is unboxed as double, so the column must hold double values or the cast
                    // throws; the same holds for price and price_novat further down.
                    double qty = (double)row["qty"];

                    // For two specific user IDs, only zero quantities are dropped, so negative
                    // inflows stay in the queue; for everyone else, rows with zero or negative
                    // quantity are left out.
                    if (Program.G_USERID_REAL.Equals("repair_user1") || Program.G_USERID_REAL.Equals("repair_user2")) { if (qty == 0) continue; }
                    else { if (qty <= 0) continue;}
                    
                    
                    string key = row["pcode"]?.ToString() + "|" + row["scode"]?.ToString();
                    
                    if (!inMapByPS.ContainsKey(key))
                        inMapByPS[key] = new List<DataRow>();
                    inMapByPS[key].Add(row);
                }

                ////////////////////////////////////////////////////
                /// 정렬 비싼 작업 한번에 처리
                ////////////////////////////////////////////////////
                foreach (var group in inMapByPS.Values)
                {
                    // Order inside one product and store: dealdate, then part, then midx, then
                    // seq. Comparer<object>.Default calls IComparable on the values, so each of
                    // these columns must hold one consistent type across rows.
                    group.Sort((a, b) =>
                    {
                        int cmp = Comparer<object>.Default.Compare(a["dealdate"], b["dealdate"]);
                        if (cmp != 0) return cmp;

                        cmp = Comparer<object>.Default.Compare(a["part"], b["part"]);
                        if (cmp != 0) return cmp;

                        cmp = Comparer<object>.Default.Compare(a["midx"], b["midx"]);
                        if (cmp != 0) return cmp;

                        return Comparer<object>.Default.Compare(a["seq"], b["seq"]);
                    });
                }

                ////////////////////////////////////////////////////
                /// outbeforeTable은 출고일 이전의 출고
                /// 이미 출고된 건만큼(qty) inYn=1~0으로 변경하여 주어야 한다.
                ////////////////////////////////////////////////////
                if (m_dTOutBeforeTable != null)
                {
                    // Earlier outflows are charged against the oldest inflows first, so the
                    // current outflows below start from what remains. Example: sumqnt 7 against
                    // rows of 5 and 4 leaves 0 and 2, and both rows are marked InYn 1.
                    foreach (DataRow dRow in m_dTOutBeforeTable.Rows)
                    {
                        // sumqnt is counted down as inflows cover it; any part left uncovered when
                        // the queue runs out is dropped.
                        double remain = (double)dRow["sumqnt"];
                        string key = dRow["pcode"]?.ToString() + "|" + dRow["scode"]?.ToString();
                        
                        if (inMapByPS.ContainsKey(key))
                        {
                            List<DataRow> rows = inMapByPS[key];
                            for (int i = 0; i < rows.Count && remain > 0; i++)
                            {
                                DataRow r = rows[i];
                                double qty = (double)r["qty"];
                                // Skips rows already emptied by an earlier sumqnt row of the same
                                // key and, under the user-specific rule, negative rows.
                                if (qty <= 0) continue;

                                // Flagged before the amount is taken, so any row touched here
                                // counts as consumed.
                                r["InYn"] = 1;

                                double use = Math.Min(remain, qty);
                                r["qty"] = qty - use;
                                remain -= use;
                            }
                        }
                    }
                }
                m_dTInTable.AcceptChanges();




                //출고데이터에 입고 데이터 체크해서 단가 맞추기
                ////////////////////////////////////////////////////
                /// sale.pcode / sale.scode / dealdate 같은 단어장
                ////////////////////////////////////////////////////
                Dictionary<string, List<DataRow>> inMapByPS__fine = new Dictionary<string, List<DataRow>>();
                // Second index by midx|seq|part, used to find the inflow rows a given document
                // produced. The keys the helpers look up end in |5 for returns, |2 for moves and
                // |0|4 for production.
                Dictionary<string, List<DataRow>> inMapByMSP = new Dictionary<string, List<DataRow>>();

                // Unlike the sorted queues, this index takes every row in table order, including
                // rows with no stock. Outflows therefore consume inflows in the table's own order,
                // and the consumption loop skips empty rows. The rows are the same objects as in
                // the sorted lists, so the earlier-outflow reductions carry over.
                foreach (DataRow row in m_dTInTable.Rows)
                {
                    string key_PS = row["pcode"]?.ToString() + "|" + row["scode"]?.ToString();
                    // Example: midx 15, seq 3, part 2 gives the key "15|3|2".
                    string key_MSP = row["midx"]?.ToString() + "|" + row["seq"]?.ToString() + "|" + row["part"]?.ToString();

                    if (!inMapByPS__fine.ContainsKey(key_PS))
                        inMapByPS__fine[key_PS] = new List<DataRow>();
                    inMapByPS__fine[key_PS].Add(row);

                    if (!inMapByMSP.ContainsKey(key_MSP))
                        inMapByMSP[key_MSP] = new List<DataRow>();
                    inMapByMSP[key_MSP].Add(row);
                }



                ////////////////////////////////////
                /// 출고건만  루프
                ///    
                for (int i = 0; i < m_dTOutTable.Rows.Count; i++)
                {
                    DataRow dRow = m_dTOutTable.Rows[i];

                    // maintype picks the return rule below and the target table in UpdateCostToDB.
                    string sPcode = dRow["pcode"].ToString();
                    string sScode = dRow["scode"].ToString();
                    string sType = dRow["maintype"].ToString();
                    double qty = (double)dRow["qty"];
                    // tempAmt keeps the original quantity, because qty is counted down while
                    // inflows are consumed.
                    double tempAmt = qty;
                    double cost = 0;
                    double cost_NoVat = 0;
                    // -1 marks that no inflow price has been seen yet, so leftover quantity falls
                    // back to bprice.
                    double dLastPrice = -1;
                    double dLastPrice_NoVat = -1;

                    // Stays false for ordinary outflows. CalcReturnCost sets it, which stops
                    // UpdateCostToDB from replacing a zero return cost with qty times bprice.
                    bool bExistData = false;


                    // A negative sale with maintype 1 is treated as a return: it is priced from
                    // the sale it reverses, and the return's own inflow row is then repriced to
                    // match.
                    if ( qty < 0 && sType == "1")
                    {
                        CalcReturnCost(dRow, ref cost, ref cost_NoVat, ref dLastPrice, ref dLastPrice_NoVat, ref bExistData);
                        // Runs after the cost is known, so the inflow created by this return takes
                        // the same unit price; if that inflow was already consumed, ReCheck asks
                        // for another pass.
                        UpdateReturnInCost_ByMap(dRow, inMapByMSP, inbackMap, dLastPrice, dLastPrice_NoVat, ref ReCheck);

                    }
                    else
                    {
                        string key_PS = sPcode + "|" + sScode;

                        // No inflow at all for this product and store, so the whole quantity is
                        // priced at bprice. Example: qty 5 at bprice 1200 gives 6000 in both cost
                        // columns.
                        if (!inMapByPS__fine.ContainsKey(key_PS)) 
                        {
                            dLastPrice = (double)dRow["bprice"];
                            dLastPrice_NoVat = dLastPrice;
                            cost = dLastPrice * qty;
                            cost_NoVat = dLastPrice_NoVat * qty;
                        }
                        else
                        {
                            // FIFO consumption: each inflow supplies min(remaining, stock) at its
                            // own price. Example: an outflow of 10 against 4 at 100 and 3 at 120
                            // costs 400 + 360 and leaves 3 to price below.
                            foreach (DataRow inRow in inMapByPS__fine[key_PS])
                            {
                                double qq = (double)inRow["qty"];
                                if (qty == 0) break;
                                if (qq <= 0) continue;

                                // For a negative quantity outside the return case, use equals qty.
                                // The first row with stock then grows by that amount, the cost
                                // comes out negative at that row's price, and qty reaches 0.
                                double use = Math.Min(qty, qq);

                                // Each slice is added at its own price; dLastPrice ends as the
                                // price of the last inflow used.
                                cost += (double)inRow["price"] * use;
                                cost_NoVat += (double)inRow["price_novat"] * use;

                                dLastPrice = (double)inRow["price"];
                                dLastPrice_NoVat = (double)inRow["price_novat"];

                                // Reduces the working row only; the buffer keeps the full quantity
                                // for the next pass.
                                inRow["qty"] = qq - use;
                                // Marks the inflow as consumed, so a later price change to it
                                // needs another pass.
                                inRow["InYn"] = 1;
                                qty -= use;
                            }
                            // Quantity beyond available stock is priced at the last inflow price
                            // used, or at bprice when no inflow had stock. Continuing the example:
                            // 3 more at 120 gives a total of 1120.
                            if (qty > 0)
                            {
                                if (dLastPrice < 0)
                                {
                                    dLastPrice = (double)dRow["bprice"];
                                    dLastPrice_NoVat = dLastPrice;
                                }
                                cost += dLastPrice * qty;
                                cost_NoVat += dLastPrice_NoVat * qty;
                            }
                        }
                    }
                    // Every outflow is written on each pass, including unchanged ones. The helper
                    // may also reprice inflows and raise ReCheck or bAgainYn.
                    UpdateCostToDB(dRow, cost, cost_NoVat, tempAmt, bExistData, inMapByMSP, inbackMap, ref ReCheck, ref bAgainYn);
                }


                // Starts another pass while the budget lasts. ReCheck is reset only here, so once
                // the budget reaches 0 any further count is ignored and the loop moves on.
                if (iRecheck_Cnt > 0 && ReCheck > 0)
                {
                    ReCheck = 0;
                    iRecheck_Cnt = iRecheck_Cnt - 1;
                    continue;
                }

                //본생산이 있을경우 재귀 타야 할때 재귀...
                if ( Program.G_JEGO3YN == true && Program.G_bCalcMake == true && bAgainYn == true)
                {
                    bAgainYn = false;
                    // iCalcCnt counts all passes, so production reruns stop once a pass with index
                    // 3 or higher has finished, even if a recheck started that pass.
                    if ( iCalcCnt >= 3)    // 3회 이상 재귀 타면 탈출
                    {
                        break;
                    }
                    continue;
                }
                
                // Reached when nothing asks for another pass.
                break;
            }

            return dtReturn;
        }

        /// <summary>
        /// Prices a sale return (negative qty) from the sale it reverses, with bprice as the
        /// fallback when no origin, or no stored origin cost, is found. The costs come out
        /// negative, and lastPrice is the unit price later copied onto the return's inflow row.
        /// </summary>
        private void CalcReturnCost(DataRow outRow, ref double cost, ref double costNoVat, ref double lastPrice, ref double lastPriceNoVat, ref bool bExistData)
        {
            // Works with the absolute quantity; the helpers put the negative sign back.
            double qty = Math.Abs((double)outRow["qty"]);

            // 반품 계산용 데이터 조회
            DataTable dtOrigin = GetReturnDataTable_Ver3(
                (int)outRow["scode"],
                int.Parse(outRow["setcode"].ToString()),
                int.Parse(outRow["ccode"].ToString()),
                Convert.ToDateTime(outRow["dealdate"].ToString()).ToString("yyyy-MM-dd"),
                int.Parse(outRow["midx"].ToString()),
                int.Parse(outRow["seq"].ToString()),
                int.Parse(outRow["ocode"].ToString())
            );

            // 원본 찾기 실패
            if (dtOrigin == null || dtOrigin.Rows.Count == 0)
            {
                CalcReturnCostByBasePrice(outRow, qty,
                    out lastPrice, out lastPriceNoVat,
                    out cost, out costNoVat);

                bExistData = true;
                return;
            }

            // 원본 기준 계산
            if (TryCalcReturnCostFromOrigin(
                dtOrigin,
                outRow,
                qty,
                out lastPrice, out lastPriceNoVat,
                out cost, out costNoVat))
            {
                bExistData = true;
                return;
            }

            // 최종 기본가 계산
            CalcReturnCostByBasePrice(outRow, qty,
                out lastPrice, out lastPriceNoVat,
                out cost, out costNoVat);


            // bExistData ends true on every path, including both bprice fallbacks.
            bExistData = true;
        }

        /// <summary>
        /// Example: a return of -3 at bprice 200 arrives as qty 3 and gives lastPrice 200 and cost
        /// -600.
        /// </summary>
        private void CalcReturnCostByBasePrice(DataRow outRow, double qty, out double lastPrice, out double lastPriceNoVat, out double cost, out double costNoVat)
        {
            lastPrice = (double)outRow["bprice"];
            lastPriceNoVat = lastPrice;
            cost = lastPrice * -qty;
            costNoVat = lastPriceNoVat * -qty;
        }

        /// <summary>
        /// Walks the candidate origin lines in the order returned and uses the first one whose
        /// stored FIFO cost row exists. Returns false, with every output left at 0, when no
        /// candidate has one.
        /// </summary>
        private bool TryCalcReturnCostFromOrigin(DataTable originTable, DataRow returnRow, double returnQty, out double lastPrice, out double lastPriceNoVat, out double cost, out double costNoVat)
        {
            lastPrice = 0;
            lastPriceNoVat = 0;
            cost = 0;
            costNoVat = 0;

            foreach (DataRow dr in originTable.Rows)
            {
                string sQuery;

                // When setcode and pcode differ, the returned item is a set component, so its cost
                // is read from sale_d_set for that pcode; otherwise it is read from the sale line
                // itself.
                if (returnRow["setcode"].ToString() != returnRow["pcode"].ToString())
                {
                    // price here is the stored total cost of the origin line, not a unit price;
                    // the unit price is derived below.
                    sQuery = " select s.cost_amt_backf as price, s.cost_amt_backf_novat as price_novat, s.qty from sale_d_set as s ";
                    sQuery += " where ";
                    // The candidate's midx and seq identify the origin line.
                    sQuery += " s.midx = " + dr["midx"]?.ToString();
                    sQuery += " and s.seq = " + dr["seq"]?.ToString();
                    sQuery += " and s.pcode = " + returnRow["pcode"].ToString();
                }
                else
                {
                    sQuery = " select s.cost_amt_backf as price, s.cost_amt_backf_novat as price_novat, s.qty from sale_d as s ";
                    sQuery += " where ";
                    sQuery += " s.midx = " + dr["midx"]?.ToString();
                    sQuery += " and s.seq = " + dr["seq"]?.ToString();
                }

                DataTable dt = GVar.Db.GetDataTable(sQuery, true, true);
                if (dt.Rows.Count == 0) continue;

                // These values are unboxed as double, so the columns must come back as double.
                double originQty = (double)dt.Rows[0]["qty"];
                double originPrice = (double)dt.Rows[0]["price"];
                double originPriceNoVat = (double)dt.Rows[0]["price_novat"];

                // Unit price to two decimals. Example: an origin cost of 1000 for 3 units gives
                // 333.33.
                lastPrice = Math.Round(originPrice / originQty, 2);
                lastPriceNoVat = Math.Round(originPriceNoVat / originQty, 2);

                // A full return reverses the exact stored total and avoids rounding loss:
                // returning 3 of 3 gives -1000, while returning 2 gives 333.33 × -2 = -666.66.
                if (originQty == returnQty)
                {
                    cost = originPrice * -1;
                    costNoVat = originPriceNoVat * -1;
                }
                else
                {
                    cost = lastPrice * -returnQty;
                    costNoVat = lastPriceNoVat * -returnQty;
                }

                // The first origin line with a stored cost decides; later candidates are not read.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the return's unit price onto the inflow row the return created, in both the
        /// working table and the buffer. Only the first candidate is looked at, because every path
        /// through the loop body leaves the loop.
        /// </summary>
        private void UpdateReturnInCost_ByMap(
        DataRow dRow,
        Dictionary<string, List<DataRow>> inMapByMSP,
        Dictionary<int, DataRow> inbackMap,
        double dLastPrice,
        double dLastPrice_NoVat,
        ref int ReCheck)
        {
            // The return's own midx and seq with part 5 form the key of the inflow row it created.
            string key = dRow["midx"]?.ToString() + "|" + dRow["seq"]?.ToString() + "|5";

            if (!inMapByMSP.ContainsKey(key))
                return;

            List<DataRow> candidates = inMapByMSP[key];

            for (int i = 0; i < candidates.Count; i++)
            {
                DataRow r = candidates[i];

                // 이미 최종 원가면 종료
                if (Math.Ceiling(double.Parse(r["price"].ToString())) == Math.Ceiling(dLastPrice)
                    && Math.Ceiling(double.Parse(r["price_novat"].ToString())) == Math.Ceiling(dLastPrice_NoVat))
                    break;

                // keynum links the working row to its buffer row through inbackMap.
                int num = int.Parse(r["keynum"].ToString());
                DataRow inback;

                // The buffer copy keeps the new price for the next pass, which is what lets a
                // recheck see it.
                if (inbackMap.TryGetValue(num, out inback))
                {
                    inback["price"] = dLastPrice;
                    inback["price_novat"] = dLastPrice_NoVat;
                }

                // The working row is changed too, so an outflow later in this pass that consumes
                // it already uses the new price.
                r["price"] = dLastPrice;
                r["price_novat"] = dLastPrice_NoVat;
                r.AcceptChanges();

                // If the row is not yet consumed, the change needs no rerun. If it is consumed,
                // costs already computed used the old price, so ReCheck is raised.
                if (int.Parse(r["InYn"].ToString()) != 1)
                    break;

                ReCheck++;
                return;
            }
        }


        /// <summary>
        /// Writes one outflow's FIFO cost into the backf columns of the table its maintype names.
        /// For moves and production, it also pushes the resulting unit price back onto the inflow
        /// rows that document produced. maintype values other than 1, 2, 3, 4 and 6 write nothing.
        /// </summary>
        private void UpdateCostToDB(DataRow dRow, double dCost, double dCost_NoVat, double dTotalQty, bool bExistData, Dictionary<string, List<DataRow>> inMapByMSP, Dictionary<int, DataRow> inbackMap, ref int ReCheck, ref bool bAgainYn)
        {
            double price;
            double priceNoVat ;


            double dCurPrice = 0;
            double dCurPrice_Novat = 0;

            string sMainType = dRow["maintype"].ToString();

            switch (sMainType)
            {
                case "1":	//매출
                    //출고재고수량이  재고입고로 인한 재고수량을 벗어나는 경우....29
                    if (dCost == 0 && bExistData == false)
                    {
                        dCost = ((double)dRow["qty"]) * ((double)dRow["bprice"]);
                        dCost_NoVat = dCost;
                    }

                    // For a set component, its own cost goes to sale_d_set, and the parent sale_d
                    // line then gets the sum over all its components. Example: components costing
                    // 300 and 450 give the parent 750.
                    if (dRow["pcode"].ToString() != dRow["setcode"].ToString())
                    {
                        string Query = string.Empty;

                        Query = "update sale_d_set set";
                        Query = Query + " cost_amt_backf = " + dCost.ToString();
                        Query = Query + " ,cost_amt_backf_novat = " + dCost_NoVat.ToString();
                        Query += " where ";
                        Query = Query + " midx = " + dRow["midx"]?.ToString();
                        Query = Query + " and seq = " + dRow["seq"]?.ToString();
                        Query = Query + " and pcode = " + dRow["pcode"]?.ToString();
                        GVar.Db.ExecuteNonQuerySilent(Query);

                        // Both branches compute the same sum in two SQL dialects, IFNULL for MySQL
                        // and IIF(ISNULL(...)) otherwise; each gives 0 when no component row has a
                        // cost.
                        if (Program.G_DBKIND == "MYSQL")
                        {
                            Query = "SELECT IFNULL(SUM(cost_amt_backf),0)";
                            Query += " FROM sale_d_set ";
                            Query += " WHERE midx = " + dRow["midx"]?.ToString();
                            Query += " AND seq  = " + dRow["seq"]?.ToString();
                        }
                        else
                        {
                            Query = "SELECT IIF(ISNULL(SUM(cost_amt_backf)),0,SUM(cost_amt_backf))";
                            Query += " FROM sale_d_set";
                            Query += " WHERE midx = " + dRow["midx"]?.ToString();
                            Query += " AND seq  = " + dRow["seq"]?.ToString();
                        }

                        // The sum is read back after the component update, so it includes this
                        // row's new cost.
                        dCurPrice = System.Convert.ToDouble(GVar.Db.ExecuteScalar(Query, true));


                        string sQuery_NoVat = string.Empty;
                        if (Program.G_DBKIND == "MYSQL")
                        {
                            sQuery_NoVat = "SELECT IFNULL(SUM(cost_amt_backf_novat),0)";
                            sQuery_NoVat += " FROM sale_d_set ";
                            sQuery_NoVat += " WHERE midx = " + dRow["midx"]?.ToString();
                            sQuery_NoVat += " AND seq  = " + dRow["seq"]?.ToString();
                        }
                        else
                        {
                            sQuery_NoVat = "SELECT IIF(ISNULL(SUM(cost_amt_backf_novat)),0,SUM(cost_amt_backf_novat))";
                            sQuery_NoVat += " FROM sale_d_set";
                            sQuery_NoVat += " WHERE midx = " + dRow["midx"]?.ToString();
                            sQuery_NoVat += " AND seq  = " + dRow["seq"]?.ToString();
                        }

                        dCurPrice_Novat = System.Convert.ToDouble(GVar.Db.ExecuteScalar(sQuery_NoVat, true));

                        Query = "update sale_d set";
                        Query = Query + " cost_amt_backf = " + dCurPrice.ToString();
                        Query = Query + " , cost_amt_backf_novat = " + dCurPrice_Novat.ToString();
                        // Assigning data_updated to itself leaves its stored value as it was.
                        // Where the column is a MySQL ON UPDATE timestamp, the explicit assignment
                        // also keeps this write from refreshing it.
                        Query += " , data_updated = data_updated ";
                        Query = Query + " where midx = " + dRow["midx"]?.ToString();
                        Query = Query + " and seq  = " + dRow["seq"]?.ToString();
                        GVar.Db.ExecuteNonQuerySilent(Query);
                    }
                    else
                    {
                        string Query = string.Empty;

                        Query = " update sale_d set";
                        Query = Query + " cost_amt_backf = " + dCost.ToString();
                        Query = Query + " ,cost_amt_backf_novat = " + dCost_NoVat.ToString();
                        Query += " ,data_updated = data_updated ";
                        Query += " where ";
                        Query = Query + " midx = " + dRow["midx"]?.ToString();
                        Query = Query + " and seq = " + dRow["seq"]?.ToString();

                        GVar.Db.ExecuteNonQuerySilent(Query);
                    }
                break;
                case "2":	//이동
                    // Per-unit move price, rounded to a whole number, halves to even. Example: cost
                    // 1050 for 4 units gives 262.
                    price = Math.Round(dCost / (double)dRow["qty"], 0);
                    // The divisor is the row's stored qty, the same value the caller kept in
                    // tempAmt.
                    priceNoVat = Math.Round(dCost_NoVat / (double)dRow["qty"], 0);
                    
                    string sQuery = string.Empty;

                    sQuery = " update stock_move set";
                    sQuery = sQuery + " price_backf = " + price.ToString();
                    sQuery = sQuery + " ,price_backf_novat = " + priceNoVat.ToString();
                    sQuery += " , data_updated = data_updated ";
                    sQuery += " where ";
                    sQuery = sQuery + " nidx = " + dRow["midx"]?.ToString();
                    // The price test means rows are counted only when the stored price really
                    // changes. A pass that reproduces the same price then touches no inflow and
                    // raises no ReCheck, which lets the passes settle.
                    sQuery = sQuery + " and price_backf <> " + price.ToString();
                    if (GVar.Db.ExecuteNonQuerySilent(sQuery) > 0)
                    {
                        string midx = dRow["midx"].ToString();
                        string suffix = "|2";

                        // Finds the move's receiving inflows, keyed midx|seq|2. Matching on
                        // "midx|" keeps midx 15 from matching a key that starts with 150.
                        foreach (KeyValuePair<string, List<DataRow>> kv in inMapByMSP)
                        {
                            // 시작이 midx| 로 시작하고 끝이 |2
                            if (kv.Key.StartsWith(midx + "|") && kv.Key.EndsWith(suffix))
                            {
                                List<DataRow> group = kv.Value;

                                for (int i = 0; i < group.Count; i++)
                                {
                                    DataRow r = group[i];

                                    // Prices are compared at one decimal. Within each group, only
                                    // the first differing row is updated before the loop breaks.
                                    if (Math.Round(double.Parse(r["price"].ToString()), 1) != Math.Round(price, 1))
                                    {
                                        int keynum = int.Parse(r["keynum"].ToString());
                                        DataRow inback;

                                        // The buffer row gets the price for the next pass, and the
                                        // working row gets it for the rest of this pass.
                                        if (inbackMap.TryGetValue(keynum, out inback))
                                        {
                                            inback["price"] = price;
                                            inback["price_novat"] = priceNoVat;
                                        }

                                        r["price"] = price;
                                        r["price_novat"] = priceNoVat;
                                        r.AcceptChanges();

                                        // An unconsumed row needs no rerun; either way the loop
                                        // stops after the first differing row of the group.
                                        if (int.Parse(r["InYn"].ToString()) != 1) { break; }

                                        ReCheck++;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;
                // Stock edits get a unit price rounded to a whole number, with halves to even;
                // nothing is pushed back to the inflows.
                case "3":	//수정
                    sQuery = string.Empty;

                    sQuery = " update stock_edit set";
                    sQuery = sQuery + " price_backf =" + Math.Round(dCost / (double)dRow["qty"], 0).ToString();
                    sQuery = sQuery + " ,price_backf_novat =" + Math.Round(dCost_NoVat / (double)dRow["qty"], 0).ToString();
                    sQuery += " where ";
                    sQuery = sQuery + " nidx = " + dRow["midx"]?.ToString();
                    GVar.Db.ExecuteNonQuerySilent(sQuery);
                    break;
                // Production is written only when both global flags are on: seq 0 updates
                // makelist_m, and any other seq updates a makelist_d detail line.
                case "4":   //본생산
                    if (Program.G_JEGO3YN == true && Program.G_bCalcMake == true)
                    {
                        sQuery = string.Empty;

                        if (dRow["seq"].ToString() == "0")
                        {
                            sQuery = " update makelist_m set";
                            sQuery = sQuery + " price_backf =" + Math.Round(dCost / (double)dRow["qty"], 0).ToString();
                            sQuery = sQuery + " ,price_backf_novat =" + Math.Round(dCost_NoVat / (double)dRow["qty"], 0).ToString();
                            sQuery += " where ";
                            sQuery = sQuery + " midx = " + dRow["midx"].ToString();
                            GVar.Db.ExecuteNonQuerySilent(sQuery);
                        }
                        else
                        {
                            sQuery = " update makelist_d set";
                            sQuery = sQuery + " price_backf =" + Math.Round(dCost / (double)dRow["qty"], 0).ToString();
                            sQuery = sQuery + " , price_backf_novat =" + Math.Round(dCost_NoVat / (double)dRow["qty"], 0).ToString();
                            sQuery += " , data_updated = data_updated";
                            sQuery += " where ";
                            sQuery = sQuery + " midx = " + dRow["midx"].ToString();
                            sQuery = sQuery + " AND seq = " + dRow["seq"].ToString();

                            // A detail line that changed makes UpdateMastPrice_F recompute the
                            // master's unit cost from all detail lines and return it.
                            if (GVar.Db.ExecuteNonQuerySilent(sQuery) > 0)
                            {
                                double dTemp_jejo = 0;
                                double dTemp_jejo_Novat = 0;

                                //totalF에 바로 반영함.
                                UpdateMastPrice_F(dRow["midx"].ToString(), out dTemp_jejo, out dTemp_jejo_Novat);

                                // The production's own inflow is keyed midx|0|4; when there is no
                                // such row, the break leaves the switch.
                                string key = dRow["midx"]?.ToString() + "|0|4";
                                if (!inMapByMSP.ContainsKey(key) || inMapByMSP[key].Count <= 0)
                                    break;

                                List<DataRow> rows = inMapByMSP[key];
                                DataRow dtIn = rows[0];


                                // Only the buffer row is changed here, not the working row, so the
                                // new cost reaches consumers only through a whole new pass, which
                                // bAgainYn requests. Example: inflow price 120.04 and new cost
                                // 120.0 both round to 120.0, so nothing changes.
                                if (Math.Round(double.Parse(dtIn["price"].ToString()), 1) != Math.Round(dTemp_jejo, 1))
                                {
                                    int keynum = int.Parse(dtIn["keynum"].ToString());
                                    DataRow inback;
                                    if (inbackMap.TryGetValue(keynum, out inback))
                                    {
                                        inback["price"] = dTemp_jejo;
                                        inback["price_novat"] = dTemp_jejo_Novat;
                                        // Set only when the buffer row was found; the next pass
                                        // then rebuilds the working table with the new production
                                        // cost.
                                        bAgainYn = true;
                                    }
                                }
                            }
                        }
                    }
                    break;
                // Written only when G_WORIYN is set; the row is located by midx, seq and wseq.
                case "6":   //위오더
                    if (Program.G_WORIYN == true)
                    {
                        sQuery = " update makeord_wori_w set";
                        sQuery = sQuery + " price_backf =" + Math.Round(dCost / (double)dRow["qty"], 0).ToString();
                        sQuery = sQuery + " , price_backf_novat =" + Math.Round(dCost_NoVat / (double)dRow["qty"], 0).ToString();
                        sQuery += " , data_updated = data_updated";
                        sQuery += " where ";
                        sQuery = sQuery + " midx = " + dRow["midx"].ToString();
                        sQuery = sQuery + " AND seq = " + dRow["seq"].ToString();
                        sQuery = sQuery + " AND wseq = " + dRow["wseq"].ToString();
                        GVar.Db.ExecuteNonQuerySilent(sQuery);
                    }
                    break;
            }
        }



        /// <summary>
        /// Finds the sale line a return reverses. It first reads the origin_midx and origin_seq
        /// stored on the return line, and with exactly one such line it looks that origin up by
        /// scode. Otherwise, or when that lookup finds nothing, it falls back to earlier sales with
        /// the same ocode, scode, pcode and ccode before dealdate, newest midx first. It returns
        /// null when nothing is found or the lookup query throws.
        /// </summary>
        private DataTable GetReturnDataTable_Ver3(int _scode, int _pcode, int _ccode, string _dealdate, int _midx, int _seq, int _ocode)
        {
            DataTable dt = null;
            DataTable dt_Return = null;
            string Query = string.Empty;
            bool bExistData = false;

            Query = string.Empty;
            Query = "";
            Query = " select a.origin_midx, a.origin_seq from sale_d as a ";
            Query += " where  ";
            Query = Query + " a.midx = " + _midx.ToString();
            Query = Query + " and a.seq = " + _seq.ToString();
            // A zero in either origin column excludes the line, so only lines with both origin
            // values set are returned.
            Query += " and a.origin_midx <> 0 ";
            Query += " and a.origin_seq <> 0 ";
            
            dt = GVar.Db.GetDataTable(Query, true, true);

            // Runs at most twice: once with the recorded origin, and once more with the fallback
            // when that origin finds no row.
            while (true)
            {
                if (dt != null)
                {
                    // Exactly one origin row is required; zero rows or several rows go straight to
                    // the fallback query.
                    if (dt.Rows.Count == 1)
                    {
                        bExistData = true;

                        Query = "";
                        // Confirms that the recorded origin exists as a sales line with the same
                        // scode. The result has midx and seq, the shape
                        // TryCalcReturnCostFromOrigin reads.
                        Query = " select s.midx, d.seq as seq from sale_m as s";
                        Query += " inner join sale_d as d on s.midx = d.midx";
                        Query += " where";
                        Query = Query + " s.midx = " + dt.Rows[0]["origin_midx"].ToString();
                        Query = Query + " and d.seq = " + dt.Rows[0]["origin_seq"].ToString();
                        Query = Query + " and d.scode = " + _scode.ToString();
                        Query += " order by s.midx desc";
                    }
                    else
                    {
                        Query = "";
                        // Fallback: one row per earlier sale, with the highest seq within it,
                        // newest midx first; TryCalcReturnCostFromOrigin tries them in this order.
                        Query = " select s.midx, max(d.seq) as seq from sale_m as s";
                        Query += " inner join sale_d as d on s.midx = d.midx";
                        Query += " where";
                        Query = Query + " s.ocode = " + _ocode.ToString();
                        Query = Query + " and d.scode = " + _scode.ToString();
                        Query = Query + " and d.pcode = " + _pcode.ToString();
                        Query = Query + " and s.ccode = " + _ccode.ToString();
                        // Date literal syntax differs by database: quoted for MySQL, #-delimited
                        // otherwise; the date already arrives as yyyy-MM-dd.
                        if (Program.G_DBKIND == "MYSQL")
                        {
                            Query = Query + " and s.dealdate < '" + _dealdate + "'";
                        }
                        else
                        {
                            Query = Query + " and s.dealdate < #" + _dealdate + "#";
                        }
                        // Only positive sales lines count as possible origins.
                        Query += " and d.qty > 0";
                        Query += " group by s.midx";
                        Query += " order by s.midx desc";
                    }
                }
                else
                {
                    Query = "";
                    Query = " select s.midx, max(d.seq) as seq from sale_m as s";
                    Query += " inner join sale_d as d on s.midx = d.midx";
                    Query += " where";
                    Query = Query + " s.ocode = " + _ocode.ToString();
                    Query = Query + " and d.scode = " + _scode.ToString();
                    Query = Query + " and d.pcode = " + _pcode.ToString();
                    Query = Query + " and s.ccode = " + _ccode.ToString();
                    if (Program.G_DBKIND == "MYSQL")
                    {
                        Query = Query + " and s.dealdate < '" + _dealdate + "'";
                    }
                    else
                    {
                        Query = Query + " and s.dealdate < #" + _dealdate + "#";
                    }
                    Query += " and d.qty > 0";
                    Query += " group by s.midx";
                    Query += " order by s.midx desc";
                }

                // A failing lookup is treated as not found; the origin query above is outside this
                // catch.
                try
                {
                    dt_Return = GVar.Db.GetDataTable(Query, true, true);
                }
                catch (Exception)
                {
                    return null;
                }

                // A null result from the data layer is also treated as not found.
                if (dt_Return == null){ return null; }

                if (dt_Return.Rows.Count == 0)
                {
                    // An empty result from the recorded origin resets the state, so the next loop
                    // turn runs the fallback query; an empty fallback ends with null.
                    if (bExistData)
                    {
                        bExistData = false;
                        dt = null;
                        dt_Return = null;
                        continue;
                    }
                    else return null;
                }

                break;
            }

            return dt_Return;
        }



        /// <summary>
        /// Moving-average costing in a single pass. Inflows and issues are folded into the move
        /// ledger in call order, and each outflow is charged the ledger average as of its date.
        /// Results go to the backa columns, separate from the FIFO backf columns.
        /// </summary>
        private DataTable ProdCalc_MoveAvg_Ver3()
        {
            string Query = string.Empty;
            double dTempAmt;
            double dCurPrice;
            double dCurPrice_Novat;
            DataTable dtReturn = null;

            // The back tables and the ledger counter are reset on each run.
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

            // Copied before the inflow null check, so it is set even when the run returns early.
            m_dTOutTable_Back = m_dTOutTable.Copy();

            if (m_dTInTable == null)
            {
                return dtReturn;
            }

            // Same added columns as the FIFO path; keynum here only numbers the rows.
            DataColumn dColumn = new DataColumn("InYn", typeof(int));
            dColumn.DefaultValue = 0;
            m_dTInTable.Columns.Add(dColumn);

            DataColumn dColumn1 = new DataColumn("keynum", typeof(int));
            dColumn1.DefaultValue = 0;
            m_dTInTable.Columns.Add(dColumn1);

            //날짜순으로 정렬이 되어 있음.
            for (int i = 0; i < m_dTInTable.Rows.Count; i++)
            {
                m_dTInTable.Rows[i]["keynum"] = i;
            }
            m_dTInTable.AcceptChanges();
            // m_dTInTable_Back feeds the ledger: it keeps full quantities and later receives
            // calctype and move prices. m_dTInTable below becomes a separate working copy.
            m_dTInTable_Back = m_dTInTable.Copy();

            dtReturn.Clear();

            m_dTInTable = m_dTInTable_Back.Copy();

            Dictionary<string, List<DataRow>> inMapByPS = new Dictionary<string, List<DataRow>>();

            //입고의 경우 출고보다 먼저 입고가 존재해야 원가계산이 가능하다
            foreach (DataRow dRowJa in m_dTInTable.Rows)
            {
                // Only rows with stock are queued; the user-specific rule of the FIFO path does
                // not apply here.
                if ((double)dRowJa["qty"] <= 0) continue;
                string key = dRowJa["pcode"]?.ToString() + "|" + dRowJa["scode"]?.ToString();
                if (!inMapByPS.ContainsKey(key))
                    inMapByPS[key] = new List<DataRow>();
                inMapByPS[key].Add(dRowJa);
            }



            // 입고 리스트 정렬로 캐시해 두면 더 빨라짐
            Dictionary<string, List<DataRow>> inMapByPS__fine = new Dictionary<string, List<DataRow>>();
            foreach (var kv in inMapByPS)
            {
                List<DataRow> list = kv.Value;
                // Same ordering as the FIFO queues; the sorted lists are the same objects stored
                // in inMapByPS__fine.
                list.Sort((a, b) =>
                {
                    int cmp = Comparer<object>.Default.Compare(a["dealdate"], b["dealdate"]);
                    if (cmp != 0) return cmp;

                    cmp = Comparer<object>.Default.Compare(a["part"], b["part"]);
                    if (cmp != 0) return cmp;

                    cmp = Comparer<object>.Default.Compare(a["midx"], b["midx"]);
                    if (cmp != 0) return cmp;

                    return Comparer<object>.Default.Compare(a["seq"], b["seq"]);
                });
                inMapByPS__fine[kv.Key] = list;
            }
            

            /////////////////////////////////////////
            //출고일 이전의 출고가 우선한다.~~         
            ////////////////////////////////////////
            if (m_dTOutBeforeTable != null)
            {
                // Earlier outflows are taken from the working copy oldest first, and each touched
                // row is marked InYn 1.
                foreach (DataRow dRowCs in m_dTOutBeforeTable.Rows)
                {
                    double dQty_Out = (double)dRowCs["sumqnt"];

                    string key = dRowCs["pcode"]?.ToString() + "|" + dRowCs["scode"]?.ToString();
                    if (inMapByPS__fine.ContainsKey(key))
                    {
                        List<DataRow> list = inMapByPS__fine[key];
                        for (int i = 0; i < list.Count && dQty_Out > 0; i++)
                        {
                            DataRow dRowCs__in = list[i];
                            double qty = (double)dRowCs__in["qty"];
                            if (qty <= 0) continue;

                            dRowCs__in["InYn"] = 1;

                            double use = Math.Min(dQty_Out, qty);
                            dRowCs__in["qty"] = qty - use;
                            dQty_Out -= use;
                        }
                    }

                }
            }

            //Move Table을 만든다.
            SetMovePriceColumns();

            // Each between-table row is run through the ledger, so inflows up to its date are
            // folded in and its quantity is issued at that average. The price outputs are
            // discarded; only the ledger rows and calctype marks matter. This must follow
            // SetMovePriceColumns, which creates the ledger and the calctype columns.
            if (m_dTOutBeforeTable_Back != null)
            {
                for (int i = 0; i < m_dTOutBeforeTable_Back.Rows.Count; i++)
                {
                    DataRow dRow = m_dTOutBeforeTable_Back.Rows[i];

                    double movePrice = 0;
                    double movePrice_Novat = 0;

                    // pcode and scode are unboxed as int, so those columns must be Int32 in this
                    // table.
                    GetBeforeMovePrice_New((int)dRow["pcode"], (int)dRow["scode"],
                    Convert.ToDateTime(dRow["dealdate"].ToString()).ToString("yyyy-MM-dd")
                    , (double)dRow["qty"], out movePrice, out movePrice_Novat);
                }
            }

            
            m_dTInTable.AcceptChanges();

            double dBf_price = 0;
            double dBf_price_novat = 0;

            for (int i = 0; i < m_dTOutTable.Rows.Count; i++)
            {
                DataRow dRowCs = m_dTOutTable.Rows[i];

                // The original outflow quantity, used to turn the total cost into a unit price for
                // the move, edit, production and order tables.
                dTempAmt = (double)dRowCs["qty"];
                dCurPrice = 0;
                dCurPrice_Novat = 0;

                double movePrice = 0;
                double movePrice_Novat = 0;

                string sMainType = dRowCs["maintype"].ToString();

                // Each call appends to the ledger what later calls read, so outflows handled in
                // table order see the stock left by the ones before them.
                GetBeforeMovePrice_New((int)dRowCs["pcode"], (int)dRowCs["scode"],
                Convert.ToDateTime(dRowCs["dealdate"].ToString()).ToString("yyyy-MM-dd")
                , (double)dRowCs["qty"], out movePrice, out movePrice_Novat);

                // The cost starts from 0, so the written cost is exactly the ledger charge:
                // quantity beyond the ledger's stock adds nothing, and with no ledger state at all
                // the cost is 0.
                dCurPrice = dCurPrice + movePrice;
                dCurPrice_Novat = dCurPrice_Novat + movePrice_Novat;

                switch (sMainType)
                {
                    case "1":	//매출
                        // Same set-component pattern as the FIFO writer, on the backa columns: the
                        // component row is written first, then the parent gets the sum of its
                        // components.
                        if (dRowCs["pcode"].ToString() != dRowCs["setcode"].ToString())
                        {
                            Query = string.Empty;
                            Query = " update sale_d_set set";
                            Query = Query + " cost_amt_backa = " + dCurPrice.ToString();
                            Query = Query + " ,cost_amt_backa_novat = " + dCurPrice_Novat.ToString();
                            Query += " ,data_updated = data_updated ";
                            Query += " where ";
                            Query = Query + " midx = " + dRowCs["midx"]?.ToString();
                            Query = Query + " and seq = " + dRowCs["seq"]?.ToString();
                            Query = Query + " and pcode = " + dRowCs["pcode"]?.ToString();

                            GVar.Db.ExecuteNonQuerySilent(Query);
                            dBf_price = 0;
                            dBf_price_novat = 0;

                            Query = string.Empty;
                            if (Program.G_DBKIND == "MYSQL")
                            {
                                Query = " SELECT IFNULL(SUM(a.cost_amt_backa),0) as cost_amt_backa";
                            }
                            else
                            {
                                Query = " SELECT IIF(ISNULL(SUM(a.cost_amt_backa)), 0, sum(a.cost_amt_backa)) as cost_amt_backa";
                            }

                            Query += " FROM sale_d_set AS a";
                            Query += " WHERE";
                            Query = Query + " a.midx = " + dRowCs["midx"]?.ToString();
                            Query = Query + " AND a.seq = " + dRowCs["seq"]?.ToString();
                            // The SQL returns 0 rather than null when no component has a cost, so
                            // the parse has a number to read.
                            dBf_price = double.Parse(GVar.Db.ExecuteScalar(Query, true));

                            Query = string.Empty;
                            if (Program.G_DBKIND == "MYSQL")
                            {
                                Query = " SELECT IFNULL(SUM(a.cost_amt_backa_novat),0) as cost_amt_backa_novat";
                            }
                            else
                            {
                                Query = " SELECT IIF(ISNULL(SUM(a.cost_amt_backa_novat)), 0, sum(a.cost_amt_backa_novat)) as cost_amt_backa_novat";
                            }

                            Query += " FROM sale_d_set AS a";
                            Query += " WHERE";
                            Query = Query + " a.midx = " + dRowCs["midx"]?.ToString();
                            Query = Query + " AND a.seq = " + dRowCs["seq"]?.ToString();
                            dBf_price_novat = double.Parse(GVar.Db.ExecuteScalar(Query, true));

                            Query = string.Empty;
                            Query = " update sale_d set";
                            Query = Query + " cost_amt_backa = " + dBf_price.ToString();
                            Query = Query + " ,cost_amt_backa_novat = " + dBf_price_novat.ToString();
                            Query += " ,data_updated = data_updated ";
                            Query += " where ";
                            Query = Query + " midx = " + dRowCs["midx"]?.ToString();
                            Query = Query + " and seq = " + dRowCs["seq"]?.ToString();

                            GVar.Db.ExecuteNonQuerySilent(Query);
                        }
                        else
                        {
                            Query = string.Empty;
                            Query = " update sale_d set";
                            Query = Query + " cost_amt_backa = " + dCurPrice.ToString();
                            Query = Query + " ,cost_amt_backa_novat = " + dCurPrice_Novat.ToString();
                            Query += " ,data_updated = data_updated ";
                            Query += " where ";
                            Query = Query + " midx = " + dRowCs["midx"]?.ToString();
                            Query = Query + " and seq = " + dRowCs["seq"]?.ToString();

                            GVar.Db.ExecuteNonQuerySilent(Query);
                        }
                        break;
                    case "2":	//이동
                        Query = string.Empty;
                        Query = " update stock_move set";
                        // Unit price rounded to a whole number with halves to even; for example a
                        // total of 995 over 2 units gives 497.5, stored as 498.
                        Query = Query + " price_backa =" + Math.Round(dCurPrice / dTempAmt, 0).ToString();
                        Query = Query + " ,price_backa_novat =" + Math.Round(dCurPrice_Novat / dTempAmt, 0).ToString();
                        Query += " , data_updated = data_updated ";
                        Query += " where ";
                        Query = Query + " nidx = " + dRowCs["midx"]?.ToString();
                        // Rows already holding this price are not rewritten.
                        Query = Query + " and price_backa <> " + Math.Round(dCurPrice / dTempAmt, 0).ToString();
                        GVar.Db.ExecuteNonQuerySilent(Query);
                        // The move's receiving side (part 2) is folded into the other store's
                        // average at this price.
                        foreach (DataRow dRowIn in m_dTInTable_Back.Select("midx = " + dRowCs["midx"]?.ToString() + " and part = 2"))
                        {
                            dRowIn["price"] = Math.Round(dCurPrice / dTempAmt, 0);
                            dRowIn["price_novat"] = Math.Round(dCurPrice_Novat / dTempAmt, 0);
                        }
                        break;
                    case "3":   //수정
                        Query = string.Empty;
                        Query = " update stock_edit set";
                        Query = Query + " price_backa =" + Math.Round(dCurPrice / dTempAmt, 0).ToString();
                        Query = Query + " ,price_backa_novat =" + Math.Round(dCurPrice_Novat / dTempAmt, 0).ToString();
                        Query += " where ";
                        Query = Query + " nidx = " + dRowCs["midx"]?.ToString();
                        GVar.Db.ExecuteNonQuerySilent(Query);
                        break;
                    case "4":   //본생산
                        if (Program.G_JEGO3YN == true && Program.G_bCalcMake == true)
                        {
                            Query = string.Empty;

                            // seq 0 writes the master line directly; a detail line that changed
                            // makes UpdateMastPrice_A recompute the master from all detail lines.
                            // No inflow is repriced and nothing reruns on this path.
                            if (dRowCs["seq"].ToString() == "0")
                            {
                                Query = " update makelist_m set";
                                Query = Query + " price_backa =" + Math.Round(dCurPrice / dTempAmt, 0).ToString();
                                Query = Query + " ,price_backa_novat =" + Math.Round(dCurPrice_Novat / dTempAmt, 0).ToString();
                                Query += " where ";
                                Query = Query + " midx = " + dRowCs["midx"].ToString();
                                GVar.Db.ExecuteNonQuerySilent(Query);
                            }
                            else
                            {
                                Query = " update makelist_d set";
                                Query = Query + " price_backa =" + Math.Round(dCurPrice / dTempAmt, 0).ToString();
                                Query = Query + " ,price_backa_novat =" + Math.Round(dCurPrice_Novat / dTempAmt, 0).ToString();
                                Query += " , data_updated = data_updated";
                                Query += " where ";
                                Query = Query + " midx = " + dRowCs["midx"].ToString();
                                Query = Query + " AND seq = " + dRowCs["seq"].ToString();

                                if (GVar.Db.ExecuteNonQuerySilent(Query) > 0)
                                {
                                    UpdateMastPrice_A(dRowCs["midx"].ToString());
                                }
                            }
                        }
                        break;
                    case "6":   //위오더
                        if (Program.G_WORIYN == true)
                        {
                            Query = " update makeord_wori_w set";
                            Query = Query + " price_backa =" + Math.Round(dCurPrice / dTempAmt, 0).ToString();
                            Query = Query + " ,price_backa_novat =" + Math.Round(dCurPrice_Novat / dTempAmt, 0).ToString();
                            Query += " , data_updated = data_updated";
                            Query += " where ";
                            Query = Query + " midx = " + dRowCs["midx"].ToString();
                            Query = Query + " AND seq = " + dRowCs["seq"].ToString();
                            Query = Query + " AND wseq = " + dRowCs["wseq"].ToString();
                            GVar.Db.ExecuteNonQuerySilent(Query);
                        }
                        break;
                }
            }
            return dtReturn;
        }



        /// <summary>
        /// Creates an empty move ledger and adds a calctype column, default 0, to each back table
        /// that exists. Existing rows take the default, which marks every inflow as not yet folded
        /// into the ledger. A second call on the same tables would throw on the duplicate column.
        /// </summary>
        private void SetMovePriceColumns()
        {
            m_dTMoveTable_Back = new DataTable();
            // qty is the running stock, jegoprice its total value, and avgprice jegoprice divided
            // by qty to two decimals, each with a _novat counterpart. dealdate is a string, so
            // GetBeforeMovePrice_New compares dates as text.
            m_dTMoveTable_Back.Columns.Add("seq", typeof(int));
            m_dTMoveTable_Back.Columns.Add("dealdate", typeof(string));
            m_dTMoveTable_Back.Columns.Add("pcode", typeof(int));
            m_dTMoveTable_Back.Columns.Add("scode", typeof(int));
            m_dTMoveTable_Back.Columns.Add("qty", typeof(double));
            m_dTMoveTable_Back.Columns.Add("jegoprice", typeof(double));
            m_dTMoveTable_Back.Columns.Add("avgprice", typeof(double));
            m_dTMoveTable_Back.Columns.Add("jegoprice_novat", typeof(double));
            m_dTMoveTable_Back.Columns.Add("avgprice_novat", typeof(double));
            DataColumn dColumn;
            
            if (m_dTOutTable_Back != null)
            {
                dColumn = new DataColumn("calctype", typeof(int));
                dColumn.DefaultValue = 0;
                m_dTOutTable_Back.Columns.Add(dColumn);
            }

            if (m_dTInTable_Back != null)
            {
                dColumn = new DataColumn("calctype", typeof(int));
                dColumn.DefaultValue = 0;
                m_dTInTable_Back.Columns.Add(dColumn);
            }

            if (m_dTOutBeforeTable_Back != null)
            {
                dColumn = new DataColumn("calctype", typeof(int));
                dColumn.DefaultValue = 0;
                m_dTOutBeforeTable_Back.Columns.Add(dColumn);
            }
        }

        private void GetBeforeMovePrice(int _pcode, int _scode, string _datadate, double _qty, out double _dPrice, out double _dPrice_NoVat)
        {
            string sQuery = string.Empty;
            double dSumQty = 0.0;
            double dNewQty = 0.0;
            double dNewPrice = 0.0;
            double dNewPrice_NoVat = 0.0;

            double dAvgPrice_stock = 0.0;
            double dJegoPrice_stock = 0.0;
            double dAvgPrice_NoVat_stock = 0.0;
            double dJegoPrice_NoVat_stock = 0.0;

            double dQty_move = 0.0;
            double dAvgPrice_move = 0.0;
            double dJegoPrice_move = 0.0;
            double dAvgPrice_NoVat_move = 0.0;
            double dJegoPrice_NoVat_move = 0.0;

            _dPrice = 0.0;
            _dPrice_NoVat = 0.0;

            sQuery = string.Empty;
            sQuery = " qty > 0";
            sQuery = sQuery + " and pcode = " + _pcode.ToString();
            sQuery = sQuery + " and scode = " + _scode.ToString();
            sQuery = sQuery + " and dealdate <= '" + _datadate + "'";
            sQuery += " and calctype = 0";
            sQuery += " and part <> 5";
            DataRow[] dataRows_Stock = m_dTInTable_Back.Select(sQuery, "pcode, scode, dealdate, part");

            //단가를 모르는 경우임... base price로 계산하게 리턴 던진다....
            if (dataRows_Stock.Length == 0)
            {
                if (m_dTMoveTable_Back.Rows.Count == 0) { return; }

                sQuery = string.Empty;
                sQuery = " pcode = " + _pcode.ToString();
                sQuery = sQuery + " and scode = " + _scode.ToString();
                sQuery = sQuery + " and dealdate <= '" + _datadate + "'";
                DataRow[] dataRows_Out_Before = m_dTMoveTable_Back.Select(sQuery, "seq desc");
                if (dataRows_Out_Before.Length == 0) { return; }

                dSumQty = (double)dataRows_Out_Before[0]["qty"]; 
                if (dSumQty <= 0) { return; }

                dAvgPrice_stock = (double)dataRows_Out_Before[0]["avgprice"];
                dJegoPrice_stock = (double)dataRows_Out_Before[0]["jegoprice"];
                dAvgPrice_NoVat_stock = (double)dataRows_Out_Before[0]["avgprice_novat"];
                dJegoPrice_NoVat_stock = (double)dataRows_Out_Before[0]["jegoprice_novat"]; 

                dQty_move = _qty;
                dAvgPrice_move = (double)dataRows_Out_Before[0]["avgprice"]; 
                dJegoPrice_move = dQty_move * dAvgPrice_move;
                dAvgPrice_NoVat_move = (double)dataRows_Out_Before[0]["avgprice_novat"]; 
                dJegoPrice_NoVat_move = dQty_move * dAvgPrice_NoVat_move;

                if (dSumQty >= dQty_move)
                {
                    _dPrice = _dPrice + (dAvgPrice_move * dQty_move);
                    _dPrice_NoVat = _dPrice_NoVat + (dAvgPrice_NoVat_move * dQty_move);
                }
                else if (dSumQty < dQty_move)
                {
                    _dPrice = _dPrice + (dAvgPrice_move * dSumQty);
                    _dPrice_NoVat = _dPrice_NoVat + (dAvgPrice_NoVat_move * dSumQty);
                }

                dNewQty = dSumQty - dQty_move;

                dNewPrice = dJegoPrice_stock - dJegoPrice_move;

                dNewPrice_NoVat = dJegoPrice_NoVat_stock - dJegoPrice_NoVat_move;

                if (dNewQty != 0)
                {
                    dAvgPrice_stock = Math.Round(dNewPrice / dNewQty, 2);
                    dAvgPrice_NoVat_stock = Math.Round(dNewPrice_NoVat / dNewQty, 2);
                }
                else
                {
                    dAvgPrice_stock = 0;
                    dAvgPrice_NoVat_stock = 0;
                }

                DataRow nRow = m_dTMoveTable_Back.NewRow();
                m_iMoveSeq = m_iMoveSeq + 1;
                nRow["seq"] = m_iMoveSeq;
                nRow["dealdate"] = _datadate;
                nRow["pcode"] = _pcode;
                nRow["scode"] = _scode;
                nRow["qty"] = dNewQty;
                nRow["jegoprice"] = dNewPrice;
                nRow["avgprice"] = dAvgPrice_stock;
                nRow["jegoprice_novat"] = dNewPrice_NoVat;
                nRow["avgprice_novat"] = dAvgPrice_NoVat_stock;
                m_dTMoveTable_Back.Rows.Add(nRow);
            }

            for (int i = 0; i < dataRows_Stock.Length; i++)
            {
                if ((int)dataRows_Stock[i]["calctype"] == 0)
                {
                    if (m_dTMoveTable_Back.Rows.Count == 0)
                    {
                        DataRow nRow = m_dTMoveTable_Back.NewRow();
                        m_iMoveSeq = m_iMoveSeq + 1;
                        nRow["seq"] = m_iMoveSeq;
                        nRow["dealdate"] = dataRows_Stock[i]["dealdate"].ToString();
                        nRow["pcode"] = (int)dataRows_Stock[i]["pcode"];
                        nRow["scode"] = (int)dataRows_Stock[i]["scode"];
                        nRow["qty"] = (double)dataRows_Stock[i]["qty"];
                        nRow["jegoprice"] = (double)dataRows_Stock[i]["price"] * (double)dataRows_Stock[i]["qty"];
                        nRow["avgprice"] = (double)dataRows_Stock[i]["price"];
                        nRow["jegoprice_novat"] = (double)dataRows_Stock[i]["price_novat"] * (double)dataRows_Stock[i]["qty"];
                        nRow["avgprice_novat"] = (double)dataRows_Stock[i]["price_novat"];
                        m_dTMoveTable_Back.Rows.Add(nRow);

                        dataRows_Stock[i]["calctype"] = 1;
                        m_dTInTable_Back.AcceptChanges();

                        if (dataRows_Stock.Length == 1)
                        {
                            sQuery = string.Empty;
                            sQuery = " pcode = " + _pcode.ToString();
                            sQuery = sQuery + " and scode = " + _scode.ToString();
                            sQuery = sQuery + " and dealdate <= '" + _datadate + "'";
                            DataRow[] dataRows_Out_Before = m_dTMoveTable_Back.Select(sQuery, "seq desc");

                            dSumQty = (double)dataRows_Out_Before[0]["qty"];
                            dAvgPrice_stock = (double)dataRows_Out_Before[0]["avgprice"];
                            dJegoPrice_stock = (double)dataRows_Out_Before[0]["jegoprice"];
                            dAvgPrice_NoVat_stock = (double)dataRows_Out_Before[0]["avgprice_novat"];
                            dJegoPrice_NoVat_stock = (double)dataRows_Out_Before[0]["jegoprice_novat"];

                            dQty_move = _qty;
                            dAvgPrice_move = (double)dataRows_Out_Before[0]["avgprice"];
                            dJegoPrice_move = dQty_move * dAvgPrice_move;
                            dAvgPrice_NoVat_move = (double)dataRows_Out_Before[0]["avgprice_novat"];
                            dJegoPrice_NoVat_move = dQty_move * dAvgPrice_NoVat_move;

                            _dPrice = _dPrice + dJegoPrice_move;
                            _dPrice_NoVat = _dPrice_NoVat + dJegoPrice_NoVat_move;

                            dNewQty = dSumQty - dQty_move;

                            dNewPrice = dJegoPrice_stock - dJegoPrice_move;

                            dNewPrice_NoVat = dJegoPrice_NoVat_stock - dJegoPrice_NoVat_move;

                            if (dNewQty != 0)
                            {
                                dAvgPrice_stock = Math.Round(dNewPrice / dNewQty, 2);
                                dAvgPrice_NoVat_stock = Math.Round(dNewPrice_NoVat / dNewQty, 2);
                            }
                            else
                            {
                                dAvgPrice_stock = 0;
                                dAvgPrice_NoVat_stock = 0;
                            }

                            DataRow nRow1 = m_dTMoveTable_Back.NewRow();
                            m_iMoveSeq = m_iMoveSeq + 1;
                            nRow1["seq"] = m_iMoveSeq;
                            nRow1["dealdate"] = _datadate;
                            nRow1["pcode"] = _pcode;
                            nRow1["scode"] = _scode;
                            nRow1["qty"] = dNewQty;
                            nRow1["jegoprice"] = dNewPrice;
                            nRow1["avgprice"] = dAvgPrice_stock;
                            nRow1["jegoprice_novat"] = dNewPrice_NoVat;
                            nRow1["avgprice_novat"] = dAvgPrice_NoVat_stock;
                            m_dTMoveTable_Back.Rows.Add(nRow1);
                        }
                    }
                    else
                    {
                        sQuery = string.Empty;
                        sQuery = " pcode = " + _pcode.ToString();
                        sQuery = sQuery + " and scode = " + _scode.ToString();
                        sQuery = sQuery + " and dealdate <= '" + _datadate + "'";
                        DataRow[] dataRows_Out_Before = m_dTMoveTable_Back.Select(sQuery, "seq desc");

                        if (dataRows_Out_Before.Length == 0)
                        {
                            DataRow nRow = m_dTMoveTable_Back.NewRow();
                            m_iMoveSeq = m_iMoveSeq + 1;
                            nRow["seq"] = m_iMoveSeq;
                            nRow["dealdate"] = dataRows_Stock[i]["dealdate"].ToString();
                            nRow["pcode"] = (int)dataRows_Stock[i]["pcode"];
                            nRow["scode"] = (int)dataRows_Stock[i]["scode"];
                            nRow["qty"] = (double)dataRows_Stock[i]["qty"];
                            nRow["jegoprice"] = (double)dataRows_Stock[i]["price"] * (double)dataRows_Stock[i]["qty"];
                            nRow["avgprice"] = (double)dataRows_Stock[i]["price"];
                            nRow["jegoprice_novat"] = (double)dataRows_Stock[i]["price_novat"] * (double)dataRows_Stock[i]["qty"];
                            nRow["avgprice_novat"] = (double)dataRows_Stock[i]["price_novat"];
                            m_dTMoveTable_Back.Rows.Add(nRow);

                            dataRows_Stock[i]["calctype"] = 1;
                            m_dTInTable_Back.AcceptChanges();

                            if (dataRows_Stock.Length == 1)
                            {
                                sQuery = string.Empty;
                                sQuery = " pcode = " + _pcode.ToString();
                                sQuery = sQuery + " and scode = " + _scode.ToString();
                                sQuery = sQuery + " and dealdate <= '" + _datadate + "'";
                                DataRow[] dataRows_Out_Before1 = m_dTMoveTable_Back.Select(sQuery, "seq desc");

                                dSumQty = (double)dataRows_Out_Before1[0]["qty"];
                                dAvgPrice_stock = (double)dataRows_Out_Before1[0]["avgprice"];
                                dJegoPrice_stock = (double)dataRows_Out_Before1[0]["jegoprice"];
                                dAvgPrice_NoVat_stock = (double)dataRows_Out_Before1[0]["avgprice_novat"];
                                dJegoPrice_NoVat_stock = (double)dataRows_Out_Before1[0]["jegoprice_novat"];

                                dQty_move = _qty;
                                dAvgPrice_move = (double)dataRows_Out_Before1[0]["avgprice"];
                                dJegoPrice_move = dQty_move * dAvgPrice_move;
                                dAvgPrice_NoVat_move = (double)dataRows_Out_Before1[0]["avgprice_novat"];
                                dJegoPrice_NoVat_move = dQty_move * dAvgPrice_NoVat_move;

                                _dPrice = _dPrice + dJegoPrice_move;
                                _dPrice_NoVat = _dPrice_NoVat + dJegoPrice_NoVat_move;

                                dNewQty = dSumQty - dQty_move;

                                dNewPrice = dJegoPrice_stock - dJegoPrice_move;

                                dNewPrice_NoVat = dJegoPrice_NoVat_stock - dJegoPrice_NoVat_move;

                                if (dNewQty != 0)
                                {
                                    dAvgPrice_stock = Math.Round(dNewPrice / dNewQty, 2);
                                    dAvgPrice_NoVat_stock = Math.Round(dNewPrice_NoVat / dNewQty, 2);
                                }
                                else
                                {
                                    dAvgPrice_stock = 0;
                                    dAvgPrice_NoVat_stock = 0;
                                }

                                DataRow nRow2 = m_dTMoveTable_Back.NewRow();
                                m_iMoveSeq = m_iMoveSeq + 1;
                                nRow2["seq"] = m_iMoveSeq;
                                nRow2["dealdate"] = _datadate;
                                nRow2["pcode"] = _pcode;
                                nRow2["scode"] = _scode;
                                nRow2["qty"] = dNewQty;
                                nRow2["jegoprice"] = dNewPrice;
                                nRow2["avgprice"] = dAvgPrice_stock;
                                nRow2["jegoprice_novat"] = dNewPrice_NoVat;
                                nRow2["avgprice_novat"] = dAvgPrice_NoVat_stock;
                                m_dTMoveTable_Back.Rows.Add(nRow2);
                            }
                        }
                        else
                        {
                            dSumQty = (double)dataRows_Out_Before[0]["qty"];
                            dAvgPrice_stock = (double)dataRows_Out_Before[0]["avgprice"];
                            dJegoPrice_stock = (double)dataRows_Out_Before[0]["jegoprice"];
                            dAvgPrice_NoVat_stock = (double)dataRows_Out_Before[0]["avgprice_novat"];
                            dJegoPrice_NoVat_stock = (double)dataRows_Out_Before[0]["jegoprice_novat"];

                            dQty_move = (double)dataRows_Stock[i]["qty"];
                            dAvgPrice_move = (double)dataRows_Stock[i]["price"];
                            dJegoPrice_move = dQty_move * dAvgPrice_move;

                            dAvgPrice_NoVat_move = (double)dataRows_Stock[i]["price_novat"];
                            dJegoPrice_NoVat_move = dQty_move * dAvgPrice_NoVat_move;

                            dNewPrice = dSumQty + dQty_move;
                            dJegoPrice_stock = dJegoPrice_stock + dJegoPrice_move;
                            dJegoPrice_NoVat_stock = dJegoPrice_NoVat_stock + dJegoPrice_NoVat_move;

                            if (dNewPrice != 0)
                            {
                                dAvgPrice_stock = Math.Round(dJegoPrice_stock / dNewPrice, 2);
                                dAvgPrice_NoVat_stock = Math.Round(dJegoPrice_NoVat_stock / dNewPrice, 2);
                            }
                            else
                            {
                                dAvgPrice_stock = 0;
                                dAvgPrice_NoVat_stock = 0;
                            }

                            DataRow nRow = m_dTMoveTable_Back.NewRow();
                            m_iMoveSeq = m_iMoveSeq + 1;
                            nRow["seq"] = m_iMoveSeq;
                            nRow["dealdate"] = dataRows_Stock[i]["dealdate"].ToString();
                            nRow["pcode"] = (int)dataRows_Stock[i]["pcode"];
                            nRow["scode"] = (int)dataRows_Stock[i]["scode"];
                            nRow["qty"] = dNewPrice;
                            nRow["jegoprice"] = dJegoPrice_stock;
                            nRow["avgprice"] = dAvgPrice_stock;
                            nRow["jegoprice_novat"] = dJegoPrice_NoVat_stock;
                            nRow["avgprice_novat"] = dAvgPrice_NoVat_stock;
                            m_dTMoveTable_Back.Rows.Add(nRow);

                            dataRows_Stock[i]["calctype"] = 1;
                            m_dTInTable_Back.AcceptChanges();

                            dSumQty = dNewPrice;

                            if (dataRows_Stock.Length - 1 == i)
                            {
                                dQty_move = _qty;
                                dAvgPrice_move = dAvgPrice_stock;
                                dJegoPrice_move = dQty_move * dAvgPrice_move;
                                dAvgPrice_NoVat_move = dAvgPrice_NoVat_stock;
                                dJegoPrice_NoVat_move = dQty_move * dAvgPrice_NoVat_move;

                                _dPrice = _dPrice + dJegoPrice_move;
                                _dPrice_NoVat = _dPrice_NoVat + dJegoPrice_NoVat_move;

                                dNewQty = dSumQty - dQty_move;

                                dNewPrice = dJegoPrice_stock - dJegoPrice_move;

                                dNewPrice_NoVat = dJegoPrice_NoVat_stock - dJegoPrice_NoVat_move;

                                if (dNewQty != 0)
                                {
                                    dAvgPrice_stock = Math.Round(dNewPrice / dNewQty, 2);
                                    dAvgPrice_NoVat_stock = Math.Round(dNewPrice_NoVat / dNewQty, 2);
                                }
                                else
                                {
                                    dAvgPrice_stock = 0;
                                    dAvgPrice_NoVat_stock = 0;
                                }

                                DataRow nRow1 = m_dTMoveTable_Back.NewRow();
                                m_iMoveSeq = m_iMoveSeq + 1;
                                nRow1["seq"] = m_iMoveSeq;
                                nRow1["dealdate"] = _datadate;
                                nRow1["pcode"] = _pcode;
                                nRow1["scode"] = _scode;
                                nRow1["qty"] = dNewQty;
                                nRow1["jegoprice"] = dNewPrice;
                                nRow1["avgprice"] = dAvgPrice_stock;
                                nRow1["jegoprice_novat"] = dNewPrice_NoVat;
                                nRow1["avgprice_novat"] = dAvgPrice_NoVat_stock;
                                m_dTMoveTable_Back.Rows.Add(nRow1);
                            }
                        }
                    }
                }
            }
        }




        /// <summary>
        /// Charges _qty at the moving average for one pcode and scode as of _datadate and records
        /// the result in the move ledger. Inflows dated up to _datadate that are not yet folded in
        /// are first added to the latest ledger row, and the issue is then taken from it. Each step
        /// appends a new ledger row with a higher seq instead of editing an old one.
        /// </summary>
        private void GetBeforeMovePrice_New(int _pcode, int _scode, string _datadate, double _qty, out double _dPrice, out double _dPrice__novat)
        {
            double dSumQty = 0.0;
            double dAvgPrice_stock = 0.0;
            double dAvgPrice_NoVat_stock = 0.0;

            _dPrice = 0.0;
            _dPrice__novat = 0.0;

            string key = $"{_pcode}|{_scode}";

            List<DataRow> stockList = new List<DataRow>();

            // Candidate inflows have stock above zero, calctype 0, a part other than 5, the same
            // product and store, and a date on or before _datadate. Dates compare as strings, so
            // both sides must use one sortable format such as yyyy-MM-dd.
            foreach (DataRow r in m_dTInTable_Back.Rows)
            {
                if ((double)r["qty"] <= 0) continue;
                if ((int)r["calctype"] != 0) continue;
                if (Convert.ToInt32(r["part"]) == 5) continue;
                if ((int)r["pcode"] != _pcode) continue;
                if ((int)r["scode"] != _scode) continue;
                if (string.Compare(r["dealdate"].ToString(), _datadate) > 0) continue;

                stockList.Add(r);
            }
            // Sorted by date only. Folding is a sum, so the order among rows of one date changes
            // the intermediate ledger rows but not the totals they end on.
            stockList.Sort((a, b) => string.Compare(a["dealdate"].ToString(), b["dealdate"].ToString()));
            DataRow[] dataRows_Stock = stockList.ToArray();

            DataRow LastMove = null;

            // The latest ledger state on or before _datadate is the row with the highest seq,
            // whatever the dates of the rows in between.
            foreach (DataRow r in m_dTMoveTable_Back.Rows)
            {
                if ((int)r["pcode"] != _pcode) continue;
                if ((int)r["scode"] != _scode) continue;
                if (string.Compare(r["dealdate"].ToString(), _datadate) > 0) continue;

                if (LastMove == null || (int)r["seq"] > (int)LastMove["seq"])
                    LastMove = r;
            }


            

            //단가를 모르는 경우임... base price로 계산하게 리턴 던진다....
            if (dataRows_Stock.Length == 0)
            {
                // With no new inflows and no ledger state, nothing is charged and the outputs stay
                // 0.
                if ( LastMove == null) return;

                dSumQty = (double)LastMove["qty"];
                // An empty ledger stock charges nothing and adds no row.
                if (dSumQty <= 0) return;

                // The issue is charged at the stored average, which was rounded to two decimals
                // when that row was written.
                dAvgPrice_stock = (double)LastMove["avgprice"];
                dAvgPrice_NoVat_stock = (double)LastMove["avgprice_novat"];

                // Issues from existing stock only. Example: a ledger of 10 units worth 500
                // (average 50) with an issue of 4 gives a cost of 200 and a new row of 6 units
                // worth 300 at average 50. Issuing 12 charges only the 10 in stock.
                double use = Math.Min(dSumQty, _qty);
                _dPrice += dAvgPrice_stock * use;
                _dPrice__novat += dAvgPrice_NoVat_stock * use;

                double qty = dSumQty - use;
                // Value drops by the charged amount and the average is recomputed from it.
                // Example: 3 units worth 100 at average 33.33 with an issue of 2 charges 66.66 and
                // leaves 1 unit worth 33.34, average 33.34.
                double jegoPrice = (double)LastMove["jegoprice"] - dAvgPrice_stock * use;
                double jegoPriceNoVat = (double)LastMove["jegoprice_novat"] - dAvgPrice_NoVat_stock * use;


                // An emptied ledger gets average 0 instead of a division by zero.
                double newAvg = qty == 0 ? 0 : Math.Round(jegoPrice / qty, 2);
                double newAvgNoVat = qty == 0 ? 0 : Math.Round(jegoPriceNoVat / qty, 2);

                DataRow nRow = m_dTMoveTable_Back.NewRow();
                m_iMoveSeq += 1;

                nRow["seq"] = m_iMoveSeq;
                nRow["dealdate"] = _datadate;
                nRow["pcode"] = _pcode;
                nRow["scode"] = _scode;
                nRow["qty"] = qty;
                nRow["jegoprice"] = jegoPrice;
                nRow["avgprice"] = newAvg;
                nRow["jegoprice_novat"] = jegoPriceNoVat;
                nRow["avgprice_novat"] = newAvgNoVat;
                m_dTMoveTable_Back.Rows.Add(nRow);
                return;
            }
            // Folds each new inflow into the running totals. Example: a ledger of 6 units worth
            // 300 plus an inflow of 4 at 80 gives 10 units worth 620, average 62.
            for (int k = 0; k < dataRows_Stock.Length; k++)
            {
                DataRow inRow = dataRows_Stock[k];
                if ((int)inRow["calctype"] != 0) continue;

                double qty = (double)inRow["qty"];
                double price = (double)inRow["price"];
                double priceNoVat = (double)inRow["price_novat"];

                // The first inflow with no earlier ledger state starts the ledger at its own
                // quantity and price.
                if (LastMove == null)
                {
                    DataRow nRow = m_dTMoveTable_Back.NewRow();
                    m_iMoveSeq += 1;

                    nRow["seq"] = m_iMoveSeq;
                    // The ledger row takes the inflow's date, so a later call for an earlier date
                    // will not pick it as its latest state.
                    nRow["dealdate"] = inRow["dealdate"];
                    nRow["pcode"] = _pcode;
                    nRow["scode"] = _scode;
                    nRow["qty"] = qty;
                    nRow["jegoprice"] = qty * price;
                    nRow["avgprice"] = price;
                    nRow["jegoprice_novat"] = qty * priceNoVat;
                    nRow["avgprice_novat"] = priceNoVat;
                    m_dTMoveTable_Back.Rows.Add(nRow);

                    LastMove = nRow;
                }
                else
                {
                    double oldQty = (double)LastMove["qty"];
                    double oldJego = (double)LastMove["jegoprice"];
                    double oldJegoNoVat = (double)LastMove["jegoprice_novat"];

                    double dNewQty = oldQty + qty;
                    double dNewJego = oldJego + qty * price;
                    double dNewJegoNoVat = oldJegoNoVat + qty * priceNoVat;



                    DataRow nRow = m_dTMoveTable_Back.NewRow();
                    m_iMoveSeq += 1;

                    nRow["seq"] = m_iMoveSeq;
                    nRow["dealdate"] = inRow["dealdate"];
                    nRow["pcode"] = _pcode;
                    nRow["scode"] = _scode;
                    nRow["qty"] = dNewQty;
                    nRow["jegoprice"] = dNewJego;
                    // Every ledger row this method writes has qty of 0 or more, and each inflow
                    // adds more than 0, so dNewQty is positive here.
                    nRow["avgprice"] = Math.Round(dNewJego / dNewQty, 2);
                    nRow["jegoprice_novat"] = dNewJegoNoVat;
                    nRow["avgprice_novat"] = Math.Round(dNewJegoNoVat / dNewQty, 2);
                    m_dTMoveTable_Back.Rows.Add(nRow);

                    LastMove = nRow;
                }

                // Marks the inflow as folded in, so a later call for a later date does not add it
                // again.
                inRow["calctype"] = 1;
            }

            

            // Issues after folding. A negative _qty makes use equal _qty, so stock grows and the
            // charge is negative: -2 at average 50 adds 2 units and gives -100.
            if (LastMove !=null)
            {
                double dSumQty_LastMove = (double)LastMove["qty"];

                // With no stock left, the issue charges nothing and no row is added.
                if (dSumQty_LastMove > 0 )
                {
                    dAvgPrice_stock = (double)LastMove["avgprice"];
                    dAvgPrice_NoVat_stock = (double)LastMove["avgprice_novat"];

                    double use = Math.Min(dSumQty_LastMove, _qty);
                    _dPrice += dAvgPrice_stock * use;
                    _dPrice__novat += dAvgPrice_NoVat_stock * use;

                    double qty = dSumQty_LastMove - use;
                    double jegoPrice = (double)LastMove["jegoprice"] - dAvgPrice_stock * use;
                    double jegoPriceNoVat = (double)LastMove["jegoprice_novat"] - dAvgPrice_NoVat_stock * use;

                    DataRow nRow = m_dTMoveTable_Back.NewRow();
                    m_iMoveSeq += 1;

                    nRow["seq"] = m_iMoveSeq;
                    nRow["dealdate"] = _datadate;
                    nRow["pcode"] = _pcode;
                    nRow["scode"] = _scode;
                    nRow["qty"] = qty;
                    nRow["jegoprice"] = jegoPrice;
                    nRow["avgprice"] = qty == 0 ? 0 : Math.Round(jegoPrice / qty, 2);
                    nRow["jegoprice_novat"] = jegoPriceNoVat;
                    nRow["avgprice_novat"] = qty == 0 ? 0 : Math.Round(jegoPriceNoVat / qty, 2);
                    m_dTMoveTable_Back.Rows.Add(nRow);
                }
            }
            m_dTInTable_Back.AcceptChanges();
        }





        private void SetBreakTime()
        {
        }




        /// <summary>
        /// Recomputes a production master's FIFO unit cost from its detail lines: the sum of qty ×
        /// price_backf over makelist_d divided by the master's qty - badqty. The result is written
        /// to makelist_m and also returned for the caller's inflow comparison, for both the VAT and
        /// no-VAT columns. Example: a detail total of 12000 with qty 110 and badqty 10 gives 120.
        /// </summary>
        private void UpdateMastPrice_F(string _sMidx, out double _dTemp_jejo, out double _dTemp_jejo_Novat)
        {
            string sRQuery = string.Empty;
            string sTemp_jejo = string.Empty;
            string sTemp_Cnt = string.Empty;
            string sTemp_jejo_Novat = string.Empty;
            string sTemp_Cnt_Novat = string.Empty;

            _dTemp_jejo = 0;
            sRQuery = "SELECT SUM(a.qty * a.price_backf) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            sTemp_jejo = GVar.Db.ExecuteScalar(sRQuery, true);
            // An empty scalar skips the update and leaves the output at 0.
            if (sTemp_jejo != "")
            {
                sRQuery = "UPDATE makelist_m AS a SET";
                // The total is written into the SQL as a literal and divided there by the master's
                // own qty - badqty.
                sRQuery = sRQuery + " a.price_backf = (" + double.Parse(sTemp_jejo).ToString() + " / (a.qty - a.badqty))";
                sRQuery += " WHERE";
                sRQuery = sRQuery + " a.midx = " + _sMidx;
                // Rows where qty equals badqty are not updated, which keeps the SQL division from
                // dividing by zero.
                sRQuery += " AND a.qty <> a.badqty";
                GVar.Db.ExecuteNonQuerySilent(sRQuery);

                sRQuery = "SELECT a.qty - a.badqty AS qty FROM makelist_m AS a WHERE a.midx = " + _sMidx;
                sTemp_Cnt = GVar.Db.ExecuteScalar(sRQuery, true);
                // An empty good-quantity result is read as 1, so the output becomes the detail
                // total itself; a good quantity of 0 leaves the output at 0.
                if (sTemp_Cnt == "") { sTemp_Cnt = "1"; }

                // The same division is repeated in C#, so the caller gets the figure without
                // another read.
                if (double.Parse(sTemp_Cnt) != 0) _dTemp_jejo = double.Parse(sTemp_jejo) / double.Parse(sTemp_Cnt);
            }

            _dTemp_jejo_Novat = 0;
            sRQuery = "SELECT SUM(a.qty * a.price_backf_novat) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            sTemp_jejo_Novat = GVar.Db.ExecuteScalar(sRQuery, true);
            if (sTemp_jejo_Novat != "")
            {
                sRQuery = "UPDATE makelist_m AS a SET";
                sRQuery = sRQuery + " a.price_backf_novat = (" + double.Parse(sTemp_jejo_Novat).ToString() + " / (a.qty - a.badqty))";
                sRQuery += " WHERE";
                sRQuery = sRQuery + " a.midx = " + _sMidx;
                sRQuery += " AND a.qty <> a.badqty";
                GVar.Db.ExecuteNonQuerySilent(sRQuery);

                sRQuery = "SELECT a.qty - a.badqty AS qty FROM makelist_m AS a WHERE a.midx = " + _sMidx;
                sTemp_Cnt_Novat = GVar.Db.ExecuteScalar(sRQuery, true);
                if (sTemp_Cnt_Novat == "") { sTemp_Cnt_Novat = "1"; }

                if (double.Parse(sTemp_Cnt_Novat) != 0) _dTemp_jejo_Novat = double.Parse(sTemp_jejo_Novat) / double.Parse(sTemp_Cnt_Novat);
            }
        }



        /// <summary>
        /// Same master recomputation for the moving-average backa columns; nothing is returned,
        /// because that path reprices no inflow.
        /// </summary>
        private void UpdateMastPrice_A(string _sMidx)
        {
            string sRQuery = string.Empty;
            string sTemp_jejo = string.Empty;
            string sTemp_jejo_Novat = string.Empty;

            sRQuery = "SELECT SUM(a.qty * a.price_backa) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            sTemp_jejo = GVar.Db.ExecuteScalar(sRQuery, true);
            // As in the FIFO version, an empty total skips the update, and rows with qty equal to
            // badqty are not touched.
            if (sTemp_jejo != "")
            {
                sRQuery = "UPDATE makelist_m AS a SET";
                sRQuery = sRQuery + " a.price_backa = (" + double.Parse(sTemp_jejo).ToString() + " / (a.qty - a.badqty))";
                sRQuery += " WHERE";
                sRQuery = sRQuery + " a.midx = " + _sMidx;
                sRQuery += " AND a.qty <> a.badqty";
                GVar.Db.ExecuteNonQuerySilent(sRQuery);
            }

            sRQuery = "SELECT SUM(a.qty * a.price_backa_novat) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;
            sTemp_jejo_Novat = GVar.Db.ExecuteScalar(sRQuery, true);
            if (sTemp_jejo_Novat != "")
            {
                sRQuery = "UPDATE makelist_m AS a SET";
                sRQuery = sRQuery + " a.price_backa_novat = (" + double.Parse(sTemp_jejo_Novat).ToString() + " / (a.qty - a.badqty))";
                sRQuery += " WHERE";
                sRQuery = sRQuery + " a.midx = " + _sMidx;
                sRQuery += " AND a.qty <> a.badqty";
                GVar.Db.ExecuteNonQuerySilent(sRQuery);
            }
        }

    }
}
