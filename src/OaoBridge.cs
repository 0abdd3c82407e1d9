/*
 * Reads shelf categories from the OrderAndOrganize plugin through reflection. Resolve finds that
 * plugin in the BepInEx Chainloader, reads its non-public _categoryShelfManager, and looks up a
 * GetCategory(Data_Container) method. Available runs Resolve before answering. GetCategory calls
 * that method and turns any failure into null.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace StorageSorter
{
    // Optional link to OrderAndOrganize: when a shelf has a category assigned there, boxes of
    // that category are placed on it first. Read-only -- we never write to OaO's configuration.
    internal static class OaoBridge
    {
        public const string OaoGuid = "com.renrarix.supermarkettogether.orderandorganize";

        private static bool _resolved;
        private static object _manager;
        private static MethodInfo _getCategory;

        public static bool Available
        {
            get
            {
                Resolve();
                return _manager != null && _getCategory != null;
            }
        }

        // Returns the category of the shelf a container belongs to, or null.
        public static int? GetCategory(Data_Container container)
        {
            if (!Available)
            {
                return null;
            }
            try
            {
                // A null from the other plugin means the shelf has no category.
                return (int?)_getCategory.Invoke(_manager, new object[] { container });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("OrderAndOrganize category lookup failed: " + e.Message);
                return null;
            }
        }

        private static void Resolve()
        {
            // Returns early only once a manager has been found. While the plugin or its manager is
            // missing, every check of Available tries again, so a manager created later is still
            // picked up.
            if (_resolved && _manager != null)
            {
                return;
            }
            _resolved = true;
            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(OaoGuid, out info) || info.Instance == null)
                {
                    return;
                }
                var managerField = AccessTools.Field(info.Instance.GetType(), "_categoryShelfManager");
                _manager = managerField?.GetValue(info.Instance);
                if (_manager == null)
                {
                    return;
                }
                // If this method is missing, _manager stays set and Resolve won't run again, so
                // Available stays false.
                _getCategory = AccessTools.Method(_manager.GetType(), "GetCategory", new[] { typeof(Data_Container) });
                if (_getCategory != null)
                {
                    Plugin.Log.LogInfo("OrderAndOrganize category shelves detected.");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not link to OrderAndOrganize: " + e.Message);
                // Cleared so the next check of Available retries the link.
                _manager = null;
            }
        }
    }
}
