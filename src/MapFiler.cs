/*
 * Saves, loads and zeroes groups of map sections for one file type. A file is the marker byte 228
 * followed by the raw bytes of each section back to back, in the order GetFileTypeInfo lists them.
 * No lengths are stored, so loading takes each section's length from the symbol table. Load, save
 * and clear all get their section list from GetFileTypeInfo, and each one records or drops the
 * last file name for that type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace TorvaRia
{
	public enum MapFileType
	{
		FuelMap,
		TcMap,
		QsMap
	}
	
	public class AMapFiler
	{
		/// <summary>
		/// Holds the file name without its directory, per type, after a successful load or save;
		/// ClearCurrentPage removes it.
		/// </summary>
		private Dictionary<MapFileType, string> fLastFileName = new Dictionary<MapFileType, string>();

		private AMap fMap;
		/// <summary>
		/// Written as the first byte of every saved file and checked on load; a file with any other
		/// first byte is refused.
		/// </summary>
		private const byte kMagicNum = 228;
		
		public AMapFiler(AMap map)
		{
			fMap = map;
		}
		
		public void LoadMap(IWin32Window owner, MapFileType mapFileType)
		{
			using (OpenFileDialog fd = new OpenFileDialog())
			{
				string [] ddbIds;
				string fileExt = null;
				string desc = null;
				
				GetFileTypeInfo(mapFileType, out ddbIds, out fileExt, out desc);
				
				fd.Title = "Open " + desc + " File";
				fd.DefaultExt = fileExt;
				fd.Filter = desc + " Files (*" + fileExt + ")|*" + fileExt;

				// Cancelling the dialog leaves the map untouched.
				if (DialogResult.OK == fd.ShowDialog(owner))
				{
					LoadMap(owner, mapFileType, fd.FileName);
				}
			}
		}
		
		/// <summary>
		/// FileMode.Open throws if the file does not exist. Bytes after the last section are never
		/// read, so trailing data is ignored. For example, a fuel map file is 1 marker byte plus
		/// the lengths of the fuel add, gear trim and map name sections.
		/// </summary>
		public void LoadMap(IWin32Window owner, MapFileType mapFileType, string fileName)
		{
			string [] ddbIds;
			string fileExt = null;
			string desc = null;
			
			GetFileTypeInfo(mapFileType, out ddbIds, out fileExt, out desc);
						
			using (FileStream s = new FileStream(fileName, FileMode.Open))
			{
				byte [] buf1 = new byte[1];
				// An empty file fails the one-byte read and is refused the same way; this return
				// also skips the file name record and ReadMap.
				if (1 != s.Read(buf1, 0, 1) || kMagicNum != buf1[0])
				{
					MessageBox.Show(owner, "This is not a valid " + desc + " File.", "Invalid File", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				byte [] fileBuf = null;
				List<byte[]> fileBufs = new List<byte[]>();
				// All sections are buffered first, so a truncated file throws before anything is
				// written and the Ddb keeps its old contents.
				foreach (string id in ddbIds)
				{
					fileBuf = new byte[fMap.SymbolTable.GetMapPosById(id).Length];
					if (fileBuf.Length != s.Read(fileBuf, 0, fileBuf.Length))
					{ throw new Exception(string.Format("Failed to read map from file: \"{0}\".", fileName)); }
					fileBufs.Add(fileBuf);
				}

				/* write to ddb once the whole file is read */
				for (int i = 0; i < ddbIds.Length; i++) fMap.Ddb.Write(fileBufs[i], ddbIds[i]);
			}
			
			fLastFileName[mapFileType] = Path.GetFileName(fileName);
			// Called after every section is written, so it sees the complete new set.
			fMap.ReadMap();
		}
		
		public void SaveMap(IWin32Window owner, MapFileType mapFileType)
		{
			string [] ddbIds;
			string fileExt = null;
			string desc = null;
			
			GetFileTypeInfo(mapFileType, out ddbIds, out fileExt, out desc);
						
			using (SaveFileDialog f = new SaveFileDialog())
			{
				f.Title = "Save " + desc + " File As";
				f.DefaultExt = fileExt;
				f.Filter = desc + " Files (*" + fileExt + ")|*" + fileExt;
				
				if (DialogResult.OK == f.ShowDialog(owner))
				{
					using (FileStream fs = new FileStream(f.FileName, FileMode.Create))
					{
						// Section bytes follow in the same order LoadMap reads them. Each
						// section's length comes from Ddb.Read here, so a round trip needs it to
						// match the symbol table length.
						fs.Write(new byte[] { kMagicNum }, 0, 1);
						
						byte [] buf = null;
						foreach (string id in ddbIds)
						{
							fMap.Ddb.Read(id, out buf);
							fs.Write(buf, 0, buf.Length);
						}
					}	
					
					// Recorded only after the file stream has been closed.
					fLastFileName[mapFileType] = Path.GetFileName(f.FileName);
					MessageBox.Show("The file has been successfully saved to:\r\n\r\n" + f.FileName, 
						"Saved " + desc + " File", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			
			
		}
		
		/// <summary>
		/// Lists the sections, extension and description for a file type. The section order here is
		/// the file layout for both save and load. Any other type throws.
		/// </summary>
		private void GetFileTypeInfo(MapFileType fileType, out string[] ddbSections, out string fileExtension, out string desc)
		{
			switch (fileType)
			{
				case MapFileType.FuelMap:
					{
						ddbSections = ExpandMapSpecific(MapSpecific.FuelAddByTpsAndRpm, MapSpecific.FuelTrimByGear, MapSpecific.MapName);
						fileExtension = ".pim2";
						desc = "Fuel Map";
					}
					break;

				case MapFileType.QsMap:
					{
						ddbSections = ExpandMapSpecific(MapSpecific.CutTimeByUpFromGear);
						fileExtension = ".zqs1";
						desc = "QuickShift";
					}
					break;

				case MapFileType.TcMap:
					{
						ddbSections = ExpandMapSpecific(MapSpecific.TcByTpsAndRpm, MapSpecific.TcCutLevelByTps, MapSpecific.TcTrimByGear);
						fileExtension = ".ztc1";
						desc = "Traction Control";
					}
					break;

				default:
					throw new Exception("Unknown map file type: " + fileType.ToString());	
			}
		}
		
		/// <summary>
		/// Turning each item into a section id is left to the map, and the given order is kept.
		/// </summary>
		private string[] ExpandMapSpecific(params MapSpecific[] mapSpecItems)
		{
			string [] sections = new string[mapSpecItems.Length];
			for (int i = 0; i < sections.Length; i++)
			{ sections[i] = fMap.GetSectionByMapSpecific(mapSpecItems[i]); }
			return sections;
		}
		
		/// <summary>
		/// Writes zeros over every section of the type, drops its remembered file name, then calls
		/// ReadFromDevice before ReadMap.
		/// </summary>
		public void ClearCurrentPage(MapFileType mapFileType)
		{
			string [] ddbIds;
			string fileExt = null;
			string desc = null;
			
			GetFileTypeInfo(mapFileType, out ddbIds, out fileExt, out desc);
			foreach (string id in ddbIds)
			{
				AMapPosition pos = fMap.SymbolTable.GetMapPosById(id);
				byte [] buf = new byte[pos.Length];
				fMap.Ddb.Write(buf, id);
			}	
			
			if (fLastFileName.ContainsKey(mapFileType)) fLastFileName.Remove(mapFileType);
			fMap.ReadFromDevice();
			fMap.ReadMap();
		}
		
		public bool HasLastMapFileName(MapFileType mapFileType, out string lastName)
		{
			if (fLastFileName.ContainsKey(mapFileType))
			{
				lastName = fLastFileName[mapFileType];
				return true;
			}
			
			// When no name is recorded, lastName is set to the empty string.
			lastName = "";
			return false;
		}
	}
	
	
}
