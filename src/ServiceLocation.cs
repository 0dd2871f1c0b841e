/*
 * Pairs a service DLL's full path with its bare name, built either from a path or from a service
 * name resolved under the host's service folder. Equality and hashing use only the path, so two
 * locations with the same path match even if their names differ. It also declares an exception for
 * a service that is not installed.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

using Torritix.Obviria.ServiceShell.Core.Configuration;

namespace Torritix.Obviria.ServiceShell.Core
{
  //------------------------------- ServiceLocation -------------------------------

  internal struct ServiceLocation : System.IEquatable<ServiceLocation>
  {
    private readonly string _PathName;
    private readonly string _Name;

    public string PathName
    {
      get { return _PathName; }
    }

    public string Name
    {
      get { return _Name; }
    }

    //---

    public override bool Equals(object obj)
    {
      // A null or any other boxed type returns false.
      return obj is ServiceLocation && Equals((ServiceLocation)obj);
    }

    /// <summary>
    /// string.Equals is ordinal, so paths differing only in letter case are unequal.
    /// </summary>
    public bool Equals(ServiceLocation other)
    {
      // Assume Name matches if PathName matches, and don't compare for performance.
      return string.Equals(_PathName, other._PathName);
    }

    public override int GetHashCode()
    {
      // A null path hashes to 0, which keeps a default instance consistent with Equals.
      return (_PathName == null) ? 0 : _PathName.GetHashCode();
    }

    //---

    private ServiceLocation(string strPathName, string strName)
    {
      _PathName = strPathName;
      _Name = strName;
    }

    //---

    public static ServiceLocation FromPathName(string strPathName)
    {
      // For example, "C:\svc\Foo.dll" yields the name "Foo".
      return new ServiceLocation(strPathName, Path.GetFileNameWithoutExtension(strPathName));
    }

    //---

    public static ServiceLocation FromName(string serviceName)
    {
      // "Foo.DLL" and "Foo" both become "Foo", so the suffix is never doubled.
      if (serviceName.EndsWith(".dll", System.StringComparison.OrdinalIgnoreCase)) {
        serviceName = serviceName.Substring(0, serviceName.Length - ".dll".Length);
      }

      // don't trust the file name in the LXPS to preserve case sensitivity.
      var fileName = serviceName + ".dll";

      // The executing assembly is the fallback when there is no entry assembly; "Foo" resolves to
      // <host dir>\<ServicePath>\Foo.dll.
      return new ServiceLocation(Path.Combine(
        Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location),  //, EAS-8308 - used GetEntryAssembly
        ClientCfg.ServicePath, 
        fileName),
        serviceName
      );
    }

    public static bool operator ==(ServiceLocation left, ServiceLocation right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(ServiceLocation left, ServiceLocation right)
    {
      return !left.Equals(right);
    }
  }

  //------------------ ServiceNotInstalledException -------------------

  [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "Exception that requires a message.")]
  public sealed class ServiceNotInstalledException : System.Exception
  {
    public ServiceNotInstalledException()
      : base()
    { }

    public ServiceNotInstalledException(string message)
      : base(message)
    { }

    public ServiceNotInstalledException(string message, System.Exception innerException)
      : base(message, innerException)
    { }
  }
}
