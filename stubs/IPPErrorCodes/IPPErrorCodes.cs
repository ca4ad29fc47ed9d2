// Stand-in for the IPP platform's error-code enum; the reply types only store its value as an int.
namespace Intuit.CynoRen.IPPTypes
{
    public enum IPPErrorCodes
    {
        Success = 0,
        Failure = 1,
    }
}
