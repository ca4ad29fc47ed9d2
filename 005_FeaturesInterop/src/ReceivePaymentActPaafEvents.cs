/*
 * Declares a class whose parameterless constructor performs no work.
 */
namespace FeaturesInterop
{
    class ReceivePaymentActPaafEvents
    {
        public ReceivePaymentActPaafEvents()
        {
        }
    }
}
