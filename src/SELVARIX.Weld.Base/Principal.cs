/*
 * Adapts a synchronous IPrincipal to IPrincipalAsync. IsInRoleAsync runs the wrapped role check
 * immediately and returns an already-completed task; Identity and IsInRole pass straight through.
 */
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base {
    public class PrincipalAsyncWrapper : IPrincipalAsync {
        System.Security.Principal.IPrincipal _wrapped;
        public PrincipalAsyncWrapper(System.Security.Principal.IPrincipal toWrap) {
            _wrapped = toWrap;
        }
        public Task<bool> IsInRoleAsync(string rolename) {
            return Task.FromResult(_wrapped.IsInRole(rolename));
        }
        public System.Security.Principal.IIdentity Identity {
            get { return _wrapped.Identity; }
        }
        public bool IsInRole(string role) {
            return _wrapped.IsInRole(role);
        }
    }
}
