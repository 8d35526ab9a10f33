// Stand-in for Hopoo Games' HG library: SearchableAttribute (assembly opt-in for console command search) and ArrayUtils.
using System;
using System.Collections.Generic;

namespace HG.Reflection
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class SearchableAttribute : Attribute
    {
        public object target;

        [AttributeUsage(AttributeTargets.Assembly)]
        public class OptInAttribute : Attribute { }

        public static bool IsOptedIn(System.Reflection.Assembly assembly)
        {
            try { return assembly.IsDefined(typeof(OptInAttribute), false); }
            catch { return false; }
        }
    }
}

namespace HG
{
    public static class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, in T value)
        {
            if (array == null) array = new T[0];
            Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = value;
        }
        public static void ArrayAppend<T>(ref T[] array, ref int count, in T value)
        {
            if (array == null) array = new T[4];
            if (count >= array.Length) Array.Resize(ref array, Math.Max(4, array.Length * 2));
            array[count++] = value;
        }
        public static T GetSafe<T>(T[] array, int index) => array != null && index >= 0 && index < array.Length ? array[index] : default;
        public static T GetSafe<T>(T[] array, int index, in T defaultValue) => array != null && index >= 0 && index < array.Length ? array[index] : defaultValue;
        public static bool IsInBounds<T>(T[] array, int index) => array != null && index >= 0 && index < array.Length;
        public static void Clear<T>(T[] array, ref int count) { Array.Clear(array, 0, count); count = 0; }
    }
}
