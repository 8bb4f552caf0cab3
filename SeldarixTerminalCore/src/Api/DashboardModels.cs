using System.Collections.Generic;

namespace Seldarix.Terminal.Core.Api;

/// <summary>A dashboard list section: its rows under <c>data</c>.</summary>
public class DashboardListEnvelope<T>
{
    public List<T> Data { get; set; } = new();
}

/// <summary>One sales channel of the dashboard's sales card, with its transaction count.</summary>
public class DashboardSalesSource
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>Alert counts for the dashboard's inventory card.</summary>
public class DashboardInventoryCounts
{
    public int OutOfStock { get; set; }
    public int LowStock { get; set; }
    public int ExpiringSoon { get; set; }
    public int Expired { get; set; }
}
