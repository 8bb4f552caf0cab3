using System.Printing;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.Services;

/// <summary>Turns a saved printer name into the live Windows print queue, searching local and connected
/// queues.</summary>
internal static class PrintQueueLocator
{
    public static PrintQueue Resolve(LocalPrintServer server, string savedName)
    {
        // Both local and connected queues are listed, so network printers added on this PC resolve
        // too.
        var queues = server.GetPrintQueues(new[] {EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections}).ToList();
        var resolved = ResolveNameFrom(queues, savedName);
        // Matching uses the same name FullNameOf gave the resolver, so a resolved name always
        // finds its queue.
        var queue = queues.FirstOrDefault(q => FullNameOf(q).Equals(resolved, StringComparison.OrdinalIgnoreCase));
        // Only reached if no queue carries the resolved name; ResolveNameFrom already throws on an
        // unmatched saved name.
        if (queue is null)
        {
            throw new InvalidOperationException(
                $"Windows printer \"{savedName}\" is not available. " +
                $"Installed printers on this PC: {string.Join("; ", queues.Select(FullNameOf))}.");
        }
        return queue;
    }

    /// <summary>The queue FullName a saved name resolves to, for reservations keyed by the Windows printer.</summary>
    public static string ResolveName(LocalPrintServer server, string savedName)
    {
        // Enumerates the queues afresh on each call, so the result reflects printers installed
        // now.
        var queues = server.GetPrintQueues(new[] {EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections}).ToList();
        return ResolveNameFrom(queues, savedName);
    }

    /// <summary>Matches the saved name against the installed queue names, listing them when none matches.</summary>
    private static string ResolveNameFrom(List<PrintQueue> queues, string savedName)
    {
        var installed = queues.Select(FullNameOf).ToList();
        return PrinterNameResolver.Resolve(savedName, installed)
               ?? throw new InvalidOperationException(
                   $"Windows printer \"{savedName}\" is not available. " +
                   $"Installed printers on this PC: {(installed.Count > 0 ? string.Join("; ", installed) : "(none)")}.");
    }

    // Queue.Name is the share name without the \\server\ prefix; FullName is the canonical \\server\share,
    // so prefer it and fall back to Name when it cannot be read.
    private static string FullNameOf(PrintQueue queue)
    {
        // Any exception reading FullName falls back to Name, so one unreadable queue does not stop
        // the listing.
        try { return queue.FullName; } catch { return queue.Name; }
    }
}
