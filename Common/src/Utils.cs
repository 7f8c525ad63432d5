/*
 * Small helpers: listing enum values, parsing numbers written with either decimal separator, and
 * reading typed appSettings values. The typed getters return the given default when a setting is
 * missing or does not parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Common;
using System.Collections;
using System.Configuration;


namespace Common
{
    public enum SQLMode : int
    {
        SDF,
        MSSQL
    }

    public class Utils
    {
        public static IEnumerable<T> GetValues<T>()
        {
            // Enum.GetValues throws ArgumentException at run time when T is not an enum type.
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        public static double ParseDouble(string NumberInString)
        {
            string NumberDecimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
            // Both ',' and '.' become the current culture's separator, so "3,5" and "3.5" both
            // give 3.5. A value that also has a group separator, such as "1,234.5", ends up with
            // two separators and fails to parse.
            return double.Parse(NumberInString.Replace(",", NumberDecimalSeparator).Replace(".", NumberDecimalSeparator));
        }

        /// <summary>
        /// A missing key gives null from AppSettings, and TryParse rejects null, so the default is
        /// returned.
        /// </summary>
        public static bool? GetAppSettingAsBool(string Name, bool? Default)
        {
            bool val;
            if (Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings[Name], out val))
            {
                return val;
            }
            else
                return Default;
        }

        public static string GetAppSettingAsString(string Name)
        {
            return ConfigurationManager.AppSettings[Name];
        }

        public static int? GetAppSettingAsInt(string Name, int? Default)
        {
            int val;
            if (Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings[Name], out val))
            {
                return val;
            }
            else
                return Default;
        }

        public static double? GetAppSettingAsDouble(string Name, double? Default)
        {
            // TryParse here only decides whether to go on. The value returned comes from
            // ParseDouble, which reads both ',' and '.' as the decimal separator.
            double val;
            if (Double.TryParse(System.Configuration.ConfigurationManager.AppSettings[Name], out val))
            {
                return ParseDouble(System.Configuration.ConfigurationManager.AppSettings[Name]);
            }
            else
                return Default;
        }

        public static DateTime? GetAppSettingAsDateTime(string Name, DateTime? Default)
        {
            DateTime val;
            if (DateTime.TryParse(System.Configuration.ConfigurationManager.AppSettings[Name], out val))
            {
                return DateTime.Parse(System.Configuration.ConfigurationManager.AppSettings[Name]);
            }
            else
                return Default;
        }
    }
}
