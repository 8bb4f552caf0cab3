using System.Windows.Media;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>One arc of a donut chart with its fill brush.</summary>
public record DonutSegment(Geometry Geometry, Brush Color);

/// <summary>One legend entry of the payment breakdown: group name, amount, share and colour.</summary>
public record PaymentLegendRow(string Name, string AmountText, string PercentText, Brush Color);
