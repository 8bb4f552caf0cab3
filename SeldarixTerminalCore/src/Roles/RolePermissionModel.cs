using System.Text.RegularExpressions;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Roles;

/// <summary>
/// Pure presentation logic for the role permission matrix — grouping the
/// catalogue, labelling, levels, presets, rows, summary and diff. No state, no
/// UI.
/// </summary>
public static partial class RolePermissionModel
{
  /// <summary>
  /// Level ids in ascending order of access; "custom" is never listed here because it is only a
  /// reading of a selection, never something a user picks.
  /// </summary>
  public static readonly (string Id, string Label)[] Levels =
  {
    ("none", "None"),
    ("view", "View"),
    ("edit", "Edit"),
    ("full", "Full"),
  };

  // Action labels, following the user's own mental model: they think of "void"
  // as "Void", not "Delete", and they do not say "Update" — so "update" reads as
  // "Edit". "read" and "view" both mean the same thing and both read as "See".
  // Any action not listed here falls back to <see cref="Sentence"/>.
  private static readonly Dictionary<string, string> ActionLabels = new()
  {
    ["read"] = "See",
    ["view"] = "See",
    ["create"] = "Add",
    ["update"] = "Edit",
    ["edit"] = "Edit",
    ["delete"] = "Delete",
    ["void"] = "Void",
    ["void.approve"] = "Approve voids",
    ["approve"] = "Approve",
    ["send"] = "Send",
    ["accept"] = "Accept",
    ["cancel"] = "Cancel",
    ["return"] = "Process returns",
    ["return.approve"] = "Approve returns",
    ["receive"] = "Receive",
    ["adjust"] = "Adjust",
    ["approve_adjustment"] = "Approve adjustments",
    ["dispose"] = "Request disposal",
    ["approve_disposal"] = "Approve disposals",
    ["transfers.read"] = "See transfers",
    ["transfers.create"] = "Create transfers",
    ["transfers.approve"] = "Approve transfers",
    ["transfers.receive"] = "Receive transfers",
    ["branch.manage"] = "Manage per-branch products",
    ["act"] = "Respond to requests",
    ["manage"] = "Manage",
    ["export"] = "Export",
    ["recall"] = "Recall batches",
    ["deactivate"] = "Deactivate",
    ["modules"] = "Manage modules",
    ["override"] = "Override",
    ["open"] = "Open",
    ["close"] = "Close",
    ["replicate"] = "Sync offline data",
    ["finalize"] = "Finalize",
    ["assess"] = "Assess",
    ["discharge"] = "Discharge",
    ["administer"] = "Administer",
    ["apply"] = "Apply to invoices",
    ["config.read"] = "See configuration",
    ["config.manage"] = "Manage configuration",
  };

  // Module names. Any module not listed here is derived from its key — see
  // <see cref="ModuleName"/>.
  private static readonly Dictionary<string, string> ModuleNames = new()
  {
    ["pos"] = "POS sync",
    ["abc"] = "ABC programme",
    ["bank_accounts"] = "Bank accounts",
    ["credit_notes"] = "Credit notes",
    ["clinic_staff"] = "Medical staff",
  };

  // Rare exceptions that change the phrasing without changing the code. Inside
  // a module header these read as a sentence, not a fragment: "Inventory ·
  // Request stock adjustment", not "Inventory · Request". Keyed
  // "<module>.<action>". Every other action is self-descriptive after a module
  // name, as-is.
  private static readonly Dictionary<string, string> ModuleActionLabels = new()
  {
    ["inventory.adjust"] = "Request stock adjustment",
    ["loyalty.adjust"] = "Adjust points",
  };

