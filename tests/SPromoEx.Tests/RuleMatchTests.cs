/*
 * Tests of how a rule's customer and goods entries are matched. Each entry has a group number and
 * a field, and a customer or goods item matches when it meets every field of at least one group.
 */
using System;
using Dorvitec.DB;
using Xunit;

namespace Dorvitec.Business.SPromoEx.Tests
{
    public class RuleMatchTests
    {
        static readonly DateTime Day = new DateTime(2026, 12, 14);

        [Fact]
        public void CheckCustomerNeedsEveryFieldOfAnyOneGroup()
        {
            Db.Row("Customer", "MC1", "MA");
            Db.Row("Customer", "MC2", "MA");
            Db.Row("Customer", "MC3", "MB");
            Db.Row("Customer", "MC4", "MZ");
            Db.Rule("MC0", 1, Day, Day.AddDays(1));
            // A rule with no customer entries admits every customer.
            Assert.True(SPromoEx.CheckCustomer("MC0", "MC4"));

            Db.Rule("MCR", 1, Day, Day.AddDays(1));
            Db.Row("SPromoExCustomer", "MCR", 1, "Class_ID", "MA");
            Db.Row("SPromoExCustomer", "MCR", 1, "Customer_ID", "MC1");
            Db.Row("SPromoExCustomer", "MCR", 2, "Class_ID", "MB");
            Assert.True(SPromoEx.CheckCustomer("MCR", "MC1"));
            // MC2 is in class MA but is not MC1, so it fails group 1, which needs both, and it
            // fails group 2. MC3 passes through group 2 alone.
            Assert.False(SPromoEx.CheckCustomer("MCR", "MC2"));
            Assert.True(SPromoEx.CheckCustomer("MCR", "MC3"));
            Assert.False(SPromoEx.CheckCustomer("MCR", "MC4"));
        }

        [Fact]
        public void CheckGoodsGivesTheMatchingGroupAndFalseWithoutRows()
        {
            Db.Row("Goods", "MG1", "MX");
            Db.Row("Goods", "MG2", "MY");
            Db.Row("Goods", "MG3", "MY");
            Db.Rule("MGR", 1, Day, Day.AddDays(1));
            foreach (string table in new[] { "SPromoExGoodsCondition", "SPromoExGoodsContent" })
            {
                Db.Row(table, "MGR", 1, "Class_ID", "MX");
                Db.Row(table, "MGR", 2, "Goods_No", "MG2");
            }
            Db.Rule("MG0", 1, Day, Day.AddDays(1));

            // groupID starts at -1 to show that the call always sets it: to the number of the
            // matching group on success, and to 0 on failure.
            int groupID = -1;
            Assert.True(SPromoEx.CheckConditionGoods(new DataAccess(), "MGR", "MG1", ref groupID));
            Assert.Equal(1, groupID);
            Assert.True(SPromoEx.CheckConditionGoods(new DataAccess(), "MGR", "MG2", ref groupID));
            Assert.Equal(2, groupID);
            Assert.False(SPromoEx.CheckConditionGoods(new DataAccess(), "MGR", "MG3", ref groupID));
            Assert.Equal(0, groupID);
            // Unlike customers, goods never match a rule that has no goods entries.
            Assert.False(SPromoEx.CheckConditionGoods(new DataAccess(), "MG0", "MG1", ref groupID));

            Assert.True(SPromoEx.CheckContentGoods(new DataAccess(), "MGR", "MG2", ref groupID));
            Assert.Equal(2, groupID);
            Assert.False(SPromoEx.CheckContentGoods(new DataAccess(), "MGR", "MG3", ref groupID));
            Assert.Equal(0, groupID);
            Assert.False(SPromoEx.CheckContentGoods(new DataAccess(), "MG0", "MG1", ref groupID));
        }
    }
}
