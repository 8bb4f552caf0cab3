/*
 * Tests the role permission model built from a fixed list of fifteen permissions across seven
 * modules. Each action gets a tier: views are 0, irreversible or admin actions are 2, and
 * everything else is 1. Tiers drive which levels a module offers, how a selection reads as a
 * level, summary, diff or risk line, and which permissions each preset role receives. The level
 * helpers return new id sets and leave the one passed in unchanged.
 */
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Roles;
using Xunit;

namespace Seldarix.Terminal.Core.Tests;

public class RolesTests
{
    /// <summary>
    /// In customers, the three actions fill all three tiers: read is 0, create is 1 and delete is
    /// 2. That spread makes customers the main fixture for levels.
    /// </summary>
    private static readonly PermModel Model = RolePermissionModel.BuildModel(new (string Id, string Module, string Action)[]
    {
        ("c1", "customers", "read"), ("c2", "customers", "create"), ("c3", "customers", "delete"),
        ("p1", "products", "read"), ("p2", "products", "update"),
        ("e1", "expenses", "view"), ("e2", "expenses", "approve"),
        ("i1", "invoices", "read"), ("i2", "invoices", "create"), ("i3", "invoices", "void"),
        ("u1", "users", "read"), ("u2", "users", "manage"),
        ("d1", "dashboard", "view"),
        ("pd1", "pos.devices", "read"), ("pd2", "pos.devices", "override"),
    }.Select(p => new PermissionDef { Id = p.Id, Module = p.Module, Action = p.Action }));

    private static PermModule Mod(string key) => Model.Modules.Single(m => m.Key == key);

    [Theory]
    [InlineData("read", 0)]
    [InlineData("void.read", 0)]          // view test runs first
    [InlineData("preview", 1)]            // final segment, not a suffix
    [InlineData("create", 1)]
    [InlineData("approved", 1)]
    [InlineData("void", 2)]
    [InlineData("transfers.approve", 2)]
    [InlineData("approve_disposal", 2)]
    public void TierOf_ViewsZero_IrreversibleOrAdminTwo_ElseOne(string action, int tier)
    {
        Assert.Equal(tier, RolePermissionModel.TierOf(action));
        // An action counts as risky exactly when its tier is 2.
        Assert.Equal(tier == 2, RolePermissionModel.IsRisky(action));
    }

    /// <summary>
    /// A module-specific label wins first, then a shared label. Otherwise dots and underscores
    /// become spaces in a sentence-cased label.
    /// </summary>
    [Theory]
    [InlineData("adjust", "products", "Adjust")]
    [InlineData("update", "products", "Edit")]
    [InlineData("price.bulk_update", "products", "Price bulk update")]
    public void ActionLabel_ModuleSpecificThenSharedThenSentence(string action, string module, string label)
        => Assert.Equal(label, RolePermissionModel.ActionLabel(action, module));

    [Fact]
    public void DottedModule_TakesRootArea_AndAcronymName()
        => Assert.Equal(("POS · Devices", "sales"), (Mod("pos.devices").Name, Mod("pos.devices").Area));

