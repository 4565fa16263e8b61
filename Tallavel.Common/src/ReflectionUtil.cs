/*
 * Finds concrete types that implement or derive from a given type, reads an object's own public
 * properties into a dictionary, and selects methods by exact signature. The type and method
 * queries are deferred and run when their result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Tallavel.Common
{
    public static class ReflectionUtil
    {
        public static IEnumerable<Type> GetImplementingTypesInEntryAssembly(Type t)
        {
            var assemblies = new[] { Assembly.GetEntryAssembly() };
            var types = assemblies.SelectMany(s => s.GetTypes());
            // t itself qualifies when it is concrete. GetTypes can throw when a type in the
            // assembly cannot be loaded.
            return from x in types
                   where (t.IsAssignableFrom(x) && !x.IsAbstract && !x.IsInterface)
                   select x;
        }

        public static IEnumerable<Type> GetImplementingTypesInAllAssemblies(Type t)
        {
            // Only assemblies already loaded into the current domain are searched.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var types = assemblies.SelectMany(s => s.GetTypes());
            return from x in types
                   where (t.IsAssignableFrom(x) && !x.IsAbstract && !x.IsInterface)
                   select x;
        }

        public static IEnumerable<PropertyInfo> GetDeclaredProperties(this Type self)
        {
            // DeclaredOnly drops inherited properties, so an object yields only the properties its
            // own class declares.
            return self.GetProperties(BindingFlags.Public|BindingFlags.Instance|BindingFlags.DeclaredOnly);
        }

        public static IDictionary<string, object> GetDeclaredPropertiesAndValues(this object self)
        {
            // Properties come from the runtime type, not the static one. Each is read with no
            // index, so only parameterless properties can be read.
            return (from p in self.GetType().GetDeclaredProperties()
                   select new KeyValuePair<string, object>(p.Name, p.GetValue(self, null))).
                ToDictionary(kv=>kv.Key, kv=>kv.Value);
        }

        public static IDictionary<string, string> GetDeclaredPropertiesAndStringValues(this object self)
        {
            return (from p in self.GetType().GetDeclaredProperties()
                    select new KeyValuePair<string, object>(p.Name, p.GetValue(self, null))).
                ToDictionary(kv=>kv.Key, kv=>kv.Value==null ? null : kv.Value.ToString());
        }

        public static IEnumerable<MethodInfo> GetMethodsBySignature(this Type self, Type returnType, params Type[] argTypes)
        {
            return self.GetMethods().Where(mi => {
                // Types must match exactly, so a method returning or taking object does not match
                // when string is asked for.
                if (mi.ReturnType != returnType) 
                   return false;

                var args = mi.GetParameters();
                // A null or empty argTypes matches only parameterless methods. For example,
                // typeof(string) with return type string and argTypes int finds Substring(int),
                // among others.
                if (argTypes == null || argTypes.Length == 0)
                    return args.Length == 0;
                if (args.Length != argTypes.Length)
                    return false;

                for (int i = 0; i < argTypes.Length; i++)
                {
                    if (args[i].ParameterType != argTypes[i]) return false;
                }

                return true;
            });
        }
    }
}
