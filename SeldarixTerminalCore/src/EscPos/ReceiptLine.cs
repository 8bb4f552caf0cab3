namespace Seldarix.Terminal.Core.EscPos;

/// <summary>
/// One line of a receipt with its formatting/emphasis flags. Positional record:
/// <c>new ReceiptLine(text, Center: true, Bold: true)</c>.
/// </summary>
public readonly record struct ReceiptLine(string Text, bool Center = false, bool Bold = false, bool Double = false, bool Tall = false);
