/*
 * A generic singleton base class, which refuses any type with a public constructor, and an enum
 * listing display device kinds.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Lotus
{
    public class Singleton<T> where T : class //单例 创建继承这个类的实例 保证单例
    {
        /// <summary>
        /// Volatile so a thread that sees a non-null value also sees the finished instance.
        /// </summary>
        private static volatile T _instance;
        private static object _syncRoot = new object();

        protected Singleton() { }

        public static T Instance
        {
            get
            {
                // Double-checked: the lock is taken only until the first instance exists.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            Type t = typeof(T);

                            // GetConstructors returns only public constructors, so T must declare
                            // all of them non-public.
                            ConstructorInfo[] ctors = t.GetConstructors();
                            if (ctors.Length > 0)
                                throw new InvalidOperationException(String.Format("{0} has accesible constructor, can't enforce singleton behaviour", t.Name));

                            // The true argument lets Activator use the non-public parameterless
                            // constructor.
                            _instance = (T)Activator.CreateInstance(t, true);
                        }
                    }
                }

                return _instance;
            }
        }
    }

    public enum ARDeviceType
    {
        VideoSee,
        DaystAR,
        Hololense
    }
}
