using System;
using CaldeRel;
using Xunit;

namespace CaldeRel.Tests
{
    public class CalcTests
    {
        [Fact]
        public void Scratch_Ver2()
        {
            TestDb.Open(12, "calc", "calc_v2");
            foreach (string s in new[] {
                "INSERT INTO office VALUES (1)",
                "INSERT INTO office_store VALUES (1,1),(1,2)",
                "INSERT INTO product_m (code,bmanage) VALUES ('A',1)",
                "INSERT INTO product_d VALUES ('A',1,500)",
                "INSERT INTO customer (code) VALUES ('C1')",
                "INSERT INTO buy (dealdate,ccode,pcode,ocode,scode,qnt,total,tax) VALUES ('2024-01-05','C9','A',1,1,10,11000,1000),('2024-01-10','C9','A',1,1,5,6600,600)",
                "INSERT INTO sale (dealdate,ccode,pcode,ocode,scode,qnt,total) VALUES ('2024-01-07','C1','A',1,1,4,0),('2024-01-12','C1','A',1,1,8,0),('2024-01-15','C1','A',1,1,5,0),('2024-01-20','C1','A',1,1,-2,0)",
                "INSERT INTO invn_edit (dealdate,pcode,ocode,scode,qnt) VALUES ('2024-01-13','A',1,1,-1)",
                "INSERT INTO invn_move (dealdate,pcode,ocode_o,scode_o,ocode_i,scode_i,qnt) VALUES ('2024-01-11','A',1,1,1,2,1)",
                "INSERT INTO options VALUES ('실시간이익계산1회성','0')",
                "INSERT INTO repairlist (key_code,repair_type,repair_state,cale_date,data_created) VALUES ('A',4,0,'2024-01-10',NOW())",
            }) TestDb.Exec(s);
            var w = new RepairAndProdCalc(TestDb.Form());
            TestDb.Call(w, "CalcStart");
        }

        [Fact]
        public void Scratch_Ver3()
        {
            TestDb.Open(53, "calc", "calc_v3");
            foreach (string s in new[] {
                "INSERT INTO offices VALUES (1)",
                "INSERT INTO product_m (code) VALUES (101)",
                "INSERT INTO product_d VALUES ('101',1,500)",
                "INSERT INTO buy_m (midx,dealdate,ccode,ocode) VALUES (1,'2024-01-05',9,1),(2,'2024-01-10',9,1)",
                "INSERT INTO buy_d (midx,seq,pcode,scode,qty,tot_amt,vat) VALUES (1,1,101,1,10,11000,1000),(2,1,101,1,5,6600,600)",
                "INSERT INTO sale_m (midx,dealdate,ccode,ocode) VALUES (1,'2024-01-07',7,1),(2,'2024-01-12',7,1),(3,'2024-01-15',7,1),(4,'2024-01-20',7,1)",
                "INSERT INTO sale_d (midx,seq,pcode,scode,qty) VALUES (1,1,101,1,4),(2,1,101,1,8),(3,1,101,1,5),(4,1,101,1,-2)",
                "INSERT INTO stock_edit (dealdate,pcode,ocode,scode,qty) VALUES ('2024-01-13',101,1,1,-1)",
                "INSERT INTO stock_move (dealdate,pcode,ocode_o,scode_o,ocode_i,scode_i,qty) VALUES ('2024-01-11',101,1,1,1,2,1)",
                "INSERT INTO options VALUES ('실시간이익계산1회성','0')",
                "INSERT INTO repairlist (key_code,repair_type,repair_state,cale_date,data_created) VALUES ('101',4,0,'2024-01-10',NOW())",
            }) TestDb.Exec(s);
            Program.CheckMoveAvg();
            var w = new RepairAndProdCalc(TestDb.Form());
            TestDb.Call(w, "CalcStart");
        }
    }
}
