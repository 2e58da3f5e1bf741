using System;

namespace TorleTor
{
    public enum ReservedFood
    {
        None,
        Food1,
        Food2,
        Food3,
    }

    /// <summary>
    /// One meal's reservation: the food and desserts chosen, and the flags the clock checks.
    /// </summary>
    public class ReserveData
    {
        public bool AllowSelectFood { get; set; }
        public ReservedFood ReservedFood { get; set; }
        public bool Dessert1Reserved { get; set; }
        public bool Dessert2Reserved { get; set; }
        public bool LimitCardRepeat { get; set; }
        public bool AllowReserve { get; set; }
    }

    public class RestaurantDayReserveData
    {
        public ReserveData Meal1 { get; set; } = new ReserveData();
        public ReserveData Meal2 { get; set; } = new ReserveData();
    }

    /// <summary>
    /// A card and the meals it is allowed.
    /// </summary>
    public class RestaurantValidList
    {
        protected RestaurantValidList()
        {
        }

        /// <summary>
        /// A card from a plain valid-card list may eat every meal.
        /// </summary>
        public RestaurantValidList(string cardNo)
        {
            CardNo = cardNo;
            HasMeal1Access = HasMeal2Access = HasMeal3Access = HasMeal4Access = HasMeal5Access = true;
        }

        public string CardNo { get; set; }
        public bool HasMeal1Access { get; set; }
        public bool HasMeal2Access { get; set; }
        public bool HasMeal3Access { get; set; }
        public bool HasMeal4Access { get; set; }
        public bool HasMeal5Access { get; set; }
    }

    /// <summary>
    /// A person's card, the meals the card is allowed, and a reservation for each day of the week.
    /// </summary>
    public class RestaurantPersonWeekReserveData : RestaurantValidList
    {
        private readonly RestaurantDayReserveData[] _days = new RestaurantDayReserveData[7];

        public RestaurantPersonWeekReserveData()
        {
            for (int i = 0; i < _days.Length; i++)
                _days[i] = new RestaurantDayReserveData();
        }

        public int MaxRepeatCount { get; set; }

        public RestaurantDayReserveData this[DayOfWeek day]
        {
            get { return _days[(int)day]; }
        }
    }

    public class RestaurantMealData
    {
        public string MealName { get; set; }
        public string Food1Name { get; set; }
        public string Food2Name { get; set; }
        public string Food3Name { get; set; }
        public string Dessert1Name { get; set; }
        public string Dessert2Name { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }

    /// <summary>
    /// The menu of one day, sent to the clock meal by meal.
    /// </summary>
    public class RestaurantDayMealsData
    {
        public string CompanyName { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public RestaurantMealData[] MealsData { get; set; }
    }
}
