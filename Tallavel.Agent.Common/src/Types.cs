namespace Tallavel.Agent.Common
{
    using System;

    public static class Types
    {
        /// <summary>
        /// The open generic Nullable type, for comparing with GetGenericTypeDefinition().
        /// </summary>
        public static readonly Type Nullable = typeof(System.Nullable<>);
    }
}