  // Shared groupings, in matrix display order.
  private static readonly (string Id, string Label, string[] Keys)[] AreaDefs =
  {
    ("sales", "Sales & customers",
      new[] { "customers", "quotations", "orders", "invoices", "credit_notes", "deposits", "payments", "pos", "loyalty", "pricing" }),
    ("stock", "Products & stock",
      new[] { "products", "categories", "inventory", "distribution", "pharmacy" }),
    ("money", "Money", new[] { "expenses", "bank_accounts", "approvals", "reports" }),
    ("care", "Animal bite care", new[] { "abc", "patients", "clinic_staff" }),
    ("admin", "Administration", Array.Empty<string>()),
  };

  // Starting points, in offer order. Each maps a module to the highest tier it
  // grants there, or -1 for no access.
  private static readonly (string Id, string Label, string Blurb, Func<PermModule, int> Max)[] PresetDefs =
  {
    ("full", "Full access", "Everything, including users and settings.", _ => 2),
    ("manager", "Branch manager", "Runs the branch; approves, but no admin setup.",
      m => m.Area != "admin"
        ? 2
        : m.Key is "dashboard" or "branches" ? 0 : -1),
    ("cashier", "Cashier", "Sells, invoices and looks up customers.",
      m => Root(m) switch
      {
        "pos" or "customers" or "invoices" or "deposits" or "payments" => 1,
        "products" or "dashboard" => 0,
        _ => -1,
      }),
    ("accountant", "Accountant", "Money, invoices and reports. Read-only on sales.",
      m => m.Area == "money" || Root(m) is "invoices" or "credit_notes" or "payments"
        ? 2
        : m.Area == "sales" || m.Key == "dashboard" ? 0 : -1),
    ("viewer", "View only", "Can look at everything, change nothing.", _ => 0),
  };

  /// <summary>
  /// Maps a level id to the highest tier it grants; "none" and any unknown id give -1, so no action
  /// qualifies.
  /// </summary>
  private static int LevelTier(string level) => level switch
  {
    "view" => 0,
    "edit" => 1,
    "full" => 2,
    _ => -1,
  };

  // The tier rule. A view is an action whose last segment — after the final
  // dot, or the whole action if there is none — is read or view. Anything
  // else is tier 1, unless it is irreversible or administrative. Match the
  // final segment, never a suffix: an action such as "preview" ends in "view"
  // and still is not a view.
  [GeneratedRegex("(^|\\.)(read|view)$")]
  private static partial Regex ViewRe();

  // Tier 2: the final segment names an irreversible or administrative action.
  // "approve_" is a separate alternative, not part of the group: it matches
  // the start of the whole action, not a segment.
  [GeneratedRegex("(^|\\.)(delete|void|approve|manage|administer|deactivate|override|dispose|modules|finalize|cancel)$|^approve_")]
  private static partial Regex RiskyRe();

  /// <summary>
  /// The view test runs first, so "void.read" is tier 0 even though "void" alone would be tier 2.
  /// </summary>
  public static int TierOf(string action)
  {
    if (ViewRe().IsMatch(action)) return 0;
    return RiskyRe().IsMatch(action) ? 2 : 1;
  }

  public static bool IsRisky(string action) => TierOf(action) == 2;

  /// <summary>
  /// Dots and underscores become spaces and only the first letter is raised, so "approve_disposal"
  /// reads "Approve disposal"; an empty or all-separator input stays empty.
  /// </summary>
  private static string Sentence(string s)
  {
    var spaced = s.Replace('.', ' ').Replace('_', ' ').Trim();
    return spaced.Length == 0 ? spaced
      : char.ToUpperInvariant(spaced[0]) + spaced[1..];
  }

  /// <summary>
  /// A module-specific label beats the shared one, so "adjust" under "inventory" reads "Request
  /// stock adjustment" but elsewhere reads "Adjust".
  /// </summary>
  public static string ActionLabel(string action, string moduleKey) =>
    ModuleActionLabels.TryGetValue(moduleKey + "." + action, out var ml)
      ? ml
      : ActionLabels.TryGetValue(action, out var l) ? l : Sentence(action);

