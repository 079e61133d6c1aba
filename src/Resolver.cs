using System;
using System.IO;
using System.Reflection;

namespace RevitAssemblyResolver
{
  /// <summary>
  /// Loads the assemblies that the program cannot find from one folder, for as long as it lives.
  /// </summary>
  class Resolver : IDisposable
  {
    private string AssemblyDir = null; // folder the host's assemblies are loaded from

    /// <summary>
    /// Throws when the folder does not exist, so the caller knows the host is not there.
    /// </summary>
    public Resolver(string assemblyDir)
    {
      if (!Directory.Exists(assemblyDir))
      {
        throw new DirectoryNotFoundException(assemblyDir);
      }

      AssemblyDir = assemblyDir;
      AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
      string path = Path.Combine(AssemblyDir, new AssemblyName(args.Name).Name + ".dll");
      return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }

    public void Dispose()
    {
      AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
    }
  }
}
