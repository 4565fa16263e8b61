/*
 * Lists concrete types, classes or structs, that are assignable to a given type, from the entry
 * assembly or from every assembly loaded in the current AppDomain.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class ReflectionUtil
    {
        public static IEnumerable<Type> GetImplementingTypesInEntryAssembly(Type t)
        {
            var assemblies = new Assembly[]
                        {
                            Assembly.GetEntryAssembly()
                        };
            // The query is lazy: GetTypes runs on each enumeration, so a type-load failure
            // surfaces there, not here. t itself is included when it is concrete.
            return from x in
                       (from s in assemblies from x in s.GetTypes() select x)
                   where t.IsAssignableFrom(x) && !x.IsAbstract && !x.IsInterface
                   select x;
        }

        public static IEnumerable<Type> GetImplementingTypesInAllAssemblies(Type t)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            return from x in
                       (from s in assemblies from x in s.GetTypes() select x)
                   where t.IsAssignableFrom(x) && !x.IsAbstract && !x.IsInterface
                   select x;
        }
    }
}
