using System;
using System.Text.RegularExpressions;

namespace ZalvaZo.Common
{
	/// <summary>
	/// Period of years, months and days, written as an ISO 8601 date duration, e.g. P1Y6M
	/// </summary>
	public class DateSpan
	{
		public int Years { get; set; }
		public int Months { get; set; }
		public int Days { get; set; }

		public static DateSpan Parse(string text)
		{
			Match match = Regex.Match(text, @"^P(?:(\d+)Y)?(?:(\d+)M)?(?:(\d+)D)?$");
			if (!match.Success || text == "P")
				throw new Exception("Invalid date span: " + text);

			return new DateSpan { Years = Part(match, 1), Months = Part(match, 2), Days = Part(match, 3) };
		}

		private static int Part(Match match, int group)
		{
			return match.Groups[group].Success ? int.Parse(match.Groups[group].Value) : 0;
		}
	}
}
