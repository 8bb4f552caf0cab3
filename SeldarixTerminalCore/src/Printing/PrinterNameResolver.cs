namespace Seldarix.Terminal.Core.Printing;

/// <summary>
/// Turns the printer name a terminal saved into the name the OS will accept
/// right now.
///
/// <para>The saved name may be a <b>UNC printer connection</b>
/// (<c>\\server\share</c>). Its host part can change, and a local queue whose
/// share name clashes with another may surface with a suffix, so matching it
/// literally is not enough.</para>
///
/// <para>The right fallback match is by <b>share segment</b> (the text after
/// the final backslash), and only when it is unambiguous.</para>
/// </summary>
public static class PrinterNameResolver
{
  public static string? Resolve(string? savedName, IEnumerable<string> installedNames)
  {
    // Blank installed names are dropped so they cannot match a saved name whose share segment is
    // blank.
    if (string.IsNullOrWhiteSpace(savedName) || installedNames is null) return null;
    var installed = installedNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

    // Exact name still resolves — the normal, unchanged case.
    var exact = installed.FirstOrDefault(n =>
      n.Equals(savedName, StringComparison.OrdinalIgnoreCase));
    if (exact is not null) return exact;

    // Otherwise: same share segment — the device behind the name is unchanged
    // even though the host portion differs. Only an unambiguous answer is
    // returned; two local queues sharing one segment is not something to
    // guess at.
    var savedLeaf = ShareSegment(savedName);
    // Example: saved "\\\\OLD\\Receipt" matches installed "\\\\NEW\\Receipt", or a local queue
    // named "Receipt", but not if both are present.
    var matches = installed.Where(n => ShareSegment(n)
      .Equals(savedLeaf, StringComparison.OrdinalIgnoreCase)).ToList();
    return matches.Count == 1 ? matches[0] : null;
  }

  /// <summary>
  /// Final path segment of a UNC connection name, or the name itself when it
  /// is not a UNC path or ends in a backslash.
  /// </summary>
  private static string ShareSegment(string name)
  {
    var slash = name.LastIndexOf('\\');
    // A trailing backslash returns the whole name, so "\\\\host\\" compares as itself.
    return slash >= 0 && slash < name.Length - 1 ? name[(slash + 1)..] : name;
  }
}
