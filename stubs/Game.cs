/*
 * Stand-in for the game, which is not on this machine: only the members the plug-in calls, in the
 * global namespace as the game has them. The host fills the tables, the player and the game state
 * and calls the methods that the plug-in patches; those are never inlined, so the patches run.
 * The bag really holds items with their inc: it takes from its tail and stacks into existing and
 * then empty cells up to the stack size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static class GameMain
{
    public static Player mainPlayer;
    public static GameHistoryData history;
    public static GameStatData statistics;
    public static bool isRunning;
    public static bool isPaused;
    public static bool isEnded;

    /// <summary>
    /// A save has been loaded and the game runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Begin()
    {
        isRunning = true;
        isEnded = false;
    }

    /// <summary>
    /// The save has been left.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void End()
    {
        isRunning = false;
        isEnded = true;
    }
}

public static class VFPreload
{
    /// <summary>
    /// The game has loaded its item and recipe tables.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InvokeOnLoadWorkEnded()
    {
    }
}

public class Player
{
    public Mecha mecha;
    public StorageComponent package;
    public PlanetFactory factory;
    public int inhandItemId;
    public bool isAlive = true;

    /// <summary>
    /// The player's own work for one game tick is the game's, not stood in for here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
    }
}

public class Mecha
{
    public double coreEnergy;
    public double coreEnergyCap;
    public float replicateSpeed = 1f;

    /// <summary>
    /// Draws energy from the core, which never goes below empty.
    /// </summary>
    public void UseEnergy(double energy)
    {
        coreEnergy = Math.Max(0.0, coreEnergy - energy);
    }
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
        public int stackSize;
        public int inc;
    }

    /// <summary>
    /// Stack size by item ID; an item it does not hold stacks to 100.
    /// </summary>
    public static int[] itemStackCount;

    public int size;
    public GRID[] grids;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public int GetItemCount(int itemId)
    {
        int total = 0;
        for (int i = 0; i < Math.Min(size, grids.Length); i++)
        {
            if (grids[i].itemId == itemId) total += grids[i].count;
        }
        return total;
    }

    /// <summary>
    /// Takes up to count items from the last cells first; count becomes the number taken and inc
    /// their share of the cells' inc. A cell that empties is free again.
    /// </summary>
    public void TakeTailItems(ref int itemId, ref int count, out int inc, bool useBan = false)
    {
        int taken = 0;
        inc = 0;
        for (int i = Math.Min(size, grids.Length) - 1; i >= 0 && taken < count; i--)
        {
            ref GRID cell = ref grids[i];
            if (cell.itemId != itemId || cell.count <= 0) continue;

            int n = Math.Min(count - taken, cell.count);
            int nInc = (int)((long)cell.inc * n / cell.count);
            cell.count -= n;
            cell.inc -= nInc;
            taken += n;
            inc += nInc;
            if (cell.count == 0)
            {
                cell = new GRID { filter = cell.filter };
            }
        }
        count = taken;
        if (taken == 0) itemId = 0;
    }

    /// <summary>
    /// Stores up to count items, into cells that hold the item and then into empty cells that are
    /// unfiltered or filtered to it, and returns how many it stored; the inc goes with them in
    /// proportion, and remainInc is the inc of the items not stored.
    /// </summary>
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        int stored = 0;
        remainInc = inc;
        for (int pass = 0; pass < 2 && stored < count; pass++)
        {
            for (int i = 0; i < Math.Min(size, grids.Length) && stored < count; i++)
            {
                ref GRID cell = ref grids[i];
                bool fits = pass == 0
                    ? cell.itemId == itemId
                    : cell.itemId == 0 && (cell.filter == 0 || cell.filter == itemId);
                if (!fits) continue;

                int stack = cell.stackSize > 0 ? cell.stackSize : StackSizeOf(itemId);
                int n = Math.Min(count - stored, stack - cell.count);
                if (n <= 0) continue;

                int nInc = (int)((long)remainInc * n / (count - stored));
                cell.itemId = itemId;
                cell.stackSize = stack;
                cell.count += n;
                cell.inc += nInc;
                remainInc -= nInc;
                stored += n;
            }
        }
        return stored;
    }

    private static int StackSizeOf(int itemId)
    {
        if (itemStackCount != null && itemId > 0 && itemId < itemStackCount.Length && itemStackCount[itemId] > 0)
        {
            return itemStackCount[itemId];
        }
        return 100;
    }
}

public class Proto
{
    public int ID;
    public string name;
}

public class ItemProto : Proto
{
    public int StackSize;
}

public enum ERecipeType
{
    None = 0,
    Smelt = 1,
    Assemble = 4,
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
}

/// <summary>
/// One of the game's tables, looked up by ID.
/// </summary>
public class ProtoSet<T> where T : Proto
{
    public T[] dataArray;

    public ProtoSet(params T[] data)
    {
        dataArray = data;
    }

    public T Select(int id)
    {
        return Array.Find(dataArray, proto => proto != null && proto.ID == id);
    }
}

/// <summary>
/// The game's item and recipe tables; null until the game has loaded them.
/// </summary>
public static class LDB
{
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<RecipeProto> recipes;
}

public class GameHistoryData
{
    public readonly HashSet<int> recipeUnlocked = new HashSet<int>();

    public bool RecipeUnlocked(int recipeId) => recipeUnlocked.Contains(recipeId);
}

/// <summary>
/// The pickup popups in the screen's corner; each one shown is recorded.
/// </summary>
public static class UIItemup
{
    public static readonly List<(int itemId, int count)> shown = new List<(int itemId, int count)>();

    public static void Up(int itemId, int count)
    {
        shown.Add((itemId, count));
    }
}

public class PlanetFactory
{
    public int index;
}

public class GameStatData
{
    public ProductionStatistics production;
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool;
}

public class FactoryProductionStat
{
    public int[] productRegister;
    public int[] consumeRegister;
}
