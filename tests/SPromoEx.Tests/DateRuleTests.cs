/*
 * Tests of the date, weekday and time checks that decide whether a rule is in force at a moment.
 * Each test names its own rule IDs and asserts on SPromoEx.CheckDate, CheckWeek or CheckTime for
 * moments around a fixed day.
 */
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
            // spDateType is passed by ref, and CheckDate writes the rule's date type into it: 1 or
            // 2 in the asserts below.
            int spDateType = 0;
            Assert.True(SPromoEx.CheckDate("D1", new DateTime(2026, 3, 1), ref spDateType));
            Assert.Equal(1, spDateType);
            // With date type 1 the range is half-open. One minute before the second date passed
            // for D1 still counts, but that date itself and the day before the first date do not.
            Assert.True(SPromoEx.CheckDate("D1", new DateTime(2026, 3, 9, 23, 59, 0), ref spDateType));
            Assert.False(SPromoEx.CheckDate("D1", new DateTime(2026, 3, 10), ref spDateType));
            Assert.False(SPromoEx.CheckDate("D1", new DateTime(2026, 2, 28), ref spDateType));

            // D2's range lies years before the tested days, so with date type 2 only the year,
            // month and day rows decide. All three must match, so a day, month or year off gives
            // false.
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

        [Fact]
        public void CheckWeekCountsMondayAs1AndSundayAs7()
        {
            DateTime monday = new DateTime(2026, 12, 14);
            Db.Rule("W0", 1, monday, monday.AddDays(7));
            // W0 has no weekday rows, so any day passes.
            Assert.True(SPromoEx.CheckWeek("W0", monday.AddDays(2)));
            Db.Rule("W1", 1, monday, monday.AddDays(7));
            Db.Row("SPromoExWeek", "W1", 1);
            Db.Row("SPromoExWeek", "W1", 7);
            // monday plus 6 days is a Sunday, so rows 1 and 7 admit Monday and Sunday and reject
            // Tuesday and Saturday.
            Assert.True(SPromoEx.CheckWeek("W1", monday));
            Assert.True(SPromoEx.CheckWeek("W1", monday.AddDays(6)));
            Assert.False(SPromoEx.CheckWeek("W1", monday.AddDays(1)));
            Assert.False(SPromoEx.CheckWeek("W1", monday.AddDays(5)));
        }

        [Fact]
        public void CheckTimeTakesBothEndsOfAnHourRange()
        {
            DateTime day = new DateTime(2026, 12, 14);
            Db.Rule("T0", 1, day, day.AddDays(1));
            Assert.True(SPromoEx.CheckTime("T0", day.AddHours(3)));
            Db.Rule("T1", 1, day, day.AddDays(1));
            Db.Row("SPromoExTime", "T1", "09:00", "18:00");
            Assert.True(SPromoEx.CheckTime("T1", day.AddHours(9)));
            // Both 09:00 and 18:00 pass, while a minute outside either end does not. T0, with no
            // time rows, accepts any hour.
            Assert.True(SPromoEx.CheckTime("T1", day.AddHours(18)));
            Assert.False(SPromoEx.CheckTime("T1", day.AddHours(18).AddMinutes(1)));
            Assert.False(SPromoEx.CheckTime("T1", day.AddHours(9).AddMinutes(-1)));
        }
    }
}
