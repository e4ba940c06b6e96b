/*
 * Runs the engine's listing, flagging and applying steps on sales whose goods are given by class.
 * Each test uses its own prefix for goods, customers and rule IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dorvitec.DB;
using Xunit;

namespace Dorvitec.Business.SPromoEx.Tests
{
    /// <summary>
    /// The engine's sale jobs, through the type-16 plug-in (会员N折购) that LoadSPromoEx loads.
    /// </summary>
    public class RulePlugInTests
    {
        static readonly DateTime Wednesday = new DateTime(2026, 3, 4);

        /// <summary>A posted type-16 rule valid in March 2026, at N 0.8, for content goods of one class.</summary>
        static void Rule(string id, string contentClass, int type = 16, decimal balanceDiscount = 1M)
        {
            // INSERT IGNORE makes MariaDB skip a row that would duplicate a unique key instead of
            // failing, so every call of Rule can add the type row.
            Db.Sql("INSERT IGNORE INTO SPromoExType VALUES(@p0,@p1)", 16, "会员N折购");
            Db.Rule(id, type, new DateTime(2026, 3, 1), new DateTime(2026, 4, 1), balanceDiscount);
            Db.Prop(id, "SpDateType", "1");
            Db.Prop(id, "Discount", "0.8");
            Db.Row("SPromoExGoodsContent", id, 1, "Class_ID", contentClass);
        }

        [Fact]
        public void LoadSPromoExLoadsAndKeepsThePlugInOfAType()
        {
            ISPromoEx instance = SPromoEx.LoadSPromoEx(16);
            Assert.Equal("Dorvitec.Business.SPromoEx16", instance.GetType().FullName);
            // The second call returns the same object, so one instance is kept per type. Type 3
            // has no plug-in and gives null.
            Assert.Same(instance, SPromoEx.LoadSPromoEx(16));
            Assert.Null(SPromoEx.LoadSPromoEx(3));
        }

        [Fact]
        public void GetSPromoExListKeepsTheRulesWhosePlugInAcceptsTheSale()
        {
            Db.Row("Customer", "XC1", "XK");
            Db.Row("Goods", "XG1", "XA");
            Db.Row("Goods", "XG2", "XA");
            Db.Row("Goods", "XG3", "XB");
            Db.Row("Goods", "XG4", "XC");
            Rule("X1", "XA");
            Db.Row("SPromoExGoodsCondition", "X1", 1, "Class_ID", "XB");
            Rule("XNotInSale", "XC");
            Rule("XNoPlugIn", "XA", 3);
            Rule("XAnyGroup", "XA");
            Db.Prop("XAnyGroup", "GoodsContentGroupType", "1");
            Db.Row("SPromoExGoodsContent", "XAnyGroup", 2, "Class_ID", "XC");
            Rule("XEveryGroup", "XA");
            Db.Prop("XEveryGroup", "GoodsContentGroupType", "2");
            Db.Row("SPromoExGoodsContent", "XEveryGroup", 2, "Class_ID", "XC");
            DataTable sale = Db.Sale();
            Db.Line(sale, "XG1", "销售", 1, 10M);
            Db.Line(sale, "XG2", "销售", 1, 10M);
            Db.Line(sale, "XG3", "销售", 1, 10M);

            // X1's content class XA and condition class XB both occur in the sale. XNotInSale
            // needs XC, found only on XG4, which the sale lacks. XNoPlugIn is of type 3.
            // XAnyGroup, with group type 1, needs only group 1, while XEveryGroup, with type 2,
            // also needs XC and fails.
            DataTable list = SPromoEx.GetSPromoExList(Wednesday, "XC1", sale, "V1");
            List<string> ids = Db.IDs(list);
            ids.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { "X1", "XAnyGroup" }, ids);
            Assert.Empty(SPromoEx.GetSPromoExList(Wednesday, "XC1", sale, "").Rows);
            // The test expects no _IsCondition or _IsContent column left on the caller's sale
            // after listing.
            Assert.False(sale.Columns.Contains("_IsCondition"));
            Assert.False(sale.Columns.Contains("_IsContent"));
            // Listing X1 also left its filters, read back as one row.
            Assert.Equal(1, SPromoEx.GetWhere("X1").Rows.Count);

            DataTable props = SPromoEx.GetSPromoExProp(list);
            // Five rows: SpDateType and Discount for X1, plus SpDateType, Discount and
            // GoodsContentGroupType for XAnyGroup.
            Assert.Equal(5, props.Rows.Count);
            Assert.Single(props.Select("SPromoID='X1' AND Name='Discount' AND Value='0.8'"));
        }

        [Fact]
        public void PrepareExecSPromoExFlagsTheSaleLinesOfAnyGroup()
        {
            Db.Row("Goods", "YG1", "YA");
            Db.Row("Goods", "YG2", "YA");
            Db.Row("Goods", "YG3", "YB");
            Rule("Y1", "YA");
            Db.Row("SPromoExGoodsCondition", "Y1", 1, "Class_ID", "YA");
            Db.Row("SPromoExGoodsCondition", "Y1", 2, "Goods_No", "YG3");
            DataTable sale = Db.Sale();
            sale.Columns.Add("_IsCondition", typeof(int));
            sale.Columns.Add("_IsContent", typeof(int));
            Db.Line(sale, "YG1", "销售", 1, 10M);
            Db.Line(sale, "YG2", "赠品", 1, 10M);
            Db.Line(sale, "YG3", "销售", 1, 10M);

            DataTable flagged = SPromoEx.PrepareExecSPromoEx(new DataAccess(), "Y1", sale, "V1");
            // The condition groups are class YA or goods YG3, so YG1 and YG3 get 1. The content
            // group is class YA only, so YG3 gets 0 there. YG2, though in YA, is a 赠品 line and
            // gets 0 in both.
            Assert.Equal(new[] { 1, 0, 1 }, new[] { (int)flagged.Rows[0]["_IsCondition"], (int)flagged.Rows[1]["_IsCondition"], (int)flagged.Rows[2]["_IsCondition"] });
            Assert.Equal(new[] { 1, 0, 0 }, new[] { (int)flagged.Rows[0]["_IsContent"], (int)flagged.Rows[1]["_IsContent"], (int)flagged.Rows[2]["_IsContent"] });
        }

        [Fact]
        public void ExecSPromoExAppliesTheListedRulesToACopyOfTheSale()
        {
            Db.Row("Goods", "EG1", "EA");
            Db.Row("Goods", "EG2", "EA");
            Db.Row("Goods", "EG3", "EB");
            Rule("E1", "EA", balanceDiscount: 0.9M);
            DataTable sale = Db.Sale();
            Db.Line(sale, "EG1", "销售", 2, 10M);
            Db.Line(sale, "EG2", "销售", 1, 20M);
            Db.Line(sale, "EG3", "销售", 1, 30M);
            DataTable list = SPromoEx.GetSPromoExList(Wednesday, "", sale, "V1");
            Assert.Equal(new[] { "E1" }, Db.IDs(list));

            decimal discount;
            DataTable detail = SPromoEx.ExecSPromoEx(list, sale, "V1", 2, 0, out discount).Tables["Detail"];
            // The Discount 0.8 prices EG1 at 8 and EG2 at 16: 20 + 20 before and 16 + 16 after, so
            // 8 off. EG3, of class EB, is untouched.
            Assert.Equal(8M, discount);
            // Promoted lines take lSale 促销 and gain an eighth column holding the 0.9 passed as
            // balanceDiscount. The untouched line holds 1 there.
            Assert.Equal(new object[] { "EG1", "促销", 2, 10M, 8M, 0.8M, 16M, 0.9M }, detail.Rows[0].ItemArray);
            Assert.Equal(new object[] { "EG2", "促销", 1, 20M, 16M, 0.8M, 16M, 0.9M }, detail.Rows[1].ItemArray);
            Assert.Equal(new object[] { "EG3", "销售", 1, 30M, 30M, 1M, 30M, 1M }, detail.Rows[2].ItemArray);
            // The sale passed in keeps its seven columns and its values.
            Assert.Equal(7, sale.Columns.Count);
            Assert.Equal(new object[] { "EG1", "销售", 2, 10M, 10M, 1M, 20M }, sale.Rows[0].ItemArray);
        }

        [Fact]
        public void AVipNotDiscountRulePutsTheSaleLinesBackToDiscount1First()
        {
            Db.Row("Goods", "NG1", "NA");
            Db.Row("Goods", "NG2", "NB");
            Rule("N1", "NA");
            Db.Prop("N1", "VipNotDiscount", "1");
            DataTable sale = Db.Sale();
            Db.Line(sale, "NG1", "销售", 1, 10M);
            DataRow member = Db.Line(sale, "NG2", "销售", 1, 20M);
            member["Discount"] = 0.5M;
            SPromoEx.CalByDiscount(member, 2, 0);
            DataTable list = SPromoEx.GetSPromoExList(Wednesday, "", sale, "V1");

            decimal discount;
            DataTable detail = SPromoEx.ExecSPromoEx(list, sale, "V1", 2, 0, out discount).Tables["Detail"];
            // The discount counts from retail value: 10 + 20 = 30 before and 8 + 20 = 28 after, so
            // 2. This holds although NG2 came in at Discount 0.5, and it leaves at Discount 1.
            Assert.Equal(2M, discount);
            Assert.Equal(8M, detail.Rows[0]["Amount"]);
            Assert.Equal(1M, detail.Rows[1]["Discount"]);
            Assert.Equal(20M, detail.Rows[1]["Amount"]);
        }
    }
}
