/*
 * Works out moving-average stock cost for one product and location, and clears stored cost columns
 * before costs are worked out again. GetBeforeMovePrice_New takes unprocessed receipt rows from
 * m_dTInTable_Back that fall on or before a date and replays them in date order into running
 * balance rows appended to m_dTMoveTable_Back. It then charges the requested quantity at the
 * latest average and appends the remaining balance. The m_iMoveSeq counter orders those balance
 * rows, and receipts are flagged so a later call does not replay them. SetCostInit_Each_Ver3
 * builds UPDATE statements that zero cost columns dated on or after a cutoff in several tables.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace CaldeRel
{
    /// <summary>
    /// 재고 매입 원가 및 수익 계산 핵심 로직 클래스
    /// </summary>
    internal partial class RepairAndProdCalc
    {
        /// <summary>
        /// [핵심 로직 1] 특정 제품과 창고 조합에 대해, 특정 날짜(_datadate) 이전의 모든 입고/이동 내역을 바탕으로 
        /// 현재 재고의 이동평균단가(AvgPrice)를 실시간 계산하고, 이후 발생하는 출고량만큼 매출원가를 산출하는 메서드입니다.
        /// </summary>
        private void GetBeforeMovePrice_New(int _pcode, int _scode, string _datadate, double _qty, out double _dPrice, out double _dPrice_NoVat)
        {
            // [입력] _pcode: 제품 코드, _scode: 창고/거래처 코드, _datadate: 기준일자, _qty: 출고 요청 수량
            // [출력] _dPrice: 부가세 포함 원가, _dPrice_NoVat: 부가세 제외 원가

            _dPrice = 0;
            _dPrice_NoVat = 0;

            // 1. 입고 원천 데이터(m_dTInTable_Back)에서 조건에 맞는(해당 제품, 창고, 기준일 이전) 입고 행들을 추출
            List<DataRow> lTemp = new List<DataRow>();
            foreach (DataRow drOne in m_dTInTable_Back.Rows)
            {
                // Receipts with zero or negative quantity are skipped, so each replayed receipt
                // adds stock and the later division by the summed quantity has a positive addend.
                if ((double)drOne["qty"] <= 0) continue;

                // calctype이 0인 것만 가져옴. part 5는 제외.
                if ((int)drOne["calctype"] == 0 && Convert.ToInt32(drOne["part"]) != 5)
                {
                    // Dates are compared as text and include _datadate itself, so dealdate values
                    // and _datadate must share one sortable format for this filter and the sort
                    // below to follow calendar order.
                    if ((int)drOne["pcode"] == _pcode && (int)drOne["scode"] == _scode &&
                        String.Compare(drOne["dealdate"].ToString(), _datadate) <= 0)
                    {
                        lTemp.Add(drOne);
                    }
                }
            }

            // 2. 입고 데이터를 거래일자 오름차순으로 정렬 (원가 계산은 시간 흐름 순서대로 해야 함)
            lTemp.Sort(delegate (DataRow a, DataRow b)
            {
                // List.Sort is not stable, so receipts on the same date may be replayed in any
                // order. The final quantity and total after that date are the same either way,
                // because they are plain sums.
                return String.Compare(a["dealdate"].ToString(), b["dealdate"].ToString());
            });
            DataRow[] drInTable = lTemp.ToArray();

            // 3. 이동 테이블에서 기준일 이전의 마지막 잔액 행을 추출
            DataRow drLast = null;
            // Every balance row is scanned, including rows appended by earlier calls, because
            // those rows carry dates on or before the date they were posted for.
            foreach (DataRow drOne in m_dTMoveTable_Back.Rows)
            {
                if ((int)drOne["pcode"] == _pcode && (int)drOne["scode"] == _scode &&
                    String.Compare(drOne["dealdate"].ToString(), _datadate) <= 0)
                {
                    // The latest balance is chosen by highest seq, not by date, so the most
                    // recently appended row wins even when an older dealdate is stored on it.
                    if ((drLast == null) || ((int)drOne["seq"] > (int)drLast["seq"]))
                    {
                        drLast = drOne;
                    }
                }
            }

            // 4. 유입된 신규 입고 내역이 하나도 없다면, 이전 잔액(drLast)의 단가로 정산 후 즉시 리턴
            if (drInTable.Length == 0)
            {
                // With neither receipts nor a prior balance there is nothing to charge, and both
                // outputs stay 0.
                if (drLast == null) return; // 아무 내역 없음

                double dChangeQty = (double)drLast["qty"];
                // A zero or negative balance produces no cost and no new balance row.
                if (dChangeQty <= 0) return;

                double dAvgPrice = (double)drLast["avgprice"];
                double dAvgPrice_NoVat = (double)drLast["avgprice_novat"];

                // The issue is capped at the stock on hand. For example, a balance of 10 at
                // avgprice 110 with _qty 15 charges 10 × 110 = 1100. The other 5 units get no
                // cost, and the new balance quantity becomes 0.
                double dOutQty = Math.Min(dChangeQty, _qty);

                // 매출 원가 누적 (단가 x 출고량)
                _dPrice += dAvgPrice * dOutQty;
                _dPrice_NoVat += dAvgPrice_NoVat * dOutQty;

                // 남은 재고 수량 및 재계산된 단가 산출
                double dMoveQty = dChangeQty - dOutQty;
                // The remaining value is the stored total minus what was charged, not quantity
                // times the rounded average. This keeps the unrounded total and stops rounding
                // error from building up across issues.
                double dJegoPrice = (double)drLast["jegoprice"] - dAvgPrice * dOutQty;
                double dJegoPrice_NoVat = (double)drLast["jegoprice_novat"] - dAvgPrice_NoVat * dOutQty;

                // An empty balance stores an average of 0 instead of dividing by zero. Otherwise
                // the average is rounded to 2 decimals, while jegoprice keeps full precision.
                double dNewAvg = (dMoveQty == 0) ? 0 : Math.Round(dJegoPrice / dMoveQty, 2);
                double dNewAvg_NoVat = (dMoveQty == 0) ? 0 : Math.Round(dJegoPrice_NoVat / dMoveQty, 2);

                // 출고 후 남은 재고 상태를 스냅샷으로 저장
                DataRow newRow = m_dTMoveTable_Back.NewRow();
                // The counter is incremented before use, so this row becomes the latest for step 3
                // in later calls, provided the counter is already at or above the highest seq in
                // the table.
                m_iMoveSeq++;
                newRow["seq"] = m_iMoveSeq;
                // The post-issue balance is dated _datadate, so later calls with the same or a
                // later date find it.
                newRow["dealdate"] = _datadate;
                newRow["pcode"] = _pcode;
                newRow["scode"] = _scode;
                newRow["qty"] = dMoveQty;
                newRow["jegoprice"] = dJegoPrice;
                newRow["avgprice"] = dNewAvg;
                newRow["jegoprice_novat"] = dJegoPrice_NoVat;
                newRow["avgprice_novat"] = dNewAvg_NoVat;

                m_dTMoveTable_Back.Rows.Add(newRow);
                return; // 정산 완료
            }

            // 5. 순차적으로 입고 내역 루프 (수불 계산 수행)
            for (int i = 0; i < drInTable.Length; i++)
            {
                DataRow drChange = drInTable[i];

                if ((int)drChange["calctype"] == 0)
                {
                    double dChangeQty = (double)drChange["qty"];
                    double dChangePrice = (double)drChange["price"];
                    double dChangePrice_NoVat = (double)drChange["price_novat"];

                    // 5-1. 이동 데이터(잔액)가 전혀 없는 경우 (최초 입고 등)
                    if (drLast == null)
                    {
                        // The first receipt with no earlier balance starts the running balance at
                        // its own quantity and price.
                        DataRow newRow = m_dTMoveTable_Back.NewRow();
                        m_iMoveSeq++;
                        newRow["seq"] = m_iMoveSeq;
                        newRow["dealdate"] = drChange["dealdate"];
                        newRow["pcode"] = _pcode;
                        newRow["scode"] = _scode;
                        newRow["qty"] = dChangeQty;
                        newRow["jegoprice"] = dChangeQty * dChangePrice;
                        newRow["avgprice"] = dChangePrice;
                        newRow["jegoprice_novat"] = dChangeQty * dChangePrice_NoVat;
                        newRow["avgprice_novat"] = dChangePrice_NoVat;

                        m_dTMoveTable_Back.Rows.Add(newRow);
                        drLast = newRow;
                    }
                    // 5-2. 기존 잔액이 있는 경우 -> 이동평균법 수식 적용
                    else
                    {
                        // Worked example: a balance of 10 units worth 1000, plus a receipt of 5 at
                        // 130, gives 15 units worth 1650, so the new avgprice is 110.00.
                        double dHistQty = (double)drLast["qty"];      // 기존 재고 수량
                        double dHistPrice = (double)drLast["jegoprice"];     // 기존 재고 금액
                        double dHistPrice_NoVat = (double)drLast["jegoprice_novat"]; // 기존 재고 금액(VAT제외)

                        // 총 수량 및 총 금액 합산
                        double dRealQty = dHistQty + dChangeQty;
                        double dTotPrice = dHistPrice + (dChangeQty * dChangePrice);
                        double dTotPrice_NoVat = dHistPrice_NoVat + (dChangeQty * dChangePrice_NoVat);

                        DataRow newRow = m_dTMoveTable_Back.NewRow();
                        m_iMoveSeq++;
                        newRow["seq"] = m_iMoveSeq;
                        newRow["dealdate"] = drChange["dealdate"];
                        newRow["pcode"] = _pcode;
                        newRow["scode"] = _scode;
                        newRow["qty"] = dRealQty;
                        newRow["jegoprice"] = dTotPrice;
                        // The divisor is positive whenever the prior balance quantity is not
                        // negative, because only receipts with a positive qty reach this point.
                        newRow["avgprice"] = Math.Round(dTotPrice / dRealQty, 2); // 이동평균단가 확정
                        newRow["jegoprice_novat"] = dTotPrice_NoVat;
                        newRow["avgprice_novat"] = Math.Round(dTotPrice_NoVat / dRealQty, 2);

                        m_dTMoveTable_Back.Rows.Add(newRow);
                        // The new row replaces drLast, so each receipt builds on the balance left
                        // by the one before it.
                        drLast = newRow; // 다음 루프를 위한 최신 잔액 갱신
                    }

                    // 처리 완료된 행은 플래그를 변경
                    drChange["calctype"] = 1;
                }
            }

            // 6. 모든 최신 입고 반영 후, 당초 요청한 _qty(출고량) 만큼 매출 원가 배부
            if (drLast != null)
            {
                // This is the same charging step as the no-receipt branch, applied to the balance
                // after all receipts have been added. With the example above and _qty 4, _dPrice
                // gains 440 and the new balance is 11 units worth 1210, at an average of 110.
                double dChangeQty = (double)drLast["qty"];
                if (dChangeQty > 0)
                {
                    double dAvgPrice = (double)drLast["avgprice"];
                    double dAvgPrice_NoVat = (double)drLast["avgprice_novat"];

                    // Only this branch and the no-receipt branch add to the outputs, so each call
                    // charges at one average price.
                    double dOutQty = Math.Min(dChangeQty, _qty);
                    _dPrice += dAvgPrice * dOutQty;
                    _dPrice_NoVat += dAvgPrice_NoVat * dOutQty;

                    double dMoveQty = dChangeQty - dOutQty;
                    double dJegoPrice = (double)drLast["jegoprice"] - dAvgPrice * dOutQty;
                    double dJegoPrice_NoVat = (double)drLast["jegoprice_novat"] - dAvgPrice_NoVat * dOutQty;

                    DataRow newRow = m_dTMoveTable_Back.NewRow();
                    m_iMoveSeq++;
                    newRow["seq"] = m_iMoveSeq;
                    newRow["dealdate"] = _datadate;
                    newRow["pcode"] = _pcode;
                    newRow["scode"] = _scode;
                    newRow["qty"] = dMoveQty;
                    newRow["jegoprice"] = dJegoPrice;
                    newRow["avgprice"] = (dMoveQty == 0) ? 0 : Math.Round(dJegoPrice / dMoveQty, 2);
                    newRow["jegoprice_novat"] = dJegoPrice_NoVat;
                    newRow["avgprice_novat"] = (dMoveQty == 0) ? 0 : Math.Round(dJegoPrice_NoVat / dMoveQty, 2);

                    m_dTMoveTable_Back.Rows.Add(newRow);
                }
            }

            // The calctype changes are already in the row values. AcceptChanges marks every row of
            // the table as unchanged.
            m_dTInTable_Back.AcceptChanges(); // 처리 완료된 상태(calctype=1)로 DataRow 상태 커밋
        }

        /// <summary>
        /// [핵심 로직 2] 기준일 이후 데이터의 출고 원가 값을 초기화합니다.
        /// (원가 재계산을 위한 사전 작업 - Clear)
        /// </summary>
        private void SetCostInit_Each_Ver3(DateTime _dtDate_Sub, string _sWHERE, string _sWHERE_Prod, int _iCalcType)
        {
            string sSql = string.Empty;
            string sSql2 = string.Empty;

            // 1. 판매(sale_m, sale_d) 데이터의 출고 원가 초기화
            sSql = "";
            // Sale detail costs are zeroed through a join to the sale header, because the cutoff
            // date is stored on the header. _iCalcType 0 clears the backf columns, and any other
            // value clears the backa columns.
            sSql += " UPDATE sale_m AS s";
            sSql += " INNER JOIN sale_d AS d ON s.midx = d.midx SET";
            if (_iCalcType == 0) { sSql += " d.cost_amt_backf = 0"; sSql += " , d.cost_amt_backf_novat = 0"; }
            else { sSql += " d.cost_amt_backa = 0"; sSql += " , d.cost_amt_backa_novat = 0"; }
            // Assigning data_updated to itself leaves its value as it was. On MySQL, an explicit
            // assignment also stops a column with an ON UPDATE timestamp from being refreshed by
            // this statement.
            sSql += " , d.data_updated = d.data_updated ";
            sSql += " WHERE";
            // MySQL receives a quoted date string. Otherwise the date goes between # marks, the
            // date literal form of Access/Jet SQL. Rows dated on the cutoff day are included.
            if (Program.G_DBKIND == "MYSQL") sSql += " s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else sSql += " s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            // Detail lines with zero quantity are left untouched.
            sSql += " AND d.qty <> 0";
            // Both caller filters are appended as written after the other conditions, so each must
            // start with its own connective, such as AND, or be empty. They reference the aliases
            // s and d.
            sSql += _sWHERE; sSql += _sWHERE_Prod;
            GVar.Db.ExecuteNonQuerySilent(sSql);

            // 2. 묶음판매(sale_d_set) 원가 초기화
            sSql = "";
            // Set-component rows are matched through a derived table of sale midx values that pass
            // the same date, quantity and caller filters. A midx can appear once per matching
            // detail line, and extra matches only write the same zeros again.
            sSql += " UPDATE sale_d_set AS s";
            sSql += " INNER JOIN(";
            sSql += " SELECT s.midx";
            sSql += " FROM sale_m AS s";
            sSql += " INNER JOIN sale_d AS d ON s.midx = d.midx";
            sSql += " WHERE";
            if (Program.G_DBKIND == "MYSQL") sSql += " s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else sSql += " s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            sSql += " AND d.qty <> 0";
            sSql += _sWHERE; sSql += _sWHERE_Prod;
            sSql += " ) AS d ON s.midx = d.midx ";
            if (_iCalcType == 0) sSql += " SET s.cost_amt_backf = 0, s.cost_amt_backf_novat = 0 ";
            else sSql += " SET s.cost_amt_backa = 0, s.cost_amt_backa_novat = 0 ";
            sSql += " , s.data_updated = s.data_updated ";
            GVar.Db.ExecuteNonQuerySilent(sSql);

            // 3. 단순 재고이동(stock_move) 원가 초기화
            sSql = "";
            // Stock move rows carry their own date and quantity, so no join is needed.
            sSql += " UPDATE stock_move AS s SET";
            if (_iCalcType == 0) { sSql += " s.price_backf = 0"; sSql += " , s.price_backf_novat = 0"; }
            else { sSql += " s.price_backa = 0"; sSql += " , s.price_backa_novat = 0"; }
            sSql += " , data_updated = data_updated ";
            sSql += " WHERE";
            if (Program.G_DBKIND == "MYSQL") sSql += " s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else sSql += " s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            sSql += " AND s.qty <> 0";
            // Here the filter is written against the sale columns ocode and scode. stock_move
            // keeps these in ocode_o and scode_o. There is no d alias, so the product filters are
            // moved onto s.pcode.
            sSql2 = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sSql2 = sSql2.Replace("s.scode", "s.scode_o");
            sSql2 = sSql2.Replace("d.pcode", "s.pcode");
            sSql += sSql2;
            // The product filter only needs its detail alias moved onto the stock_move row.
            sSql2 = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sSql += sSql2;
            GVar.Db.ExecuteNonQuerySilent(sSql);

            // 4. 재고조정(stock_edit) 원가 초기화 (마이너스 조정만 해당)
            sSql = "";
            // Stock adjustments are cleared only for negative quantities, that is, stock
            // reductions.
            sSql += " UPDATE stock_edit AS s SET";
            if (_iCalcType == 0) { sSql += " s.price_backf = 0"; sSql += " , s.price_backf_novat = 0"; }
            else { sSql += " s.price_backa = 0"; sSql += " , s.price_backa_novat = 0"; }
            sSql += " WHERE";
            if (Program.G_DBKIND == "MYSQL") sSql += " s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            else sSql += " s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            sSql += " AND s.qty < 0";
            // Only d.pcode is renamed to the stock_edit alias. Other references in _sWHERE are
            // passed on unchanged.
            sSql2 = _sWHERE.Replace("d.pcode", "s.pcode");
            sSql += sSql2;
            sSql2 = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
            sSql += sSql2;
            GVar.Db.ExecuteNonQuerySilent(sSql);

            // 5. 생산(makelist) 원가 초기화 (모듈 사용 시)
            if (Program.G_JEGO3YN && Program.G_bCalcMake)
            {
                // This step runs only when both Program.G_JEGO3YN and Program.G_bCalcMake are set.
                sSql = "";
                sSql += " UPDATE makelist_m AS s SET";
                if (_iCalcType == 0) { sSql += " s.price_backf = 0"; sSql += " , s.price_backf_novat = 0"; }
                else { sSql += " s.price_backa = 0"; sSql += " , s.price_backa_novat = 0"; }
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") sSql += " s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
                else sSql += " s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
                sSql += " AND s.qty <> 0";
                // Headers with makemode 1 have their cost zeroed on the header row itself.
                sSql += " AND s.makemode = 1";
                sSql2 = _sWHERE.Replace("s.ocode", "s.ocode"); sSql2 = sSql2.Replace("d.pcode", "s.pcode");
                sSql += sSql2; sSql2 = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                sSql += sSql2;
                GVar.Db.ExecuteNonQuerySilent(sSql);

                // makelist_d 상세테이블 분리 초기화
                sSql = "";
                // For makemode 0 the cost sits on the makelist_d lines. These are zeroed through a
                // join to the header, which supplies the date.
                sSql += " UPDATE makelist_m AS s";
                sSql += " INNER JOIN makelist_d AS b ON s.midx = b.midx";
                sSql += " SET";
                if (_iCalcType == 0) { sSql += " b.price_backf = 0"; sSql += " , b.price_backf_novat = 0"; }
                else { sSql += " b.price_backa = 0"; sSql += " , b.price_backa_novat = 0"; }
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") sSql += " s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
                else sSql += " s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
                sSql += " AND b.qty <> 0";
                sSql += " AND s.makemode = 0";
                // The ocode and pcode filters are rewritten to the detail alias b, because these
                // columns are filtered on the detail line.
                sSql2 = _sWHERE.Replace("s.ocode", "b.ocode"); sSql2 = sSql2.Replace("d.pcode", "b.pcode");
                sSql += sSql2; sSql2 = _sWHERE_Prod.Replace("d.pcode", "b.pcode");
                sSql += sSql2;
                GVar.Db.ExecuteNonQuerySilent(sSql);
            }

            // 6. 주문(WORI) 원가 초기화 (모듈 사용 시)
            if (Program.G_WORIYN)
            {
                // Only when Program.G_WORIYN is set are makeord_wori_w rows cleared, dated by
                // their sale_ord_m header and matched on midx.
                sSql = "";
                sSql += " UPDATE sale_ord_m AS s";
                sSql += " INNER JOIN makeord_wori_w AS b ON s.midx = b.midx";
                sSql += " SET";
                if (_iCalcType == 0) { sSql += " b.price_backf = 0"; sSql += " , b.price_backf_novat = 0"; }
                else { sSql += " b.price_backa = 0"; sSql += " , b.price_backa_novat = 0"; }
                sSql += " WHERE";
                if (Program.G_DBKIND == "MYSQL") sSql += " s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
                else sSql += " s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
                sSql += " AND b.qty <> 0";
                // As with makelist_d, the caller filters are moved onto the joined table b, so
                // ocode and pcode are tested on the makeord_wori_w row.
                sSql2 = _sWHERE.Replace("s.ocode", "b.ocode"); sSql2 = sSql2.Replace("d.pcode", "b.pcode");
                sSql += sSql2; sSql2 = _sWHERE_Prod.Replace("d.pcode", "b.pcode");
                sSql += sSql2;
                GVar.Db.ExecuteNonQuerySilent(sSql);
            }
        }
    }
}
