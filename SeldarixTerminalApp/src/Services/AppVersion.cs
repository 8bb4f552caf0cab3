/*
 * Works out the running assembly's version string once, preferring the informational version over
 * the numeric assembly version and returning an empty string when neither is set.
 */
using System.Reflection;

namespace Seldarix.Terminal.App.Services;

// 程序集版本单一来源（csproj 的 InformationalVersion/Version）。
public static class AppVersion
{
    public static string Current { get; } = Resolve();

    static string Resolve()
    {
        var asm = Assembly.GetExecutingAssembly();
        // InformationalVersion 可能带 +构建元数据；裁掉 '+' 之后的部分，只留版本号
        var v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(v))
            v = asm.GetName().Version?.ToString();
        if (string.IsNullOrWhiteSpace(v)) return "";
        var plus = v!.IndexOf('+');
        // For example, 1.4.0+abc123 becomes 1.4.0.
        return (plus >= 0 ? v[..plus] : v).Trim();
    }
}
