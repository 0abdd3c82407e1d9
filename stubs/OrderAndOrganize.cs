// Stand-in for the OrderAndOrganize mod: a plug-in that gives storage shelves a product group (category).
using System.Collections.Generic;
using BepInEx;

namespace OrderAndOrganize
{
    [BepInPlugin("com.renrarix.supermarkettogether.orderandorganize", "OrderAndOrganize", "1.0.0")]
    public class OrderAndOrganizePlugin : BaseUnityPlugin
    {
        private readonly CategoryShelfManager _categoryShelfManager = new CategoryShelfManager();

        public void SetCategory(Data_Container shelf, int group)
        {
            _categoryShelfManager.Categories[shelf] = group;
        }
    }

    internal class CategoryShelfManager
    {
        public readonly Dictionary<Data_Container, int> Categories = new Dictionary<Data_Container, int>();

        public int? GetCategory(Data_Container shelf)
        {
            int group;
            return Categories.TryGetValue(shelf, out group) ? group : (int?)null;
        }
    }
}
