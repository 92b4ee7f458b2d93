/*
 * Holds string keys for data sections and their fields. Each field key starts with its section's
 * one-letter key and a dot, so s.tps belongs to section s, and per-map fields go one level deeper
 * under m.map1 or m.map2.
 */
namespace TorvaRia
{
	public class DdbSection
	{
		/// <summary>
		/// One-letter keys of the top-level sections; every dotted key below begins with one of
		/// these.
		/// </summary>
		public const string Params = "p";
		public const string MapsAndAfr = "m";
		/// <summary>
		/// Whole byte blocks of each map, nested inside the maps section m.
		/// </summary>
		public const string Map1Bytes = "m.map1";
		public const string Map2Bytes = "m.map2";
		public const string FastStatus = "s";
		public const string DiagnosticData = "d";
		public const string FirmwareVersion = "v";

		/// <summary>
		/// Both RPM bin keys sit in the fast status section s.
		/// </summary>
		public const string CurrentRpmBinInterpolate = "s.d_r";
		public const string CurrentRpmBinDisplayOnly = "s.r_bin";
		
		public const string CurrentTps = "s.tps";
		
		public const string CurrentTpsBinInterpolate = "s.d_t";
		public const string CurrentTpsBinUnused = "s.t_bin";
		
		public const string CurrentGear = "s.g";
		public const string CurrentMap = "s.map_number";
		public const string CurrentAfr = "s.afr_sensor";
		public const string CurrentAfrStable = "s.afr_averaging";
		public const string CurrentTcAdjust = "s.trim_switch";
		public const string CurrentFuelAdd = "s.fap";
		public const string CurrentDiagnosticCode = "s.diagnostic_code";
		
		/// <summary>
		/// The only key in the diagnostic section d.
		/// </summary>
		public const string TpsAdc = "d.tps_adc";
		
		public const string TpsK1 = "p.tps_k1";
		public const string TpsK2 = "p.tps_k2";
		public const string DeviceType = "p.device_type";
		public const string BikeYear = "p.year";
		public const string BikeMake = "p.make";
		public const string BikeModel = "p.model";
		public const string SerialNumber = "p.serial_number";
		public const string AfrMode = "p.afr_mode";
		/// <summary>
		/// AFR results sit directly under m rather than under a map prefix.
		/// </summary>
		public const string AfrsByTpsAndRpm = "m.afr_results";
		
		/* map 1 */
		public const string FuelAddByRpmAndTps1 = "m.map1.fa";
		public const string FuelTrimByGear1 = "m.map1.fa_gear_adder";
		public const string MapName1 = "m.map1.map_name";
		/// <summary>
		/// The target AFR key is in the params section p, not under the m.map1 prefix.
		/// </summary>
		public const string TargetAfr1 = "p.afr_setpoint";
		public const string TcByRpmAndTps1 = "m.map1.tc";
		public const string TcCutLevelByTps1 = "m.map1.tc_holdoff";
		public const string TcTrimByGear1 = "m.map1.tc_gear_adder";
		public const string CutTimeByUpFromGear1 = "m.map1.shift_delay";
		
		/* map 2 */
		public const string FuelAddByRpmAndTps2 = "m.map2.fa";
		/// <summary>
		/// Apart from the target AFR, map 2 keys repeat the map 1 field names under the m.map2
		/// prefix.
		/// </summary>
		public const string FuelTrimByGear2 = "m.map2.fa_gear_adder";
		public const string MapName2 = "m.map2.map_name";
		public const string TargetAfr2 = "p.afr_setpoint";
		public const string TcByRpmAndTps2 = "m.map2.tc";
		public const string TcCutLevelByTps2 = "m.map2.tc_holdoff";
		public const string TcTrimByGear2 = "m.map2.tc_gear_adder";
		public const string CutTimeByUpFromGear2 = "m.map2.shift_delay";		
	}
}
