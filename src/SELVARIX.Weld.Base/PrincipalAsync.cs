/*
 * Extends IPrincipal with an awaitable role-membership check.
 */
using System.Security.Principal;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
   public interface IPrincipalAsync : IPrincipal
   {        
       Task<bool> IsInRoleAsync(string rolename);
   }
}
