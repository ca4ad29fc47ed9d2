/*
 * Uses ContextPersist storage with the element names FactEngineDiagnostics and DiagnosticInfo for
 * XML persistence.
 */
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine
{
    internal class EngineDiagnostics : ContextPersist, IEngineDiagnostics
    {
        public EngineDiagnostics() : base("FactEngineDiagnostics", "DiagnosticInfo")
        {            
        }
    }
}
