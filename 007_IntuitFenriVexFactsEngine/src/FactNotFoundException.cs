/*
 * Exception that carries a message and an inner cause; its ToString override defers entirely to
 * the base formatting.
 */
using System;

namespace Intuit.FenriVex.FactsEngine
{
    class FactNotFoundException : Exception
    {
        public FactNotFoundException(string message, Exception innerException)
            : base(message,innerException)
        {            
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
