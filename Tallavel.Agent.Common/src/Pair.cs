/*
 * Mutable holder for two values of one type, set through the constructor or the properties.
 */
namespace Tallavel.Agent.Common
{
    public class Pair<T>
    {
        public Pair(T first, T second)
        {
            First = first;
            Second = second;
        }
        public T First { get; set; }
        public T Second { get; set; }
    }
}
