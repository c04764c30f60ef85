/*
 * Plain data holders for per-save progress: a species' first sighting and observation count, a
 * lair's position, heading and survey state, and a fossil's study count and first study time.
 */
using KSP.Localization;
using UnityEngine;

namespace Daltarex
{
	/// <summary>Per-save observation record.</summary>
	public class SpeciesRecord
	{
		public string id;
		public double firstSeenUT;
		public int observations;
		public string discoveredBy = string.Empty;
		public string firstBiome = string.Empty;
	}

	public class LairRecord
	{
		public string id;
		public double lat;
		public double lon;
		public double heading;
		public bool discovered;
		public string surveyedBy = string.Empty;
	}

	public class FossilRecord
	{
		public string id;
		public double firstStudiedUT;
		public int studies;
		public string studiedBy = string.Empty;
	}
}
