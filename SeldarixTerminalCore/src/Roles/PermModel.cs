using System.Collections.Generic;

namespace Seldarix.Terminal.Core.Roles;

/// <summary>Area → Modul → Gate. Die oberste Ebene des Berechtigungs-Editors.</summary>
public record PermArea(string Id, string Label, IReadOnlyList<PermModule> Modules);

/// <summary>
/// Eigenes Berechtigungs-Modell: Bereiche, Module und die Liste aller Freigabe-IDs.
/// </summary>
public record PermModel(IReadOnlyList<PermArea> Areas, IReadOnlyList<PermModule> Modules, IReadOnlyList<string> AllIds);

/// <summary>Ein Bündel: benannte Menge von Freigabe-IDs mit Beschreibung.</summary>
public record PermPreset(string Id, string Label, string Desc, HashSet<string> Ids);

/// <summary>Eine Diff-Zeile: Sign '+'/'-', Modul und Text.</summary>
public record DiffLine(string Key, string Sign, string Mod, string Text);

/// <summary>Eine Eskalations-Zeile: Gate, das das Bündel nicht freigibt.</summary>
public record RiskLine(string Key, string Mod, string Text);

/// <summary>Ein Modul der Matrix: Schlüssel, Anzeigename, Bereich und seine Gates.</summary>
public record PermModule(string Key, string Name, string Area, IReadOnlyList<PermAction> Actions);

/// <summary>Ein Gate: Freigabe-ID, Aktion, Beschriftung und Stufe (0 sehen, 1 ändern, 2 riskant).</summary>
public record PermAction(string Id, string Action, string Label, int Tier);