  /// <summary>
  /// Fallback example: "pos.devices" becomes "POS · Devices".
  /// </summary>
  private static string ModuleName(string key)
  {
    if (ModuleNames.TryGetValue(key, out var n)) return n;
    // Each dot-separated part, with the acronyms pos and abc in uppercase and
    // every other part sentence-cased.
    var parts = key.Split('.').Select(p => p is "pos" or "abc" ? p.ToUpperInvariant() : Sentence(p));
    return string.Join(" · ", parts);
  }

  /// <summary>
  /// Only the root segment is compared, so "inventory.batches" lands in "stock"; any root not
  /// listed goes to "admin".
  /// </summary>
  private static string AreaOf(string key)
  {
    // A dotted key belongs to the area of its root.
    var head = key.Split('.')[0];
    foreach (var (id, _, keys) in AreaDefs)
      if (keys.Contains(head)) return id;
    return "admin";
  }

  /// <summary>
  /// Modules keep first-seen order from the catalogue, and permissions without a module collect
  /// under "other", which falls into the admin area.
  /// </summary>
  public static PermModel BuildModel(IEnumerable<PermissionDef> perms)
  {
    var byModule = new Dictionary<string, List<PermAction>>();
    var order = new List<string>();
    foreach (var p in perms)
    {
      var k = p.Module ?? "other";
      if (!byModule.TryGetValue(k, out var acts)) { byModule[k] = acts = new(); order.Add(k); }
      acts.Add(new PermAction(p.Id, p.Action, ActionLabel(p.Action, k), TierOf(p.Action)));
    }

    // Actions sort by tier then label, so views come first and risky actions last within each
    // module.
    var modules = order.Select(k => new PermModule(k, ModuleName(k), AreaOf(k),
        byModule[k].OrderBy(a => a.Tier).ThenBy(a => a.Label, StringComparer.CurrentCulture).ToList()))
      .ToList();

    // Areas follow AreaDefs order, and an area with no modules is dropped rather than shown empty.
    var areas = AreaDefs.Select(a => new PermArea(a.Id, a.Label,
          modules.Where(m => m.Area == a.Id).OrderBy(m => m.Name, StringComparer.CurrentCulture).ToList()))
      .Where(a => a.Modules.Count > 0)
      .ToList();

    // The flat module list follows display order (area, then name), while the id list keeps
    // catalogue grouping.
    return new PermModel(areas, areas.SelectMany(a => a.Modules).ToList(),
      modules.SelectMany(m => m.Actions.Select(x => x.Id)).ToList());
  }

  private static bool Has(PermModule mod, int tier) => mod.Actions.Any(a => a.Tier == tier);

  /// <summary>
  /// A level is offered only if the module has at least one action of exactly that tier, so a
  /// module with no tier-2 action has no "Full".
  /// </summary>
  public static bool LevelAvailable(PermModule mod, string level) =>
    level == "none" || Has(mod, LevelTier(level));

  private static List<string> IdsUpTo(PermModule mod, int tier) =>
    mod.Actions.Where(a => a.Tier <= tier).Select(a => a.Id).ToList();

  /// <summary>
  /// A selection matches a level only when it holds exactly the ids of every tier up to it; any
  /// extra or missing id gives "custom".
  /// </summary>
  public static string LevelOf(PermModule mod, ISet<string> sel)
  {
    var n = mod.Actions.Count(a => sel.Contains(a.Id));
    if (n == 0) return "none";
    // Checked from lowest to highest; the sets only grow with tier, so at most one can match.
    foreach (var lv in new[] { "view", "edit", "full" })
    {
      if (!LevelAvailable(mod, lv)) continue;
      var req = IdsUpTo(mod, LevelTier(lv));
      if (req.Count == n && req.All(sel.Contains)) return lv;
    }
    return "custom";
  }

