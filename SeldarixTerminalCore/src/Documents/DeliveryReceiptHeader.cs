namespace Seldarix.Terminal.Core.Documents;

/// <summary>
/// The optional branded header block on a consolidated PDF such as the
/// delivery receipt. A caller without a company header leaves
/// <see cref="ShowHeader"/> false.
/// </summary>
/// <param name="Name">Company name (e.g. a letterhead's registered name).</param>
/// <param name="Contact">Optional one-line contact (e.g. address · phone).</param>
public readonly record struct DeliveryReceiptHeader(bool ShowHeader, string Name, string Contact);
