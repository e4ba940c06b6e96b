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
            Assert.True(SPromoEx.CheckCustomer(new DataAccess(), "F1", "FC1", customerWhere));
            Assert.True(SPromoEx.CheckCustomer(new DataAccess(), "F1", "FC2", customerWhere));
            Assert.False(SPromoEx.CheckCustomer(new DataAccess(), "F1", "FC3", customerWhere));
            string conditionWhere = SPromoEx.GetGoodsConditionWhere("F1");
            Assert.DoesNotContain(";", conditionWhere);
            Assert.Contains("OR (", conditionWhere);
            string contentWhere = SPromoEx.GetGoodsContentWhere("F1");
            Assert.Equal(2, contentWhere.Split(';').Length);
            Assert.Equal("", SPromoEx.GetCustomerWhere("F0"));
            Assert.Equal("", SPromoEx.GetGoodsConditionWhere("F0"));
            Assert.Equal("", SPromoEx.GetGoodsContentWhere("F0"));

            SPromoEx.SetWhere("F1", "old", "old", "old");
            SPromoEx.SetWhere("F1", customerWhere, conditionWhere, contentWhere);
            DataTable wheres = SPromoEx.GetWhere("F1");
            Assert.Equal(1, wheres.Rows.Count);
            Assert.Equal(customerWhere, wheres.Rows[0]["CustomerWhere"]);
            Assert.Equal(conditionWhere, wheres.Rows[0]["GoodsConditionWhere"]);
            Assert.Equal(contentWhere, wheres.Rows[0]["GoodsContentWhere"]);
        }
    }
}
