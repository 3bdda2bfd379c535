/*
 * Builds a bot that never joins the server and tests its private mining rules directly, using Priv
 * to read and overwrite its map, slot table and ore target and to call its private methods. The
 * constructor fills a 40 by 40 map with Map 1 and TypeMap -1, and each helper then changes only
 * the cells or fields its case needs. xUnit creates a new instance for each test, so every test
 * starts from this fresh map.
 */
using System.Collections.Concurrent;
using StubGameServer;

namespace TerrariaBot.Tests;

// The rules under mining: tool choice, ore homing and what counts as mineable.
public class RuleTests : IDisposable
{
    readonly StubServer _server = new(0);
    readonly Bot _bot;
    readonly TileMap _map;

    public RuleTests()
    {
        // Only the private methods are called, so no Join is needed.
        _bot = new Bot("127.0.0.1", _server.Port, "Rules", "");
        _map = Priv.Get<TileMap>(_bot, "_map");
        _map.Init(40, 40);
        for (int x = 0; x < 40; x++)
            for (int y = 0; y < 40; y++) { _map.Map[x, y] = 1; _map.TypeMap[x, y] = -1; }
    }

    public void Dispose() { _bot.Close(); _server.Dispose(); }

    /// <summary>
    /// Replaces the whole server slot table with the given pairs, so no entries are left over from
    /// the previous call.
    /// </summary>
    int ToolSlot(bool axe, params (int slot, int item)[] serverSlots)
    {
        var slots = Priv.Get<ConcurrentDictionary<int, int>>(_bot, "_serverSlots");
        slots.Clear();
        foreach (var (slot, item) in serverSlots) slots[slot] = item;
        return Priv.Call<int>(_bot, "FindToolSlot", axe);
    }

    [Fact]
    public void FindToolSlotPrefersExactIdsThenListedToolsThenTheBag()
    {
        // Item 1 in slot 6 wins over item 3509 in slot 3 for a pick.
        Assert.Equal(6, ToolSlot(false, (3, 3509), (6, 1)));
        // Without item 1, item 3509 beats item 10 for a pick.
        Assert.Equal(3, ToolSlot(false, (3, 3509), (4, 10)));
        // For an axe, item 10 wins over item 3506.
        Assert.Equal(4, ToolSlot(true, (3, 3506), (4, 10)));
        // 10 号以上的槽和空槽不算，回落到背包估计里的铁镐/铁斧
        Assert.Equal(1, ToolSlot(false, (12, 1), (5, 0)));
        // An axe request with only item 1 present falls back to slot 2.
        Assert.Equal(2, ToolSlot(true, (3, 1)));
    }

    /// <summary>
    /// Resets the manual direction to 0, so each result comes only from the ore target and dir.
    /// </summary>
    int Guide(int dir, (int x, int y) target, short targetType = 7)
    {
        _map.TypeMap[target.x, target.y] = targetType;
        Priv.Set(_bot, "_oreTarget", ((int, int)?)target);
        Priv.Set(_bot, "_manualMineDir", 0);
        // 身体中心在 (10,10) 格
        return Priv.Call<int>(_bot, "GuideToOre", 10 * 16f, 10 * 16f, dir);
    }

    (int, int)? OreTarget => Priv.Get<(int, int)?>(_bot, "_oreTarget");

    [Fact]
    public void GuideToOreSteersKeepsOrDropsTheTarget()
    {
        // A target three rows below yields 0, one three columns left yields 1, and one to the
        // lower right yields 4.
        Assert.Equal(0, Guide(2, (11, 13)));
        Assert.Equal(1, Guide(2, (7, 10)));
        Assert.Equal(4, Guide(2, (13, 12)));
        // 太远：保留目标，按手动方向
        Assert.Equal(0, Guide(2, (18, 10)));
        Assert.Equal((18, 10), OreTarget);
        // 在上方两格以上：丢弃目标
        Assert.Equal(0, Guide(2, (12, 8)));
        Assert.Null(OreTarget);
        // 已不是矿石（被挖走）：丢弃目标
        Assert.Equal(0, Guide(2, (12, 11), targetType: -1));
        Assert.Null(OreTarget);
    }

    [Fact]
    public void IsMineableTakesSolidsPlatformsFurnitureAndTrees()
    {
        bool Mineable(short type, byte map)
        {
            _map.TypeMap[5, 5] = type; _map.Map[5, 5] = map;
            return Priv.Call<bool>(_bot, "IsMineable", 5, 5);
        }
        // Map value 2 counts as mineable, as well as 1.
        Assert.True(Mineable(1, 2));
        Assert.True(Mineable(19, 1));
        Assert.True(Mineable(14, 1));
        Assert.True(Mineable(5, 1));
        // TypeMap -1 is rejected, and so is type 4, even though Map is 1.
        Assert.False(Mineable(-1, 1));
        Assert.False(Mineable(4, 1));
        // A column off the map gives false rather than throwing.
        Assert.False(Priv.Call<bool>(_bot, "IsMineable", -1, 5));
    }
}
