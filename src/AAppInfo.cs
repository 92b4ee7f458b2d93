/*
 * Exposes the current culture's decimal separator and a fixed application version string as static
 * properties.
 */
using System;
using System.Windows.Forms;
using System.Globalization;

namespace TorvaRia
{
	public class AAppInfo
	{
		public static string DecimalSep { get { return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; } }
		public static string Version { get { return "1.0.48.0"; } }

		public static void CheckForUpdate() { }
	}
}
