/*
 * Drives a restaurant terminal built on Clock. It encodes card access lists, weekly meal
 * reservations and daily menus as text records, and sends them through the connection or the base
 * SendValidCards. Menu upload is a strict call-and-response sequence: each line must be answered
 * with an expected string such as "OK" or "S3 OK" before the next is sent. Text fields pass
 * through PrepareString so each has a fixed width. SetReservePcCheck turns a reservation into a
 * command byte for the base SetPcCheck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace TorleTor
{
    public class RestaurantClock : Clock
    {
        public RestaurantClock(Connection connection) : base(connection) { }
        public RestaurantClock(Connection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType)
            : base(connection, protocol, trtNumber, sensorProtocolType) { }
        #region Private Functions
        /// <summary>
        /// Pads with spaces or truncates to len characters, then applies PCCheckFunctions.WinToIran
        /// and then HighLow with false. For example, "Lunch" with len 6 becomes "Lunch " before
        /// conversion.
        /// </summary>
        private static string PrepareString(string data, int len)
        {
            var result = data.Length <= len ? data.PadRight(len, ' ') : data.Substring(0, len);
            result = PCCheckFunctions.WinToIran(result);
            result = PCCheckFunctions.HighLow(result, false);
            return result;
        }

        /// <summary>
        /// Device day numbering runs from Sunday 1 to Saturday 7, one more than the DayOfWeek
        /// value. For example, Wednesday gives 4 and is sent as "RD:4".
        /// </summary>
        private static int GetDayOfWeekId(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return 1;
                case DayOfWeek.Monday:
                    return 2;
                case DayOfWeek.Tuesday:
                    return 3;
                case DayOfWeek.Wednesday:
                    return 4;
                case DayOfWeek.Thursday:
                    return 5;
                case DayOfWeek.Friday:
                    return 6;
                case DayOfWeek.Saturday:
                    return 7;
                default:
                    throw new ArgumentOutOfRangeException("dayOfWeek");
            }
        }
        /// <summary>
        /// Maps 0..6 to Sunday..Saturday, the same order as DayOfWeek values, and throws for
        /// anything else; used to walk a week starting on Sunday.
        /// </summary>
        private static DayOfWeek GetDayOfWeek(int i)
        {
            switch (i)
            {
                case 0: return DayOfWeek.Sunday;
                case 1: return DayOfWeek.Monday;
                case 2: return DayOfWeek.Tuesday;
                case 3: return DayOfWeek.Wednesday;
                case 4: return DayOfWeek.Thursday;
                case 5: return DayOfWeek.Friday;
                case 6: return DayOfWeek.Saturday;
                default: throw new ArgumentOutOfRangeException("dayOfWeek");
            }
        }
        /// <summary>
        /// Builds one week-reservation record. It starts with the card number zero-padded to 8
        /// characters, two hex digits of meal-access bits (meal 1 = 1 up to meal 5 = 16) and two
        /// hex digits of MaxRepeatCount. Then come two hex bytes per day, Sunday to Saturday, for
        /// meals 1 and 2. With an 8-digit card and a repeat count up to 255 that is 8 + 2 + 2 + 28
        /// = 40 characters. A longer card number is kept whole, since PadLeft never truncates.
        /// </summary>
        private static string ConvertPersonWeekReserveDataToString(RestaurantPersonWeekReserveData reserveData)
        {
            var sb = new StringBuilder(40);
            sb.Append(reserveData.CardNo.PadLeft(8, '0'));
            int tmp = 0;
            // For example, access to meals 1 and 3 gives 1 | 4 = 5, written "05".
            tmp |= reserveData.HasMeal1Access ? 1 : 0;
            tmp |= reserveData.HasMeal2Access ? 2 : 0;
            tmp |= reserveData.HasMeal3Access ? 4 : 0;
            tmp |= reserveData.HasMeal4Access ? 8 : 0;
            tmp |= reserveData.HasMeal5Access ? 16 : 0;
            sb.Append(string.Format("{0:X2}", tmp).ToUpper());
            sb.Append(string.Format("{0:X2}", reserveData.MaxRepeatCount).ToUpper());
            for (int day = 0; day < 7; day++)
            {
                var currDay = GetDayOfWeek(day);

                // In each meal byte, 128 limits card repeats, 64 allows reserving, and 32 and 16
                // mark desserts 2 and 1. The low bits 1, 2 or 4 mark Food1, Food2 or Food3; any
                // other value sets no bit. For example, AllowReserve, Dessert1 and Food2 give 64 +
                // 16 + 2 = 82, written "52".
                tmp = 0;
                tmp |= reserveData[currDay].Meal1.LimitCardRepeat ? 128 : 0;
                tmp |= reserveData[currDay].Meal1.AllowReserve ? 64 : 0;
                tmp |= reserveData[currDay].Meal1.Dessert2Reserved ? 32 : 0;
                tmp |= reserveData[currDay].Meal1.Dessert1Reserved ? 16 : 0;
                switch (reserveData[currDay].Meal1.ReservedFood)
                {
                    case ReservedFood.Food3:
                        tmp |= 4;
                        break;
                    case ReservedFood.Food2:
                        tmp |= 2;
                        break;
                    case ReservedFood.Food1:
                        tmp |= 1;
                        break;
                }
                sb.Append(string.Format("{0:X2}", tmp).ToUpper());

                // Meal 2 uses the same bit layout; meals 3 to 5 have no daily byte in this record.
                tmp = 0;
                tmp |= reserveData[currDay].Meal2.LimitCardRepeat ? 128 : 0;
                tmp |= reserveData[currDay].Meal2.AllowReserve ? 64 : 0;
                tmp |= reserveData[currDay].Meal2.Dessert2Reserved ? 32 : 0;
                tmp |= reserveData[currDay].Meal2.Dessert1Reserved ? 16 : 0;
                switch (reserveData[currDay].Meal2.ReservedFood)
                {
                    case ReservedFood.Food3:
                        tmp |= 4;
                        break;
                    case ReservedFood.Food2:
                        tmp |= 2;
                        break;
                    case ReservedFood.Food1:
                        tmp |= 1;
                        break;
                }
                sb.Append(string.Format("{0:X2}", tmp).ToUpper());
            }
            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// A null list throws, and an empty list returns true without contacting the device. Each
        /// card string is wrapped in RestaurantValidList and sent through the typed overload.
        /// </summary>
        public override bool SendValidCards(List<string> validList)
        {
            if (validList == null) throw new ArgumentNullException("validList");
            if (validList.Count == 0) return true;
            var restaurantValidList = new List<RestaurantValidList>();
            foreach (var validCard in validList)
            {
                restaurantValidList.Add(new RestaurantValidList(validCard));
            }
            return SendValidCards(restaurantValidList);
        }
        /// <summary>
        /// Each entry becomes the zero-padded card number plus two hex digits of meal-access bits.
        /// For example, card "1234" with meals 1 and 2 becomes "0000123403". The list then goes to
        /// the base SendValidCards.
        /// </summary>
        public bool SendValidCards(List<RestaurantValidList> validList)
        {
            if (validList == null) throw new ArgumentNullException("validList");
            if (validList.Count == 0) return true;
            var strList = new List<string>(validList.Count);
            foreach (var restaurantValidList in validList)
            {
                var temp = 0;
                temp |= restaurantValidList.HasMeal1Access ? 1 : 0;
                temp |= restaurantValidList.HasMeal2Access ? 2 : 0;
                temp |= restaurantValidList.HasMeal3Access ? 4 : 0;
                temp |= restaurantValidList.HasMeal4Access ? 8 : 0;
                temp |= restaurantValidList.HasMeal5Access ? 16 : 0;
                strList.Add(
                    restaurantValidList.CardNo.PadLeft(8, '0') + string.Format("{0:X2}", temp).ToUpper());
            }
            return base.SendValidCards(strList);
        }

        /// <summary>
        /// First sends "RSTW" and then "RF:" with the company name in 29 characters, each needing
        /// "OK"; a failure here returns false at once. Then up to RetryCount attempts each repeat
        /// "RSTW", the day command and the whole SendMealsData sequence, returning true on the
        /// first attempt that completes. A RetryCount of zero or less sends no day data and returns
        /// false.
        /// </summary>
        public bool SendDayMealsData(RestaurantDayMealsData restaurantDayMealsData)
        {
            if (!_connection.SendCommandAndCheckResult("RSTW", "OK"))
                return false;
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieving Day Meals Data' in SendDayMealsData method,RestaurantClock class");
            string strToSend = "RF:" + (PrepareString(restaurantDayMealsData.CompanyName, 29));
            if (!_connection.SendCommandAndCheckResult(strToSend, "OK"))
                return false;
            Logger.Log(TraceEventType.Verbose, "Successfully Send CompanyName in SendDayMealsData method,RestaurantClock class");
            for (int i = 0; i < _connection.RetryCount; i++)
            {
                if (_connection.SendCommandAndCheckResult("RSTW", "OK") &&
                _connection.SendCommandAndCheckResult("RD:" + GetDayOfWeekId(restaurantDayMealsData.DayOfWeek), "OK") &&
                SendMealsData(restaurantDayMealsData))
                {
                    Logger.Log(TraceEventType.Verbose, "Successfully Send DayMealsData in SendDayMealsData method,RestaurantClock class");
                    return true;
                }
            }
            Logger.Log(TraceEventType.Error, "SendDayMealsData completed with error");
            return false;
        }
        private bool SendMealsData(RestaurantDayMealsData restaurantDayMealsData)
        {
            for (var mealNo = 0; mealNo < restaurantDayMealsData.MealsData.Length; mealNo++)
            {
                int i1 = 1;
                string expectedResult = string.Format("S{0} OK", i1);
                string strToSend = string.Format("R{0};{1}", mealNo + 1,
                                                 PrepareString(restaurantDayMealsData.MealsData[mealNo].MealName, 6));
                if (!_connection.SendCommandAndCheckResult(strToSend, expectedResult))
                    return false;
                for (var j = 0; j < 5; j++)
                {
                    switch (j)
                    {
                        case 0:
                            strToSend = string.Format("R{0};{1}", mealNo + 1,
                                                                 PrepareString(restaurantDayMealsData.MealsData[mealNo].Food1Name, 9));
                            break;
                        case 1:
                            strToSend = string.Format("R{0};{1}", mealNo + 1,
                                 PrepareString(restaurantDayMealsData.MealsData[mealNo].Food2Name, 9));
                            break;
                        case 2:
                            strToSend = string.Format("R{0};{1}", mealNo + 1,
                                                       PrepareString(restaurantDayMealsData.MealsData[mealNo].Food3Name, 9));
                            break;
                        case 3:
                            strToSend = string.Format("R{0};{1}", mealNo + 1,
                                                      PrepareString(restaurantDayMealsData.MealsData[mealNo].Dessert1Name, 6));
                            break;
                        case 4:
                            strToSend = string.Format("R{0};{1}", mealNo + 1,
                                                      PrepareString(restaurantDayMealsData.MealsData[mealNo].Dessert2Name, 6));
                            break;
                    }
                    i1++;
                    expectedResult = string.Format("S{0} OK", i1);
                    if (!_connection.SendCommandAndCheckResult(strToSend, expectedResult))
                        return false;
                }
                i1++;
                expectedResult = string.Format("S{0} OK", i1);
                string cval;
                // Empty start or end times are replaced by "00:00", and the replacement is written
                // back into the caller's MealsData.
                if (string.IsNullOrEmpty(restaurantDayMealsData.MealsData[mealNo].StartTime))
                    restaurantDayMealsData.MealsData[mealNo].StartTime = "00:00";
                if (string.IsNullOrEmpty(restaurantDayMealsData.MealsData[mealNo].EndTime))
                    restaurantDayMealsData.MealsData[mealNo].EndTime = "00:00";
                // Times must be in HH:mm form, at least five characters long, or Substring throws.
                // For example, 12:30 to 14:00 for meal 1 is sent as "R1;1230-1400".
                cval = (restaurantDayMealsData.MealsData[mealNo].StartTime.Substring(0, 2) +
                         restaurantDayMealsData.MealsData[mealNo].StartTime.Substring(3, 2) + "-" +
                         restaurantDayMealsData.MealsData[mealNo].EndTime.Substring(0, 2) +
                         restaurantDayMealsData.MealsData[mealNo].EndTime.Substring(3, 2));
                strToSend = string.Format("R{0};{1}", mealNo + 1, cval);
                if (!_connection.SendCommandAndCheckResult(strToSend, expectedResult))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Encodes each person's week with ConvertPersonWeekReserveDataToString and sends the
        /// records through the base SendValidCards. Unlike SendValidCards there is no null or empty
        /// check, so an empty list is passed on and a null list throws at Count.
        /// </summary>
        public bool SendWeekReserveList(List<RestaurantPersonWeekReserveData> weekReserveList)
        {
            var cardList = new List<string>(weekReserveList.Count);
            foreach (var reserveData in weekReserveList)
            {
                cardList.Add(ConvertPersonWeekReserveDataToString(reserveData));
            }
            return base.SendValidCards(cardList);
        }

        /// <summary>
        /// Builds the command byte from 0x40, which stays unchanged when isOk is false.
        /// AllowSelectFood makes it 0x47 and adds no dessert flags. Otherwise the reserved food
        /// adds 1, 2 or 4 and the desserts add 0x10 and 0x20, so Food2 with Dessert1 gives 0x52. An
        /// unlisted ReservedFood throws ArgumentOutOfRangeException. The byte and both messages go
        /// to SetPcCheck.
        /// </summary>
        public bool SetReservePcCheck(bool isOk, string message1, string message2, ReserveData reserveData)
        {
            byte command = 0x40;
            if (isOk)
            {
                if (reserveData.AllowSelectFood)
                {
                    command |= 0x7;
                }
                else
                {
                    switch (reserveData.ReservedFood)
                    {
                        case ReservedFood.None:
                            command |= 0x0;
                            break;
                        case ReservedFood.Food1:
                            command |= 0x1;
                            break;
                        case ReservedFood.Food2:
                            command |= 0x2;
                            break;
                        case ReservedFood.Food3:
                            command |= 0x4;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    if (reserveData.Dessert1Reserved) command |= 0x10;
                    if (reserveData.Dessert2Reserved) command |= 0x20;
                }
            }
            return SetPcCheck(isOk, message1, message2, true, command);
        }
    }
}
