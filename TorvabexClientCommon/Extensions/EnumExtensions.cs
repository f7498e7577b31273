namespace Torvabex.Client.Common.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>The enum type's values as name/value pairs.</summary>
        public static IEnumerable<KeyValuePair<string, int>> MapEnumValues(this Type enumType)
        {
            return Enum.GetValues(enumType).Cast<object>().Select(v => new KeyValuePair<string, int>(v.ToString(), Convert.ToInt32(v)));
        }
    }

    public static class TimeSpanExtensions
    {
        /// <summary>True for a positive duration short of <see cref="TimeSpan.MaxValue"/>.</summary>
        public static bool IsValidNonZero(this TimeSpan ts) => ts > TimeSpan.Zero && ts < TimeSpan.MaxValue;
    }

    public static class ExceptionExtensions
    {
        public static Exception Innermost(this Exception ex)
        {
            while (ex?.InnerException != null)
            {
                ex = ex.InnerException;
            }

            return ex;
        }
    }
}
