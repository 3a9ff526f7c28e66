/*
 * Keeps territories as string settings checked against a fixed schema, and draws them on the
 * minimap. Each territory's values are checked and turned into flags, numbers, a centre and square
 * extents. Territories travel through a ZPackage and are checked again when read. The map code
 * writes over minimap pixels (and forced heights) for each enabled territory, but first puts back
 * the pixels it saved on the previous pass, so a repaint never stacks on an old one. Harmony
 * patches start painting after the map loads or is rebuilt. They also show the current territory's
 * name on the small map and a hover box on the large map, using the point captured from IsExplored
 * during UpdateBiome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Territory;

/// <summary>
/// One territory. Values holds the settings as strings. Validate must run after Values changes,
/// because it rebuilds every derived field (Flags, Numbers, Center, Owner, Members, KnownNames and
/// the extents).
/// </summary>
internal sealed class Land
{
	internal string ID = "";

	internal string FilePath = "";

	/// <summary>
	/// After Validate, this holds exactly the Schema.Defaults keys, with trimmed values; booleans
	/// are rewritten as "true"/"false".
	/// </summary>
	internal Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);

	/// <summary>
	/// Filled only for Schema.Ranges keys, so Number throws KeyNotFoundException for any other key
	/// or before Validate has run.
	/// </summary>
	internal readonly Dictionary<string, float> Numbers = new Dictionary<string, float>(StringComparer.Ordinal);

	/// <summary>
	/// Holds only the boolean settings whose value is true.
	/// </summary>
	internal readonly HashSet<string> Flags = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>
	/// Normalized member ids; the owner is always removed from this set.
	/// </summary>
	internal HashSet<string> Members = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>
	/// Maps an id to its display name, kept only for the owner and current members.
	/// </summary>
	internal Dictionary<string, string> KnownNames = new Dictionary<string, string>(StringComparer.Ordinal);

	internal string Owner = "";

	internal const int MaxName = 24;

	/// <summary>
	/// Throws if Values has no "Name" key; Validate always supplies one.
	/// </summary>
	internal string Name => Values["Name"];

	internal Vector3 Center;

	internal Heightmap.Biome Biome;

	internal bool Enabled;

	/// <summary>
	/// Size / 2; the inner, protected square.
	/// </summary>
	internal float HalfSize;

	/// <summary>
	/// HalfSize plus the border width, when the border is enabled.
	/// </summary>
	internal float OuterHalfSize;

	/// <summary>
	/// Zero unless ForceGroundHeight is on.
	/// </summary>
	internal float SlopeWidth;

	/// <summary>
	/// HalfSize + SlopeWidth: how far forced ground reaches, slope band included.
	/// </summary>
	internal float GroundReach;

	internal bool On(string key)
	{
		return Flags.Contains(key);
	}

	internal float Number(string key)
	{
		return Numbers[key];
	}

	/// <summary>
	/// Tab-joined ID, path and key=value pairs sorted by key, so two lands with the same settings
	/// give the same string whatever the insertion order.
	/// </summary>
	internal string Signature
	{
		get
		{
			IEnumerable<KeyValuePair<string, string>> source = Values.OrderBy((KeyValuePair<string, string> p) => p.Key, StringComparer.Ordinal);
			return $"{ID}\t{FilePath}\t{string.Join("\t", source.Select((KeyValuePair<string, string> p) => p.Key + "=" + p.Value))}";
		}
	}

	/// <summary>
	/// Square test on X and Z; Y is ignored. Example: Size 60 with a 10 m border gives HalfSize 30
	/// and OuterHalfSize 40, so (35, 0) is inside only when main is false.
	/// </summary>
	internal bool Contains(Vector3 pos, bool main = false)
	{
		var half = (main ? HalfSize : OuterHalfSize);
		if (Math.Abs(pos.x - Center.x) <= half)
		{
			return Math.Abs(pos.z - Center.z) <= half;
		}
		return false;
	}

	/// <summary>
	/// Full side of whichever square is larger, the protected area or the ground reach.
	/// </summary>
	internal float AffectedSide => 2f * Math.Max(OuterHalfSize, GroundReach);

	internal float BiomeHalf => Math.Max(OuterHalfSize, GroundReach);

	internal bool InBiome(float x, float z)
	{
		if (Math.Abs(x - Center.x) <= BiomeHalf)
		{
			return Math.Abs(z - Center.z) <= BiomeHalf;
		}
		return false;
	}

	/// <summary>
	/// Overlap of an axis-aligned square (half-extent half) with this land's outer square; squares
	/// that only touch at an edge count.
	/// </summary>
	internal bool Touches(Vector3 center, float half)
	{
		if (Math.Abs(center.x - Center.x) <= half + OuterHalfSize)
		{
			return Math.Abs(center.z - Center.z) <= half + OuterHalfSize;
		}
		return false;
	}

	internal bool TouchesBiome(Vector3 center, float half)
	{
		if (Math.Abs(center.x - Center.x) <= half + BiomeHalf)
		{
			return Math.Abs(center.z - Center.z) <= half + BiomeHalf;
		}
		return false;
	}

	internal bool TouchesGround(Vector3 center, float half)
	{
		if (Math.Abs(center.x - Center.x) <= half + GroundReach)
		{
			return Math.Abs(center.z - Center.z) <= half + GroundReach;
		}
		return false;
	}

	/// <summary>
	/// dx and dz are the distances outside the inner square along each axis. Inside that square the
	/// forced height applies fully. In the slope band, the height blends back toward the natural
	/// height by Euclidean distance, which rounds the band's corners.
	/// </summary>
	internal bool GroundAt(float x, float z, float natural, out float height)
	{
		float dx = Math.Max(0f, Math.Abs(x - Center.x) - HalfSize);
		float dz = Math.Max(0f, Math.Abs(z - Center.z) - HalfSize);
		height = natural;
		if (!On("ForceGroundHeight"))
		{
			return false;
		}
		float forced = Number("GroundHeight");
		height = forced;
		if (dx <= 0f && dz <= 0f)
		{
			return true;
		}
		if (SlopeWidth <= 0f)
		{
			return false;
		}
		// Example: SlopeWidth 10, dx 5, dz 0 gives t 0.5 and smoothstep s 0.5, so the height lies
		// halfway between forced and natural.
		float t = (float)Math.Sqrt(dx * dx + dz * dz) / SlopeWidth;
		if (t >= 1f)
		{
			return false;
		}
		float s = t * t * (3f - 2f * t);
		height = forced + (natural - forced) * s;
		return true;
	}

	/// <summary>
	/// Admins always pass. An empty id never passes. Otherwise the id must equal a non-empty owner
	/// or appear in Members.
	/// </summary>
	internal bool Permitted(string id, bool admin = false)
	{
		if (admin)
		{
			return true;
		}
		if (id.Length > 0)
		{
			if (Owner.Length <= 0 || !(Owner == id))
			{
				return Members.Contains(id);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Checks the trimmed length (1 to 24) and bans control characters and angle brackets, so the
	/// name can't act as rich-text tags in the hover label, which has richText on.
	/// </summary>
	internal static bool ValidName(string name)
	{
		if (!string.IsNullOrWhiteSpace(name) && name.Trim().Length <= MaxName)
		{
			return !name.Any((char c) => char.IsControl(c) || c == '<' || c == '>');
		}
		return false;
	}

	/// <summary>
	/// Strips the separators that FormatNames and KnownNames parsing use (',', ':', '='), plus
	/// control characters and angle brackets. Caps the result at 32 characters and trims again.
	/// </summary>
	internal static string CleanName(string name)
	{
		string text = new string(name.Where((char c) => !char.IsControl(c) && c != ',' && c != ':' && c != '<' && c != '>' && c != '=').ToArray()).Trim();
		if (text.Length <= 32)
		{
			return text;
		}
		return text.Substring(0, 32).Trim();
	}

	/// <summary>
	/// Builds "id:name, id:name" sorted by id, skipping names that clean to empty. Validate parses
	/// this same format back.
	/// </summary>
	internal static string FormatNames(Dictionary<string, string> names)
	{
		return string.Join(", ", from p in names.Where((KeyValuePair<string, string> p) => CleanName(p.Value).Length > 0).OrderBy((KeyValuePair<string, string> p) => p.Key, StringComparer.Ordinal)
			select p.Key + ":" + CleanName(p.Value));
	}

	/// <summary>
	/// Returns a new validated copy with one value replaced; this land is left unchanged. Throws
	/// FormatException when the changed settings are invalid.
	/// </summary>
	internal Land With(string key, string value)
	{
		Land land = new Land
		{
			ID = ID,
			FilePath = FilePath,
			Values = new Dictionary<string, string>(Values, StringComparer.Ordinal) { [key] = value }
		};
		land.Validate();
		return land;
	}

	/// <summary>
	/// Checks run in order and stop at the first FormatException, which leaves fields partly
	/// rebuilt. Removed keys are dropped before the unknown-key check. Defaults fill any gaps, then
	/// each value is typed, and the derived geometry is computed last.
	/// </summary>
	internal void Validate()
	{
		// Cleared first so a repeat run keeps no stale flags or numbers.
		Flags.Clear();
		Numbers.Clear();
		// The ID must be 1 to 64 characters and contain no brackets or line breaks.
		if (ID.Length == 0 || ID.Length > 64 || ID.IndexOfAny(new char[4] { '[', ']', '\r', '\n' }) >= 0)
		{
			throw new FormatException("Invalid territory section identifier.");
		}
		foreach (string item in Values.Keys.Where(Schema.Removed.Contains).ToList())
		{
			Values.Remove(item);
		}
		foreach (KeyValuePair<string, string> @default in Schema.Defaults)
		{
			if (!Values.ContainsKey(@default.Key))
			{
				Values.Add(@default.Key, @default.Value);
			}
			string text = Values[@default.Key].Trim();
			Values[@default.Key] = text;
			if (Schema.Bools.Contains(@default.Key))
			{
				if (!bool.TryParse(text, out var on))
				{
					throw new FormatException(@default.Key + " must be true or false.");
				}
				if (on)
				{
					Flags.Add(@default.Key);
				}
				Values[@default.Key] = on ? "true" : "false";
			}
			else if (Schema.Ranges.TryGetValue(@default.Key, out (float, float) range))
			{
				if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || float.IsNaN(number) || float.IsInfinity(number) || number < range.Item1 || number > range.Item2)
				{
					throw new FormatException(@default.Key + " is outside its allowed range.");
				}
				// A value like "10.5" fails here. "10.0" passes, since it parses to a whole
				// number.
				if ((@default.Key == "MaxMembers" || @default.Key == "Priority") && number != Math.Truncate(number))
				{
					throw new FormatException(@default.Key + " must be an integer.");
				}
				Numbers[@default.Key] = number;
			}
		}
		foreach (string key in Values.Keys)
		{
			if (!Schema.Defaults.ContainsKey(key))
			{
				throw new FormatException("Unknown or removed setting: " + key);
			}
		}
		// Names that are too long are cut to 24 characters and trimmed rather than rejected.
		if (Name.Length > MaxName)
		{
			Values["Name"] = Name.Substring(0, MaxName).Trim();
		}
		if (!ValidName(Name))
		{
			throw new FormatException("Name must contain 1-" + MaxName + " plain text characters.");
		}
		// Expects exactly "X, Z" with invariant-culture numbers. The split on commas means decimal
		// commas fail. Each axis must be within WorldLimit.
		string[] coordinates = Values["Coordinates"].Split(new char[1] { ',' });
		if (coordinates.Length != 2 || !float.TryParse(coordinates[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !float.TryParse(coordinates[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z) || float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z) || Math.Abs(x) > Schema.WorldLimit || Math.Abs(z) > Schema.WorldLimit)
		{
			throw new FormatException("Coordinates must be finite X, Z values within +/-" + Schema.WorldLimit + " meters.");
		}
		Center = new Vector3(x, 0f, z);
		// A FormatException from Normalize here propagates out of Validate, while in the
		// KnownNames loop below it only skips that entry.
		Owner = Identity.Normalize(Values["OwnerID"]);
		Values["OwnerID"] = Owner;
		// Blank entries are dropped, duplicates collapse into the set, and the owner is removed
		// before counting. An owner listed as a member therefore doesn't count against MaxMembers.
		Members = new HashSet<string>(from s in Values["Members"].Split(new char[1] { ',' })
			where !string.IsNullOrWhiteSpace(s)
			select s into m
			select Identity.Normalize(m), StringComparer.Ordinal);
		Members.Remove(Owner);
		if (Members.Count > Number("MaxMembers"))
		{
			throw new FormatException("Members exceeds MaxMembers.");
		}
		// Rewritten sorted, so equal member sets give an equal Signature.
		Values["Members"] = string.Join(", ", Members.OrderBy((string s) => s, StringComparer.Ordinal));
		KnownNames = new Dictionary<string, string>(StringComparer.Ordinal);
		// Entries with no colon, or starting with one, are skipped. Names for ids that are neither
		// owner nor member are dropped, so removing a member also drops that name here.
		foreach (string entry in Values["KnownNames"].Split(new char[1] { ',' }))
		{
			int colon = entry.IndexOf(':');
			if (colon <= 0)
			{
				continue;
			}
			string cleanName = CleanName(entry.Substring(colon + 1));
			string id;
			try
			{
				id = Identity.Normalize(entry.Substring(0, colon));
			}
			catch (FormatException)
			{
				continue;
			}
			if (cleanName.Length > 0 && (id == Owner || Members.Contains(id)))
			{
				KnownNames[id] = cleanName;
			}
		}
		Values["KnownNames"] = Land.FormatNames(KnownNames);
		// Case-insensitive name match; None and values outside the defined biomes are rejected.
		if (!Enum.TryParse<Heightmap.Biome>(Values["Biome"], ignoreCase: true, out var biome) || !Schema.Biomes.Contains(biome))
		{
			throw new FormatException("Invalid Biome.");
		}
		Biome = biome;
		// GroundPaint must match one of Schema.GroundPaints exactly, case included.
		if (!Schema.GroundPaints.Contains(Values["GroundPaint"]))
		{
			throw new FormatException("Invalid GroundPaint.");
		}
		Enabled = On("Enabled");
		// Example: Size 60, border on with width 10, ForceGroundHeight on with slope 20 gives
		// HalfSize 30, OuterHalfSize 40, GroundReach 50, and AffectedSide 100.
		HalfSize = Number("Size") / 2f;
		OuterHalfSize = HalfSize + ((On("ProtectionBorderEnabled") ? Number("ProtectionBorderWidth") : 0f));
		SlopeWidth = (On("ForceGroundHeight") ? Number("GroundSlopeWidth") : 0f);
		GroundReach = HalfSize + SlopeWidth;
	}

	/// <summary>
	/// Writes the ID, the count, then the pairs in ordinal key order; Read expects this layout.
	/// </summary>
	internal void Write(ZPackage pkg)
	{
		pkg.Write(ID);
		pkg.Write(Values.Count);
		foreach (KeyValuePair<string, string> item in Values.OrderBy((KeyValuePair<string, string> p) => p.Key, StringComparer.Ordinal))
		{
			pkg.Write(item.Key);
			pkg.Write(item.Value);
		}
	}

	/// <summary>
	/// Read caps the count at the number of schema keys. A repeated key makes Dictionary.Add throw.
	/// Received settings then pass through the same Validate as any other.
	/// </summary>
	internal static Land Read(ZPackage pkg)
	{
		Land land = new Land
		{
			ID = pkg.ReadString()
		};
		int count = pkg.ReadInt();
		if (count < 0 || count > Schema.Defaults.Count)
		{
			throw new FormatException("Invalid settings count.");
		}
		for (int i = 0; i < count; i++)
		{
			land.Values.Add(pkg.ReadString(), pkg.ReadString());
		}
		land.Validate();
		return land;
	}
}

/// <summary>
/// The catalog of settings. Defaults lists every accepted key: the Bools, the Ranges, and the
/// string keys added in MakeDefaults.
/// </summary>
internal static class Schema
{
	internal const float WorldLimit = 20000f;

	internal const int MaxTerritories = 512;

	internal static readonly HashSet<string> Bools = new HashSet<string>(new string[25]
	{
		"Enabled", "ProtectionBorderEnabled", "ForceGroundHeight", "ForceBiome", "CustomPaint", "PushAway", "NoBuild", "NoBuildDamage", "NoStructureSupport", "NoPickaxe",
		"NoInteract", "NoInteractChests", "NoInteractItems", "NoInteractCraftingStation", "NoInteractItemStands", "NoInteractDoors", "NoInteractPortals", "NoAttack", "NoPortals", "NoMonsters",
		"InfiniteFuel", "InfiniteStamina", "InfiniteEitr", "NoDeathPenalty", "NoItemLoss"
	}, StringComparer.Ordinal);

	/// <summary>
	/// Keys listed here are silently dropped by Validate instead of failing as unknown.
	/// </summary>
	internal static readonly HashSet<string> Removed = new HashSet<string>(StringComparer.Ordinal);

	internal static readonly HashSet<string> OwnerFields = new HashSet<string>(new string[3] { "Name", "Members", "PushAway" }, StringComparer.Ordinal);

	internal static readonly string[] GroundPaints = new string[4] { "Grass", "Dirt", "Cultivated", "Paved" };

	internal static readonly Heightmap.Biome[] DefaultOwnerBiomes = new Heightmap.Biome[7]
	{
		Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.DeepNorth
	};

	/// <summary>
	/// Starts as the default owner biomes; ParseOwnerBiomes yields a subset of that array.
	/// </summary>
	internal static Heightmap.Biome[] OwnerBiomes = DefaultOwnerBiomes;

	internal static readonly HashSet<Heightmap.Biome> Biomes = new HashSet<Heightmap.Biome>(Enum.GetValues(typeof(Heightmap.Biome)).Cast<Heightmap.Biome>().Where((Heightmap.Biome b) => b != Heightmap.Biome.None));

	/// <summary>
	/// Inclusive bounds for the numeric settings, checked in Validate.
	/// </summary>
	internal static readonly Dictionary<string, (float, float)> Ranges = new Dictionary<string, (float, float)>(StringComparer.Ordinal)
	{
		["Size"] = (1f, WorldLimit),
		["ProtectionBorderWidth"] = (0f, WorldLimit),
		["GroundSlopeWidth"] = (0f, WorldLimit),
		["GroundHeight"] = (-1000f, 1000f),
		["MaxMembers"] = (0f, MaxTerritories),
		["Priority"] = (-1000f, 1000f),
		["MovementSpeedMultiplier"] = (0.1f, 10f)
	};

	internal static readonly Dictionary<string, string> Defaults = MakeDefaults();

	/// <summary>
	/// The letters-only check rejects numeric strings that Enum.TryParse would accept. Only default
	/// owner biomes count, and duplicates keep their first position. Every other non-blank entry
	/// goes to invalid; an empty list yields an empty array.
	/// </summary>
	internal static Heightmap.Biome[] ParseOwnerBiomes(string list, out List<string> invalid)
	{
		List<Heightmap.Biome> biomes = new List<Heightmap.Biome>();
		invalid = new List<string>();
		foreach (string item in list.Split(new char[1] { ',' }))
		{
			string name = item.Trim();
			if (name.Length == 0)
			{
				continue;
			}
			if (name.All(char.IsLetter) && Enum.TryParse<Heightmap.Biome>(name, ignoreCase: true, out var biome) && DefaultOwnerBiomes.Contains(biome))
			{
				if (!biomes.Contains(biome))
				{
					biomes.Add(biome);
				}
			}
			else
			{
				invalid.Add(name);
			}
		}
		return biomes.ToArray();
	}

	/// <summary>
	/// Booleans default to false and ranges to "0", then specific keys are overridden.
	/// GroundSlopeWidth stays 0, so there is no slope band by default.
	/// </summary>
	private static Dictionary<string, string> MakeDefaults()
	{
		Dictionary<string, string> dictionary = Bools.ToDictionary((string k) => k, (string _) => "false", StringComparer.Ordinal);
		foreach (KeyValuePair<string, (float, float)> range in Ranges)
		{
			dictionary[range.Key] = "0";
		}
		dictionary["Enabled"] = "true";
		dictionary["Name"] = "Territory";
		dictionary["OwnerID"] = "";
		dictionary["Members"] = "";
		dictionary["KnownNames"] = "";
		dictionary["MaxMembers"] = "10";
		dictionary["Priority"] = "1";
		dictionary["Size"] = "60";
		dictionary["GroundHeight"] = "36";
		dictionary["ProtectionBorderWidth"] = "10";
		dictionary["Coordinates"] = "0, 0";
		dictionary["MovementSpeedMultiplier"] = "1";
		dictionary["Biome"] = "Meadows";
		dictionary["GroundPaint"] = "Grass";
		return dictionary;
	}
}

/// <summary>
/// Pixel keys are row * width + column. Originals holds each pixel's colour from before its first
/// overwrite in the current pass, so overlapping territories still record the natural colour.
/// </summary>
internal static class TerritoryMap
{
	private static readonly Dictionary<int, Color> Originals = new Dictionary<int, Color>();

	private static readonly Dictionary<int, Color> OriginalHeights = new Dictionary<int, Color>();

	private static Texture2D _texture;

	private static Texture2D _heights;

	/// <summary>
	/// Paint works only for the Minimap instance passed to Ready.
	/// </summary>
	private static Minimap _ready;

	private static TMPro.TMP_Text _name;

	private static RawImage _image;

	internal static void Ready(Minimap map, Texture2D heights)
	{
		_ready = map;
		_heights = heights;
		Paint();
		ShowName(TerritoryRuntime.Current);
	}

	/// <summary>
	/// Creates the name label lazily under the small map image, and recreates it when that image
	/// changes. A null land hides it.
	/// </summary>
	internal static void ShowName(Land land)
	{
		Minimap instance = Minimap.instance;
		TMPro.TMP_Text biomeName = instance?.m_biomeNameSmall;
		RawImage image = instance?.m_mapImageSmall;
		if (biomeName == null || image == null)
		{
			return;
		}
		if (_image != image || _name == null)
		{
			ResetName();
			_image = image;
			GameObject gameObject = new GameObject("Territory Name", typeof(RectTransform));
			gameObject.SetActive(value: false);
			gameObject.transform.SetParent(image.transform, worldPositionStays: false);
			TextMeshProUGUI textMeshProUGUI = gameObject.AddComponent<TextMeshProUGUI>();
			textMeshProUGUI.font = biomeName.font;
			textMeshProUGUI.fontSize = biomeName.fontSize;
			textMeshProUGUI.fontStyle = biomeName.fontStyle;
			textMeshProUGUI.raycastTarget = false;
			textMeshProUGUI.richText = false;
			textMeshProUGUI.color = TerritoryText.Lime;
			textMeshProUGUI.alignment = TextAlignmentOptions.TopLeft;
			textMeshProUGUI.textWrappingMode = TextWrappingModes.NoWrap;
			textMeshProUGUI.overflowMode = TextOverflowModes.Ellipsis;
			RectTransform rectTransform = textMeshProUGUI.rectTransform;
			rectTransform.anchorMin = new Vector2(0f, 1f);
			rectTransform.anchorMax = new Vector2(1f, 1f);
			rectTransform.pivot = new Vector2(0f, 1f);
			// This makes a strip 1.4 font sizes tall, starting 6 px below the top edge, with 8 px
			// insets at the sides.
			rectTransform.offsetMin = new Vector2(8f, -biomeName.fontSize * 1.4f - 6f);
			rectTransform.offsetMax = new Vector2(-8f, -6f);
			_name = textMeshProUGUI;
		}
		if (land == null)
		{
			_name.gameObject.SetActive(value: false);
			return;
		}
		_name.text = land.Name;
		_name.gameObject.SetActive(value: true);
	}

	private static void ResetName()
	{
		if (_name != null)
		{
			UnityEngine.Object.Destroy(_name.gameObject);
		}
		_name = null;
		_image = null;
	}

	internal static void Paint()
	{
		Minimap instance = Minimap.instance;
		if (instance == null || instance != _ready || instance.m_mapTexture == null)
		{
			return;
		}
		// Cached pixels belong to the previous texture, so they are dropped, not restored.
		if (_texture != instance.m_mapTexture)
		{
			Originals.Clear();
			OriginalHeights.Clear();
			_texture = instance.m_mapTexture;
		}
		int width = _texture.width;
		bool textureChanged;
		bool heightsChanged;
		// Restores the last pass before painting, so territories that were removed or moved leave
		// no trace.
		foreach (KeyValuePair<int, Color> original in Originals)
		{
			_texture.SetPixel(original.Key % width, original.Key / width, original.Value);
		}
		if (_heights != null)
		{
			foreach (KeyValuePair<int, Color> originalHeight in OriginalHeights)
			{
				_heights.SetPixel(originalHeight.Key % width, originalHeight.Key / width, originalHeight.Value);
			}
		}
		// Even when nothing is repainted, a restore still needs Apply.
		textureChanged = Originals.Count > 0;
		heightsChanged = OriginalHeights.Count > 0;
		Originals.Clear();
		OriginalHeights.Clear();
		if (TerritoryPlugin.ShowOnMap.Value)
		{
			foreach (Land item in TerritoryState.Lands.Where((Land t) => t.Enabled))
			{
				// World to pixel, with the world origin at the texture's centre. Example:
				// pixelSize 12, textureSize 2048, x 120 gives 10 + 1024 = 1034.
				int centerX = Utils.RoundToInt(item.Center.x / instance.m_pixelSize + instance.m_textureSize / 2);
				int centerZ = Utils.RoundToInt(item.Center.z / instance.m_pixelSize + instance.m_textureSize / 2);
				int outer = Mathf.CeilToInt(item.OuterHalfSize / instance.m_pixelSize);
				int inner = Mathf.CeilToInt(item.HalfSize / instance.m_pixelSize);
				// Heights are painted only when the height texture shares the map's width, because
				// keys and indices are computed from that width.
				bool paintHeights = item.On("ForceGroundHeight") && _heights != null && _heights.width == width;
				for (int i = Mathf.Max(0, centerZ - outer); i <= Mathf.Min(width - 1, centerZ + outer); i++)
				{
					for (int j = Mathf.Max(0, centerX - outer); j <= Mathf.Min(width - 1, centerX + outer); j++)
					{
						int key = i * width + j;
						if (!Originals.ContainsKey(key))
						{
							Originals[key] = _texture.GetPixel(j, i);
						}
						_texture.SetPixel(j, i, Color.black);
						textureChanged = true;
						// The whole outer square is painted black, but heights are written only
						// inside the inner square.
						if (!paintHeights || Math.Abs(j - centerX) > inner || Math.Abs(i - centerZ) > inner)
						{
							continue;
						}
						if (!OriginalHeights.ContainsKey(key))
						{
							OriginalHeights[key] = _heights.GetPixel(j, i);
						}
						// Stores the raw GroundHeight in the red channel.
						_heights.SetPixel(j, i, new Color(item.Number("GroundHeight"), 0f, 0f, 1f));
						heightsChanged = true;
					}
				}
			}
		}
		if (textureChanged)
		{
			_texture.Apply();
		}
		if (heightsChanged)
		{
			_heights.Apply();
		}
	}

	/// <summary>
	/// Forgets every cached pixel without restoring any; Ready must run again before painting.
	/// </summary>
	internal static void Reset()
	{
		Originals.Clear();
		OriginalHeights.Clear();
		_texture = null;
		_heights = null;
		_ready = null;
		ResetName();
		MapHover.Reset();
	}
}

[HarmonyPatch(typeof(Minimap), "LoadMapData")]
internal static class Minimap_LoadMapData_Paint
{
	private static void Postfix(Minimap __instance, Texture2D ___m_heightTexture)
	{
		TerritoryMap.Ready(__instance, ___m_heightTexture);
	}
}

[HarmonyPatch(typeof(Minimap), "GenerateWorldMap")]
internal static class Minimap_GenerateWorldMap_Paint
{
	/// <summary>
	/// The textures were rebuilt, so stale cached pixels would be written over the new map if Reset
	/// did not run first.
	/// </summary>
	private static void Postfix(Minimap __instance, Texture2D ___m_heightTexture)
	{
		TerritoryMap.Reset();
		TerritoryMap.Ready(__instance, ___m_heightTexture);
	}
}

[HarmonyPatch(typeof(Minimap), "Awake")]
internal static class Minimap_Awake_Name
{
	private static void Postfix()
	{
		TerritoryMap.ShowName(TerritoryRuntime.Current);
	}
}

/// <summary>
/// Begin clears the capture and Capture records the last IsExplored query. Refresh, run after
/// UpdateBiome, shows the territory at that point only if a capture happened in between.
/// </summary>
internal static class MapHover
{
	private static TMPro.TMP_Text _label;

	private static TMPro.TMP_Text _source;

	private static Land _shown;

	private static Vector3 _point;

	private static bool _explored;

	private static bool _captured;

	internal static void Begin()
	{
		_captured = false;
	}

	internal static void Capture(Vector3 point, bool explored)
	{
		_point = point;
		_explored = explored;
		_captured = true;
	}

	internal static void Refresh(Minimap map)
	{
		TMPro.TMP_Text biomeName = map.m_biomeNameLarge;
		if (biomeName == null)
		{
			return;
		}
		if (_source != biomeName || _label == null)
		{
			Reset();
			_source = biomeName;
			GameObject gameObject = new GameObject("Territory Map Info", typeof(RectTransform));
			gameObject.SetActive(value: false);
			gameObject.transform.SetParent(biomeName.transform, worldPositionStays: false);
			TextMeshProUGUI textMeshProUGUI = gameObject.AddComponent<TextMeshProUGUI>();
			textMeshProUGUI.font = biomeName.font;
			textMeshProUGUI.fontSize = biomeName.fontSize;
			textMeshProUGUI.fontStyle = biomeName.fontStyle;
			textMeshProUGUI.raycastTarget = false;
			textMeshProUGUI.richText = true;
			textMeshProUGUI.color = TerritoryText.Lime;
			textMeshProUGUI.horizontalAlignment = biomeName.horizontalAlignment;
			textMeshProUGUI.verticalAlignment = VerticalAlignmentOptions.Top;
			textMeshProUGUI.textWrappingMode = TextWrappingModes.NoWrap;
			textMeshProUGUI.overflowMode = TextOverflowModes.Overflow;
			_label = textMeshProUGUI;
		}
		// The territory is looked up only on the large map with the option on, and only for an
		// explored point.
		Land land = ((TerritoryPlugin.ShowMapInfo.Value && map.m_mode == Minimap.MapMode.Large && _captured && _explored) ? TerritoryState.At(_point) : null);
		if (land == null)
		{
			if (_label.gameObject.activeSelf)
			{
				_label.gameObject.SetActive(value: false);
			}
			_shown = null;
			return;
		}
		// The text is rebuilt only when the shown land changes; the position is updated on every
		// call.
		if (land != _shown)
		{
			_label.text = Describe(land);
			_shown = land;
		}
		RectTransform biomeRect = biomeName.rectTransform;
		RectTransform labelRect = _label.rectTransform;
		labelRect.anchorMin = (labelRect.anchorMax = biomeRect.pivot);
		labelRect.pivot = new Vector2(biomeRect.pivot.x, 1f);
		labelRect.sizeDelta = new Vector2(biomeRect.rect.width, biomeName.fontSize * 4f);
		// Sits just below the biome name's text bounds, or at its pivot when that text is empty.
		float y = ((biomeName.text.Length > 0) ? biomeName.textBounds.min.y : 0f);
		labelRect.anchoredPosition = new Vector2(0f, y - (biomeName.fontSize * 0.3f));
		if (!_label.gameObject.activeSelf)
		{
			_label.gameObject.SetActive(value: true);
		}
	}

	/// <summary>
	/// Bold name, then a smaller owner line and an access line coloured by the viewer's permission.
	/// </summary>
	private static string Describe(Land land)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("<b>").Append(land.Name).Append("</b>\n<size=80%>");
		stringBuilder.Append(TerritoryText.L("$territory_map_owner", TerritoryState.DisplayName(land, land.Owner))).Append('\n');
		bool permitted = TerritoryState.Permitted(land);
		stringBuilder.Append(TerritoryText.Paint(TerritoryText.L(permitted ? "$territory_map_access" : "$territory_map_noaccess"), permitted ? TerritoryText.Green : TerritoryText.Red));
		return stringBuilder.Append("</size>").ToString();
	}

	internal static void Reset()
	{
		if (_label != null)
		{
			UnityEngine.Object.Destroy(_label.gameObject);
		}
		_label = null;
		_source = null;
		_shown = null;
	}
}

[HarmonyPatch(typeof(Minimap), "UpdateBiome")]
internal static class Minimap_UpdateBiome_Hover
{
	private static void Prefix()
	{
		MapHover.Begin();
	}

	private static void Postfix(Minimap __instance)
	{
		MapHover.Refresh(__instance);
	}
}

[HarmonyPatch(typeof(Minimap), "IsExplored")]
internal static class Minimap_IsExplored_Hover
{
	private static void Postfix(Vector3 worldPos, bool __result)
	{
		MapHover.Capture(worldPos, __result);
	}
}

/// <summary>
/// Key is also the exception message; Args carries the values that go with it.
/// </summary>
internal sealed class TerritoryError : Exception
{
	internal readonly string Key;

	internal readonly string[] Args;

	internal TerritoryError(string key, params string[] args)
		: base(key)
	{
		Key = key;
		Args = args;
	}
}
