/*
 * Stores year, month and day as separate settable integers so XML serialization can write them,
 * and turns them into a midnight DateTime on demand.
 */
using System;

namespace PixelDL.Entity
{
    /// <summary>
    /// 期間指定の年月日
    /// </summary>
    public class DateRange
    {
        /// <summary>
        /// シリアライズ用コンストラクタ
        /// </summary>
        public DateRange()
        {
        }

        /// <summary>
        /// Values are not checked here: 2023, 2, 30 is accepted and only fails when GetDateTime is
        /// called.
        /// </summary>
        public DateRange(int year, int month, int day)
        {
            this.Year = year;
            this.Month = month;
            this.Day = day;
        }

        public int Year { get; set; }

        public int Month { get; set; }

        public int Day { get; set; }

        /// <summary>
        /// 日時に変換する。存在しない日付の場合は例外となる。
        /// </summary>
        public DateTime GetDateTime() => new DateTime(this.Year, this.Month, this.Day);
    }
}
