/*
 * Tests of the filter texts SPromoEx builds from a rule's customer and goods entries, of the
 * overloads that take such a text together with a DataAccess, and of SetWhere and GetWhere. Those
 * two keep one row of the three texts per rule, and the second test shows that every field is
 * compared only with values of that same field.
 */
using System;
using System.Data;
using Dorvitec.DB;
using Xunit;

namespace Dorvitec.Business.SPromoEx.Tests
{
    public class WhereCacheTests
    {
        [Fact]
        public void FiltersJoinTheirGroupsAndAreCachedOnceARule()
        {
            DateTime day = new DateTime(2026, 12, 14);
            Db.Row("Customer", "FC1", "FA");
            Db.Row("Customer", "FC2", "FB");
            Db.Row("Customer", "FC3", "FZ");
            Db.Rule("F1", 1, day, day.AddDays(1));
            Db.Row("SPromoExCustomer", "F1", 1, "Class_ID", "FA");
            Db.Row("SPromoExCustomer", "F1", 2, "Class_ID", "FB");
            Db.Prop("F1", "GoodsConditionGroupType", "1");
            Db.Row("SPromoExGoodsCondition", "F1", 1, "Class_ID", "FX");
            Db.Row("SPromoExGoodsCondition", "F1", 2, "Class_ID", "FY");
            Db.Prop("F1", "GoodsContentGroupType", "2");
            Db.Row("SPromoExGoodsContent", "F1", 1, "Class_ID", "FX");
            Db.Row("SPromoExGoodsContent", "F1", 2, "Class_ID", "FY");
            Db.Rule("F0", 1, day, day.AddDays(1));

            string customerWhere = SPromoEx.GetCustomerWhere("F1");
            // The filter built from two class groups lets FA and FB through and stops FZ.
            Assert.True(SPromoEx.CheckCustomer(new DataAccess(), "F1", "FC1", customerWhere));
            Assert.True(SPromoEx.CheckCustomer(new DataAccess(), "F1", "FC2", customerWhere));
            Assert.False(SPromoEx.CheckCustomer(new DataAccess(), "F1", "FC3", customerWhere));
            string conditionWhere = SPromoEx.GetGoodsConditionWhere("F1");
            // With group type 1 the groups are joined into one filter with OR and no ';'.
            Assert.DoesNotContain(";", conditionWhere);
            Assert.Contains("OR (", conditionWhere);
            string contentWhere = SPromoEx.GetGoodsContentWhere("F1");
            // With group type 2 there is one filter per group, separated by ';', which gives two
            // here.
            Assert.Equal(2, contentWhere.Split(';').Length);
            // A rule without entries gives empty filters.
            Assert.Equal("", SPromoEx.GetCustomerWhere("F0"));
            Assert.Equal("", SPromoEx.GetGoodsConditionWhere("F0"));
            Assert.Equal("", SPromoEx.GetGoodsContentWhere("F0"));

            SPromoEx.SetWhere("F1", "old", "old", "old");
            // The second SetWhere replaces the "old" texts, leaving one row for F1.
            SPromoEx.SetWhere("F1", customerWhere, conditionWhere, contentWhere);
            DataTable wheres = SPromoEx.GetWhere("F1");
            Assert.Equal(1, wheres.Rows.Count);
            Assert.Equal(customerWhere, wheres.Rows[0]["CustomerWhere"]);
            Assert.Equal(conditionWhere, wheres.Rows[0]["GoodsConditionWhere"]);
            Assert.Equal(contentWhere, wheres.Rows[0]["GoodsContentWhere"]);
        }

        [Fact]
        public void FiltersMatchEachFieldOnlyOnThatFieldsValues()
        {
            // Customer, goods and class codes may be the same text.
            DateTime day = new DateTime(2026, 12, 14);
            Db.Row("Customer", "01", "01");
            Db.Row("Goods", "01", "01");
            Db.Rule("F2", 1, day, day.AddDays(1));
            foreach (string table in new[] { "SPromoExCustomer", "SPromoExGoodsCondition", "SPromoExGoodsContent" })
                Db.Row(table, "F2", 1, "Class_ID", "02");
            // Every field of a group must hold. Group 1 asks for class 02 and code 01, and item 01
            // has class 01, so it fails. A filter that compared the code 01 with class values, or
            // a class with codes, would let it through.
            Db.Row("SPromoExCustomer", "F2", 1, "Customer_ID", "01");
            Db.Row("SPromoExGoodsCondition", "F2", 1, "Goods_No", "01");
            Db.Row("SPromoExGoodsContent", "F2", 1, "Goods_No", "01");
            DataTable sale = Db.Sale();
            Db.Line(sale, "01", "销售", 1, 10M);
            DataAccess da = new DataAccess();
            // This keeps one connection open between calls. Otherwise each call closes it, and
            // MariaDB drops a temporary table along with its connection.
            da.ManualConnection = true;
            // With an empty name a new table name is chosen and returned. The goods checks below
            // take that name where the single-item checks take a goods number.
            string tmpDetail = da.DataTableToSqlTmpTable(string.Empty, sale);

            Assert.False(SPromoEx.CheckCustomer(da, "F2", "01", SPromoEx.GetCustomerWhere("F2")));
            Assert.False(SPromoEx.CheckConditionGoods(da, "F2", tmpDetail, SPromoEx.GetGoodsConditionWhere("F2")));
            Assert.False(SPromoEx.CheckContentGoods(da, "F2", tmpDetail, SPromoEx.GetGoodsContentWhere("F2")));
            // Closing ends the session, and with it the temporary table.
            da.Close();
        }
    }
}
