using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyModel;
using Microsoft.Extensions.DependencyModel.Resolution;

namespace Taltalin.Agent.Extensibility.Resolver
{
  /// <summary>
  ///   A plugin resolver leveraging <see cref="AssemblyLoadContext"/> and modifying its
  ///   resolving mechanism by applying some strategies to seek for dependency assemblies
  ///   at the specified paths.
  /// </summary>
  public sealed class PluginResolver
  {
    /// <summary>
    ///   Instance holding information about how an assembly can be discovered at runtime.
    /// </summary>
    [UsedImplicitly]
    private readonly ICompilationAssemblyResolver assemblyResolver;

    /// <summary>
    ///   Holds additional information for the requested assembly - like additional dependencies.
    /// </summary>
    [UsedImplicitly]
    private readonly DependencyContext dependencyContext;

    /// <summary>
    ///   Holds the load context of the loaded assembly.
    /// </summary>
    [UsedImplicitly]
    private readonly AssemblyLoadContext loadContext;

    /// <summary>
    ///   Instantiates a new <see cref="PluginResolver"/> object.
    /// </summary>
    /// <param name="path">The path to the plugin assembly.</param>
    public PluginResolver(string path)
    {
      // The add-on's own folder is the application base for the folder resolver, so its
      // dependencies are looked for next to it.
      Assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);

      dependencyContext = DependencyContext.Load(Assembly);

      assemblyResolver = new CompositeCompilationAssemblyResolver
      (
        new ICompilationAssemblyResolver[]
        {
          new ReferenceAssemblyPathResolver(),
          new AppBaseCompilationAssemblyResolver(Path.GetDirectoryName(path))
        });

      // The handler is attached to the context the add-on was loaded into, which is the default
      // one, so it also runs for failed loads elsewhere in the host.
      loadContext = AssemblyLoadContext.GetLoadContext(Assembly);
      loadContext.Resolving += OnResolving;
    }

    /// <summary>
    ///   Holds the assembly this plugin resolver is working with.
    /// </summary>
    [UsedImplicitly]
    public Assembly Assembly { get; }

    /// <summary>
    ///   Helper function to retrieve the maximal version within a list of given directories.
    /// </summary>
    /// <param name="directoryNames">The list of directories.</param>
    /// <returns>The string representation of the maximal version.</returns>
    [NotNull]
    private static string GetMaxVersion([NotNull] IEnumerable<string> directoryNames) =>
      directoryNames.Select(s => new Version(s)).Max().ToString();

    /// <summary>
    ///   Helper function to retrieve the sub directory with the maximal version of a given root directory.
    /// </summary>
    /// <param name="rootDirectory">The root directory.</param>
    /// <returns>The string representation of the maximal version.</returns>
    [NotNull]
    private static string GetMaxVersionDirectory([NotNull] string rootDirectory) =>
      GetMaxVersion(Directory.GetDirectories(rootDirectory, "*.*.*")
        .Select(name => Path.GetFileName(name.TrimEnd(Path.DirectorySeparatorChar))).ToList());

    /// <summary>
    ///   Helper function to resolve all available libs and files from the
    ///   specified path (which typically represents a runtime directory).
    /// </summary>
    /// <param name="path">The path to search for.</param>
    /// <returns>An array of file names.</returns>
    [NotNull]
    [ItemNotNull]
    private static string[] GetFilesInSubfolders([NotNull] string path) =>
      Directory.Exists(path) ? Directory.GetFileSystemEntries(path, "*.dll", SearchOption.AllDirectories) : Array.Empty<string>();

    /// <summary>
    ///   Called when the resolving process was triggered. Used to return the resolved assembly
    ///   by applying the plugin resolving strategies.
    /// </summary>
    /// <param name="context">The assembly load context.</param>
    /// <param name="name">The assembly name.</param>
    /// <returns>The resolved assembly or NULL.</returns>
    [CanBeNull]
    [UsedImplicitly]
    private Assembly OnResolving(AssemblyLoadContext context, AssemblyName name)
    {
      // An asset or resolved file carries the requested assembly when its file name is that name.
      bool IsRequested(string path) => Path.GetFileNameWithoutExtension(path).Equals(name.Name, StringComparison.OrdinalIgnoreCase);

      // The first library with a runtime asset of the requested name is taken.
      RuntimeLibrary runtime = dependencyContext.RuntimeLibraries.FirstOrDefault
      (runtime => runtime.RuntimeAssemblyGroups.Any(asset =>
        // Find the assembly within the common library path ../lib/
        asset.AssetPaths.FirstOrDefault(IsRequested) != null));

      // OR
      runtime ??= dependencyContext.RuntimeLibraries.FirstOrDefault(
        lib => lib.Name.Equals(name.Name, StringComparison.OrdinalIgnoreCase));

      if (runtime != null)
      {
        // Create a compilation library, which is passed to a corresponding resolver instance
        var library = new CompilationLibrary(runtime.Type,
          runtime.Name,
          runtime.Version,
          runtime.Hash,
          runtime.RuntimeAssemblyGroups.SelectMany(g => g.AssetPaths),
          runtime.Dependencies,
          runtime.Serviceable
        );

        var assemblies = new List<string>();
        // The reference-assembly resolver is asked before the add-on folder, so a reference
        // assembly wins when both hold the file.
        assemblyResolver.TryResolveAssemblyPaths(library, assemblies);
        if (assemblies.Any())
        {
          // Picks the resolved path of the requested name; a library can resolve to several
          // assemblies, and none of them may carry it.
          var assemblyPath = assemblies.FirstOrDefault(IsRequested);
          return assemblyPath == null ? null : loadContext.LoadFromAssemblyPath(assemblyPath);
        }

        // Only reached when the manifest knows the library but neither the reference-assembly nor
        // the add-on-folder resolver yields a path, e.g. platform-specific assets kept under the
        // runtimes subfolder.
        var subfolderFiles = GetFilesInSubfolders(Path.GetDirectoryName(Assembly.Location) + "/runtimes")
          .Where(file => file.Contains(Path.DirectorySeparatorChar + name.Name + ".dll"));

        IList<string> files = subfolderFiles as IList<string> ?? subfolderFiles.ToList();
        // The host's first runtime graph entry names the current platform (a portable host has
        // none, and the runtime's identifier names it), so a file under that platform's folder
        // wins over any other match.
        var file = files.FirstOrDefault(file =>
          file.Contains(DependencyContext.Default.RuntimeGraph.FirstOrDefault()?.Runtime ?? RuntimeInformation.RuntimeIdentifier));

        if (file == null)
        {
          // Fallbacks are tried only when no file sits under the exact platform folder; the first
          // file containing any fallback name is taken, in file-system order rather than fallback
          // order.
          IReadOnlyList<string> fallbacks = DependencyContext.Default.RuntimeGraph.FirstOrDefault()?.Fallbacks ?? Array.Empty<string>();
          file = files.FirstOrDefault(file => fallbacks.Any(file.Contains));
        }

        if (file != null)
        {
          return loadContext.LoadFromAssemblyPath(file);
        }
      }

      // Returning null lets the load context try other handlers or report the load failure.
      return null;
    }
  }
}
