/*
 * Tests of SPromoEx's readers of single rule properties and of global options. P1 has each flag
 * set to "1" and P0 has none or "0", so each reader is expected true for one and false for the
 * other.
 */
using System;
using Xunit;

namespace Dorvitec.Business.SPromoEx.Tests
{
    public class RulePropertyTests
    {
        [Fact]
        public void RulePropertiesAndOptionsReadTheirRows()
        {
            DateTime day = new DateTime(2026, 12, 14);
            Db.Rule("P1", 1, day, day.AddDays(1), 0.95M);
            foreach (string name in new[] { "OnlyVip", "SuitType", "ReturnTicketType", "VipNotDiscount", "VipNotIntegral", "PriceType", "LoopCalculate", "GoodsConditionGroupType" })
            {
                Db.Prop("P1", name, "1");
            }
            Db.Prop("P1", "GoodsContentGroupType", "2");
            Db.Prop("P1", "Discount", "0.8");
            Db.Rule("P0", 1, day, day.AddDays(1));
            Db.Prop("P0", "OnlyVip", "0");

            Assert.True(SPromoEx.CheckOnlyVip("P1"));
            Assert.False(SPromoEx.CheckOnlyVip("P0"));
            Assert.Equal(1, SPromoEx.GetSuitType("P1"));
            Assert.True(SPromoEx.CheckSuitType("P1"));
            Assert.False(SPromoEx.CheckSuitType("P0"));
            Assert.True(SPromoEx.CheckReturnTicketType("P1"));
            Assert.False(SPromoEx.CheckReturnTicketType("P0"));
            Assert.True(SPromoEx.CheckVipNotDiscount("P1"));
            Assert.False(SPromoEx.CheckVipNotDiscount("P0"));
            Assert.True(SPromoEx.CheckVipNotIntegral("P1"));
            Assert.False(SPromoEx.CheckVipNotIntegral("P0"));
            Assert.True(SPromoEx.CheckDpPriceType("P1"));
            Assert.False(SPromoEx.CheckDpPriceType("P0"));
            Assert.True(SPromoEx.IsLoopCalculate("P1"));
            Assert.False(SPromoEx.IsLoopCalculate("P0"));
            // The second argument picks the field: true reads GoodsConditionGroupType (1), false
            // reads GoodsContentGroupType (2). With no entry the result is 0.
            Assert.Equal(1, SPromoEx.GetGroupType("P1", true));
            Assert.Equal(2, SPromoEx.GetGroupType("P1", false));
            Assert.Equal(0, SPromoEx.GetGroupType("P0", true));
            Assert.Equal("0.8", SPromoEx.GetPropValue("P1", "Discount"));
            // A missing property gives null, not an empty string.
            Assert.Null(SPromoEx.GetPropValue("P0", "Discount"));
            // 0.95, the fifth value passed with P1, comes back unchanged.
            Assert.Equal(0.95M, SPromoEx.GetBalanceDiscount("P1"));

            Db.Row("Options", "P.Text", " on ");
            Db.Row("Options", "P.Null", null);
            // Option values come back trimmed. A null value and a missing option both give an
            // empty string.
            Assert.Equal("on", SPromoEx.GetOptions("P.Text"));
            Assert.Equal("", SPromoEx.GetOptions("P.Null"));
            Assert.Equal("", SPromoEx.GetOptions("P.Missing"));
            // The option reads false while it has no entry and true once it is "1".
            Assert.False(SPromoEx.UseRetailPriceWhenVipNotDiscount());
            Db.Row("Options", "UseRetailPriceWhenVipNotDiscount", "1");
            Assert.True(SPromoEx.UseRetailPriceWhenVipNotDiscount());
        }
    }
}
