/*
 * Prices outgoing stock rows first-in-first-out against incoming receipts and writes the resulting
 * costs to the sale, invn_move and invn_edit tables. It runs on a thread-pool thread and signals a
 * ManualResetEvent when done. ProdCalc_FiFo_Ver2 keeps a master copy of the receipts and rebuilds
 * a working copy for each pass. Return rows and changed move prices write corrected receipt prices
 * into both copies through a keynum map. When a corrected receipt had already been consumed, a
 * counter asks for another pass, so the outgoing rows are priced again with the new price. Return
 * rows find the price to reverse by looking up their original sale in the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CaldeRel
{
    public class ProdCalcMutilThreadOnly1_Ver2
    {
        private MainFrom _MainForm;
        private System.Data.DataTable _dTReturn;
        public System.Data.DataTable m_dTReturn
        {
            get { return _dTReturn; }
        }

        private System.Data.DataTable m_dTOutTable;
        private System.Data.DataTable m_dTInTable;
        private System.Data.DataTable m_dTOutBeforeTable;
        private int m_iCnt;
        /// <summary>
        /// Scopes the sale and product_d lookups by ocode.
        /// </summary>
        private int m_iOcode;
        // Set sales whose cost_back this pass has written; a new pass starts them again.
        private HashSet<string> m_SetCodesThisPass = new HashSet<string>();

        /// <summary>
        /// Set by ThreadPoolCallback once the result table is stored, so a waiting thread can then
        /// read m_dTReturn.
        /// </summary>
        private System.Threading.ManualResetEvent _doneEvent;

        public delegate void DgMsgEvtSend(string strMsg);

        /// <summary>
        /// Keeps references to the caller's tables. The input table is altered in place: two
        /// columns are added and quantities change. A second run on the same table would throw when
        /// it tries to add those columns again.
        /// </summary>
        public ProdCalcMutilThreadOnly1_Ver2(System.Threading.ManualResetEvent doneEvent, System.Data.DataTable _dTOutTable, System.Data.DataTable _dTInTable, System.Data.DataTable _dTOutBeforeTable, MainFrom pMainForm, int _iCnt, int _iOcode)
        {
            m_dTOutTable = _dTOutTable;
            m_dTInTable = _dTInTable;
            m_dTOutBeforeTable = _dTOutBeforeTable;
            this.m_iCnt = _iCnt;
            this.m_iOcode = _iOcode;
            _MainForm = pMainForm;
            _doneEvent = doneEvent;
        }

        // Wrapper method for use with thread pool.
        public void ThreadPoolCallback(Object threadContext)
        {
            int threadIndex = (int)threadContext;

            _dTReturn = this.ProdCalc_FiFo_Ver2();
            // The table is stored before Set, so a thread woken by the event reads the finished
            // result.
            _doneEvent.Set();
        }

        private void MsgRun(string strMsg)
        {
            _MainForm.Invoke(new DgMsgEvtSend(_MainForm.OutPutMsg), new object[] { strMsg });
        }

        private System.Data.DataTable ProdCalc_FiFo_Ver2()
        {
            System.Data.DataTable dtReturn = null;
            System.Data.DataTable dtInTableTemp = null;
            int iReCheck = 0;
            int iRecheck_Cnt = 10;

            dtReturn = new System.Data.DataTable();
            dtReturn.Columns.Add(new System.Data.DataColumn("inputtype", typeof(int)));
            dtReturn.Columns.Add(new System.Data.DataColumn("cost", typeof(double)));
            dtReturn.Columns.Add(new System.Data.DataColumn("cost_novat", typeof(double)));
            dtReturn.Columns.Add(new System.Data.DataColumn("key", typeof(string)));
            // Null input tables return this table with its four columns and no rows.
            if (m_dTOutTable == null)
            {
                return dtReturn;
            }
            if (m_dTInTable == null)
            {
                return dtReturn;
            }

            // Added to the caller's table. InYn marks a receipt consumed in the current pass, and
            // keynum gives each receipt an id that survives Copy.
            m_dTInTable.Columns.Add(new System.Data.DataColumn("InYn", typeof(int)) { DefaultValue = 0 });
            m_dTInTable.Columns.Add(new System.Data.DataColumn("keynum", typeof(int)) { DefaultValue = 0 });

            for (int i = 0; i < m_dTInTable.Rows.Count; i++)
            {
                // keynum is the row index: the third receipt gets 2. The same receipt can then be
                // found in every copy.
                m_dTInTable.Rows[i]["keynum"] = i;
            }
            // Accepting changes before copying makes every copy start with unmodified rows.
            m_dTInTable.AcceptChanges();

            dtInTableTemp = m_dTInTable.Copy();

            // Maps keynum to rows of dtInTableTemp, the master copy. Price corrections written
            // here survive into the next pass's fresh copy, while quantity consumption, done on
            // the working copy, does not.
            var inbackMap = new Dictionary<int, System.Data.DataRow>();

            // 1. 입고 데이터 Map 생성
            foreach (System.Data.DataRow inrow in dtInTableTemp.Rows)
            {
                int k = int.Parse(inrow["keynum"].ToString());
                inbackMap[k] = inrow;
            }

            // A pass is repeated when a price correction hit a receipt that had already been
            // consumed. iRecheck_Cnt caps this at 11 passes in total.
            do
            {
                dtReturn.Clear();
                m_SetCodesThisPass.Clear();
                // A fresh copy each pass restores every receipt's full quantity and clears InYn,
                // but keeps the prices already corrected in the master.
                m_dTInTable = dtInTableTemp.Copy();

                // [최적화] 입고 품목(In) Map 생성: Key = pcode|scode
                var inMapByPS = new Dictionary<string, List<System.Data.DataRow>>();
                foreach (System.Data.DataRow inrow in m_dTInTable.Rows)
                {
                    double tQty = (double)inrow["qnt"];
                    // For these two user ids, receipts with negative quantity stay in the map and
                    // only zero ones drop out. For everyone else, any receipt at or below zero is
                    // left out.
                    if ((Program.G_USERID_REAL.Equals("user0001"))|| (Program.G_USERID_REAL.Equals("user0002")))
                    {
                        if (tQty == 0) continue;
                    }
                    else
                    {
                        if (tQty <= 0) continue;
                    }

                    string key = inrow["pcode"]?.ToString() + "|" + inrow["scode"]?.ToString();
                    if (!inMapByPS.ContainsKey(key))
                    {
                        inMapByPS[key] = new List<System.Data.DataRow>();
                    }
                    inMapByPS[key].Add(inrow);
                }

                // dealdate 순 정렬 (FIFO 재고 소진을 위해 필수)
                foreach (var list in inMapByPS.Values)
                {
                    list.Sort((a, b) =>
                    {
                        // Ties on dealdate are broken by part and then by code, so receipts on the
                        // same day are used in a fixed order.
                        int res = Comparer<object>.Default.Compare(a["dealdate"], b["dealdate"]);
                        if (res != 0) return res;
                        res = Comparer<object>.Default.Compare(a["part"], b["part"]);
                        if (res != 0) return res;
                        return Comparer<object>.Default.Compare(a["code"], b["code"]);
                    });
                }

                // [최적화] 유입수량(Inflow)을 미리 재고에서 차감
                if (m_dTOutBeforeTable != null)
                {
                    foreach (System.Data.DataRow inflow in m_dTOutBeforeTable.Rows)
                    {
                        // Each sumqnt is taken from the oldest receipts first. With receipts of 10
                        // and 5 and a sumqnt of 12, the first drops to 0 and the second to 3, and
                        // both get InYn 1.
                        double inflowQty = (double)inflow["sumqnt"];
                        string key = inflow["pcode"]?.ToString() + "|" + inflow["scode"]?.ToString();

                        if (inMapByPS.ContainsKey(key))
                        {
                            var candidates = inMapByPS[key];
                            for (int j = 0; j < candidates.Count && inflowQty > 0; j++)
                            {
                                var row = candidates[j];
                                double rQty = (double)row["qnt"];
                                // Receipts with zero or negative quantity are skipped here,
                                // including the negative ones kept for the two user ids above.
                                if (rQty <= 0) continue;

                                row["InYn"] = 1;
                                double take = Math.Min(inflowQty, rQty);
                                row["qnt"] = rQty - take;
                                inflowQty -= take;
                            }
                        }
                    }
                }
                m_dTInTable.AcceptChanges();

                // [최적화] 입고 품목 전체 Map 생성: Key1 = 일반용(pcode|scode), Key2 = 반품용(code|part)
                var inMapByPSAll = new Dictionary<string, List<System.Data.DataRow>>();
                // Both maps hold every receipt row of this pass in m_dTInTable row order, empty
                // and negative ones included. They share row objects with inMapByPS, so they see
                // the quantities already reduced above.
                var inMapByCP = new Dictionary<string, List<System.Data.DataRow>>();

                foreach (System.Data.DataRow inrow in m_dTInTable.Rows)
                {
                    string k1 = inrow["pcode"]?.ToString() + "|" + inrow["scode"]?.ToString();
                    string k2 = inrow["code"]?.ToString() + "|" + inrow["part"]?.ToString();

                    if (!inMapByPSAll.ContainsKey(k1)) inMapByPSAll[k1] = new List<System.Data.DataRow>();
                    inMapByPSAll[k1].Add(inrow);

                    if (!inMapByCP.ContainsKey(k2)) inMapByCP[k2] = new List<System.Data.DataRow>();
                    inMapByCP[k2].Add(inrow);
                }

                bool bExistData;
                foreach (System.Data.DataRow dRow in m_dTOutTable.Rows)
                {
                    string _pcode = dRow["pcode"].ToString();
                    string _scode = dRow["scode"].ToString();
                    string key_in = _pcode + "|" + _scode;

                    // Column 0 is the input type. "1" is written to sale, "2" to invn_move and "3"
                    // to invn_edit; any other value is priced but not written.
                    string iptype = dRow[0].ToString();
                    double d_out_qnt = (double)dRow["qnt"];
                    double d_out_qnt_save = d_out_qnt;
                    double d_cost = 0.0;
                    double d_cost_NoVat = 0.0;
                    // -1 means that no receipt has supplied a price yet.
                    double dLastPrice = -1.0;
                    double dLastPrice_NoVat = -1.0;

                    bExistData = false;

                    // 반품(두번째 처리) 처리
                    if (d_out_qnt < 0 && iptype == "1")
                    {
                        // A negative type-1 row is a return. Its cost comes from the original
                        // sale, and the matching return receipt is then repriced to that unit
                        // price.
                        CalcReturnCost_Ver2(dRow, ref d_cost, ref d_cost_NoVat, ref dLastPrice, ref dLastPrice_NoVat, out bExistData);
                        UpdateReturnInCost_ByMap_Ver2(dRow, inMapByCP, inbackMap, dLastPrice, dLastPrice_NoVat, ref iReCheck);
                    }
                    else
                    {
                        if (!inMapByPSAll.ContainsKey(key_in))
                        {
                            // No receipt exists for this pcode|scode, so bprice prices the whole
                            // quantity: bprice 50 and qnt 4 give 200.
                            dLastPrice = (double)dRow["bprice"];
                            dLastPrice_NoVat = dLastPrice;
                            d_cost = dLastPrice * d_out_qnt;
                            d_cost_NoVat = dLastPrice_NoVat * d_out_qnt;
                        }
                        else
                        {
                            // For qnt 8 against receipts of 5 at 100 and 10 at 120, the cost is
                            // 5×100 + 3×120 = 860. The receipts drop to 0 and 7, and the last
                            // price is 120.
                            foreach (System.Data.DataRow inrow in inMapByPSAll[key_in])
                            {
                                // A negative quantity (types other than 1) takes a negative amount
                                // from the first receipt with stock. For example, -3 against 5 at
                                // 100 adds -300 to the cost and raises that receipt to 8. The loop
                                // then ends because the quantity is 0.
                                if (d_out_qnt == 0) break;
                                double qty = (double)inrow["qnt"];
                                if (qty <= 0) continue;

                                double take = Math.Min(d_out_qnt, qty);
                                d_cost += (double)inrow["price"] * take;
                                d_cost_NoVat += (double)inrow["price_novat"] * take;
                                dLastPrice = (double)inrow["price"];
                                dLastPrice_NoVat = (double)inrow["price_novat"];

                                inrow["qnt"] = qty - take;
                                inrow["InYn"] = 1;
                                d_out_qnt -= take;
                            }

                            // Quantity beyond all receipts is priced at the last receipt price
                            // used, or at bprice if no receipt had stock. With qnt 20 and a single
                            // receipt of 5 at 100, the cost is 500 + 15×100 = 2000.
                            if (d_out_qnt > 0)
                            {
                                if (dLastPrice < 0)
                                {
                                    dLastPrice = (double)dRow["bprice"];
                                    dLastPrice_NoVat = dLastPrice;
                                }
                                d_cost += dLastPrice * d_out_qnt;
                                d_cost_NoVat += dLastPrice_NoVat * d_out_qnt;
                            }
                        }
                    }

                    // Every outgoing row is written in every pass. d_out_qnt_save holds the
                    // quantity before consumption reduced d_out_qnt.
                    UpdateCostToDB_Ver2(dRow, d_cost, d_cost_NoVat, d_out_qnt_save, bExistData, inMapByCP, inbackMap, ref iReCheck);
                }

                // Stops when no correction hit a consumed receipt in this pass, or when the pass
                // budget is spent. Otherwise the counter is reset, and the next pass reprices all
                // rows with the corrected prices.
                if (iRecheck_Cnt <= 0 || iReCheck <= 0)
                {
                    break;
                }
                iReCheck = 0;
                iRecheck_Cnt--;
            } while (true);

            return dtReturn;
        }

        /// <summary>
        /// 반품품목 원가 계산 (수정본 - 핵심로직 유지)
        /// </summary>
        private void CalcReturnCost_Ver2(System.Data.DataRow outRow, ref double cost, ref double costNoVat, ref double lastPrice, ref double lastPriceNoVat, out bool bExistData)
        {
            // Every branch below ends with bExistData true, so UpdateCostToDB_Ver2 never applies
            // its zero-cost fallback to return rows.
            bExistData = false;
            // The return quantity is made positive here; the helpers turn the cost negative again.
            double returnQty = Math.Abs((double)outRow["qnt"]);

            // setcode is passed as the product code, so a component row of a set searches for
            // sales of the set itself. The earlier-day search runs first. Only when it finds
            // nothing does the same-day search for a smaller sale code run.
            System.Data.DataTable dtOrigin = GetReturnDataTable_Ver2(
                int.Parse(outRow["scode"].ToString()),
                outRow["setcode"].ToString(),
                outRow["ccode"].ToString(),
                Convert.ToDateTime(outRow["dealdate"].ToString()).ToString("yyyy-MM-dd"),
                m_iOcode,
                outRow["code"].ToString());

            if (dtOrigin == null || dtOrigin.Rows.Count == 0)
            {
                dtOrigin = GetReturnDataTable_Ver2_Today(
                            int.Parse(outRow["scode"].ToString()),
                            outRow["setcode"].ToString(),
                            outRow["ccode"].ToString(),
                            Convert.ToDateTime(outRow["dealdate"].ToString()).ToString("yyyy-MM-dd"),
                            m_iOcode,
                            outRow["code"].ToString());
            }

            if (dtOrigin == null ||
                dtOrigin.Rows.Count == 0)
            {
                // 원본 출고 정보가 없는 경우: 현재 단가 기준 계산
                CalcReturnCostByBasePrice_Ver2(outRow, returnQty, out lastPrice, out lastPriceNoVat, out cost, out costNoVat);
                bExistData = true;
            }
            else if (TryCalcReturnCostFromOrigin_Ver2(dtOrigin, outRow, returnQty,
                out lastPrice, out lastPriceNoVat, out cost, out costNoVat))
            {
                // 원본을 찾은 경우: 원본 단가 기준 계산
                bExistData = true;
            }
            else if (false == bExistData)
            {
                // An origin sale was found, but no price row could be read for it, so the return
                // falls back to bprice.
                CalcReturnCostByBasePrice_Ver2(outRow, returnQty, out lastPrice, out lastPriceNoVat, out cost, out costNoVat);
                bExistData = true;
            }
        }

        /// <summary>
        /// 원본 출고건이 없어 현재 단가(bprice)로 역산 출고 원가 계산
        /// - 마이너스 입출고건 중 출고 원본건수가 확인되지 않은 경우 역산
        /// </summary>
        private void CalcReturnCostByBasePrice_Ver2(System.Data.DataRow outRow, double qty, out double lastPrice, out double lastPriceNoVat, out double cost, out double costNoVat)
        {
            lastPrice = (double)outRow["bprice"];
            lastPriceNoVat = lastPrice;
            // qty is positive here, so the cost is negative: bprice 50 with 3 returned gives -150.
            cost = lastPrice * (-qty);
            costNoVat = lastPriceNoVat * (-qty);
        }

        /// <summary>
        /// 원본 출고건 기준 역산 출고 원가 계산
        /// - 마이너스 입출고건 중 출고 원본건수가 확인된 경우 역산
        /// - 반품수량 != 출고수량: 원본단가기준 원가 계산
        /// - 반품수량 == 출고수량: 원본 출고원가 계산
        /// </summary>
        private bool TryCalcReturnCostFromOrigin_Ver2(System.Data.DataTable originTable, System.Data.DataRow returnRow, double returnQty,
            out double lastPrice, out double lastPriceNoVat, out double cost, out double costNoVat)
        {
            // Zeroed first so that a false result still leaves the out values defined; the caller
            // then overwrites them with the bprice result.
            lastPrice = lastPriceNoVat = cost = costNoVat = 0.0;

            foreach (System.Data.DataRow srow in originTable.Rows)
            {
                string sql;

                // A row whose pcode differs from setcode is a set component. Its price comes from
                // makelist_d, for the list whose bigo is the origin sale code. A plain row takes
                // the origin sale's own cost_back and qnt.
                if (returnRow["setcode"].ToString() != returnRow["pcode"].ToString())
                {
                    // 세트품목인 경우
                    string parentCode = "";
                    string sql2 = "SELECT code FROM makelist_m WHERE bigo = '" + SqlText(srow["code"]?.ToString()) + "'";
                    parentCode = GVar.Db.ExecuteScalar(sql2, true);
                    if (parentCode == "")
                    {
                        // -1 keeps the numeric comparison on a.code well-formed when no list is
                        // found.
                        parentCode = "-1";
                    }

                    // makelist_d keeps one price, so it stands for the no-VAT cost too.
                    sql = "SELECT a.price, a.price AS price_novat, a.qnt";
                    sql += " FROM makelist_d AS a";
                    sql += " WHERE";
                    sql += " a.code = " + parentCode;
                    sql += " AND a.pcode = '" + SqlText(returnRow["pcode"].ToString()) + "'";
                }
                else
                {
                    // 일반 품목인 경우
                    sql = " SELECT a.cost_back as price, a.cost_back_novat as price_novat, a.qnt";
                    sql += " FROM sale AS a";
                    sql += " WHERE";
                    sql += " a.code = '" + SqlText(srow["code"]?.ToString()) + "'";
                }

                System.Data.DataTable origin = GVar.Db.GetDataTable(sql, true, true);
                if (origin.Rows.Count == 0)
                {
                    continue;
                }

                double sOutQnt = (double)origin.Rows[0]["qnt"];
                double o_cost = (double)origin.Rows[0]["price"];
                double sOutCostNoVat = (double)origin.Rows[0]["price_novat"];

                // The unit price is the price column divided by the quantity, rounded to 2 places.
                // An origin cost of 1000 for 4 gives 250. Returning all 4 reverses exactly 1000;
                // returning 3 gives 250 × -3 = -750.
                lastPrice = Math.Round(o_cost / sOutQnt, 2);
                lastPriceNoVat = Math.Round(sOutCostNoVat / sOutQnt, 2);

                if (sOutQnt == returnQty)
                {
                    // [비즈니스 로직] 반품수량 == 출고수량: 원본 출고원가 기준
                    cost = (double)origin.Rows[0]["price"] * -1.0;
                    costNoVat = sOutCostNoVat * -1.0;
                }
                else
                {
                    // [비즈니스 로직] 반품수량 != 출고수량: 원본단가 기준으로 산정
                    cost = lastPrice * -returnQty;
                    costNoVat = lastPriceNoVat * -returnQty;
                }

                // Only the first origin row that yields data is used.
                return true;
            }

            return false;
        }

        /// <summary>
        /// 반품 입고 (원가 갱신 핵심 로직)
        /// </summary>
        private void UpdateReturnInCost_ByMap_Ver2(System.Data.DataRow dRow, Dictionary<string, List<System.Data.DataRow>> inMapByCP, Dictionary<int, System.Data.DataRow> inbackMap, double dLastPrice, double dLastPrice_NoVat, ref int ReCheck)
        {
            // Return receipts are found under the outgoing row's code with part 5.
            string key = dRow["code"]?.ToString() + "|5";
            if (!inMapByCP.ContainsKey(key)) return;

            var candidates = inMapByCP[key];
            // Every path through the body breaks, so only the first candidate is ever examined.
            for (int j = 0; j < candidates.Count; j++)
            {
                var inrow = candidates[j];
                // Prices are compared after rounding up, so 120.3 and 120.9 both become 121 and
                // count as equal. An equal price means the receipt already carries this cost, and
                // nothing changes.
                if (Math.Ceiling(double.Parse(inrow["price"].ToString())) == Math.Ceiling(dLastPrice))
                    break;

                int k = int.Parse(inrow["keynum"].ToString());
                if (inbackMap.TryGetValue(k, out var dr))
                {
                    // Writing the master row carries the new price into the next pass's copy.
                    // Writing inrow applies it to the rest of this pass.
                    dr["price"] = dLastPrice;
                    dr["price_novat"] = dLastPrice_NoVat;
                }
                // ( inMapByCP )가리킴 객체 가져와서 다시 조정
                inrow["price"] = dLastPrice;
                inrow["price_novat"] = dLastPrice_NoVat;
                inrow.AcceptChanges();

                // If this receipt was already consumed in this pass, costs taken from it used the
                // old price, so ReCheck requests another pass.
                if (int.Parse(inrow["InYn"].ToString()) != 1) break;
                ReCheck++;
                break;
            }
        }
        /// <summary>
        /// 계산된 원가를 DB에 Update 및 반품입고건 원가 보정
        /// </summary>
        private void UpdateCostToDB_Ver2(System.Data.DataRow dRow, double dCost, double dCost_NoVat, double dTotalQty, bool bExistData, Dictionary<string, List<System.Data.DataRow>> inMapByCP, Dictionary<int, System.Data.DataRow> inbackMap, ref int ReCheck)
        {
            string sqlString;
            switch (dRow[0].ToString())
            {
                case "1": // 출고 판매
                    {
                        // 데이터 누락 시 재계산 (기존 로직 유지)
                        if (dCost == 0.0 && !bExistData)
                        {
                            // Reached when the cost is zero and no origin lookup ran. With
                            // G_JEGOYN the quantity is priced by the bomlist cost from GetCost;
                            // otherwise it is priced by bprice.
                            if (Program.G_JEGOYN)
                            {
                                dCost = (double)dRow["qnt"] * this.GetCost(dRow["pcode"].ToString(), m_iOcode);
                                dCost_NoVat = dCost;
                            }
                            else
                            {
                                dCost = (double)dRow["qnt"] * (double)dRow["bprice"];
                                dCost_NoVat = dCost;
                            }
                        }

                        // Rows whose pcode differs from setcode add to the cost_back the first
                        // component row of that code wrote in this pass, so several component rows
                        // under one code add up once per pass. Plain rows overwrite it.
                        if (dRow["pcode"].ToString() != dRow["setcode"].ToString() && !m_SetCodesThisPass.Add(dRow["code"].ToString()))
                        {
                            // Because of the &&, Add runs only for component rows, so plain rows
                            // never enter the set. Reaching this branch means the code had already
                            // been added in this pass.
                            sqlString = string.Empty;
                            sqlString = " update sale set";
                            sqlString = sqlString + " cost_back = cost_back + " + dCost.ToString();
                            sqlString = sqlString + " ,cost_back_novat = cost_back_novat + " + dCost_NoVat.ToString();
                            sqlString += " where ";
                            sqlString = sqlString + " code = '" + SqlText(dRow["code"].ToString()) + "'";

                            GVar.Db.ExecuteNonQuerySilent(sqlString);
                        }
                        else
                        {
                            sqlString = string.Empty;
                            sqlString = " update sale set";
                            sqlString = sqlString + " cost_back = " + dCost.ToString();
                            sqlString = sqlString + " ,cost_back_novat = " + dCost_NoVat.ToString();
                            sqlString += " where ";
                            sqlString = sqlString + " code = '" + SqlText(dRow["code"].ToString()) + "'";

                            GVar.Db.ExecuteNonQuerySilent(sqlString);
                        }
                    }
                    break;
                case "2": //정상 or 반품
                    // The price is rounded to whole units: a cost of 1250 over qnt 10 gives 125. A
                    // negative cost with a negative quantity gives a positive price.
                    double price = Math.Round(dCost / (double)dRow["qnt"], 0); 
                    double price_NoVat = Math.Round(dCost_NoVat / (double)dRow["qnt"], 0);

                    sqlString = string.Empty;
                    sqlString = " update invn_move set";
                    sqlString = sqlString + " price_back = " + price;
                    sqlString = sqlString + " ,price_back_novat = " + price_NoVat;
                    sqlString += " where ";
                    sqlString = sqlString + " code = " + dRow["code"].ToString();
                    // This condition makes the affected-row count non-zero only when the stored
                    // price actually changes. A non-zero count is what triggers the receipt
                    // correction below.
                    sqlString = sqlString + " and price_back <> " + price;

                    // 반품건의 경우 단가가 변해서 다음 건들의 단가가 바뀜. 
                    // 즉 이전 반품건(I)으로 출고(O) 100개가 120원에 되었다면, 그 반품건(I)은 100개에 대한 원가가 120원으로 들어가야 함.
                    if (GVar.Db.ExecuteNonQuerySilent(sqlString) > 0)
                    {
                        // Keys are code|part, so the test below matches this code's receipts with
                        // part 2.
                        string key = dRow["code"].ToString();
                        string matchKey = "|2";

                        foreach (var kv in inMapByCP)
                        {
                            if (kv.Key.StartsWith(key + "|") && kv.Key.EndsWith(matchKey))
                            {
                                // 'key'의 원가 변경 하는 부분. 그 이후 반품건(I) 처리 로직
                                var candidates = kv.Value;
                                for (int j = 0; j < candidates.Count; j++)
                                {
                                    var inrow = candidates[j];
                                    double rPrice = double.Parse(inrow["price"].ToString());
                                    // Receipts already at this price, compared to one decimal, are
                                    // skipped. The first one that differs is repriced in both
                                    // copies, and the loop then stops.
                                    if (Math.Round(rPrice, 1) == Math.Round(price, 1))
                                        continue;

                                    int k = int.Parse(inrow["keynum"].ToString());
                                    if (inbackMap.TryGetValue(k, out var dr))
                                    {
                                        dr["price"] = price;
                                        dr["price_novat"] = price_NoVat;
                                    }

                                    // 외부 리스트( dtInTableTemp, m_dTInTable)가 가리킴 객체 가져와서 다시 조정
                                    inrow["price"] = price;
                                    inrow["price_novat"] = price_NoVat;
                                    inrow.AcceptChanges();

                                    // A receipt already consumed in this pass was costed at its
                                    // old price, so another pass is requested.
                                    if (int.Parse(inrow["InYn"].ToString()) != 1) break;
                                    ReCheck++;
                                    break;
                                }
                            }
                        }
                    }
                    break;
                case "3": //조합
                    sqlString = string.Empty;
                    sqlString = " update invn_edit set";
                    // invn_edit rows are written every time with the whole-unit price, without the
                    // change check used for invn_move.
                    sqlString = sqlString + " price_back = " + Math.Round((dCost / (double)dRow["qnt"]), 0).ToString();
                    sqlString = sqlString + " ,price_back_novat = " + Math.Round((dCost_NoVat / (double)dRow["qnt"]), 0).ToString();
                    sqlString += " where ";
                    sqlString = sqlString + " code = " + dRow["code"].ToString();

                    GVar.Db.ExecuteNonQuerySilent(sqlString);
                    break;
            }
        }

        /// <summary>
        /// Finds the latest sale (highest code) before the return's day with the same ocode, scode,
        /// product and ccode and a positive quantity. The result is a one-row table or null.
        /// </summary>
        private System.Data.DataTable GetReturnDataTable_Ver2(int _scode, string _pcode, string _ccode, string _dealdate, int _iOcode, string _skey)
        {
            System.Data.DataTable dt = null;
            string sqlString = string.Empty;

            sqlString = string.Empty;
            sqlString = "select MAX(code) AS code from sale";
            sqlString = sqlString + " where ocode = " + _iOcode.ToString();
            sqlString = sqlString + "  and scode = " + _scode.ToString();
            sqlString = sqlString + "  and pcode = '" + SqlText(_pcode) + "'";
            sqlString = sqlString + "  and ccode = '" + SqlText(_ccode) + "'";
            // MySQL takes quoted date strings; the other database kind takes #-delimited date
            // literals.
            if (Program.G_DBKIND == "MYSQL")
            {
                sqlString = sqlString + "  and dealdate < '" + _dealdate + "'";
            }
            else
            {
                sqlString = sqlString + "  and dealdate < #" + _dealdate + "#";
            }

            sqlString += "  and qnt > 0";

            try
            {
                // A query error becomes null, which the caller treats as no origin found.
                dt = GVar.Db.GetDataTable(sqlString, true, true);
            }
            catch (Exception)
            {
                return null;
            }
            if (dt == null)
            {
                return null;
            }

            // MAX gives one NULL row when no earlier sale matches: that is no origin either, so the
            // same-day lookup runs.
            if (dt.Rows.Count == 0 || dt.Rows[0]["code"] == DBNull.Value)
            {
                return null;
            }

            return dt;
        }

        /// <summary>
        /// 당일 반품건 code보다 작은 출고건 조회
        /// </summary>
        private System.Data.DataTable GetReturnDataTable_Ver2_Today(int _scode, string _pcode, string _ccode, string _dealdate, int _iOcode, string _skey)
        {
            System.Data.DataTable dt = null;
            string sqlString = string.Empty;

            sqlString = string.Empty;
            sqlString = "select MAX(code) AS code from sale";
            sqlString = sqlString + " where ocode = " + _iOcode.ToString();
            sqlString = sqlString + "  and scode = " + _scode.ToString();
            sqlString = sqlString + "  and pcode = '" + SqlText(_pcode) + "'";
            sqlString = sqlString + "  and ccode = '" + SqlText(_ccode) + "'";
            if (Program.G_DBKIND == "MYSQL")
            {
                sqlString = sqlString + "  and dealdate = '" + _dealdate + "'";
            }
            else
            {
                sqlString = sqlString + "  and dealdate = #" + _dealdate + "#";
            }
            // Only sales whose code is below the return's code on the same day qualify.
            sqlString = sqlString + "  and code < '"+ SqlText(_skey) +"'";
            sqlString += "  and qnt > 0";

            try
            {
                dt = GVar.Db.GetDataTable(sqlString, true, true);
            }
            catch (Exception)
            {
                return null;
            }
            if (dt == null)
            {
                return null;
            }

            // As above, MAX's one NULL row means no origin.
            if (dt.Rows.Count == 0 || dt.Rows[0]["code"] == DBNull.Value)
            {
                return null;
            }

            return dt;
        }

        private void SetBreakTime()
        {
        }

        /// <summary>
        /// Rolls a product's cost up through bomlist. Each child's cost is multiplied by its qnt
        /// and summed, and a product with no list falls back to its buyprice. For example, A
        /// listing 2 of B and 1 of C, with buyprices 10 and 5, costs 2×10 + 1×5 = 25.
        /// </summary>
        private double GetCost(string _sPcode, int _iOcode, int iThisLevel = 1)
        {
            string sqlString = string.Empty;
            System.Data.DataTable dt = null;
            double cost = 0.0;

            // Beyond 20 levels a branch counts as 0. This also ends a cycle such as A → B → A
            // instead of recursing without end.
            if (iThisLevel > 20)
            {
                return cost;
            }

            sqlString = "";
            sqlString += " SELECT pscode, qnt FROM bomlist";
            sqlString = sqlString + " WHERE pcode = '" + SqlText(_sPcode) + "'";

            dt = GVar.Db.GetDataTable(sqlString, true, true);
            if (dt == null)
            {
                cost = this.GetBasePrice(_sPcode, _iOcode);

                return cost;
            }

            if (dt.Rows.Count == 0)
            {
                cost = this.GetBasePrice(_sPcode, _iOcode);

                return cost;
            }

            double temp = 0.0;

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var bRowMakelist = dt.Rows[i];
                // A part listed as its own child is skipped; the other parts are still summed.
                if (bRowMakelist["pscode"].ToString() == _sPcode)
                {
                    continue;
                }

                // Each child is one level deeper; its siblings share that level.
                temp = this.GetCost(bRowMakelist["pscode"].ToString(), _iOcode, iThisLevel + 1) * double.Parse(bRowMakelist["qnt"].ToString());
                cost = cost + temp;
            }

            dt = null;

            return cost;
        }

        /// <summary>
        /// Returns the buyprice of the first product_d row for this product and ocode, or 0 when
        /// there is no such row.
        /// </summary>
        private double GetBasePrice(string _sPCode, int _iOcode)
        {
            double dBasePrice = 0.0;
            string sqlString = string.Empty;
            System.Data.DataTable dt = null;

            sqlString = "";
            sqlString += "SELECT a.buyprice FROM product_d AS a WHERE";
            sqlString = sqlString + " a.pcode = '" + SqlText(_sPCode) + "'";
            sqlString = sqlString + " AND a.ocode = " + _iOcode.ToString();

            dt = GVar.Db.GetDataTable(sqlString, true, true);
            if (dt == null)
            {
                return 0.0;
            }

            if (dt.Rows.Count > 0)
            {
                dBasePrice = double.Parse(dt.Rows[0]["buyprice"].ToString());
            }

            dt = null;

            return dBasePrice;
        }

        /// <summary>
        /// Escapes a value for a single-quoted SQL literal: a'b becomes a''b. On MySQL, where a
        /// backslash escapes inside strings, a\b also becomes a\\b. Null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string escaped = value.Replace("'", "''");
            if (Program.G_DBKIND == "MYSQL")
            {
                escaped = escaped.Replace("\\", "\\\\");
            }
            return escaped;
        }
    }


}
