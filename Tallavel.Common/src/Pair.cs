/*
 * Holds two mutable values of one type, and the constructor assigns them through the setters.
 */
namespace Tallavel.Common {
  public class Pair<T> {
    private T _first;
    private T _second;

    public Pair(T first, T second) {
      First  = first;
      Second = second;
    }

    public T First {
      get { return _first; }
      set { _first = value; }
    }
    public T Second {
      get { return _second; }
      set { _second = value; }
    }
  }
}
