/*
 * Holds a shared argument check that throws ArgumentNullException, naming the argument, when it is
 * null.
 */
using System;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine
{
    internal abstract class CommonUtils
    {
        public static void EnsureNotNull<T>(T obj, string objName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(objName);
            }
        }
    }
}
