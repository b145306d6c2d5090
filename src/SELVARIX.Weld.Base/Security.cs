/*
 * Lists the certificates in one named certificate store at a given location, yielding them lazily
 * from the opened store.
 */
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net.Security;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace SELVARIX.Weld.Base
{
  public static class Security
  {
    public static IEnumerable<X509Certificate2> Certificates(StoreName name, StoreLocation location)
    {
      var store = new X509Store(name, location);

      // Because this is an iterator, the store opens only when enumeration starts, and the finally
      // block closes it when enumeration ends or the enumerator is disposed early.
      store.Open(OpenFlags.OpenExistingOnly);

      try
      {
        foreach (var certificate in store.Certificates.Cast<X509Certificate2>())
          yield return certificate;
      }
      finally
      {
        store.Close();
      }
    }
  }
}
