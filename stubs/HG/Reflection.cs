// Stand-in for Hopoo Games' HG library: SearchableAttribute (assembly opt-in for console command search).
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
