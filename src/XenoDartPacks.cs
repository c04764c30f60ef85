using System.Linq;

namespace Daltarex
{
    // Tranquilizer dart packs: cargo parts that refill the dart pistol and the dart turret. They
    // are taken from the inventories of the vessel's parts (an EVA kerbal's own inventory, or the
    // cargo containers aboard).
    public static class XenoDartPacks
    {
        public const string PartName = "xenoDartPack";

        public static int Count(Vessel v)
        {
            if (v == null) return 0;
            return v.parts.Sum(p => XenoTrade.Count(XenoTrade.Inventory(p), PartName));
        }

        // Takes one pack; from names where it came from (the kerbal, or the part's title).
        public static bool Take(Vessel v, out string from)
        {
            from = null;
            if (v == null) return false;
            foreach (Part p in v.parts)
            {
                ModuleInventoryPart inv = XenoTrade.Inventory(p);
                if (XenoTrade.Count(inv, PartName) <= 0 || !XenoTrade.Remove(inv, PartName, 1)) continue;
                from = v.isEVA ? v.vesselName : p.partInfo.title;
                return true;
            }
            return false;
        }
    }
}
