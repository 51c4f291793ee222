/*
 * Builds a five-field cron expression: minute, hour, day of month, month and day of week, each "*"
 * until set. SetValues and SetRange overwrite one field, chosen by the Field number used as the
 * array index, and return the same object so calls can be chained. ToString swaps null or empty
 * fields for "*" and joins them with spaces.
 */
using System;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Utilities.CrontTab {
	public class Crontab
	{
		string[] data;
		
		public Crontab(string min="*", string hour="*", string dayOfMonth="*", string month="*", string dayOfWeek="*")
		{
			data = new string[5];
			data[0] = min;
			data[1] = hour;
			data[2] = dayOfMonth;
			data[3] = month;
			data[4] = dayOfWeek;
		}

		public Crontab SetValues(Field field, params int[] values) 
		{
			data[(int)field] = values.BuildString(",");			
			return this;
		}
		
		public Crontab SetRange(Field field, int from, int to) 
		{
			data[(int)field] = string.Format("{0}-{1}", from, to);
			return this;
		}
		
		public override string ToString ()
		{
			return Array.ConvertAll(data, CheckNull).BuildString(" ");
		}
		
		private string CheckNull(string str) {
			return string.IsNullOrEmpty(str) ? "*" : str;
		}
		
		/// <summary>
		/// Numbers must stay 0 to 4, as they index data directly.
		/// </summary>
		public enum Field {
			Minute 		= 0,
			Hour		= 1,
			DayOfMonth 	= 2,
			Month		= 3,
			DayOfWeek	= 4
		}
	}
}
