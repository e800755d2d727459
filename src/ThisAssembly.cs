using System;

[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
internal static class ThisAssembly
{
    /// <summary>
    /// The configuration for this assembly (e.g. "Debug" or "Release")
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The file version.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.10.61780";
    /// <summary>
    /// The informational version.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.10+f1541c7cee";
    /// <summary>
    /// The full name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.MassaScalesPlugin";
    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.MassaScalesPlugin";
    /// <summary>
    /// The version.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    /// <summary>HEAD SHA-1 commit hash.</summary>
    internal const string GitCommitId = "f1541c7cee8135cbca0d28c64a7df6060ca65a3b";
    /// <summary>
    /// A value indicating whether this build has been built with local modifications (1) or not (0).
    /// </summary>
    internal const bool IsPrerelease = false;
    /// <summary>
    /// A value indicating whether this build is on a public or publishable branch.
    /// </summary>
    internal const bool IsPublicRelease = true;
    /// <summary>
    /// The root namespace for the project.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.MassaScalesPlugin";

    /// <summary>
    /// Gets the DateTime from which build and revision numbers are derived. Typically this is the date of the last commit.
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639317092550000000L, System.DateTimeKind.Utc);
    /// <summary>
    /// Gets the DateTime of the commit.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639317092550000000L, System.DateTimeKind.Utc);
}