  /// <summary>
  /// Returns a new set and leaves sel untouched; ids of modules outside mods are kept as they were.
  /// </summary>
  public static HashSet<string> WithLevel(ISet<string> sel, IEnumerable<PermModule> mods, string level)
  {
    var next = new HashSet<string>(sel);
    foreach (var m in mods)
    {
      // Clearing the module first makes a lower level remove higher-tier ids instead of leaving
      // them on.
      foreach (var a in m.Actions) next.Remove(a.Id);
      if (level != "none")
        foreach (var id in IdsUpTo(m, LevelTier(level))) next.Add(id);
    }
    return next;
  }

  public static (int On, int Of) CountIn(IEnumerable<PermModule> mods, ISet<string> sel)
  {
    var all = mods.SelectMany(m => m.Actions).ToList();
    return (all.Count(a => sel.Contains(a.Id)), all.Count);
  }

  private static string Root(PermModule m) => m.Key.Split('.')[0];

  /// <summary>
  /// A preset tier of 1 grants all tier 0 and 1 actions; -1 skips the module entirely.
  /// </summary>
  public static List<PermPreset> BuildPresets(IEnumerable<PermModule> modules)
  {
    var mods = modules.ToList();
    return PresetDefs.Select(p =>
    {
      var ids = new HashSet<string>();
      foreach (var m in mods)
      {
        var t = p.Max(m);
        if (t < 0) continue;
        foreach (var id in IdsUpTo(m, t)) ids.Add(id);
      }
      return new PermPreset(p.Id, p.Label, p.Blurb, ids);
    }).ToList();
  }

  /// <summary>
  /// Equal counts plus one-way containment are enough for set equality.
  /// </summary>
  public static bool SameSet(ISet<string> a, ISet<string> b) =>
    a.Count == b.Count && a.All(b.Contains);

  /// <summary>
  /// Example: ["see", "add", "edit"] gives "see, add and edit"; an empty list gives "".
  /// </summary>
  public static string JoinList(IReadOnlyList<string> arr) =>
    arr.Count <= 1 ? arr.FirstOrDefault() ?? ""
      : string.Join(", ", arr.Take(arr.Count - 1)) + " and " + arr[^1];

  public static string SummaryOf(PermModule mod, ISet<string> sel)
  {
    var on = mod.Actions.Where(a => sel.Contains(a.Id)).ToList();
    if (on.Count == 0) return "No access";
    var labels = on.Select(a => a.Label.ToLowerInvariant()).ToList();
    return on.Count == mod.Actions.Count
      ? "Can do everything: " + JoinList(labels)
      : "Can " + JoinList(labels);
  }

  public static List<DiffLine> DiffLines(IEnumerable<PermModule> modules,
    ISet<string> sel, ISet<string> baseSel)
  {
    var lines = new List<DiffLine>();
    foreach (var m in modules)
    {
      var added = m.Actions.Where(a => sel.Contains(a.Id) && !baseSel.Contains(a.Id))
        .Select(a => a.Label.ToLowerInvariant()).ToList();
      var removed = m.Actions.Where(a => !sel.Contains(a.Id) && baseSel.Contains(a.Id))
        .Select(a => a.Label.ToLowerInvariant()).ToList();
      if (added.Count > 0) lines.Add(new DiffLine(m.Key + "+", "+", m.Name, "can now " + JoinList(added)));
      // The suffixes keep the two lines of one module distinct as keys; the sign is a Unicode
      // minus, not a hyphen.
      if (removed.Count > 0) lines.Add(new DiffLine(m.Key + "-", "−", m.Name, "can no longer " + JoinList(removed)));
    }
    return lines;
  }

  /// <summary>
  /// Lists only selected tier-2 actions, one line per module that has any.
  /// </summary>
  public static List<RiskLine> RiskyLines(IEnumerable<PermModule> modules, ISet<string> sel) =>
    modules.Select(m => (m, acts: m.Actions.Where(a => a.Tier == 2 && sel.Contains(a.Id)).ToList()))
      .Where(x => x.acts.Count > 0)
      .Select(x => new RiskLine(x.m.Key, x.m.Name,
        "— " + JoinList(x.acts.Select(a => a.Label.ToLowerInvariant()).ToList())))
      .ToList();
}
