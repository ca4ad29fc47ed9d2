/*
 * Entry class for the host: UpdatePotentialSavings hands the item XML to a new RESTClientKetera
 * and returns 0 at once, before the background query finishes.
 */
namespace EasySaver
{
    public class REST_Client
    {
        public int UpdatePotentialSavings(string strXML_QBItems, string strXML_Storage)
        {
            RESTClientKetera rest_client = new RESTClientKetera();
            rest_client.UpdatePotentialSavings(strXML_QBItems, strXML_Storage);
            return 0;
        }

        public int FindRecommendedProducts(string strURI, string strXMLData)
        {
            return 0;
        }
    }
}
