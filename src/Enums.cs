using System;

namespace TorvaRia
{
	public enum DdbDataType
	{
		FuelAdd,
		TcAdjustIndex,
		CutLevel,
		Rpm,
		Tps,
		RpmBin100s,
		RpmBin500s,
		TpsBin,
		TcTrim,
		Gear,
		FuelTrim,
		Afr,
		CutTime,
		VersionNumber,
		Char, /* used for 16-bytes long strings.  trailing null-termination is implied! */
		Bytes,
		MapNumber,
	}

	/* we need to encode this difference since the file save/open mechanism is map-specific, not section-specific */
	public enum MapSpecific
	{
		MapBytes,
		FuelAddByTpsAndRpm,
		FuelTrimByGear,
		MapName,
		TcByTpsAndRpm,
		TcCutLevelByTps,
		TcTrimByGear,
		CutTimeByUpFromGear
	}

	public enum TcAdjust : int
	{
		Off1 = -6,
		Off2 = 127,
	}

	public enum TcTrimByGear : int
	{
		Off = -9,
	}

	public enum TableCellColor
	{
		Default, /* same as white */
		GoodAverage, /* AKA green */
		Disabled, /* no AFR data */
	}
	
	public enum IoGroup
	{
		Unknown = 0x00,
		ParamAndMap = 0x02,
		DiagnosticData = 0x04,
		FirmwareVersion = 0x05,
		FastStatus = 0x07,
	}
	
	public enum SpinButtonGroup
	{
		FuelTrim,
		TcTrim,
		QuickShift
	}
	
	public enum HitTestState
	{
		Normal,
		MouseOver,
		Pressed,
		PressedButOutside
	}
	
	public enum AfrMode
	{
		Off,
		Collection,
		Calculate,
		Zero
	}
	
	public enum InstalledFeature
	{
		FuelMap_Diagnostics = 1,
		FuelMap_QuickShift_Diagnostics = 2,
		FuelMap_QuickShift_TractionCtrl_Diagnostics = 3,
		QualezaPim2,
	}
	
	public interface IReconnectDialog
	{
		void ShowConnectingIndicator();
        bool ShowConnectionDialog(); /* Close/Cancel */
		void HideConnectingIndicator();
	}
		
	public enum DiagnosticCode : int
	{
		TpsOutOfRange = 0x1 << 3,
		NoRpmSignal = 0x1 << 4,
		AfrReady = 0x1 << 5,
		FuelSensorError = 0x1 << 6,
		AfrPresent = 0x1 << 7,
	}

	public enum AfrViewMode
	{
		Afrs,
		FuelAdds, 
		Targets
	}
}
