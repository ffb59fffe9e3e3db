/*
 * Stateless static helpers used across the app: HCP index display text, two email checks of
 * different strictness, decimal truncation, feet/inch and speed conversions, stepped random
 * numbers, degree-based trigonometry, string trimming and counting, calendar-day comparisons,
 * day-hour-minute span text and enum display names. No method keeps state between calls. The few
 * internal links are that TruncateToHalfDecimal builds on Truncate, the trig wrappers build on
 * toRadians and toDegrees, and TimeSpan_ddhhmm builds on FormatTimeSpan. HcpDisplayString compares
 * against the REConstants.HCP_INDEX_UNDEFINED sentinel.
 */
namespace CydaRia.Core.Helpers;

using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydaRia.Storage;

public static class BasicHelpers
{
   /// <summary>
   /// The sentinel and exactly zero both give "N/A". Positive values get a leading plus, and
   /// negative ones print their magnitude, with a minus only when show_minus is set. Values are
   /// rounded to one decimal first, so 2.34 gives "+2.3" and -12.36 gives "12.4", or "-12.4" with
   /// show_minus. ToString uses the current culture, so the decimal separator may be a comma.
   /// </summary>
   public static string HcpDisplayString(double hcp_index, bool show_minus = false)
   {
      if (hcp_index == REConstants.HCP_INDEX_UNDEFINED)
         return "N/A";
      else
      if (hcp_index > 0)
         return "+" + Math.Round(hcp_index, 1).ToString();
      else
      if (hcp_index < 0)
         return (show_minus ? "-" : "") + Math.Abs(Math.Round(hcp_index, 1)).ToString();
      else
         return "N/A";
   }

   public static bool ValidateEmailAddress(string string_to_test)
   {
      var atLocation = string_to_test.IndexOf('@');
      bool result = false;
      if (string_to_test.Length > 4) // shortest: single character for host, 1 at,  single character for containing domain, a dot '.' and 2 characters for the name following the dot
      {
         if (atLocation > 0 && atLocation < string_to_test.Length - 3)
         {
            if (string_to_test.IndexOf('.', atLocation) > 1)
               result = true;
         }
      }
      return result;
   }

