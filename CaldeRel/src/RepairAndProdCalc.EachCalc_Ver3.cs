/*
 * Recomputes the stored outgoing cost of one product at one office from a given date, in two ways.
 * The first-in-first-out method writes the *_backf columns and the moving-average method writes
 * the *_backa columns. Both first call SetEachCalc_Ver3, which resolves the product kind, may swap
 * a one-child parent for its child, and builds the SQL filter fragments. They then clear the
 * target columns and read the outflows from the date on and the receipts since the last closing
 * month. First-in-first-out consumes receipt layers in order and reruns its whole pass whenever a
 * price it writes back changes a layer that was already consumed. The moving-average method keeps
 * its ledger in member tables that GetBeforeMovePrice_New reads, and runs once.
 */
using System;
using System.Linq;
using System.Data;


namespace CaldeRel
{
    partial class RepairAndProdCalc
    {
        #region 선입선출 출고단가 계산
        #region 상품 1개짜리 셋트 출고단가 계산

        /// <summary>
        /// The order of calls is fixed. SetEachCalc_Ver3 must run first because it may replace
        /// _sPcode and it produces every filter. SetCostInit_Each_Ver3 runs with calc type 0 before
        /// any table is read. Then come the outflows, the receipt layers and the earlier outflows.
        /// A null outflow or receipt table returns at once, leaving only the effect of the
        /// initialisation call.
        /// </summary>
        protected void EachCalc_Ver3_General_FiFo(int _iOcode, string _sPcode, DateTime _dtDate)
        {
            string query = string.Empty;
            int nProdType = 1;
            // Counts, within one pass, the receipt layers whose price was rewritten after they had
            // already been consumed (InYn 1). Any such count above zero asks for another pass.
            int nRec = 0;
            // Caps the reruns asked for through nRec at 10; it is decremented on each one and
            // never reset.
            int nRecLimit = 10;
            int nRowPoint = 0;

            double dOutPrice = 0;
            double dOutPrice_NoVat = 0;

            // Set when a production material line changes the master's unit price and the output
            // receipt (part 4, seq 0) in dtInTemp gets that new price. At the end of the pass it
            // asks for one more pass.
            bool bBoru3120Put = false;

            // Starts at -1 so the first pass reads 0. It counts passes of every kind, so reruns
            // caused by nRec also bring the production limit closer.
            int nReTryCount = -1;

            // dtIn is the per-pass working copy whose quantities get consumed; dtInTemp keeps the
            // loaded quantities plus every price correction; dtInBeforeFirst holds the outflows
            // from the closing date through the day before _dtDate.
            DataTable dtOut = null;
            DataTable dtIn = null;
            DataTable dtInTemp = null;
            DataTable dtInBeforeFirst = null;

            DataTable dtTemp = null;

            #region
            //기본 매입가로 단가계산
            Program.g_bCostBuypriceYn = Convert.ToBoolean(OptionGetValue("입고단가0원기본매입가로선입선출계산", "False"));


            string dLastMonth, dLastDate, DCompDate;
            string strQuery, strPcodeIn, strQuery3020Part, sb_boru_query;
            string strQuerys = string.Empty;
            DateTime tempDate;
            // Fills every filter and date used below and may change _sPcode through ref. Every
            // later query must therefore use the value it leaves, not the caller's code.
            SetEachCalc_Ver3(_iOcode, ref _sPcode, _dtDate, out nProdType, out dLastMonth, out dLastDate, out DCompDate,
                out strQuery, out strPcodeIn, out strQuery3020Part, out sb_boru_query);
            #endregion

            // 해당상품 단가계산 테이블 초기화
            SetCostInit_Each_Ver3(_dtDate, strQuery, strPcodeIn, 0);

            // 출고 내역 가져오기
            dtOut = GetOutDataTable_Ver3_Each(_iOcode, _dtDate.ToString("yyyy-MM-dd"), strQuery, strPcodeIn, strQuery3020Part, nProdType, sb_boru_query);

            // Nothing to cost from _dtDate on. SetCostInit_Each_Ver3 has already run, so its
            // effect stays without any recalculation.
            if (dtOut == null)
            {
                return;
            }

            // 입고 내역 가져오기
            dtIn = GetInDataTable_Ver3_Between(dLastDate, _dtDate.ToString("yyyy-MM-dd"), dLastMonth, _iOcode, strQuery, strPcodeIn, strQuery3020Part, nProdType, 0, sb_boru_query);

            if (dtIn == null)
            {
                return;
            }

            // InYn marks a layer that was touched by consumption in the current pass. A later
            // price change to such a layer means costs already taken from it are stale, which is
            // what triggers a rerun.
            DataColumn dataColumn_InYn = new DataColumn("InYn", typeof(System.Int32));
            dataColumn_InYn.DefaultValue = 0;
            dtIn.Columns.Add(dataColumn_InYn);

            // keynum is the row's position at load time. It is the only link between a row of the
            // per-pass copy dtIn and the same row in dtInTemp, because both are separate copies.
            DataColumn dataColumn_keynum = new DataColumn("keynum", typeof(System.Int32));
            dataColumn_keynum.DefaultValue = 0;
            dtIn.Columns.Add(dataColumn_keynum);

            nRowPoint = 0;
            for (; nRowPoint < dtIn.Rows.Count; nRowPoint++)
            {
                // Example: with three receipt rows, keynum becomes 0, 1 and 2 in the order the
                // query returned them.
                dtIn.Rows[nRowPoint]["keynum"] = nRowPoint;
            }
            // Commits the numbering so that dtInTemp is copied from rows with no pending edits.
            dtIn.AcceptChanges();

            // The snapshot is taken after numbering and before any quantity is consumed, so every
            // pass can restart from full layers.
            dtInTemp = dtIn.Copy();


            // 출고일보다 마감일이전 입고 내역 가져오기
            dtInBeforeFirst = GetOutBeforeDataTable_Ver3_Between(dLastDate, DCompDate, dLastMonth, _iOcode, strQuery, strPcodeIn, strQuery3020Part, nProdType, sb_boru_query);



            // dOutput is the quantity still to be costed, dMoon the amount taken from the current
            // layer, and dTemp the signed original quantity that later divides total cost into a
            // unit price.
            double dOutput = 0.0;	// 출고량
            double dMoon = 0.0;		// 증가량
            double dTemp = 0.0;		// 계산값 임시 저장변수

            double dPriceData = 0.0;
            double dPriceData_NoVat = 0.0;

            bool bInYn = false;


            //만약 하루 돌리고 입고내역이 변경되었다면 두번 돌리기

            while (true)
            {
                // The first pass makes this 0; the production rerun limit below reads it.
                nReTryCount++;
                // 입고내역 복사
                dtIn = null;
                // Each pass restarts from dtInTemp: quantities return to their loaded values,
                // while prices carry every correction that earlier passes wrote into dtInTemp.
                dtIn = dtInTemp.Copy();


                #region # 일자 입고 이전 내역 차감 #

                // 전일 입고 내역 차감
                if (dtInBeforeFirst != null)
                {
                    // Replays earlier outflows against the layers so that outflows from _dtDate on
                    // find only what was left. Example: an earlier outflow of 7 against layers of
                    // 5 and 10 leaves 0 and 8.
                    for (int i = 0; i < dtInBeforeFirst.Rows.Count; i++)
                    {
                        DataRow dr = dtInBeforeFirst.Rows[i];

                        // A direct cast: sumqnt must come back as a double column, or the unboxing
                        // throws InvalidCastException.
                        dOutput = (double)dr["sumqnt"];

                        strQuery = string.Empty;
                        strQuery = "pcode = " + dr["pcode"].ToString();
                        strQuery = strQuery + " and scode = " + dr["scode"].ToString();
                        strQuery = strQuery + " and qty > 0";

                        // Layers of the same product and site that still hold stock, in
                        // first-in-first-out order: date, then part, midx and seq.
                        DataRow[] selectnum = dtIn.Select(strQuery, "pcode, scode, dealdate, part, midx, seq");


                        if (selectnum.Length != 0)
                        {
                            dMoon = 0.0;

                            for (int j = 0; j < selectnum.Length; j++)
                            {
                                // Takes the smaller of layer stock and remaining quantity.
                                // Example: remaining 7 and layer 5 gives dMoon 5 and remaining 2;
                                // on the next layer of 10, dMoon 2 and remaining 0.
                                dMoon = (double)selectnum[j]["qty"];
                                //제일 기준이 되는 이전 입고일자 행으로 인식하기 위해서.
                                selectnum[j]["InYn"] = 1;

                                if (dOutput <= dMoon)
                                {
                                    dMoon = dOutput;
                                }

                                selectnum[j]["qty"] = (double)selectnum[j]["qty"] - dMoon;
                                dOutput = dOutput - dMoon;

                                // Remaining quantity that is never used up (layers run out) is
                                // simply dropped here, since earlier outflows are not costed.
                                if (dOutput == 0)
                                {
                                    //재고를 다 차감 한 경우 종료
                                    break;
                                }
                            }
                        }
                    }
                }

                // Commits the replayed quantities before the costing loop starts.
                dtIn.AcceptChanges();

                #endregion

                dMoon = 0.0;

                double OutInCompPrice = 0.0;
                double OutInCompPrice_novat = 0.0;

                // -1 means no price has been used yet for the current product/site pair. The
                // leftover step falls back to bprice only in that case.
                double dLastPrice = -1;
                double dLastPrice_NoVat = -1;

                // Track the pair of the previous outflow so dLastPrice can be reset when it
                // changes.
                string pcode_Now = string.Empty;
                string scode_Now = string.Empty;

                #region # 출고량 차감 #

                // 출고량 차감
                for (int i = 0; i < dtOut.Rows.Count; i++)
                {
                    DataRow dr = dtOut.Rows[i];

                    // dLastPrice resets only when the product/site pair changes. Within one pair the
                    // last used price carries over to later shortage and return rows. Because of
                    // this, dtOut is expected to be sorted by pcode and scode.
                    if (pcode_Now != dr["pcode"].ToString() || scode_Now != dr["scode"].ToString())
                    {
                        dLastPrice = -1;
                        dLastPrice_NoVat = -1;
                        pcode_Now = dr["pcode"].ToString();
                        scode_Now = dr["scode"].ToString();
                    }
                    // Direct casts: qty and bprice must be double columns. dTemp keeps the signed
                    // value, so a negative quantity gives negative costs and unit prices divide
                    // back to positive.
                    dOutput = (double)dr["qty"];
                    dTemp = dOutput;
                    dPriceData = 0.0;
                    dPriceData_NoVat = 0.0;

                    string tmpMainType = dr["maintype"].ToString();

                    // bInYn records whether a cost came from a layer or a lookup. If it stays
                    // false and the cost is 0, the sale branch below falls back to qty times
                    // bprice.
                    bInYn = false;
                    #region # 2012-02-15추가 #
                    // A sale line with a negative quantity is costed from the sale it returns,
                    // which GetReturnDataTable_Ver3 looks up by site, set, ccode, date, midx, seq
                    // and ocode, and not from the layers. Negative quantities of any other
                    // maintype take the layer path below.
                    if (dOutput < 0 && tmpMainType == "1")
                    {
                        int scode = (int)dr["scode"];
                        int setcode = int.Parse(dr["setcode"].ToString());

                        int ccode = int.Parse(dr["ccode"].ToString());

                        tempDate = Convert.ToDateTime(dr["dealdate"].ToString());


                        dtTemp = GetReturnDataTable_Ver3(scode, setcode, ccode, tempDate.ToString("yyyy-MM-dd"), int.Parse(dr["midx"].ToString()), int.Parse(dr["seq"].ToString()), int.Parse(dr["ocode"].ToString()));

                        // No source sale found: the return is costed at bprice, e.g. bprice 200
                        // and quantity -2 give -400.
                        if (dtTemp == null)
                        {
                            dLastPrice = (double)dr["bprice"];
                            dPriceData = dLastPrice * dOutput;

                            dLastPrice_NoVat = (double)dr["bprice"];
                            dPriceData_NoVat = dLastPrice_NoVat * dOutput;

                            bInYn = true;

                        }
                        else
                        {
                            double Qty = 0.0;
                            double Price = 0.0;
                            double Price_novat = 0.0;
                            bool bFindYn = false;

                            // Walks the candidate source lines; the first one with a stored cost
                            // row wins and ends the loop.
                            for (int j = 0; j < dtTemp.Rows.Count; j++)
                            {
                                DataRow drR = dtTemp.Rows[j];

                                DataTable dtRF = null;

                                strQuerys = string.Empty;

                                // When setcode differs from pcode the returned item is a set
                                // component, so its cost sits in sale_d_set under that pcode;
                                // otherwise it sits on the sale_d line itself.
                                if (dr["setcode"].ToString() != dr["pcode"].ToString())
                                {
                                    strQuerys = " select s.cost_amt_backf as price, s.cost_amt_backf_novat as price_novat, s.qty from sale_d_set as s ";
                                    strQuerys = strQuerys + " where ";
                                    strQuerys = strQuerys + " s.midx = " + drR["midx"]?.ToString();
                                    strQuerys = strQuerys + " and s.seq = " + drR["seq"]?.ToString();
                                    strQuerys = strQuerys + " and s.pcode = " + dr["pcode"].ToString();
                                }
                                else
                                {
                                    strQuerys = " select s.cost_amt_backf as price, s.cost_amt_backf_novat as price_novat, s.qty from sale_d as s ";
                                    strQuerys = strQuerys + " where ";
                                    strQuerys = strQuerys + " s.midx = " + drR["midx"]?.ToString();
                                    strQuerys = strQuerys + " and s.seq = " + drR["seq"]?.ToString();
                                }

                                // Reads the stored first-in-first-out cost of the source line.
                                // This method itself writes that column for sales on or after
                                // _dtDate, so it reflects the latest calculation of that line.
                                dtRF = GVar.Db.GetDataTable(strQuerys, true, false);


                                if (dtRF.Rows.Count > 0)
                                {
                                    Qty = (double)dtRF.Rows[0]["qty"];
                                    Price = (double)dtRF.Rows[0]["price"];
                                    // Unit cost rounded to two decimals, e.g. cost 1000 over qty 3
                                    // gives 333.33. A stored qty of 0 would make this division
                                    // infinite or NaN.
                                    dLastPrice = Math.Round(Price / Qty, 2);

                                    Price_novat = (double)dtRF.Rows[0]["price_novat"];
                                    dLastPrice_NoVat = Math.Round(Price_novat / Qty, 2);

                                    // A return of the whole line takes the stored total, negated,
                                    // so no rounding is lost: returning all 3 gives -1000. A
                                    // partial return of 2 gives 333.33 × -2 = -666.66.
                                    if (Qty == Math.Abs(dTemp))
                                    {
                                        dPriceData = Price * -1;
                                        dPriceData_NoVat = Price_novat * -1;
                                    }
                                    else
                                    {
                                        dPriceData = dLastPrice * dTemp;
                                        dPriceData_NoVat = dLastPrice_NoVat * dTemp;
                                    }
                                    bInYn = true;
                                    bFindYn = true;

                                    break;
                                }
                                else
                                {
                                    // A source line without a cost row falls back to bprice. A
                                    // later line that has a row overwrites this fallback before
                                    // the loop breaks.
                                    if (!bFindYn)
                                    {
                                        dPriceData = (double)dr["bprice"] * dOutput;
                                        dLastPrice = (double)dr["bprice"];

                                        dPriceData_NoVat = (double)dr["bprice"] * dOutput;
                                        dLastPrice_NoVat = (double)dr["bprice"];

                                        bInYn = true;
                                    }

                                }
                            }
                        }


                        // The returned goods come back as a part 5 receipt with the same midx and
                        // seq as the return line. That layer must carry the price the return was
                        // costed at.
                        query = string.Empty;
                        query = "midx = " + dr["midx"]?.ToString();
                        query = query + " and seq = " + dr["seq"]?.ToString();
                        query = query + " and part = 5";

                        DataRow[] selectnums = dtIn.Select(query, "pcode, scode, dealdate, part, midx, seq");
                        if (selectnums.Length != 0)
                        {

                            // Only the first matched row is examined, because every path through
                            // the body ends in break.
                            for (int j = 0; j < selectnums.Length; j++)
                            {
                                // Prices are compared after rounding up, so 333.33 and 333.4 both
                                // give 334 and count as unchanged. Both the VAT and no-VAT prices
                                // must agree to skip the update.
                                if (Math.Ceiling(double.Parse(selectnums[j]["price"].ToString())) == Math.Ceiling(dLastPrice))
                                {
                                    if (Math.Ceiling(double.Parse(selectnums[j]["price_novat"].ToString())) == Math.Ceiling(dLastPrice_NoVat))
                                    {
                                        break;
                                    }
                                }

                                //탐색조건 변조
                                strQuerys = string.Empty;
                                // Finds the same layer in dtInTemp through keynum, so the next
                                // pass starts with the corrected price even though this pass has
                                // already used the old one.
                                strQuerys = "keynum = " + selectnums[j]["keynum"].ToString();

                                DataRow[] tmpSelect = dtInTemp.Select(strQuerys);
                                if (tmpSelect.Length == 1)
                                {
                                    tmpSelect[0]["price"] = dLastPrice;
                                    tmpSelect[0]["price_novat"] = dLastPrice_NoVat;
                                    tmpSelect[0].AcceptChanges();
                                }
                                // The layer was already consumed in this pass at the old price, so
                                // costs derived from it are stale and nRec asks for another pass.
                                // An unconsumed layer is corrected in place and used at the new
                                // price later in this same pass.
                                if (int.Parse(selectnums[j]["InYn"].ToString()) == 1)
                                {
                                    selectnums[j]["price"] = dLastPrice;
                                    selectnums[j]["price_novat"] = dLastPrice_NoVat;

                                    selectnums[j].AcceptChanges();

                                    nRec++;
                                    break;
                                }
                                else
                                {
                                    selectnums[j]["price"] = dLastPrice;
                                    selectnums[j]["price_novat"] = dLastPrice_NoVat;

                                    selectnums[j].AcceptChanges();

                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        #region ## 출고단가 계산시 노란색 셀 처리 시작 ##

                        // 재고가 되는 면 빼기
                        strQuery = string.Empty;
                        // Ordinary outflow: consume layers of this product and site that still
                        // hold stock, in first-in-first-out order.
                        strQuery = " qty > 0";
                        strQuery = strQuery + " and pcode = " + dr["pcode"].ToString();
                        strQuery = strQuery + " and scode = " + dr["scode"].ToString();

                        DataRow[] selectnum = dtIn.Select(strQuery, "pcode, scode, dealdate, part, midx, seq");

                        // No layer has stock left. The outflow is costed at the price of the
                        // newest layer for the pair, or at bprice if the pair has no layer at all.
                        if (selectnum.Length == 0)
                        {
                            #region # 출고된 품목이 기초재고 상품 혹은 재고량에 출고량이 없을 경우 #

                            strQuery = string.Empty;
                            strQuery = "pcode = " + dr["pcode"].ToString();
                            strQuery = strQuery + " and scode = " + dr["scode"].ToString();

                            // Sorted by date descending, so the first row is the newest layer. It
                            // is marked consumed so that a later price correction to it triggers a
                            // rerun.
                            DataRow[] selectnum2 = dtIn.Select(strQuery, "pcode, scode, dealdate desc");
                            //재고량에 없는 상품의 출고일 경우
                            if (selectnum2.Length == 0)
                            {
                                // No receipt of this product at this site: both the VAT and no-VAT
                                // prices take bprice, e.g. 7 units at bprice 150 cost 1050.
                                dLastPrice = (double)dr["bprice"];
                                dLastPrice_NoVat = (double)dr["bprice"];
                            }
                            else
                            {
                                dLastPrice = (double)selectnum2[0]["price"];
                                dLastPrice_NoVat = (double)selectnum2[0]["price_novat"];
                                selectnum2[0]["InYn"] = 1;
                            }

                            dPriceData = dPriceData + (dLastPrice * dOutput);
                            dPriceData_NoVat = dPriceData_NoVat + (dLastPrice_NoVat * dOutput);

                            #endregion
                        }
                        else
                        {
                            // Example: outflow 7 against layers 5 at 100 and 10 at 120 costs 5×100
                            // + 2×120 = 740. The layers end at 0 and 8, and dLastPrice becomes
                            // 120.
                            for (int j = 0; j < selectnum.Length; j++)
                            {
                                dMoon = (double)selectnum[j]["qty"];
                                selectnum[j]["InYn"] = 1;
                                // With a negative quantity this branch always holds, so dMoon
                                // takes the negative amount. Example: -2 raises the first layer's
                                // stock by 2, costs it at that layer's price, and leaves dOutput
                                // 0.
                                if (dOutput <= dMoon)
                                {
                                    dMoon = dOutput;
                                }

                                if ((double)selectnum[j]["qty"] > 0)
                                {
                                    //단가*출고수
                                    dPriceData = dPriceData + ((double)selectnum[j]["price"] * dMoon);
                                    dLastPrice = (double)selectnum[j]["price"];

                                    dPriceData_NoVat = dPriceData_NoVat + ((double)selectnum[j]["price_novat"] * dMoon);
                                    dLastPrice_NoVat = (double)selectnum[j]["price_novat"];
                                    bInYn = true;
                                }
                                else
                                {
                                    if (dLastPrice > 0)
                                    {
                                        dPriceData = dPriceData + (dLastPrice * dOutput);
                                        dPriceData_NoVat = dPriceData_NoVat + (dLastPrice_NoVat * dOutput);
                                    }
                                }

                                // Reduces the layer in dtIn only; dtInTemp keeps the loaded
                                // quantity for the next pass.
                                selectnum[j]["qty"] = (double)selectnum[j]["qty"] - dMoon;
                                // Commits each layer change as soon as it is made.
                                dtIn.AcceptChanges();

                                dOutput = dOutput - dMoon;

                                if (dOutput == 0)
                                {
                                    //재고를 다 차감 한 경우 종료
                                    break;
                                }
                            }

                            // Quantity was left over after all layers ran out. It is costed at the
                            // last layer price used for this product/site (dLastPrice carries over
                            // between rows), or at bprice if none has been found yet.
                            if (dOutput > 0)
                            {
                                if (dLastPrice == -1)
                                {
                                    dLastPrice = (double)dr["bprice"];
                                    dLastPrice_NoVat = (double)dr["bprice"];
                                }

                                // Example: only a layer of 5 at 100 for an outflow of 7 gives 500
                                // from the layer plus 2 × 100 for the leftover, 700 in total.
                                dPriceData = dPriceData + (dLastPrice * dOutput);
                                dPriceData_NoVat = dPriceData_NoVat + (dLastPrice_NoVat * dOutput);
                            }
                        }

                        #endregion
                    }
                    #endregion

                    #region 원가 가져오기
                    #region ### 원가 가져오기 시작###
                    // Writes the cost to the table that owns the outflow, chosen by maintype.
                    // Maintypes without a case (for example 5) are costed but not written.
                    switch (tmpMainType)
                    {
                        //출고일때...
                        case "1":
                            //바로 위에서 노란셀의 처리에 해당하는 출고일때 여러상품에서 출고된 경우
                            #region # 테이블: sale_d_set, sale_d #

                            if (bInYn == false)
                            {
                                // Fallback when neither a layer nor a source sale set a cost and
                                // the total is still 0. Example: no layer with stock and a newest
                                // layer priced 0 give a cost of qty × bprice instead.
                                if (dPriceData == 0)
                                {
                                    dPriceData = (double)dr["qty"] * (double)dr["bprice"];
                                    dPriceData_NoVat = (double)dr["qty"] * (double)dr["bprice"];
                                }
                            }
                            #region # 테이블:sale_d_set #
                            // Set component: its own cost goes to sale_d_set, and the parent
                            // sale_d line is then rebuilt from all of its components.
                            if (dr["pcode"].ToString() != dr["setcode"].ToString())
                            {
                                strQuerys = string.Empty;
                                strQuerys = " update sale_d_set set";
                                strQuerys = strQuerys + " cost_amt_backf = " + dPriceData.ToString();
                                strQuerys = strQuerys
                                + " ,cost_amt_backf_novat = " + dPriceData_NoVat.ToString()
                                + " where "
                                + " midx = " + dr["midx"]?.ToString()
                                + " and seq = " + dr["seq"]?.ToString()
                                + " and pcode = " + dr["pcode"]?.ToString();

                                // The component row must be written before the sum below reads it,
                                // or the sale_d total would miss this component.
                                GVar.Db.ExecuteNonQuerySilent(strQuerys);
                            #endregion
                                #region # 테이블:sale_d #

                                OutInCompPrice = 0;
                                OutInCompPrice_novat = 0;

                                strQuerys = string.Empty;

                                // The null-safe sum is written per database kind. Either form
                                // returns 0 when the line has no component rows.
                                if (Program.G_DBKIND == "MYSQL")
                                {
                                    strQuerys = " SELECT IFNULL(SUM(a.cost_amt_backf),0) as cost_amt_backf";
                                }
                                else
                                {
                                    strQuerys = " SELECT IIF(ISNULL(SUM(a.cost_amt_backf)), 0, sum(a.cost_amt_backf)) as cost_amt_backf";
                                }

                                strQuerys = strQuerys + " FROM sale_d_set AS a";
                                strQuerys = strQuerys + " WHERE";
                                strQuerys = strQuerys + " a.midx = " + dr["midx"]?.ToString();
                                strQuerys = strQuerys + " AND a.seq = " + dr["seq"]?.ToString();

                                // Sum of the components' VAT costs for this sale line, e.g.
                                // components at 300 and 450 give 750.
                                OutInCompPrice = double.Parse(GVar.Db.ExecuteScalar(strQuerys));


                                strQuerys = string.Empty;

                                if (Program.G_DBKIND == "MYSQL")
                                {
                                    strQuerys = " SELECT IFNULL(SUM(a.cost_amt_backf_novat),0) as cost_amt_backf_novat";
                                }
                                else
                                {
                                    strQuerys = " SELECT IIF(ISNULL(SUM(a.cost_amt_backf_novat)), 0, sum(a.cost_amt_backf_novat)) as cost_amt_backf_novat";
                                }

                                strQuerys = strQuerys + " FROM sale_d_set AS a";
                                strQuerys = strQuerys + " WHERE";
                                strQuerys = strQuerys + " a.midx = " + dr["midx"]?.ToString();
                                strQuerys = strQuerys + " AND a.seq = " + dr["seq"]?.ToString();


                                OutInCompPrice_novat = double.Parse(GVar.Db.ExecuteScalar(strQuerys));

                                // sale_d set가 아닌 sale_d 테이블에 단가계산 데이터 업데이트
                                strQuerys = string.Empty;
                                // sale_d gets the sum of every component's current cost.
                                // Components not yet recomputed in this run still count with their
                                // stored value.
                                strQuerys = " update sale_d set";
                                strQuerys = strQuerys + " cost_amt_backf = " + OutInCompPrice.ToString();
                                strQuerys = strQuerys + " ,cost_amt_backf_novat = " + OutInCompPrice_novat.ToString();
                                // Assigning data_updated to itself leaves that column as it was on
                                // this costing write.
                                strQuerys = strQuerys + " ,data_updated = data_updated ";
                                strQuerys = strQuerys + " where ";
                                strQuerys = strQuerys + " midx = " + dr["midx"]?.ToString();
                                strQuerys = strQuerys + " and seq = " + dr["seq"]?.ToString();

                                GVar.Db.ExecuteNonQuerySilent(strQuerys);
                                #endregion
                            }
                            else
                            {
                                #region # 노란셀 처리가 아닌 일반적인 출고 누적 #

                                // Plain product sale: the line stores the total cost of this
                                // outflow directly.
                                strQuerys = string.Empty;
                                strQuerys = " update sale_d set";
                                strQuerys = strQuerys + " cost_amt_backf = " + dPriceData.ToString();
                                strQuerys = strQuerys + " ,cost_amt_backf_novat = " + dPriceData_NoVat.ToString();
                                strQuerys = strQuerys + " ,data_updated = data_updated ";
                                strQuerys = strQuerys + " where ";
                                strQuerys = strQuerys + " midx = " + dr["midx"]?.ToString();
                                strQuerys = strQuerys + " and seq = " + dr["seq"]?.ToString();

                                GVar.Db.ExecuteNonQuerySilent(strQuerys);

                                #endregion
                            }
                            break;
                        #endregion
                        case "2":
                            #region # 원가 가져오기 #
                            // The total becomes a whole-unit price, e.g. 740 over 7 gives 105.71,
                            // which rounds to 106. Math.Round without a mode rounds halves to
                            // even, so 102.5 gives 102.
                            double dMovePrice = Math.Round((dPriceData / dTemp), 0);
                            double dMovePrice_NoVat = Math.Round((dPriceData_NoVat / dTemp), 0);

                            // stock_move 테이블 단가계산 데이터 업데이트
                            strQuerys = string.Empty;
                            strQuerys = " update stock_move set";
                            strQuerys = strQuerys + " price_backf = " + dMovePrice.ToString();
                            strQuerys = strQuerys + " ,price_backf_novat = " + dMovePrice_NoVat.ToString();
                            strQuerys = strQuerys + " , data_updated = data_updated ";
                            strQuerys = strQuerys + " where ";
                            strQuerys = strQuerys + " nidx = " + dr["midx"]?.ToString();
                            // Updates only rows whose price actually changes. A positive affected
                            // count therefore means the move price changed and its receiving side
                            // must follow.
                            strQuerys = strQuerys + " and price_backf <> " + dMovePrice.ToString();

                            if (GVar.Db.ExecuteNonQuerySilent(strQuerys) > 0)
                            {
                                // The receiving side of the move is the part 2 receipt with the
                                // same midx.
                                query = string.Empty;
                                query = "midx = " + dr["midx"]?.ToString();
                                query = query + " and part = 2";

                                DataRow[] selectnums = dtIn.Select(query, "pcode, scode, dealdate, part, midx, seq");
                                if (selectnums.Length == 0)
                                {
                                    // continue moves on to the next outflow; the switch is the
                                    // last statement of the loop body, so nothing is skipped.
                                    continue;
                                }
                                else
                                {
                                    for (int j = 0; j < selectnums.Length; j++)
                                    {
                                        // Compared at one decimal. Only the first differing row is
                                        // updated, since both paths below end in break.
                                        if (Math.Round(double.Parse(selectnums[j]["price"].ToString()), 1) != Math.Round(dMovePrice, 1))
                                        {
                                            //탐색조건 변조
                                            strQuerys = string.Empty;
                                            // Updates dtInTemp through keynum so that the next
                                            // pass receives the moved goods at the new price.
                                            strQuerys = "keynum = " + selectnums[j]["keynum"].ToString();

                                            DataRow[] tmpSelect = dtInTemp.Select(strQuerys);
                                            if (tmpSelect.Length == 1)
                                            {
                                                tmpSelect[0]["price"] = dMovePrice;
                                                tmpSelect[0]["price_novat"] = dMovePrice_NoVat;
                                                tmpSelect[0].AcceptChanges();
                                            }
                                            // The receiving layer was already consumed at the old
                                            // price in this pass, so nRec asks for a rerun.
                                            if (int.Parse(selectnums[j]["InYn"].ToString()) == 1)
                                            {
                                                selectnums[j]["price"] = dMovePrice;
                                                selectnums[j]["price_novat"] = dMovePrice_NoVat;

                                                selectnums[j].AcceptChanges();

                                                nRec++;
                                                break;
                                            }
                                            else
                                            {
                                                selectnums[j]["price"] = dMovePrice;
                                                selectnums[j]["price_novat"] = dMovePrice_NoVat;

                                                selectnums[j].AcceptChanges();

                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        #endregion
                        case "3":
                            #region # 원가 가져오기 #
                            strQuerys = string.Empty;
                            strQuerys = " update stock_edit set";
                            strQuerys = strQuerys + " price_backf =" + Math.Round((dPriceData / dTemp), 0).ToString();
                            strQuerys = strQuerys + " ,price_backf_novat =" + Math.Round((dPriceData_NoVat / dTemp), 0).ToString();
                            strQuerys = strQuerys + " where ";
                            strQuerys = strQuerys + " nidx = " + dr["midx"]?.ToString();

                            GVar.Db.ExecuteNonQuerySilent(strQuerys);
                            break;
                        #endregion
                        case "4":
                            #region # 원가 가져오기 #
                            // Production costing is off: the row is skipped and nothing is
                            // written.
                            if (!Program.G_JEGO3YN || !Program.G_bCalcMake)
                            {
                                continue;
                            }

                            // seq 0 is the production master line; its price is written directly.
                            if (dr["seq"].ToString() == "0")
                            {
                                query = " update makelist_m set";
                                query = query + " price_backf =" + Math.Round((dPriceData / dTemp), 0);
                                query = query + " ,price_backf_novat =" + Math.Round((dPriceData_NoVat / dTemp), 0);
                                query = query + " where ";
                                query = query + " midx = " + dr["midx"].ToString();

                                GVar.Db.ExecuteNonQuerySilent(query);
                            }
                            else
                            {
                                query = " update makelist_d set";
                                query = query + " price_backf =" + Math.Round((dPriceData / dTemp), 0);
                                query = query + " , price_backf_novat =" + Math.Round((dPriceData_NoVat / dTemp), 0);
                                query = query + " , data_updated = data_updated";
                                query = query + " where ";
                                query = query + " midx = " + dr["midx"].ToString();
                                query = query + " AND seq = " + dr["seq"].ToString();

                                // A material line changed: UpdateMastPrice_F rebuilds the master
                                // and returns its new unit prices in dOutPrice and
                                // dOutPrice_NoVat.
                                if (GVar.Db.ExecuteNonQuerySilent(query) > 0)
                                {
                                    UpdateMastPrice_F(dr["midx"].ToString(), out dOutPrice, out dOutPrice_NoVat);

                                    query = string.Empty;
                                    query = "midx = " + dr["midx"].ToString();
                                    query = query + " and seq = 0";
                                    query = query + " and part = 4";

                                    // The production's output receipt, keyed by midx with seq 0
                                    // and part 4. If it is missing or already matches at one
                                    // decimal, nothing more is done.
                                    DataRow[] selectnums = dtIn.Select(query, "pcode, scode, dealdate, part, midx, seq");
                                    if (selectnums.Length == 0 || Math.Round(
                                        double.Parse(selectnums[0]["price"].ToString()), 1) == Math.Round(dOutPrice, 1))
                                    {
                                        continue;
                                    }

                                    //탐색조건 변조
                                    strQuerys = string.Empty;
                                    strQuerys = "keynum = " + selectnums[0]["keynum"].ToString();

                                    DataRow[] tmpSelect = dtInTemp.Select(strQuerys);
                                    // Only dtInTemp is changed, not dtIn, so the new output price
                                    // applies from the next pass. bBoru3120Put asks for that pass.
                                    if (tmpSelect.Length != 0)
                                    {
                                        tmpSelect[0]["price"] = dOutPrice;
                                        tmpSelect[0]["price_novat"] = dOutPrice_NoVat;
                                        bBoru3120Put = true;
                                    }
                                }
                            }
                            #endregion
                            break;
                        case "6":
                            // Order work lines are written only when the G_WORIYN option is on,
                            // keyed by midx, seq and wseq.
                            if (Program.G_WORIYN)
                            {
                                query = " update makeord_wori_w set";
                                query = query + " price_backf =" + Math.Round((dPriceData / dTemp), 0);
                                query = query + " , price_backf_novat =" + Math.Round((dPriceData_NoVat / dTemp), 0);
                                query = query + " , data_updated = data_updated";
                                query = query + " where ";
                                query = query + " midx = " + dr["midx"].ToString();
                                query = query + " AND seq = " + dr["seq"].ToString();
                                query = query + " AND wseq = " + dr["wseq"].ToString();

                                GVar.Db.ExecuteNonQuerySilent(query);
                            }
                            break;
                    }
                    #endregion
                    #endregion
                }
                #endregion

                // A pass that rewrote a consumed layer is repeated while the limit lasts: up to 10
                // extra passes in total, each starting again from dtInTemp.
                if (nRecLimit > 0 && nRec > 0)
                {
                    nRec = 0;
                    nRecLimit--;            //while loop 문에 걸리지 않게 하기 위해서
                    //한번 더 돌리기 위해서 다시 변조
                }
                else
                {
                    //생산은 두번 돌려준다.
                    if (Program.G_JEGO3YN && Program.G_bCalcMake && bBoru3120Put)
                    {
                        // Production reruns continue while nReTryCount, counted over all passes
                        // from 0, is below 3. When it reaches 3 the loop ends even if the output
                        // price changed again.
                        bBoru3120Put = false;

                        if (nReTryCount >= 3)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // No stale layer and no pending production change: the costs written in
                        // this pass stand.
                        break;
                    }
                }
            }

        }

        #endregion

        #endregion

        /// <summary>
        /// What an each-product Ver3 calculation of _sPcode at office _iOcode from _dtDate reads:
        /// the closing month and its first day, the day before _dtDate, the product kind (1 single,
        /// 2 set) and the filters of the table builders. A parent with exactly one child is
        /// costed as that child, so _sPcode becomes the child's code.
        /// </summary>
        private void SetEachCalc_Ver3(int _iOcode, ref string _sPcode, DateTime _dtDate, out int nProdType,
            out string dLastMonth, out string dLastDate, out string DCompDate,
            out string strQuery, out string strPcodeIn, out string strQuery3020Part, out string sb_boru_query)
        {
            // The defaults cover a missing product: single kind with no extra codes.
            nProdType = 1;
            string sbCode = string.Empty;
            string BoxCode = string.Empty;
            DataTable dtPcodeList = null;

            // 이전 매입마감월 (ex. 이전 마감월이 2010-11로 표시)
            string LastMonth = GetLastBeginMonth_Ver3(_dtDate);



            // 이전 매입마감월로 변경
            if (LastMonth != "0000-00")
            {
                // Example: a closing month of "2010-11" gives dLastMonth "201011" and dLastDate
                // "2010-11-01".
                dLastMonth = LastMonth.Replace("-", "");
                dLastDate = LastMonth + "-01";
            }
            else
            {
                dLastMonth = "0";
                // "0000-00" means no closing month. The start date then becomes a floor date
                // written per database kind, so the receipt reads begin at the earliest data.
                if (Program.G_DBKIND == "MYSQL")
                {
                    dLastDate = "0000-00-00";
                }
                else
                {
                    dLastDate = "0000-01-01";
                }
            }

            // 출고 내역 셋팅 시작 비교일자-1
            DateTime tempDate = _dtDate.AddDays(-1);
            // The day before _dtDate, e.g. 2011-01-05 gives "2011-01-04". Earlier outflows are
            // read up to this day.
            tempDate = tempDate.Date;
            DCompDate = tempDate.ToString("yyyy-MM-dd");





            //11.17 상품이 속으로 들어있는지 확인
            string strPcodeInQuery = string.Empty;
            string sTqueryChkPcodeInYn = string.Empty;

            // _sPcode is spliced into the SQL as text, so it must be a bare numeric code.
            sTqueryChkPcodeInYn = "SELECT set_yn, boru_code, box_code FROM product_m WHERE code = " + _sPcode;

            dtPcodeList = GVar.Db.GetDataTable(sTqueryChkPcodeInYn, true);
            if (dtPcodeList == null)
            {
                nProdType = 1;
                sbCode = string.Empty;
                BoxCode = string.Empty;
            }
            else
            {
                // Exactly one product row decides the kind. Zero or several rows fall through to
                // the single kind with no extra codes.
                if (dtPcodeList.Rows.Count == 1)
                {
                    // Single product. Its boru and box codes also go into the filters below; a
                    // null column becomes an empty string through ToString and is treated as
                    // absent.
                    if (int.Parse(dtPcodeList.Rows[0]["set_yn"].ToString()) == 0)
                    {
                        nProdType = 1;
                        sbCode = dtPcodeList.Rows[0]["boru_code"].ToString();
                        BoxCode = dtPcodeList.Rows[0]["box_code"].ToString();


                    }
                    else if (int.Parse(dtPcodeList.Rows[0]["set_yn"].ToString()) == 1)
                    {
                        // Set product. The child list is the union of its children, the children's
                        // boru codes and the children's box codes, with nulls as 0, grouped so
                        // each code appears once.
                        nProdType = 2;
                        sbCode = string.Empty;
                        BoxCode = string.Empty;



                        #region # 쿼리 셋팅#
                        strPcodeInQuery = " SELECT a.child_pcode FROM";
                        strPcodeInQuery = strPcodeInQuery + " (SELECT a.child_pcode";
                        strPcodeInQuery = strPcodeInQuery + " FROM product_set AS a";
                        strPcodeInQuery = strPcodeInQuery + " WHERE a.parent_pcode = " + _sPcode;
                        strPcodeInQuery = strPcodeInQuery + " GROUP BY a.child_pcode";
                        strPcodeInQuery = strPcodeInQuery + " UNION all";
                        strPcodeInQuery = strPcodeInQuery + " SELECT ";
                        if (Program.G_DBKIND == "MYSQL")
                        {
                            strPcodeInQuery = strPcodeInQuery + " IFNULL(a.boru_code, 0) AS child_pcode ";
                        }
                        else
                        {
                            strPcodeInQuery = strPcodeInQuery + " IIF(ISNULL(a.boru_code), 0, a.boru_code) as child_pcode ";
                        }
                        strPcodeInQuery = strPcodeInQuery + " from product_m AS a";
                        strPcodeInQuery = strPcodeInQuery + " INNER JOIN";
                        strPcodeInQuery = strPcodeInQuery + " (SELECT a.child_pcode";
                        strPcodeInQuery = strPcodeInQuery + " FROM product_set AS a";
                        strPcodeInQuery = strPcodeInQuery + " WHERE a.parent_pcode = " + _sPcode;
                        strPcodeInQuery = strPcodeInQuery + " GROUP BY a.child_pcode) AS b ON a.code = b.child_pcode";
                        strPcodeInQuery = strPcodeInQuery + " UNION ALL";
                        strPcodeInQuery = strPcodeInQuery + " SELECT ";

                        if (Program.G_DBKIND == "MYSQL")
                        {
                            strPcodeInQuery = strPcodeInQuery + " IFNULL(a.box_code ,0)  AS child_pcode ";
                        }
                        else
                        {
                            strPcodeInQuery = strPcodeInQuery + " IIF(ISNULL(a.box_code), 0, a.box_code) as child_pcode ";
                        }
                        strPcodeInQuery = strPcodeInQuery + " from product_m AS a";
                        strPcodeInQuery = strPcodeInQuery + " INNER JOIN";
                        strPcodeInQuery = strPcodeInQuery + " (SELECT a.child_pcode";
                        strPcodeInQuery = strPcodeInQuery + " FROM product_set AS a";
                        strPcodeInQuery = strPcodeInQuery + " WHERE a.parent_pcode = " + _sPcode;
                        strPcodeInQuery = strPcodeInQuery + " GROUP BY a.child_pcode) AS b ON a.code = b.child_pcode) AS a";
                        strPcodeInQuery = strPcodeInQuery + " GROUP BY a.child_pcode";
                        #endregion # 쿼리 셋팅#
                    }
                    else
                    {
                        // Any other set_yn value: the product's children are looked up, and the
                        // kind stays set unless exactly one child is found.
                        dtPcodeList = null;

                        nProdType = 2;

                        sTqueryChkPcodeInYn = "SELECT a.code, a.boru_code, a.box_code FROM product_m AS a";
                        sTqueryChkPcodeInYn = sTqueryChkPcodeInYn + " INNER JOIN(SELECT a.child_pcode FROM product_set AS a";
                        sTqueryChkPcodeInYn = sTqueryChkPcodeInYn + " WHERE";
                        sTqueryChkPcodeInYn = sTqueryChkPcodeInYn + " a.parent_pcode = " + _sPcode;
                        sTqueryChkPcodeInYn = sTqueryChkPcodeInYn + " ) AS b ON a.code = b.child_pcode";

                        sbCode = string.Empty;
                        BoxCode = string.Empty;

                        dtPcodeList = GVar.Db.GetDataTable(sTqueryChkPcodeInYn, true);

                        if (dtPcodeList != null)
                        {
                            // Exactly one child: the product is costed as that single child. The
                            // new code flows back to the caller through ref, together with the
                            // child's boru and box codes.
                            if (dtPcodeList.Rows.Count == 1)
                            {
                                nProdType = 1;
                                _sPcode = dtPcodeList.Rows[0]["code"].ToString();
                                sbCode = dtPcodeList.Rows[0]["boru_code"].ToString();
                                BoxCode = dtPcodeList.Rows[0]["box_code"].ToString();
                            }
                        }
                    }
                }
                else
                {
                    // The product row was not found exactly once: treat it as single with no extra
                    // codes.
                    nProdType = 1;
                    sbCode = string.Empty;
                    BoxCode = string.Empty;
                }
            }


            strQuery = string.Empty;
            strQuery3020Part = string.Empty;
            strPcodeIn = string.Empty;



            sb_boru_query = string.Empty;

            // Without a child list, sb_boru_query selects the children of _sPcode and of each
            // non-empty boru or box code. For a set whose children were not listed this is only
            // the parent's children.
            if (strPcodeInQuery == string.Empty)
            {
                sb_boru_query = " AND d.pcode in (SELECT a.child_pcode";
                sb_boru_query = sb_boru_query + " FROM product_set AS a";
                sb_boru_query = sb_boru_query + " WHERE";
                if (sbCode == string.Empty && BoxCode == string.Empty)
                {
                    sb_boru_query = sb_boru_query + " a.parent_pcode = " + _sPcode;
                }
                else if (sbCode != string.Empty && BoxCode == string.Empty)
                {
                    sb_boru_query = sb_boru_query + "(a.parent_pcode = " + _sPcode;
                    sb_boru_query = sb_boru_query + " OR a.parent_pcode = " + sbCode;
                    sb_boru_query = sb_boru_query + ")";
                }
                else if (sbCode == string.Empty && BoxCode != string.Empty)
                {
                    sb_boru_query = sb_boru_query + "(a.parent_pcode = " + _sPcode;
                    sb_boru_query = sb_boru_query + " OR a.parent_pcode = " + BoxCode;
                    sb_boru_query = sb_boru_query + ")";
                }
                else if (sbCode != string.Empty && BoxCode != string.Empty)
                {
                    sb_boru_query = sb_boru_query + "(a.parent_pcode = " + _sPcode;
                    sb_boru_query = sb_boru_query + " OR a.parent_pcode = " + sbCode;
                    sb_boru_query = sb_boru_query + " OR a.parent_pcode = " + BoxCode;
                    sb_boru_query = sb_boru_query + ")";
                }

                // Groups by child code so each child appears once in the IN list.
                sb_boru_query = sb_boru_query + " GROUP BY a.child_pcode)";
            }
            else
            {
                // For a set, the filter uses the child list built above directly.
                sb_boru_query = " AND d.pcode in (";
                sb_boru_query = sb_boru_query + strPcodeInQuery;
                sb_boru_query = sb_boru_query + " )";
            }






            // 쿼리문 셋팅
            strQuery = " AND s.ocode = " + _iOcode.ToString();
            // Every fragment starts with " AND" so callers can append it after their own WHERE
            // conditions. It uses the aliases s and d.
            strQuery = strQuery + " AND d.pcode <> 1";

            strPcodeIn = string.Empty;

            // A single product matches its own code plus any boru and box codes. Example: with
            // only a boru code, the fragment becomes " AND (d.pcode = X OR d.pcode = B)".
            if (strPcodeInQuery == string.Empty)
            {
                if (sbCode == string.Empty && BoxCode == string.Empty)
                {
                    strPcodeIn = " AND d.pcode = " + _sPcode;
                }
                else if (sbCode != string.Empty && BoxCode == string.Empty)
                {
                    strPcodeIn = " AND (d.pcode = " + _sPcode;
                    strPcodeIn = strPcodeIn + " OR d.pcode = " + sbCode;
                    strPcodeIn = strPcodeIn + ")";
                }
                else if (sbCode == string.Empty && BoxCode != string.Empty)
                {
                    strPcodeIn = " AND (d.pcode = " + _sPcode;
                    strPcodeIn = strPcodeIn + " OR d.pcode = " + BoxCode;
                    strPcodeIn = strPcodeIn + ")";
                }
                else if (sbCode != string.Empty && BoxCode != string.Empty)
                {
                    strPcodeIn = " AND (d.pcode = " + _sPcode;
                    strPcodeIn = strPcodeIn + " OR d.pcode = " + sbCode;
                    strPcodeIn = strPcodeIn + " OR d.pcode = " + BoxCode;
                    strPcodeIn = strPcodeIn + ")";
                }
            }
            else
            {
                // A set matches any listed child or the parent code itself.
                strPcodeIn = " AND (d.pcode in (";
                strPcodeIn = strPcodeIn + strPcodeInQuery;
                strPcodeIn = strPcodeIn + ")";
                strPcodeIn = strPcodeIn + " OR d.pcode = " + _sPcode;
                strPcodeIn = strPcodeIn + ")";
            }

            // Only the set kind gets this fragment; a single product leaves it empty.
            if (nProdType == 2)
            {
                strQuery3020Part = " AND d.pcode in ( select child_pcode from product_set as pset";
                strQuery3020Part = strQuery3020Part + " where pset.parent_pcode = " + _sPcode;
                strQuery3020Part = strQuery3020Part + ")";
            }
        }

        #region 이동평균 출고단가 계산

        /// <summary>
        /// Recomputes moving-average outgoing costs (the *_backa columns) for one product code at
        /// one site (_iOcode) from _dtDate on. The product kind and the filters are those of
        /// EachCalc_Ver3_General_FiFo; the costing is that of the moving-average worker
        /// (ProdCalcMutilThreadOnly1_Ver3.ProdCalc_MoveAvg_Ver3), run on this class's ledger fields
        /// through GetBeforeMovePrice_New: a single pass, in which a move prices its receiving side.
        /// </summary>
        protected void EachCalc_Ver3_General_MoveAvg(int _iOcode, string _sPcode, DateTime _dtDate)
        {
            string query = string.Empty;
            int nProdType;
            DataTable dtOut = null;

            // Resets the ledger fields that GetBeforeMovePrice_New reads. An early return below
            // therefore leaves them empty rather than holding data from another product.
            m_dTOutTable_Back = null;
            m_dTInTable_Back = null;
            m_dTOutBeforeTable_Back = null;
            m_dTMoveTable_Back = null;
            // Reset together with the tables so every call starts from the same state.
            m_iMoveSeq = 0;

            // Closing month, product kind and filters as for first-in-first-out.
            string dLastMonth, dLastDate, DCompDate;
            string strQuery, strPcodeIn, strQuery3020Part, sb_boru_query;
            SetEachCalc_Ver3(_iOcode, ref _sPcode, _dtDate, out nProdType, out dLastMonth, out dLastDate, out DCompDate,
                out strQuery, out strPcodeIn, out strQuery3020Part, out sb_boru_query);

            // 해당상품 단가계산 테이블 초기화 (calc type 1: the *_backa columns)
            SetCostInit_Each_Ver3(_dtDate, strQuery, strPcodeIn, 1);

            // 출고 내역 가져오기
            dtOut = GetOutDataTable_Ver3_Each(_iOcode, _dtDate.ToString("yyyy-MM-dd"), strQuery, strPcodeIn, strQuery3020Part, nProdType, sb_boru_query);
            // No outflows: return after the initialisation, with the member tables still null.
            if (dtOut == null)
            {
                return;
            }
            // A separate copy is kept in the member field; the loop below iterates the local
            // table.
            m_dTOutTable_Back = dtOut.Copy();

            // 입고 내역 가져오기 (calc type 1: moves and production come in at price_backa, returns at cost_amt_backa)
            m_dTInTable_Back = GetInDataTable_Ver3_Between(dLastDate, _dtDate.ToString("yyyy-MM-dd"), dLastMonth, _iOcode, strQuery, strPcodeIn, strQuery3020Part, nProdType, 1, sb_boru_query);
            // No receipts: return with m_dTOutTable_Back already set but the ledger not built.
            if (m_dTInTable_Back == null)
            {
                return;
            }

            // 마감일부터 출고일 전일까지의 출고 내역 (one row per outflow, replayed into the ledger below)
            m_dTOutBeforeTable_Back = GetOutDataTable_Ver3_Between(_iOcode, dLastDate, DCompDate, strQuery, strPcodeIn, strQuery3020Part, nProdType, sb_boru_query);

            #region # Move Table 셋팅 (as in ProdCalcMutilThreadOnly1_Ver3.SetMovePriceColumns) #
            // The ledger holds one snapshot per event (stock quantity, stock value, average, with
            // and without VAT); the highest seq of a pcode/scode is its current state.
            m_dTMoveTable_Back = new DataTable();
            // Direct casts elsewhere expect these exact types: int for seq, pcode and scode,
            // double for quantities and prices.
            m_dTMoveTable_Back.Columns.Add("seq", typeof(int));
            m_dTMoveTable_Back.Columns.Add("dealdate", typeof(string));
            m_dTMoveTable_Back.Columns.Add("pcode", typeof(int));
            m_dTMoveTable_Back.Columns.Add("scode", typeof(int));
            m_dTMoveTable_Back.Columns.Add("qty", typeof(double));
            m_dTMoveTable_Back.Columns.Add("jegoprice", typeof(double));
            m_dTMoveTable_Back.Columns.Add("avgprice", typeof(double));
            m_dTMoveTable_Back.Columns.Add("jegoprice_novat", typeof(double));
            m_dTMoveTable_Back.Columns.Add("avgprice_novat", typeof(double));

            // calctype 1 marks a receipt already folded into the ledger. Only the receipts' flag is
            // read (by GetBeforeMovePrice_New); the two outflow tables get it as the worker does.
            foreach (DataTable dtBack in new DataTable[] { m_dTOutTable_Back, m_dTInTable_Back, m_dTOutBeforeTable_Back })
            {
                // Only the earlier-outflow table can be null here, since the other two were
                // checked above.
                if (dtBack == null) continue;

                DataColumn dColumn = new DataColumn("calctype", typeof(int));
                dColumn.DefaultValue = 0;
                dtBack.Columns.Add(dColumn);
            }
            #endregion

            double dTemp = 0.0;         // 출고량
            double dPriceData = 0.0;    // 출고원가 (GetBeforeMovePrice_New returns the total, not a unit price)
            double dPriceData_NoVat = 0.0;
            double dSumPrice = 0.0;
            double dSumPrice_NoVat = 0.0;

            // 출고일 이전 출고 반영: the earlier outflows only move the ledger; their costs are dropped.
            if (m_dTOutBeforeTable_Back != null)
            {
                // Direct casts: pcode and scode must be int columns and qty a double column. Each
                // call both folds receipts up to that date and takes the quantity out, so dates
                // must come in order for the average to be right.
                foreach (DataRow dr in m_dTOutBeforeTable_Back.Rows)
                {
                    GetBeforeMovePrice_New((int)dr["pcode"], (int)dr["scode"],
                        Convert.ToDateTime(dr["dealdate"].ToString()).ToString("yyyy-MM-dd"),
                        (double)dr["qty"], out dPriceData, out dPriceData_NoVat);
                }
            }

            #region # 출고원가 계산 #
            // Each outflow first folds every receipt up to its date into the ledger, then takes its
            // quantity out at the current average. Only the stock on hand is costed: the part of an
            // issue beyond it gets no cost, and with no stock (or no receipt) the cost is 0.
            foreach (DataRow dr in dtOut.Rows)
            {
                // The signed quantity divides the returned total into unit prices for every case
                // except sales.
                dTemp = (double)dr["qty"];

                GetBeforeMovePrice_New((int)dr["pcode"], (int)dr["scode"],
                    Convert.ToDateTime(dr["dealdate"].ToString()).ToString("yyyy-MM-dd"),
                    dTemp, out dPriceData, out dPriceData_NoVat);

                switch (dr["maintype"].ToString())
                {
                    case "1":   //매출
                        // Set component: written with parameter placeholders instead of spliced
                        // values, in the order the ? marks appear.
                        if (dr["pcode"].ToString() != dr["setcode"].ToString())
                        {
                            // Set component: its cost goes to sale_d_set, and the sale_d line is
                            // set to the sum of all its components.
                            GVar.Db.ExecuteNonQuerySilent(" update sale_d_set set cost_amt_backa = ?, cost_amt_backa_novat = ?, data_updated = data_updated"
                                + " where midx = ? and seq = ? and pcode = ?", dPriceData, dPriceData_NoVat, dr["midx"], dr["seq"], dr["pcode"]);

                            // The null-safe sums are written per database kind and return 0 and 0
                            // when no component row exists.
                            if (Program.G_DBKIND == "MYSQL")
                            {
                                query = " SELECT IFNULL(SUM(a.cost_amt_backa),0), IFNULL(SUM(a.cost_amt_backa_novat),0)";
                            }
                            else
                            {
                                query = " SELECT IIF(ISNULL(SUM(a.cost_amt_backa)), 0, SUM(a.cost_amt_backa)), IIF(ISNULL(SUM(a.cost_amt_backa_novat)), 0, SUM(a.cost_amt_backa_novat))";
                            }
                            query = query + " FROM sale_d_set AS a WHERE a.midx = ? AND a.seq = ?";

                            DataTable dtSum = GVar.Db.GetDataTable(query, dr["midx"], dr["seq"]);
                            dSumPrice = Convert.ToDouble(dtSum.Rows[0][0]);
                            dSumPrice_NoVat = Convert.ToDouble(dtSum.Rows[0][1]);
                        }
                        else
                        {
                            // Plain product sale: the line stores this outflow's own total cost.
                            dSumPrice = dPriceData;
                            dSumPrice_NoVat = dPriceData_NoVat;
                        }

                        // Assigning data_updated to itself leaves that column as it was on this
                        // write.
                        GVar.Db.ExecuteNonQuerySilent(" update sale_d set cost_amt_backa = ?, cost_amt_backa_novat = ?, data_updated = data_updated where midx = ? and seq = ?",
                            dSumPrice, dSumPrice_NoVat, dr["midx"], dr["seq"]);
                        break;
                    case "2":   //이동
                        // Moves, adjustments, production and order work store a unit price rounded
                        // to a whole unit.
                        GVar.Db.ExecuteNonQuerySilent(" update stock_move set price_backa = ?, price_backa_novat = ?, data_updated = data_updated where nidx = ? and price_backa <> ?",
                            Math.Round(dPriceData / dTemp, 0), Math.Round(dPriceData_NoVat / dTemp, 0), dr["midx"], Math.Round(dPriceData / dTemp, 0));
                        // The move's receiving side (part 2) is folded into the other store's
                        // average at this price.
                        foreach (DataRow drIn in m_dTInTable_Back.Select("midx = " + dr["midx"]?.ToString() + " and part = 2"))
                        {
                            // Rewrites the in-memory receiving rows without AcceptChanges. The new
                            // price counts only for a row not yet folded into the ledger (calctype
                            // still 0), and no second pass follows.
                            drIn["price"] = Math.Round(dPriceData / dTemp, 0);
                            drIn["price_novat"] = Math.Round(dPriceData_NoVat / dTemp, 0);
                        }
                        break;
                    case "3":   //수정
                        GVar.Db.ExecuteNonQuerySilent(" update stock_edit set price_backa = ?, price_backa_novat = ? where nidx = ?",
                            Math.Round(dPriceData / dTemp, 0), Math.Round(dPriceData_NoVat / dTemp, 0), dr["midx"]);
                        break;
                    case "4":   //본생산
                        // Production costing is off: nothing is written for this row.
                        if (!Program.G_JEGO3YN || !Program.G_bCalcMake)
                        {
                            break;
                        }

                        // seq 0 is the production master line; any other seq is a consumed
                        // material line, after which the master's unit cost is rebuilt.
                        if (dr["seq"].ToString() == "0")
                        {
                            GVar.Db.ExecuteNonQuerySilent(" update makelist_m set price_backa = ?, price_backa_novat = ? where midx = ?",
                                Math.Round(dPriceData / dTemp, 0), Math.Round(dPriceData_NoVat / dTemp, 0), dr["midx"]);
                        }
                        else if (GVar.Db.ExecuteNonQuerySilent(" update makelist_d set price_backa = ?, price_backa_novat = ?, data_updated = data_updated where midx = ? AND seq = ?",
                            Math.Round(dPriceData / dTemp, 0), Math.Round(dPriceData_NoVat / dTemp, 0), dr["midx"], dr["seq"]) > 0)
                        {
                            // A material line changed, so UpdateMastPrice_A rebuilds the master's
                            // moving-average price. Unlike the first-in-first-out method, nothing
                            // here feeds that price back into the receipts.
                            UpdateMastPrice_A(dr["midx"].ToString());
                        }
                        break;
                    case "6":   //위오더
                        // Order work lines are written only when G_WORIYN is on, keyed by midx,
                        // seq and wseq.
                        if (Program.G_WORIYN)
                        {
                            GVar.Db.ExecuteNonQuerySilent(" update makeord_wori_w set price_backa = ?, price_backa_novat = ?, data_updated = data_updated where midx = ? AND seq = ? AND wseq = ?",
                                Math.Round(dPriceData / dTemp, 0), Math.Round(dPriceData_NoVat / dTemp, 0), dr["midx"], dr["seq"], dr["wseq"]);
                        }
                        break;
                }
            }
            #endregion
        }

        #endregion

    }
}
