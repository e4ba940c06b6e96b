using System;
using Xunit;

namespace Dorvitec.Business.SPromoEx.Tests
{
    public class DateRuleTests
    {
        [Fact]
        public void CheckDateTakesTheRangeForType1AndYearMonthDayRowsForType2()
        {
            Db.Rule("D1", 1, new DateTime(2026, 3, 1), new DateTime(2026, 3, 10));
            Db.Prop("D1", "SpDateType", "1");
            int spDateType = 0;
            Assert.True(SPromoEx.CheckDate("D1", new DateTime(2026, 3, 1), ref spDateType));
            Assert.Equal(1, spDateType);
            Assert.True(SPromoEx.CheckDate("D1", new DateTime(2026, 3, 9, 23, 59, 0), ref spDateType));
            Assert.False(SPromoEx.CheckDate("D1", new DateTime(2026, 3, 10), ref spDateType));
            Assert.False(SPromoEx.CheckDate("D1", new DateTime(2026, 2, 28), ref spDateType));

            Db.Rule("D2", 1, new DateTime(2000, 1, 1), new DateTime(2000, 1, 2));
            Db.Prop("D2", "SpDateType", "2");
            Db.Row("SPromoExYear", "D2", 2026);
            Db.Row("SPromoExMonth", "D2", 3);
            Db.Row("SPromoExDay", "D2", 5);
            Assert.True(SPromoEx.CheckDate("D2", new DateTime(2026, 3, 5), ref spDateType));
            Assert.Equal(2, spDateType);
            Assert.False(SPromoEx.CheckDate("D2", new DateTime(2026, 3, 6), ref spDateType));
            Assert.False(SPromoEx.CheckDate("D2", new DateTime(2026, 4, 5), ref spDateType));
            Assert.False(SPromoEx.CheckDate("D2", new DateTime(2025, 3, 5), ref spDateType));
        }
    }
}
