/*
 * Declares an instance registry keyed by type, optionally qualified by a name: callers register,
 * check, remove, resolve one or resolve all instances for a type. Every operation has a generic
 * overload and a System.Type overload, for code that knows the type only at run time.
 */
using System;
using System.Collections.Generic;

namespace SELVARIX.Weld.Base
{
    public interface DependencyManager
    {
        bool IsRegistered<T>();

        bool IsRegistered(Type t);

        bool IsRegistered<T>(string name);

        bool IsRegistered(Type t, string name);

        void RegisterInstance<T>(T instance);

        void RegisterInstance(Type t, object instance);

        void RegisterInstance<T>(string name, T instance);

        void RegisterInstance(Type t, string name, object instance);

        void UnregisterInstance<T>();

        void UnregisterInstance(Type t);

        void UnregisterInstance<T>(string name);

        void UnregisterInstance(Type t, string name);

        T Resolve<T>();

        object Resolve(Type t);

        T Resolve<T>(string name);

        object Resolve(Type t, string name);

        IEnumerable<T> ResolveAll<T>();

        IEnumerable<object> ResolveAll(Type t);
    }
}
