/*
 * Provides Log overloads taking a message and optionally one argument; each body only declares a
 * local flag and writes nothing.
 */
using System;

namespace com.garlavia.rsm.service
{
    internal static class Logger
    {
        private const bool DEBUG = false;
        public static void Log(string str)
        {
            bool DEBUG = false;
        }
        public static void Log(string str, Object arg0)
        {
            bool DEBUG = false;
        }
    }
}
