/*
 * Builds the product diagnostics record from AssemblyMetadata attributes on the given assembly, or
 * on the executing assembly when none is given. Every required key must be present and non-blank.
 * The build number and dirty flag are parsed from those strings, and the current process
 * architecture is appended in lowercase, for example X64 becomes "x64".
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Bottle.Windows.Core.State;

namespace Bottle.Windows.App.Services;

public static class WindowsProductBuildMetadata
{
    public static ProductBuildDiagnostics Read(Assembly? assembly = null)
    {
        var executable = assembly ?? Assembly.GetExecutingAssembly();
        // Keys are compared ordinally; two attributes with the same key make ToDictionary throw.
        var metadata = executable
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(
                static value => value.Key,
                static value => value.Value,
                StringComparer.Ordinal);

        return ProductBuildDiagnostics.Create(
            Required(metadata, "Bottle.ProductName"),
            Required(metadata, "Bottle.Environment"),
            Required(metadata, "Bottle.DistributionChannel"),
            Required(metadata, "Bottle.ProductVersion"),
            int.Parse(
                Required(metadata, "Bottle.BuildNumber"),
                CultureInfo.InvariantCulture),
            Required(metadata, "Bottle.PackageVersion"),
            Required(metadata, "Bottle.GitRevision"),
            bool.Parse(Required(metadata, "Bottle.GitDirty")),
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Throws InvalidOperationException naming the key when it is absent, empty or only whitespace.
    /// </summary>
    private static string Required(
        IReadOnlyDictionary<string, string> metadata,
        string key)
    {
        if (!metadata.TryGetValue(key, out var value)
            || string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException(
                "Required product metadata " + key + " is missing.");
        return value;
    }
}
