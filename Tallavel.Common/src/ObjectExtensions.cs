using System.Reflection;

namespace Tallavel.Common {
  public static class ObjectExtensions {
    /// <summary>
    /// Copy the given object without a copy constructor and without reflecting to determine the copy constructor when
    /// practical like with an IpNetwork instance.
    /// </summary>
    public static T CloneObject<T>(this T obj) where T : class {
      if (obj == null)
        return default(T);

      // MemberwiseClone is shallow, so reference fields stay shared with the original.
      var cloneMethod = obj.GetType().GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
      if (cloneMethod != null)
        return (T)cloneMethod.Invoke(obj, null);

      return default(T);
    }
  }
}
