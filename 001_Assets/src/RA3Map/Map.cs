/*
 * Loads maps from disk and generates, saves and previews new maps, with all settings read from the
 * static MapConfig. generate validates the map name, then doGenerate runs a fixed order: apply the
 * config, build a blank AssetContainer, run the MapGenerator and ScriptGenerator, run the caller's
 * callback, and save to the temporary folder. Save writes a name table and every major asset into
 * a memory buffer, compresses it to the .map file, and can write previews. The private asset
 * fields mirror the current AssetContainer and are used by the preview code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Compress;
using RMGlib;
using RMGlib.Core;
using RMGlib.Core.Assets;
using RMGlib.Core.MapConstructor;
using RMGlib.Core.Utility;

namespace RA3Map
{
	public class Map
	{
		public AssetContainer assetContainer;
		public int mapWidth = 600;
		public int mapHeight = 600;
		public int borderWidth = 0;
		public int playerCount = 6;

		public MapGenerator generator = new MapGenerator();
		
		/// <summary>
		/// Cached preview set by generateMiniMap; getPreviewWithObject draws onto a copy of it.
		/// </summary>
		public Bitmap miniMap = null;
		
		private string customLuaInit = " \r\nfunc = loadfile(_luaFilePath)\r\nfunc()\r\n";

		/// <summary>
		/// These mirror parts of assetContainer and go stale when assetContainer is replaced, so
		/// every replacement is followed by UpdateFromAssetContainer.
		/// </summary>
		private HeightMapData heightMap;
		private BlendTileData blendTile;
		private WorldInfo worldInfo;
		private ObjectsList objectList;
		private MPPositionList mpPositionList;
		private SidesList sidesList;

		public void Load(string file)
		{

			using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))

			using (BinaryReader fileReader = new BinaryReader(fileStream))

			{
				BinaryReader mapData;

				// The first four bytes choose the format. For any unknown value the method returns
				// early, leaving assetContainer unchanged and logging nothing.
				switch (fileReader.ReadUInt32())
				{

					case 0x704D6B43:

						// For this value the asset data follows the header directly in the same
						// stream.
						mapData = fileReader;

						break;

					case 0x524145:

						BinaryWriter writer = new BinaryWriter(

							new MemoryStream((int)fileReader.BaseStream.Length));

						// For this value the compressed data starts at byte 8.
						fileReader.BaseStream.Position = 8;

						IOUtility.DecompressData(fileReader, writer);

						mapData = new BinaryReader(writer.BaseStream);

						// Decompression leaves the position at the end of the buffer, so the
						// position is reset to 4 to skip the first four bytes of the decompressed
						// data.
						mapData.BaseStream.Position = 4;

						break;

					default:
						return;
				}

				assetContainer = new AssetContainer(mapData);
				UpdateFromAssetContainer();
				// Width and height are taken from the loaded container, replacing any values set
				// by applyConfig.
				mapWidth = assetContainer.mapWidth;
				mapHeight = assetContainer.mapHeight;
			}

			LogUtil.WriteLine("*\t Done parsing \"{0}\"", file);
		}
		
		
		/// <summary>
		/// Only sets the map name from the file name and reports success. No map is generated.
		/// </summary>
		public string customGenerate(String filePath)
		{
			MapConfig.mapName = Path.GetFileName(filePath);
			
			return new GenerateResult(GenerateResult.SUCCESS, "", "").toJson();
		}

		public string accurateGenerate(string imagePath, string objectFilePath, Action invokeCode)
		{
			MapConfig.mapName = Path.GetFileName(imagePath);
			MapConfig.enableAccurate = true;
			MapConfig.accurateInfoImage = imagePath;
			MapConfig.objectListFile = objectFilePath;
			doGenerate(invokeCode);
			return GenerateResult.success().toJson();
		}
		
		/// <summary>
		/// 配置由json文本格式给出。
		/// </summary>
		/// <param name="resConfig">UTF-8编码的JSON文本</param>
		/// <returns></returns>
		public string generate(string resConfig = null, Action invokeCode = null)
		{
			// A missing or empty config keeps whatever MapConfig holds from its defaults or from
			// earlier calls.
			parseConfigIfNeeded(resConfig);

			MapConfig.mapName = MapConfig.mapName.Trim();
			
			if (MapConfig.mapName.Length == 0)
			{
				return new GenerateResult(GenerateResult.ERROR, "地图名不能为空，请修改后重试", "").toJson();
			}

			if (MapConfig.mapName.IndexOfAny(WindowsFileUtil.forbiddenChars) >= 0)
			{
				return new GenerateResult(GenerateResult.ERROR, "地图名包含非法字符，请修改后重试", "").toJson();
			}

			foreach (var s in WindowsFileUtil.forbiddenNames) {
				// The name is upper-cased before the comparison, so each forbidden entry is
				// matched against the upper-case form of the name.
				if (MapConfig.mapName.ToUpper().Equals(s))
				{
					return new GenerateResult(GenerateResult.ERROR, "该地图名不被允许，请修改后重试", "").toJson();
				}
			}

			if (MapConfig.mapName.StartsWith("."))
			{
				return new GenerateResult(GenerateResult.ERROR, "地图名不能以 . 开头，请修改后重试", "").toJson();
			}
			doGenerate(invokeCode);
			return GenerateResult.success().toJson();
		}

		private void parseConfigIfNeeded(string resConfig)
		{
			if (string.IsNullOrEmpty(resConfig))
			{
				return;
			}

			using var document = System.Text.Json.JsonDocument.Parse(resConfig, new System.Text.Json.JsonDocumentOptions()
			{
				AllowTrailingCommas = true
			});

			// Each public static field of MapConfig is filled from the JSON property with the
			// exact same name. Fields that have no matching property keep their current value.
			var fields = typeof(MapConfig).GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);

			foreach (var field in fields)
			{
				var name = field.Name;
				if (document.RootElement.TryGetProperty(name, out var property))
				{
					// Enums are read as JSON integers. Fields of other types, such as the long
					// seeds and the byte landDetailLevel, are never set from JSON.
					if (field.FieldType.IsEnum)
					{
						field.SetValue(null, property.GetInt32());
					}
					else if (field.FieldType == typeof(string))
					{
						field.SetValue(null, property.GetString());
					}
					else if (field.FieldType == typeof(int))
					{
						field.SetValue(null, property.GetInt32());
					}
					else if (field.FieldType == typeof(double))
					{
						field.SetValue(null, property.GetDouble());
					}
					else if (field.FieldType == typeof(bool))
					{
						field.SetValue(null, property.GetBoolean());
					}
				}
			}
		}

		private void doGenerate(Action invokeCode)
		{
			if (MapConfig.enableAccurate)
			{
				// Runs first because it replaces width, height and the map name, which applyConfig
				// and the save step read later.
				assignAccurateInfo();
			}
			if (MapConfig.onlyMiniMap)
			{
				doGenerateOnlyMiniMap();
			}
			else
			{
				
				applyConfig();
				create();
				generator.SetMap(this);
				generator.GenerateMap();
		
				new ScriptGenerator()
				{
					assetContainer = this.assetContainer
				}.generate();

				// A timestamped name is used only if mapName is null at this point.
				MapConfig.mapName = MapConfig.mapName ?? "Map" + DateTime.Now.ToString("yyyyMMddHHmmssff");

				// The callback runs after generation and scripting but before saving, so any
				// changes it makes to the assets are written to the file.
				invokeCode?.Invoke();
				
				SaveToTmp();
			}
		}

		private void assignAccurateInfo()
		{
			using Image img = Image.FromFile(MapConfig.accurateInfoImage);
			// Both sides must be between 100 and 2000 pixels inclusive. For example, a 1200×800
			// image gives a 1200×800 map named after the image file.
			if (img.Width is >= 100 and <= 2000 && img.Height is >= 100 and <= 2000)
			{
				MapConfig.width = img.Width;
				MapConfig.height = img.Height;
				MapConfig.mapName = Path.GetFileNameWithoutExtension(MapConfig.accurateInfoImage);
			}
			else
			{
				throw new Exception("图像像素的长和宽不能小于300并且不能大于2000");
			}
		}

		private void doGenerateOnlyMiniMap()
		{
			// Builds the full map in memory like doGenerate, but only the preview images are
			// written.
			applyConfig();
			create();
			generator.SetMap(this);
			generator.GenerateMap();

			new ScriptGenerator()
			{
				assetContainer = this.assetContainer
			}.generate();

			generateMiniMapForQQ();

		}

		/// <summary>
		/// Must run before create, because create sizes the new container from mapWidth and
		/// mapHeight.
		/// </summary>
		public void applyConfig()
		{
			mapWidth = MapConfig.width;
			mapHeight = MapConfig.height;
			playerCount = MapConfig.playerCount;
			
			generator.MapType = MapConfig.mapType;
			generator.LandMapDetailLevel = MapConfig.landDetailLevel;
		}

		public void UpdateFromAssetContainer()
		{
			heightMap = assetContainer.heightMap;
			blendTile = assetContainer.blendTile;
			worldInfo = assetContainer.worldInfo;
			objectList = assetContainer.objectList;
			mpPositionList = assetContainer.mpPositionList;
			sidesList = assetContainer.sidesList;
		}

		public void create()
		{
			assetContainer = new AssetContainer(mapWidth, mapHeight, 0);

			UpdateFromAssetContainer();
		}

		public void SaveToRa3(bool generateMinimap = true)
		{
			// If a temporary build already has the .map file, its whole folder replaces the
			// game-folder copy. Otherwise the map is saved straight into the game map folder.
			if (Directory.Exists(Path.Combine(GeneralConfig.tmpMapPath, MapConfig.mapName)) && File.Exists(Path.Combine(GeneralConfig.tmpMapPath, MapConfig.mapName, MapConfig.mapName + ".map")))
			{
				if (Directory.Exists(Path.Combine(IOUtility.RA3MapFolder, MapConfig.mapName)))
				{
					Directory.Delete(Path.Combine(IOUtility.RA3MapFolder, MapConfig.mapName), true);
				}
				DirectoryUtil.copyToDirectory(Path.Combine(GeneralConfig.tmpMapPath, MapConfig.mapName),
					Path.Combine(IOUtility.RA3MapFolder, MapConfig.mapName));
			}
			else
			{
				Save(MapConfig.mapName, generateMinimap);
			}
		}

		public void SaveToTmp(bool generateMinimap = true)
		{
			if (!Directory.Exists(GeneralConfig.tmpMapPath))
			{
				Directory.CreateDirectory(GeneralConfig.tmpMapPath);
			}

			Save(MapConfig.mapName, generateMinimap, GeneralConfig.tmpMapPath);
		}

		public void Save(string name, bool generateMinimap = true, string folder = "")
		{
			// Adds the player start objects before the assets are serialized.
			beforeSave();
			
			string folderPath = Path.Combine(string.IsNullOrEmpty(folder) ? IOUtility.RA3MapFolder : folder, name);
			string filePath = Path.Combine(folderPath, name + ".map");
			string minimapFilePath = Path.Combine(folderPath, name + "_art.tga");

			// The map folder is deleted and recreated, so nothing from an earlier save remains in
			// it.
			if (Directory.Exists(folderPath))
			{
				new DirectoryInfo(folderPath).Delete(true);
			}

			Directory.CreateDirectory(folderPath);

			if (File.Exists(filePath))
			{
				File.SetAttributes(filePath, FileAttributes.Normal);
				File.Delete(filePath);
			}

			if (File.Exists(minimapFilePath))
			{
				File.SetAttributes(minimapFilePath, FileAttributes.Normal);
				File.Delete(minimapFilePath);
			}
			
			using (var ms = new System.IO.MemoryStream(2 * 1024 * 1024))
			{
				using (var writer = new BinaryWriter(ms))
				{
					writer.Write(0x704D6B43u);

					writer.Write(assetContainer.nameIDs.Count);

					// During partial parsing the IDs read from the file are written back
					// unchanged. Otherwise the IDs are renumbered from 1 in the order the keys are
					// enumerated.
					if (ParseConfig.partialParse)
					{
						foreach (var pair in assetContainer.nameIDs)
						{
							writer.Write(pair.Key);
							writer.Write(pair.Value);
						}
					}
					else
					{
						// Keys are popped in reverse order, and each is written with the number of
						// remaining entries plus one. For keys A, B, C this writes C=3, B=2, A=1.
						var names = new Stack<string>();

						foreach (var key in assetContainer.nameIDs.Keys)
						{
							names.Push(key);
						}

						while (names.Count > 0)
						{
							writer.Write(names.Pop());
							writer.Write(names.Count + 1);
						}
					}
					
					
					foreach (var asset in assetContainer.majorAssets.Values)
					{
						asset.Save(writer);
					}

					// GetBuffer returns the whole backing array, so only the first ms.Length bytes
					// are compressed.
					RefpackHelper.RefPackCompress(ms.GetBuffer().Take((int)ms.Length).ToArray(),out var compressed);
					using (var fs = File.OpenWrite(filePath))
					{
						fs.Write(compressed, 0, compressed.Length);
					}
				}
			}

			LogUtil.WriteLine("map saved as \"{0}\"", filePath);

			if (generateMinimap)
			{
				// Both preview files are written with PNG encoding even though their names end in
				// .tga.
				generateMiniMap(minimapFilePath);
				using Bitmap preview = getPreviewWithObject();
				preview?.Save(Path.Combine(folderPath, name + "_withObj.tga"),

					ImageFormat.Png);
			}
		}

		private void beforeSave()
		{
			// 必须在保存地图前调用，因为它加入了所有玩家起始位置的代码
			assetContainer.objectList?.writePlayerStarts();
		}

		private void generateMiniMap(string minimapFilePath)
		{
			// A failed preview is only printed to the console, and the save still counts as
			// successful.
			try
			{
				miniMap = GetMapPreviewBlend();
				miniMap.Save(minimapFilePath, ImageFormat.Png);
				LogUtil.WriteLine("map preview saved as \"{0}\"", minimapFilePath);
			}
			catch(Exception e)
			{
				Console.WriteLine("生成小地图失败"+ e);
			}

		}

		public Bitmap getPreviewWithObject()
		{
			if (miniMap != null)
			{
				// Draws on a clone so the cached miniMap stays free of objects.
				return MiniMapUtil.drawObjectsToMiniMap(miniMap.Clone(new Rectangle(0, 0, miniMap.Width, miniMap.Height),
					miniMap.PixelFormat), objectList);
			}
			else
			{
				// With no cached preview, an existing _art.tga in the game map folder is used
				// instead. If there is none, null is returned.
				string folderPath = Path.Combine(IOUtility.RA3MapFolder, MapConfig.mapName);
				string minimapFilePath = Path.Combine(folderPath, MapConfig.mapName + "_art.tga");
				if (File.Exists(minimapFilePath))
				{
					using Image art = Image.FromFile(minimapFilePath);
					return MiniMapUtil.drawObjectsToMiniMap(new Bitmap(art),
						objectList);
				}
				else
				{
					return miniMap;
				}
			}
			
		}

		public Bitmap GetMapPreviewBlend()
		{
			Stopwatch sw = Stopwatch.StartNew();

			// Returns null when no height map has been loaded or created.
			if (heightMap == null) return null;

			// Without any standing water area, the water level is -1, and every tile whose
			// elevation is at or below it is drawn as water.
			var waterHeight = -1f;
			
			if (assetContainer.majorAssets.ContainsKey("StandingWaterAreas") 
			    && (assetContainer.majorAssets["StandingWaterAreas"] as StandingWaterAreas).areas.Length > 0)
			{
				waterHeight = (assetContainer.majorAssets["StandingWaterAreas"] as StandingWaterAreas).areas[0].waterHeight;
			}


			Bitmap preview = new Bitmap(mapWidth, mapHeight, PixelFormat.Format32bppPArgb);
			BitmapData bmd = preview.LockBits(new Rectangle(0, 0, mapWidth, mapHeight),
				ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);

			// The elevation buffer is reused as the pixel array, so it must hold mapWidth ×
			// mapHeight values for the copy into the bitmap.
			var mapData = heightMap.SaveElevationMap(false);

			int impassableColor = Color.Black.ToArgb();
			
			int waterBodyColor = Color.FromArgb(68, 94, 106).ToArgb();
			
			HashSet<string> textureNames = new HashSet<string>();

			for (int y = 0; y < mapHeight; y++)
			{
				for (int x = 0; x < mapWidth; x++)
				{
					// converts y to the way that StormEditor does it

					int i = x + ((mapHeight - 1 - y) * mapWidth);
					textureNames.Add(blendTile.textures[blendTile.GetTexture(x, y)].name);
					// Priority per tile: impassable is black, then the ramp texture is white, then
					// texture colour above the water level, otherwise water colour. The row is
					// flipped, so with mapHeight 600, tile row y=0 becomes bitmap row 599.
					if (blendTile.passability[x, y] != 0)
					{
						mapData[i] = impassableColor;
					}
					else if (blendTile.textures[blendTile.GetTexture(x, y)].name.Equals(generator.RampTexture))
					{
						mapData[i] = Color.White.ToArgb();
					}
					else
					{
						if (heightMap.elevations[x, y] > waterHeight)
						{
							mapData[i] = MiniMapUtil.getColorForBlend(blendTile.textures[blendTile.GetTexture(x, y)].name);
						}
						else
						{
							mapData[i] = waterBodyColor;
						}
					}
						
				}
			}

			// Logs each distinct texture name once.
			foreach (var s in textureNames)
			{
				LogUtil.WriteLine(s);
			}
			Marshal.Copy(mapData, 0, bmd.Scan0, mapData.Length);


			preview.UnlockBits(bmd);

			sw.Stop();

			return preview;
		}

		/// <summary>
		/// Writes the previews into the map's temporary folder, as SaveToTmp does, but no map file.
		/// </summary>
		private void generateMiniMapForQQ()
		{
			// Writes the player starts into the object list before the object preview is drawn
			// from it.
			beforeSave();

			string folderPath = Path.Combine(GeneralConfig.tmpMapPath, MapConfig.mapName);
			if (Directory.Exists(folderPath))
			{
				new DirectoryInfo(folderPath).Delete(true);
			}
			Directory.CreateDirectory(folderPath);

			generateMiniMap(Path.Combine(folderPath, MapConfig.mapName + "_art.tga"));
			using Bitmap preview = getPreviewWithObject();
			preview?.Save(Path.Combine(folderPath, MapConfig.mapName + "_withObj.tga"), ImageFormat.Png);
		}

		public MapGenerator getMapGenerator()
		{
			return generator;
		}

		public AssetContainer getAssetContainer()
		{
			return assetContainer;
		}

		public HeightMapData getHeightMap()
		{
			return heightMap;
		}
		

		public void modifyMap(string originalMaName, string newMapName, Action invokeCode = null)
		{
			MapConfig.mapName = newMapName;
			
			ScriptSpec.initScriptSpec();
			
			// SaveToTmp writes to this same folder, and the preview art is copied into it
			// afterwards.
			var tmpPath = Path.Combine(GeneralConfig.tmpMapPath, MapConfig.mapName);
			if (Directory.Exists(tmpPath))
			{
				Directory.Delete(tmpPath, true);
			}
			// Partial parsing must be on before Load so only the listed assets are parsed. It is
			// turned off again when this returns or throws.
			ParseConfig.partialParse = true;

			ParseConfig.parseAssetNames = new List<string>()
			{
				"PlayerScriptsList",
				"SidesList",
				"Teams",
				"WaypointsList",
				"ObjectsList",
				"TriggerAreas",
				"StandingWaterAreas",
				"HeightMapData",
				"AssetList"
			};
			try
			{
				Load(Path.Combine(IOUtility.RA3MapFolder, originalMaName, originalMaName + ".map"));
			
				invokeCode?.Invoke();
			
				// No previews are generated here. The original map's art is copied instead,
				// preferring _art.tga, then .tga, and renamed to the new map name.
				SaveToTmp(false);

				if (File.Exists(Path.Combine(IOUtility.RA3MapFolder, originalMaName, originalMaName + "_art.tga")))
				{
					File.Copy(Path.Combine(IOUtility.RA3MapFolder, originalMaName, originalMaName + "_art.tga"), Path.Combine(tmpPath, MapConfig.mapName + "_art.tga"));
				}else if (File.Exists(Path.Combine(IOUtility.RA3MapFolder, originalMaName, originalMaName + ".tga")))
				{
					File.Copy(Path.Combine(IOUtility.RA3MapFolder, originalMaName, originalMaName + ".tga"), Path.Combine(tmpPath, MapConfig.mapName + "_art.tga"));
				}
			}
			finally
			{
				ParseConfig.partialParse = false;
			}
		}
	}
}