   public static bool ValidateEmailAddress(string? email_address, ref string invalid_reason)
   {
      if (string.IsNullOrWhiteSpace(email_address))
      {
         invalid_reason = "Email address is null or empty.";
         return false;
      }

      email_address = email_address.Trim();

      if (email_address.Length > 254)
      {
         invalid_reason = "Email address exceeds maximum length (254 characters).";
         return false;
      }

      int at_index = email_address.IndexOf('@');
      // at_index <= 0 rejects both a missing '@' (-1) and one in first position, and comparing
      // with LastIndexOf rejects a second '@' anywhere.
      if (at_index <= 0 || at_index != email_address.LastIndexOf('@'))
      {
         invalid_reason = "Email address must contain exactly one '@' symbol.";
         return false;
      }

      string localPart = email_address.Substring(0, at_index);
      string domain = email_address.Substring(at_index + 1);

      if (localPart.Length == 0)
      {
         invalid_reason = "Local part (before '@') is empty.";
         return false;
      }
      if (localPart.Length > 64)
      {
         invalid_reason = "Local part exceeds maximum length (64 characters).";
         return false;
      }
      if (localPart.StartsWith(".") || localPart.EndsWith("."))
      {
         invalid_reason = "Local part cannot start or end with a dot.";
         return false;
      }
      if (localPart.Contains(".."))
      {
         invalid_reason = "Local part cannot contain consecutive dots.";
         return false;
      }
      // Allow common special characters per RFC 5321:
      if (!System.Text.RegularExpressions.Regex.IsMatch(localPart, @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~.-]+$"))
      {
         invalid_reason = "Local part contains invalid characters.";
         return false;
      }

      if (domain.Length == 0)
      {
         invalid_reason = "Domain part (after '@') is empty.";
         return false;
      }
      if (domain.Length > 253)
      {
         invalid_reason = "Domain part exceeds maximum length (253 characters).";
         return false;
      }
      if (domain.StartsWith(".") || domain.EndsWith("."))
      {
         invalid_reason = "Domain cannot start or end with a dot.";
         return false;
      }
      if (domain.Contains(".."))
      {
         invalid_reason = "Domain cannot contain consecutive dots.";
         return false;
      }
      if (!domain.Contains("."))
      {
         invalid_reason = "Domain must contain at least one dot.";
         return false;
      }

      // The dot checks above leave no empty labels here. Each label must be letters, digits and
      // inner hyphens, so "my-host.com" passes and "-host.com" fails.
      string[] labels = domain.Split('.');
      foreach (string label in labels)
      {
         if (label.Length == 0)
         {
            invalid_reason = "Domain contains an empty label.";
            return false;
         }
         if (label.StartsWith("-") || label.EndsWith("-"))
         {
            invalid_reason = "Domain labels cannot start or end with a hyphen.";
            return false;
         }
         if (!System.Text.RegularExpressions.Regex.IsMatch(label, @"^[A-Za-z0-9-]+$"))
         {
            invalid_reason = "Domain labels contain invalid characters.";
            return false;
         }
      }

      return true;
   }

   /// <summary>
   /// Cuts d toward zero at the given number of decimals. It rounds first, and when rounding moved
   /// the value away from zero it steps back by one unit in the last place, new decimal(1, 0, 0,
   /// false, decimals), which is 10^-decimals. For 2.76 at one decimal, rounding gives 2.8, which
   /// is above 2.76, so 0.1 is subtracted to give 2.7; -2.76 likewise gives -2.7.
   /// </summary>
   public static decimal Truncate(decimal d, byte decimals)
   {
      decimal r = Math.Round(d, decimals);

      if (d > 0 && r > d)
      {
         return r - new decimal(1, 0, 0, false, decimals);
      }
      else if (d < 0 && r < d)
      {
         return r + new decimal(1, 0, 0, false, decimals);
      }

      return r;
   }

   /// <summary>
   /// Keeps one decimal only when it is 0 or 5, otherwise drops to the whole number toward zero.
   /// 3.56 truncates to 3.5 and is kept, while 3.87 truncates to 3.8, whose remainder modulo 0.5 is
   /// 0.3, so it becomes 3; -2.7 becomes -2. NaN or infinite input throws OverflowException in the
   /// decimal constructor.
   /// </summary>
   public static double TruncateToHalfDecimal(double d)
   {
      double result = (double)Truncate(new decimal(d), 1);
      if (result % 0.5 != 0)
      {
         result = (int)result;
      }
      return result;
   }

   /// <summary>
   /// 0.05681818 is 3600 seconds per hour divided by 63360 inches per mile, so 100 in/s gives about
   /// 5.68 mph.
   /// </summary>
   public static double toMilesPerHour(double in_per_sec)
   {
      return in_per_sec * 0.05681818;
   }

   /// <summary>
   /// The whole part is feet and the fractional part is a decimal share of a foot, scaled by 12 and
   /// rounded. So 3.4 gives 36 + round(4.8) = 41 inches and 3.5 gives 42. Negative input keeps its
   /// sign in both parts, so -3.4 gives -41.
   /// </summary>
   public static int feetToInches(double feet_with_fraction) // eg 3.4 = 3'-4"
   {
      int ft = (int)feet_with_fraction;
      int inch = (int)Math.Round((feet_with_fraction % 1) * 12, 0);
      return (ft * 12) + inch;
   }

   /// <summary>
   /// Inverse of feetToInches: 50 gives 4.1667, which feetToInches turns back into 48 + round(2.0)
   /// = 50.
   /// </summary>
   public static double inchesToFeetWithFraction(int inches)
   {
      return inches / 12.0; // eg 50 = 4'2"
   }

   /// <summary>
   /// Feet truncate toward zero and the remainder keeps the input's sign. So 50 gives 4'-2", 48
   /// gives 4' with no inch part, 7 gives 7" and 0 gives 0". For -50 the sign rides on the feet,
   /// giving -4'-2", while -7 has no feet and prints -7".
   /// </summary>
   public static string toFeetInchesString(int total_inches)
   {
      int feet = (int)(total_inches / 12.0);
      int inches = (int)Math.Round(total_inches % 12.0, 0);
      if (inches == 12)
      {
         feet++;
         inches = 0;
      }
      string buffer = Math.Abs(feet) > 0 ? feet.ToString() + "'" : string.Empty;
      if (buffer != string.Empty)
         buffer += inches != 0 ? ("-" + Math.Abs(inches).ToString() + "\"") : string.Empty;
      else
         buffer += inches != 0 ? (inches.ToString() + "\"") : "0\"";
      return buffer;
   }

   /// <summary>
   /// Unlike the integer overload, this always prints both parts. An inch value that rounds up to
   /// 12 carries into the feet, so 4.99 gives 11.88 inches, rounded to 12, and prints 5'-0".
   /// </summary>
   public static string toFeetInchesString(double feet_with_fraction)
   {
      int ft = (int)feet_with_fraction;
      int inch = (int)Math.Round((feet_with_fraction % 1) * 12, 0);
      if (inch == 12)
      {
         ft++;
         inch = 0;
      }
      return (ft.ToString() + "'-" + inch.ToString() + "\"");
   }

   /// <summary>
   /// Random.Next excludes max, so randomBetween(1, 6) returns 1 to 5, and a min greater than max
   /// throws ArgumentOutOfRangeException. A new Random is created on each call.
   /// </summary>
   public static int randomBetween(int min, int max)
   {
      return new Random().Next(min, max);
   }

   /// <summary>
   /// Returns a random multiple of fraction by scaling the range, drawing an integer and scaling
   /// back. With fraction 0.1 the multiplier is 10, so min 1.0 and max 2.0 draw from 10 to 19 and
   /// give 1.0 to 1.9. With fraction 5 the multiplier is 0.2, so min 10 and max 50 draw from 2 to 9
   /// and give 10 to 45. A zero fraction counts as 1, and a negative one counts by its magnitude.
   /// </summary>
   public static double randomBetween(double min, double max, double fraction)
   {
      fraction = fraction == 0 ? 1.0 : Math.Abs(fraction);
      // Below 1 the reciprocal is rounded to one decimal, so fraction 0.3 gives a multiplier of
      // 3.3.
      double multiplier = fraction < 1 ? Math.Round(1.0 / fraction, 1) : 1.0 / fraction;

      // The casts truncate toward zero, so a bound that is not a multiple of fraction moves toward
      // zero: min 12 with fraction 5 scales to 2.4, draws from 2, and can return 10.
      var randomvalue = new Random().Next((int)(min * multiplier), (int)(max * multiplier));

      if (fraction < 1.0)
         return Math.Round(randomvalue / multiplier, 1);
      else
         return Math.Round(randomvalue * fraction);
   }

   public static double toRadians(double deg)
   {
      return deg * (Math.PI / 180);
   }

   public static double toDegrees(double rad)
   {
      return rad * (180.0 / Math.PI);
   }

   public static double SinFromDegrees(double degrees)
   {
      return Math.Sin(toRadians(degrees));
   }

   public static double CosFromDegrees(double degrees)
   {
      return Math.Cos(toRadians(degrees));
   }

   public static double TanFromDegrees(double degrees)
   {
      return Math.Tan(toRadians(degrees));
   }

   /// <summary>
   /// Math.Atan returns radians between -π/2 and π/2, so the result lies between -90 and 90
   /// degrees.
   /// </summary>
   public static double ArcTanToDegrees(double tan_ratio)
   {
      return toDegrees(Math.Atan(tan_ratio));
   }

   public static double HypotenuseFrom(double opposite, double adjacent)
   {
      return Math.Sqrt(Math.Pow(opposite, 2.0) + Math.Pow(adjacent, 2.0));
   }

   /// <summary>
   /// Trims first, then cuts the trimmed text to max_length characters and appends U+2026 when
   /// use_ellipsis is set, so a cut result is max_length + 1 long. Text that already fits comes
   /// back as passed in, untrimmed, so "  hello  " with max_length 10 keeps its spaces. A negative
   /// max_length throws ArgumentOutOfRangeException from Substring.
   /// </summary>
   public static string TrimStringLength(string input_string, int max_length, bool use_ellipsis = true)
   {
      string topstr = input_string.Trim();
      string appendix = use_ellipsis ? "\u2026" : "";
      if (topstr.Length > max_length)
      {
         return topstr.Substring(0, max_length) + appendix;
      }
      return input_string;
   }

   public static int countChars(string string_to_count, char char_to_count)
   {
      int tally = 0;
      for (int index = 0; index < string_to_count.Length; index++)
      {
         if (string_to_count[index] == char_to_count)
            tally++;
      }
      return tally;
   }

   /// <summary>
   /// Compares calendar fields only, ignoring time of day and DateTimeKind, so 23:00 and 01:00 on
   /// the next date differ. A missing value on either side gives false.
   /// </summary>
   public static bool AreSameDay(DateTime? dt1, DateTime? dt2)
   {
      if (dt1.HasValue && dt2.HasValue)
      {
         if (dt1.Value.Year == dt2.Value.Year)
         {
            if (dt1.Value.Month == dt2.Value.Month)
            {
               if (dt1.Value.Day == dt2.Value.Day)
               {
                  return true;
               }
            }
         }
      }
      return false;
   }

   /// <summary>
   /// Same field comparison against the local DateTime.Now, so a UTC value is judged by its own
   /// fields without conversion.
   /// </summary>
   public static bool IsToday(DateTime? dt)
   {
      if (dt.HasValue)
      {
         DateTime now = DateTime.Now;
         if (dt.Value.Year == now.Year)
         {
            if (dt.Value.Month == now.Month)
            {
               if (dt.Value.Day == now.Day)
               {
                  return true;
               }
            }
         }
      }
      return false;
   }

   /// <summary>
   /// Subtracts dt1 from dt2, so dt2 should be the later time. A negative span has no positive
   /// component and formats as an empty string.
   /// </summary>
   public static string TimeSpan_ddhhmm(DateTime? dt1, DateTime? dt2)
   {
      if (dt1.HasValue && dt2.HasValue)
         return FormatTimeSpan(dt2 - dt1);
      else
         return "Unknown";
   }

   /// <summary>
   /// Joins the positive days, hours and minutes with " : " and skips zero parts, so 1 day 0 hours
   /// 5 minutes gives "1d : 5m". Seconds are ignored, so a span under one minute, or null, gives an
   /// empty string.
   /// </summary>
   public static string FormatTimeSpan(TimeSpan? time_span)
   {
      string result = "";
      if (time_span.HasValue)
      {
         if (time_span.HasValue && time_span.Value.Days > 0)
         {
            result = time_span.Value.Days.ToString() + "d";
         }
         if (time_span.HasValue && time_span.Value.Hours > 0)
         {
            if (result.Length > 0)
            {
               result = result + " : " + time_span.Value.Hours.ToString() + "h";
            }
            else
            {
               result = result + time_span.Value.Hours.ToString() + "h";
            }
         }
         if (time_span.HasValue && time_span.Value.Minutes > 0)
         {
            if (result.Length > 0)
            {
               result = result + " : " + time_span.Value.Minutes.ToString() + "m";
            }
            else
            {
               result = result + time_span.Value.Minutes.ToString() + "m";
            }
         }
      }
      return result;
   }

   /// <summary>
   /// Reads the Name of a DisplayAttribute on the enum member by reflection. It falls back to
   /// ToString when the attribute or its Name is absent, and also for undefined numeric values,
   /// where GetMember finds nothing.
   /// </summary>
   public static string GetEnumDisplayName(Enum e)
   {
      var member = e.GetType().GetMember(e.ToString()).FirstOrDefault();
      var display = member != null ? (Attribute.GetCustomAttribute(member, typeof(DisplayAttribute)) as DisplayAttribute) : null;
      return display?.Name ?? e.ToString();
   }

}
