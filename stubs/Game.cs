// Stand-in for Supermarket Together's own classes (Assembly-CSharp.dll), with the game's member names,
// and a stand-in-only StoreText that loads and prints a store in plain text, in place of the game's save.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NPC_Manager : MonoBehaviour
{
    public static NPC_Manager Instance;
    public GameObject storageOBJ;

    private void Awake()
    {
        Instance = this;
    }

    // Not inlined, so that the plug-in's patches are seen by every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetFreeStorageRow()
    {
        return FindRow((pid, count) => pid == -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetStorageRowWithBoxToMerge(int productID)
    {
        int limit = ProductListing.Instance.productsData[productID].maxItemsPerBox;
        return FindRow((pid, count) => pid == productID && count >= 0 && count < limit);
    }

    private int FindRow(Func<int, int, bool> slotMatches)
    {
        for (int row = 0; row < storageOBJ.transform.childCount; row++)
        {
            int[] pairs = storageOBJ.transform.GetChild(row).GetComponent<Data_Container>().productInfoArray;
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (slotMatches(pairs[i], pairs[i + 1]))
                {
                    return row;
                }
            }
        }
        return -1;
    }
}

public class Data_Container : MonoBehaviour
{
    // (product id, count) a slot: -1,-1 empty; count -1 a labelled slot with no box; count 0 an empty box.
    public int[] productInfoArray;

    public void EmployeeUpdateArrayValuesStorage(int index, int PID, int PNUMBER)
    {
        productInfoArray[index] = PID;
        productInfoArray[index + 1] = PNUMBER;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetStorageBox(int slot, int productID, int quantity)
    {
        EmployeeUpdateArrayValuesStorage(slot * 2, productID, quantity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BoxItemFromStorageTray(int slot)
    {
        EmployeeUpdateArrayValuesStorage(slot * 2, -1, -1);
    }
}

public class ProductData
{
    public int maxItemsPerBox;
}

public class ProductListing : MonoBehaviour
{
    public static ProductListing Instance;
    public ProductData[] productsData = new ProductData[0];
    public string[] tiers = new string[0];
    public int[] productGroups = new int[0];

    private void Awake()
    {
        Instance = this;
    }
}

public class GameCanvas : MonoBehaviour
{
    public static GameCanvas Instance;
    public readonly List<string> Shown = new List<string>();
    private bool inCooldown;
    private float _cooldownEnd;

    private void Awake()
    {
        Instance = this;
    }

    // '`' marks text to show as it is; other text is a key of the game's translation.
    public void CreateCanvasNotification(string hash)
    {
        if (inCooldown && Time.unscaledTime < _cooldownEnd)
        {
            return;
        }
        inCooldown = true;
        _cooldownEnd = Time.unscaledTime + 0.5f;
        string text;
        if (hash.StartsWith("`"))
        {
            text = hash.Substring(1);
        }
        else if (!LocalizationManager.instance.LocalizationDictionary.TryGetValue(hash, out text))
        {
            text = hash;
        }
        Shown.Add(text);
        Console.WriteLine("[HUD] " + text);
    }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public Dictionary<string, string> LocalizationDictionary = new Dictionary<string, string>();

    private void Awake()
    {
        instance = this;
    }
}

public static class StoreText
{
    // Builds the store; returns the groups that shelves marked "cat G:" were given.
    public static Dictionary<Data_Container, int> Load(string text)
    {
        var listing = new GameObject().AddComponent<ProductListing>();
        new GameObject().AddComponent<GameCanvas>();
        new GameObject().AddComponent<LocalizationManager>();
        var storage = new GameObject();
        new GameObject().AddComponent<NPC_Manager>().storageOBJ = storage;
        var categories = new Dictionary<Data_Container, int>();
        var tiers = new List<string>();
        var groups = new List<int>();
        var products = new List<ProductData>();
        string[] lines = text.Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string[] words = lines[n].Split('#')[0].Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "tier" && words.Length == 6 && words[2] == "group" && words[4] == "box")
                {
                    int[] range = words[1].Split('-').Select(int.Parse).ToArray();
                    tiers.Add(words[1]);
                    groups.Add(int.Parse(words[3]));
                    while (products.Count <= range[1])
                    {
                        products.Add(new ProductData());
                    }
                    for (int pid = range[0]; pid <= range[1]; pid++)
                    {
                        products[pid].maxItemsPerBox = int.Parse(words[5]);
                    }
                    continue;
                }
                if (words[0] != "shelf")
                {
                    throw new FormatException();
                }
                var shelf = new GameObject().AddComponent<Data_Container>();
                shelf.transform.SetParent(storage.transform);
                int first = 1;
                if (words.Length > 2 && words[1] == "cat" && words[2].EndsWith(":"))
                {
                    categories[shelf] = int.Parse(words[2].TrimEnd(':'));
                    first = 3;
                }
                shelf.productInfoArray = words.Skip(first)
                    .SelectMany(w => w == "-" ? new[] { -1, -1 } : w.Split('x').Select(int.Parse).ToArray())
                    .ToArray();
                if (shelf.productInfoArray.Length != (words.Length - first) * 2)
                {
                    throw new FormatException();
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                throw new FormatException(string.Format("Store line {0} cannot be read: {1}", n + 1, lines[n].Trim()));
            }
        }
        listing.tiers = tiers.ToArray();
        listing.productGroups = groups.ToArray();
        listing.productsData = products.ToArray();
        return categories;
    }

    // The storage, a shelf a line, in the slot notation that Load reads.
    public static string Describe()
    {
        var lines = new List<string>();
        foreach (Transform shelf in NPC_Manager.Instance.storageOBJ.transform)
        {
            int[] pairs = shelf.GetComponent<Data_Container>().productInfoArray;
            var slots = new List<string>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                slots.Add(pairs[i] == -1 && pairs[i + 1] == -1 ? "-" : string.Format("{0}x{1}", pairs[i], pairs[i + 1]));
            }
            lines.Add("shelf " + string.Join(" ", slots));
        }
        return string.Join("\n", lines);
    }
}