    [Fact]
    public void Levels_OfferedPerTier_ReadExactSets_AndSettingALevelReplacesTheModule()
    {
        var customers = Mod("customers");
        // Products has a tier-1 update but no tier-2 action, so it offers edit but not full.
        // Dashboard has only a view action, so it offers no edit, but none is always available.
        Assert.True(RolePermissionModel.LevelAvailable(Mod("products"), "edit"));
        Assert.False(RolePermissionModel.LevelAvailable(Mod("products"), "full"));
        Assert.False(RolePermissionModel.LevelAvailable(Mod("dashboard"), "edit"));
        Assert.True(RolePermissionModel.LevelAvailable(Mod("dashboard"), "none"));

        string Level(params string[] ids) => RolePermissionModel.LevelOf(customers, new HashSet<string>(ids));
        // Levels match exact sets: c2 without the view c1, or c1 and c3 without c2, both read as
        // custom.
        Assert.Equal(new[] { "none", "view", "edit", "full", "custom", "custom" },
            new[] { Level(), Level("c1"), Level("c1", "c2"), Level("c1", "c2", "c3"), Level("c2"), Level("c1", "c3") });

        var sel = new HashSet<string> { "c1", "c2", "c3", "p1", "x" };
        // Setting the level replaces only that module's ids, so p1 and the unknown x survive.
        // Setting view keeps just c1.
        Assert.Equal(new[] { "c1", "p1", "x" }, RolePermissionModel.WithLevel(sel, [customers], "view").Order());
        Assert.Equal(new[] { "x" }, RolePermissionModel.WithLevel(sel, [customers, Mod("products")], "none").Order());
        Assert.Equal(new[] { "c1", "c2", "c3", "p1", "p2", "x" }, RolePermissionModel.WithLevel(sel, [Mod("products")], "full").Order());
        // The input set still has five ids, because WithLevel returns a new set.
        Assert.Equal(5, sel.Count);
        // The result is (selected, total): four of the five customer and product ids are selected;
        // x is outside both modules and is not counted.
        Assert.Equal((4, 5), RolePermissionModel.CountIn([customers, Mod("products")], sel));
    }

    [Fact]
    public void Presets_GrantEachRoleItsTierPerModule()
    {
        var presets = RolePermissionModel.BuildPresets(Model.Modules).ToDictionary(p => p.Id, p => p.Ids.Order().ToArray());

        Assert.Equal(new[] { "full", "manager", "cashier", "accountant", "viewer" }, presets.Keys);
        Assert.Equal(Model.AllIds.Order(), presets["full"]);
        // Manager gets everything except the users module.
        Assert.Equal(Model.AllIds.Except(["u1", "u2"]).Order(), presets["manager"]);
        // Cashier gets every view except expenses and users, plus create on customers and
        // invoices.
        Assert.Equal(new[] { "c1", "c2", "d1", "i1", "i2", "p1", "pd1" }, presets["cashier"]);
        // Accountant gets both expenses actions and all three invoice actions, including the
        // tier-2 approve and void, but only views elsewhere. Users are left out.
        Assert.Equal(new[] { "c1", "d1", "e1", "e2", "i1", "i2", "i3", "pd1" }, presets["accountant"]);
        // Viewer gets the view action of every module.
        Assert.Equal(new[] { "c1", "d1", "e1", "i1", "p1", "pd1", "u1" }, presets["viewer"]);
    }

    [Fact]
    public void Summary_Diff_AndRiskLines_ReadTheSelection()
    {
        var customers = Mod("customers");
        Assert.Equal("No access", RolePermissionModel.SummaryOf(customers, new HashSet<string>()));
        Assert.Equal("Can see and add", RolePermissionModel.SummaryOf(customers, new HashSet<string> { "c1", "c2" }));
        Assert.Equal("Can do everything: see, add and delete",
            RolePermissionModel.SummaryOf(customers, new HashSet<string> { "c1", "c2", "c3" }));

        // The first set is the new selection and the second is the old one. Delete was gained and
        // add lost, while the unchanged invoices produce no line.
        Assert.Equal(new[]
            {
                new DiffLine("customers+", "+", "Customers", "can now delete"),
                new DiffLine("customers-", "−", "Customers", "can no longer add"),
            },
            RolePermissionModel.DiffLines(Model.Modules, new HashSet<string> { "c1", "c3", "i1" }, new HashSet<string> { "c1", "c2", "i1" }));

        // Only selected tier-2 actions produce risk lines, here customer delete and invoice void.
        Assert.Equal(new[] { new RiskLine("customers", "Customers", "— delete"), new RiskLine("invoices", "Invoices", "— void") },
            RolePermissionModel.RiskyLines(Model.Modules, new HashSet<string> { "c1", "c3", "i2", "i3" }));

        // SameSet compares membership and ignores insertion order.
        Assert.True(RolePermissionModel.SameSet(new HashSet<string> { "a", "b" }, new HashSet<string> { "b", "a" }));
        Assert.False(RolePermissionModel.SameSet(new HashSet<string> { "a" }, new HashSet<string> { "a", "b" }));
    }
}
