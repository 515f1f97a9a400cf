using System;
using Microsoft.AspNetCore.Mvc;

namespace MBFHI.Services
{
    /// <summary>
    /// Conversions between database values and the models.
    /// </summary>
    public static class Helpers
    {
        public static int ToInt(object value) => value == null || value is DBNull ? 0 : Convert.ToInt32(value);

        public static DateTime ToDateTime(object value) => value == null || value is DBNull ? default : Convert.ToDateTime(value);

        public static bool ToBoolean(object value) => value != null && !(value is DBNull) && Convert.ToInt32(value) != 0;

        public static int ToTinyInt(bool value) => value ? 1 : 0;

        public static string DatabaseTime(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss");

        public static string RemoveLastChar(string value) => string.IsNullOrEmpty(value) ? value : value.Substring(0, value.Length - 1);

        /// <summary>
        /// The name of the running action, for the paging links of a list.
        /// </summary>
        public static string Action(this ControllerContext context) => context.ActionDescriptor.ActionName;
    }
}
